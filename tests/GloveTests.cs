/*
 * Exercises HandsMocapForUnity while Devices objects make gloves available for the length of a
 * using block and log what they receive. Each test subscribes a motionEvent handler that runs on
 * another thread than the test body, so the collected frame list is locked on both sides. Frames
 * are sampled over fixed sleeps with Count. Connect's integer result depends on which gloves are
 * present: the tests expect 2 with "R L", 1 with "L", 0 with "R" and 255 with none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarreVik;
using Xunit;

/// <summary>Connect, stream, frame rate, lost signal and disconnect of the gloves through HandsMocapForUnity.</summary>
public class GloveTests
{
    [Fact]
    public void TwoGlovesStreamAtTheSetRateUntilDisConnect()
    {
        using (var d = new Devices("R L"))
        {
            var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
            var frames = new List<mocapData>();
            hands.motionEvent.LoadEvent(e =>
            {
                var m = (mocapData)e;
                // The handler and Count run on different threads, so every access to frames takes
                // this lock.
                lock (frames)
                {
                    frames.Add(new mocapData
                    {
                        NodesQuaternion_R = m.NodesQuaternion_R,
                        NodesQuaternion_L = m.NodesQuaternion_L,
                    });
                }
            });

            Assert.Equal(2, hands.Connect());
            Assert.Equal(60, hands.Frequency);
            // Count clears the list first, so frames[0] and the last frame both fall inside this
            // one second, and comparing them measures movement within it.
            int at60 = Count(frames, 1000);
            mocapData first = frames[0], last = frames[frames.Count - 1];
            Assert.True(Distance(first.NodesQuaternion_R[0], last.NodesQuaternion_R[0]) > 0.01, "right palm turns");
            Assert.True(Distance(first.NodesQuaternion_L[6], last.NodesQuaternion_L[6]) > 0.01, "left index bends");

            // A refused rate returns false. The ranges allow for timing jitter around about 60 and
            // 96 frames per second.
            Assert.False(hands.ChangeFrequency(50));
            Assert.True(hands.ChangeFrequency(96));
            int at96 = Count(frames, 1000);
            Assert.Equal(96, hands.Frequency);
            Assert.InRange(at60, 45, 70);
            Assert.InRange(at96, 75, 110);

            Assert.True(hands.DisConnect());
            // The pause lets frames already on their way arrive before Count clears the list;
            // after that, none may arrive within 500 ms.
            Thread.Sleep(200);
            Assert.Equal(0, Count(frames, 500));
            Assert.Contains("R cmd 7f", d.Log);
            Assert.Contains("L cmd 7f", d.Log);
        }
    }

    [Fact]
    public void OneGloveConnectsAsItsHandAndALostGloveSignals()
    {
        var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
        using (new Devices("L"))
        {
            Assert.Equal(1, hands.Connect());
            hands.DisConnect();
        }

        var lost = new ManualResetEvent(false);
        hands.noSignalEvent_R.LoadEvent(() => lost.Set());
        // The same hands object is reused after its left-glove session. Here the right glove
        // switches off early, and noSignalEvent_R must fire within 6 s.
        using (new Devices("R", "OFF_AFTER=0.5"))
        {
            Assert.Equal(0, hands.Connect());
            Assert.True(lost.WaitOne(6000), "noSignalEvent_R after the right glove switched off");
        }
        // Once the using block has ended, no glove is present.
        Assert.Equal(255, hands.Connect());
    }

    /// <summary>Frames delivered within ms milliseconds.</summary>
    private static int Count(List<mocapData> frames, int ms)
    {
        // Returns the frames delivered during the sleep only, since the list is emptied first; at
        // 60 Hz over 1000 ms that is about 60.
        lock (frames)
        {
            frames.Clear();
        }
        Thread.Sleep(ms);
        lock (frames)
        {
            return frames.Count;
        }
    }

    private static double Distance(double[] a, double[] b)
    {
        // Takes the smaller of the largest component difference to b and to -b, because q and -q
        // give the same rotation. For example, a = (1,0,0,0) and b = (-1,0,0,0) give 2 and 0, so
        // the distance is 0.
        return Math.Min(a.Zip(b, (x, y) => Math.Abs(x - y)).Max(), a.Zip(b, (x, y) => Math.Abs(x + y)).Max());
    }
}
