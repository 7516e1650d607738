/*
 * Drives BodyMocapForUnity against the suit opened by Devices. The first test connects, collects
 * motion events, and checks frame contents, battery, connect-mode toggling, frequency change and
 * silence after DisConnect. The second test checks that a suit switching off raises noSignalEvent,
 * and that Connect fails once the devices are disposed. The event handler fills a list that it
 * shares, under one lock, with the Count and Turned helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using ZalviLio;

/// <summary>The suit SDK (BodyMocapForUnity) with the suit stand-in: connect, stream, rate, connect mode, signal loss.</summary>
public class SuitTests
{
    [Fact]
    public void StreamsChangingMotionAtTheSetRateUntilDisconnect()
    {
        using (var d = new Devices("S"))
        {
            var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
            var frames = new List<mocapData>();
            // The handler runs while the test thread sleeps in Count, so every access to frames
            // goes through the same lock.
            body.motionEvent.LoadEvent(e =>
            {
                var md = (mocapData)e;
                lock (frames)
                {
                    frames.Add(new mocapData
                    {
                        NodesPosition_Unity = md.NodesPosition_Unity,
                        NodesQuaternion_Unity = md.NodesQuaternion_Unity,
                        BatteryPower = md.BatteryPower,
                    });
                }
            });
            Assert.True(body.Connect());
            Assert.True(body.IsConnect);
            Assert.Equal(60, body.Frequency);
            // Count keeps frames[0], so Turned below still compares against the first frame
            // received.
            int at60 = Count(frames, 1000);

            // the wearer stands still at first, then moves: the quaternions follow
            Assert.True(Devices.WaitFor(() => Turned(frames), 6000), "motion never changed");
            mocapData last;
            lock (frames)
            {
                last = frames[frames.Count - 1];
            }
            Assert.Equal(21, last.NodesPosition_Unity.Length);
            Assert.Equal(21, last.NodesQuaternion_Unity.Length);
            Assert.True(body.BatteryPower > 0);
            Assert.True(last.BatteryPower > 0);

            byte mode = body.ConnectMode;
            // Asking for the current mode must be refused; 1 - mode flips 0 to 1 and 1 to 0.
            Assert.False(body.ChangeConnectMode(mode));
            Assert.True(body.ChangeConnectMode((byte)(1 - mode)));
            Assert.Equal(1 - mode, body.ConnectMode);
            Assert.Contains("S cmd 83", d.Log);

            Assert.False(body.ChangeFrequency(50));
            Assert.True(body.ChangeFrequency(120));
            Assert.Equal(120, body.Frequency);
            int at120 = Count(frames, 1000);
            Assert.InRange(at60, 30, 65);
            // The 120 Hz count must reach at least one and a half times the 60 Hz count. For
            // example, at60 = 58 needs at120 ≥ 87, since 58 * 3 / 2 is 87 in integer division.
            Assert.InRange(at120, at60 * 3 / 2, 125);

            Assert.True(body.DisConnect());
            Assert.False(body.IsConnect);
            Assert.Equal(0, Count(frames, 500));
            Assert.Contains("S cmd 7f", d.Log);
        }
    }

    [Fact]
    public void SuitThatSwitchesOffGivesNoSignalAndNoDeviceNoConnect()
    {
        var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
        var noSignal = new ManualResetEvent(false);
        var motion = new ManualResetEvent(false);
        body.noSignalEvent.LoadEvent(() => noSignal.Set());
        body.motionEvent.LoadEvent(e => motion.Set());
        // The test allows 2 s for the first motion and 15 s for noSignalEvent, after which
        // IsConnect must be false.
        using (new Devices("S", "OFF_AFTER=0.5"))
        {
            Assert.True(body.Connect());
            Assert.True(motion.WaitOne(2000), "motion");
            Assert.True(noSignal.WaitOne(15000), "noSignalEvent after the suit switched off");
            Assert.False(body.IsConnect);
        }
        Assert.False(body.Connect());
    }

    // Motion frames delivered within ms milliseconds, from 300 ms on (after any backlog); drops all frames but the first.
    private static int Count(List<mocapData> frames, int ms)
    {
        // The 300 ms wait lets frames already queued arrive before the trim, so they are not
        // counted.
        Thread.Sleep(300);
        int kept;
        lock (frames)
        {
            // kept is 0 on an empty list and 1 otherwise, and the surviving first frame stays as
            // Turned's baseline.
            kept = Math.Min(1, frames.Count);
            frames.RemoveRange(kept, frames.Count - kept);
        }
        Thread.Sleep(ms);
        lock (frames)
        {
            return frames.Count - kept;
        }
    }

    // Whether some node of the latest frame has turned by more than ~10° from the first frame.
    private static bool Turned(List<mocapData> frames)
    {
        lock (frames)
        {
            float[][] a = frames[0].NodesQuaternion_Unity, b = frames[frames.Count - 1].NodesQuaternion_Unity;
            for (int i = 0; i < 21; i++)
            {
                // |dot| < 0.996 means a rotation above 2·acos(0.996) ≈ 2 × 5.13° ≈ 10.3°. The
                // absolute value treats q and -q, which are the same rotation, alike.
                float dot = a[i][0] * b[i][0] + a[i][1] * b[i][1] + a[i][2] * b[i][2] + a[i][3] * b[i][3];
                if (Math.Abs(dot) < 0.996)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
