using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>Magnetic correction of the gloves (HandsMocapForUnity) and the suit (BodyMocapForUnity) with the stand-ins.</summary>
public class MagCorrectTests
{
    /// <summary>
    /// Offset 0,0,0 and scale 1,1,1, the result CorrectAlgorithm also gives on failure.
    /// </summary>
    private static readonly double[] Factory = { 0, 0, 0, 1, 1, 1 };

    [Fact]
    public void GloveCorrectionUndoesTheDistortionAndRecoveryRestoresFactory()
    {
        using (var d = new Devices("R"))
        {
            var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
            int frames = 0;
            hands.motionEvent.LoadEvent(e => Interlocked.Increment(ref frames));
            Assert.Equal(0, hands.Connect());

            Assert.True(hands.MagCorrectStart(0));
            // The first half second lets frames already sent arrive before the count that must
            // then stay still.
            Thread.Sleep(500);
            int paused = Volatile.Read(ref frames);
            Thread.Sleep(2500);
            Assert.Equal(paused, Volatile.Read(ref frames));   // raw frames only while the wearer turns
            // Only log lines from MagCorrectEnd on are checked.
            int start = d.Log.Length;
            Assert.True(hands.MagCorrectEnd(0));
            Assert.True(Resumes(ref frames));
            Assert.Equal(6, Undone(d.Log, "R", start));

            start = d.Log.Length;
            Assert.True(hands.MagRecovery(0));
            // Recovery must send the factory parameters to every sensor.
            var sent = Params(d.Log.Skip(start), "R");
            Assert.Equal(6, sent.Count);
            Assert.All(sent.Values, p => Assert.Equal(Factory, p));
            hands.DisConnect();
        }
    }

    [Fact]
    public void SuitAllCorrectsEverySensorAndRightHandOnlyItsOwn()
    {
        using (var d = new Devices("S"))
        {
            var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
            int frames = 0;
            body.motionEvent.LoadEvent(e => Interlocked.Increment(ref frames));
            Assert.True(body.Connect());

            Assert.True(body.MagCorrectStart(BodyMocapForUnity.MagCorrectMode.ALL));
            Thread.Sleep(500);
            int paused = Volatile.Read(ref frames);
            Thread.Sleep(2500);
            Assert.Equal(paused, Volatile.Read(ref frames));   // raw frames only while the wearer turns
            int start = d.Log.Length;
            Assert.True(body.MagCorrectEnd());
            Assert.True(Resumes(ref frames));
            Assert.Equal(18, Undone(d.Log, "S", start));

            // the right hand (slot 5) alone: factory parameters back (the stand-in applies its parameters to raw frames
            // too), then corrected again
            start = d.Log.Length;
            Assert.True(body.MagRecovery(BodyMocapForUnity.MagCorrectMode.RIGHTHAND));
            var sent = Params(d.Log.Skip(start), "S");
            // Only slot 5 may receive parameters in RIGHTHAND mode.
            Assert.Equal(new[] { 5 }, sent.Keys.ToArray());
            Assert.Equal(Factory, sent[5]);

            Assert.True(body.MagCorrectStart(BodyMocapForUnity.MagCorrectMode.RIGHTHAND));
            Thread.Sleep(3000);
            start = d.Log.Length;
            Assert.True(body.MagCorrectEnd());
            Assert.True(Resumes(ref frames));
            Assert.Equal(new[] { 5 }, Params(d.Log.Skip(start), "S").Keys.ToArray());
            // Count not needed: Undone still asserts that slot 5's new parameters undo its
            // distortion.
            Undone(d.Log, "S", start);
            body.DisConnect();
        }
    }

    [Fact]
    public void TooFewSamplesQuitAndCancelLeaveTheParametersAndStreamingResumes()
    {
        var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
        var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
        // Nothing connected, so neither calibration can start.
        Assert.False(hands.MagCorrectStart(0));
        Assert.False(body.MagCorrectStart());
        Assert.False(new HandMocapForUnity(HandModel.Right).MagCorrectEnd());

        using (var d = new Devices("R"))
        {
            int frames = 0;
            hands.motionEvent.LoadEvent(e => Interlocked.Increment(ref frames));
            Assert.Equal(0, hands.Connect());
            Assert.True(hands.MagCorrectStart(0));
            // Ending at once leaves too few samples: it fails, yet streaming resumes.
            Assert.False(hands.MagCorrectEnd(0));
            Assert.True(Resumes(ref frames));

            // MagCorrectStart itself sends the factory parameters for the raw samples; MagCorrectQuit sends none
            Assert.True(hands.MagCorrectStart(0));
            // Taken after MagCorrectStart, so its factory parameters are not counted.
            int start = d.Log.Length;
            Assert.True(hands.MagCorrectQuit(0));
            Assert.True(Resumes(ref frames));
            Assert.Empty(Params(d.Log.Skip(start), "R"));
            hands.DisConnect();
        }

        using (var d = new Devices("S"))
        {
            int frames = 0;
            body.motionEvent.LoadEvent(e => Interlocked.Increment(ref frames));
            Assert.True(body.Connect());
            // Taken before the first suit start, so no magparam line may appear through the failed
            // End, the Quit and the Cancel.
            int start = d.Log.Length;
            Assert.True(body.MagCorrectStart());
            Assert.False(body.MagCorrectEnd());
            Assert.True(Resumes(ref frames));

            Assert.True(body.MagCorrectStart());
            Thread.Sleep(500);
            Assert.True(body.MagCorrectQuit());
            Assert.True(Resumes(ref frames));
            Assert.True(body.MagCorrectStart());
            // Cancel straight after Start must succeed.
            Assert.True(body.MagCorrectCancel());
            Assert.Empty(Params(d.Log.Skip(start), "S"));
            body.DisConnect();
        }
    }

    /// <summary>Whether motion frames arrive again within a second.</summary>
    private static bool Resumes(ref int frames)
    {
        // A 300 ms grace, then more than ten frames within the next 700 ms.
        Thread.Sleep(300);
        int before = Volatile.Read(ref frames);
        Thread.Sleep(700);
        return Volatile.Read(ref frames) - before > 10;
    }

    /// <summary>The last parameters logged per sensor ("dev magparam sensor ox oy oz sx sy sz").</summary>
    private static Dictionary<int, double[]> Params(IEnumerable<string> log, string dev)
    {
        var sent = new Dictionary<int, double[]>();
        // Keyed by sensor, so a later line for the same sensor overwrites an earlier one and the
        // last wins.
        foreach (string[] f in log.Select(l => l.Split(' ')).Where(f => f[0] == dev && f[1] == "magparam"))
        {
            // InvariantCulture, so '.' decimals parse whatever the machine's locale.
            sent[int.Parse(f[2])] = f.Skip(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }
        return sent;
    }

    /// <summary>The stand-in's true offset and scale of a sensor ("dev magtrue sensor ox oy oz sx sy sz").</summary>
    private static double[] True(IEnumerable<string> log, string dev, int sensor)
    {
        // Searches the whole log, not just since start. First throws if the sensor never had a
        // magtrue line.
        return log.Select(l => l.Split(' ')).First(f => f[0] == dev && f[1] == "magtrue" && f[2] == sensor.ToString())
            .Skip(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>
    /// Checks that each sensor's parameters logged since line start undo the stand-in's distortion: the same offset,
    /// and a scale that is the true one up to a common factor. Returns how many sensors got parameters.
    /// </summary>
    private static int Undone(string[] log, string dev, int start)
    {
        var sent = Params(log.Skip(start), dev);
        foreach (var s in sent)
        {
            double[] truth = True(log, dev, s.Key), p = s.Value;
            // Scale is compared as ratios, so a common factor is allowed. True scales (1.2, 1.0,
            // 0.8) and sent (0.6, 0.5, 0.4) give ratios of 0.5 each, and every ratio/average is 1.
            double[] ratio = { p[3] / truth[3], p[4] / truth[4], p[5] / truth[5] };
            for (int j = 0; j < 3; j++)
            {
                Assert.InRange(p[j] - truth[j], -0.01, 0.01);
                // Each ratio within ±2% of their mean; each offset within ±0.01 at 598.
                Assert.InRange(ratio[j] / ratio.Average(), 0.98, 1.02);
            }
        }
        return sent.Count;
    }
}
