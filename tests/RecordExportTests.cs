/*
 * Recordings is an xUnit class fixture, built once for RecordExportTests. It records two seconds
 * from the gloves into their default folder and name, and two seconds from the suit into a new
 * temporary folder. It keeps the file paths and the rates the SDK reported. The tests read these
 * .mt files as space-separated numbers to check their layout, export them with ExportHandBvh and
 * ExportBodyBvh, and poll IsExportOk and ExportProgress until the BVH is complete or the export
 * fails. Other tests cancel an export, give each exporter the other kind of recording, and export
 * under a comma-decimal culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>
/// Two seconds recorded through each SDK while it streams from the stand-ins (gloves: default folder and name;
/// suit: a folder and name of the caller's), shared by the recording and export tests.
/// </summary>
public sealed class Recordings : IDisposable
{
    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, so each fixture gets its own folder.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "records" + Guid.NewGuid().ToString("N"));
    public readonly string Hand, Body;
    public readonly int HandFrequency, BodyFrequency;

    public Recordings()
    {
        using (new Devices("R L"))
        {
            var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
            Assert.Equal(2, hands.Connect());
            // The name is read once and used both for RecordStart and for the stored path.
            string name = hands.GetDefaultRecordFileName();
            Assert.True(hands.RecordStart(hands.GetDefaultRecordFolderPath(), name));
            Thread.Sleep(2000);
            hands.RecordEnd();
            HandFrequency = hands.Frequency;
            hands.DisConnect();
            // The glove recording sits in the default record folder rather than in Folder, so
            // Dispose deletes it separately.
            Hand = hands.GetDefaultRecordFolderPath() + "/" + name + ".mt";
        }
        using (new Devices("S"))
        {
            var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
            Assert.True(body.Connect());
            Thread.Sleep(2500);   // the wearer stands still in the A-pose for 3.5 s, then moves
            Assert.True(body.RecordStart(Folder, "walk"));
            Thread.Sleep(2000);
            body.RecordEnd();
            // The rate is read before DisConnect, after recording, for comparison with the rate
            // line in the file.
            BodyFrequency = body.Frequency;
            body.DisConnect();
            Body = Folder + "/walk.mt";
        }
    }

    public void Dispose()
    {
        File.Delete(Hand);
        Directory.Delete(Folder, true);
    }
}

public class RecordExportTests : IClassFixture<Recordings>
{
    private readonly Recordings records;

    public RecordExportTests(Recordings records)
    {
        this.records = records;
    }

    /// <summary>The numbers of each line of a recording.</summary>
    private static double[][] Numbers(string path)
    {
        // Splits on single spaces and parses with the current culture.
        return File.ReadAllLines(path).Select(l => l.Split(' ').Select(double.Parse).ToArray()).ToArray();
    }

    /// <summary>Waits for an export to end: the BVH's lines once all its frames are written, null if it failed.</summary>
    private static string[] Exported(Func<bool> isOk, Func<float> progress, string bvh)
    {
        // Polls every 20 ms for up to 20 s, returning as soon as IsExportOk turns false or the
        // file is complete.
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 20000)
        {
            if (!isOk())
            {
                return null;
            }
            if (progress() >= 1 && File.Exists(bvh))
            {
                string text = File.ReadAllText(bvh);
                string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                int motion = Array.IndexOf(lines, "MOTION");
                // Complete means the text ends in a newline, MOTION is present, and the data lines
                // after MOTION, "Frames:" and "Frame Time:" number what "Frames: " (8 characters)
                // states. For example, with MOTION at 100, Frames: 2 and 106 split lines (the last
                // one empty), 106 - 1 - 103 = 2.
                if (text.EndsWith("\n") && motion > 0 && lines.Length - 1 - (motion + 3) == int.Parse(lines[motion + 1].Substring(8)))
                {
                    // Drops the empty element that the final newline leaves after splitting.
                    return lines.Take(lines.Length - 1).ToArray();
                }
            }
            Thread.Sleep(20);
        }
        throw new TimeoutException("export did not end");
    }

    /// <summary>Checks a BVH against its recording: joints, channels per frame, frame count and frame time.</summary>
    private static void Check(string[] bvh, string[] joints, int ends, double[][] record, int head, double frequency)
    {
        // Joint names in file order, taken from the ROOT and JOINT lines.
        Assert.Equal(joints, bvh.Where(l => l.TrimStart().StartsWith("ROOT ") || l.TrimStart().StartsWith("JOINT "))
            .Select(l => l.Trim().Split(' ')[1]));
        Assert.Equal(ends, bvh.Count(l => l.Trim() == "End Site"));
        // The CHANNELS counts summed give the numbers each frame line must hold.
        int channels = bvh.Where(l => l.TrimStart().StartsWith("CHANNELS ")).Sum(l => int.Parse(l.Trim().Split(' ')[1]));
        int motion = Array.IndexOf(bvh, "MOTION");
        // head is the count of header lines before the frames: 2 for gloves, 3 for the suit.
        int frames = record.Length - head;
        Assert.Equal("Frames: " + frames, bvh[motion + 1]);
        // The frame time is formatted to four decimals; 60 Hz gives 0.0167.
        Assert.Equal("Frame Time: " + (1.0 / frequency).ToString("f4"), bvh[motion + 2]);
        Assert.Equal(frames, bvh.Length - motion - 3);
        Assert.All(bvh.Skip(motion + 3), l => Assert.Equal(channels, l.Split(' ').Length));
    }

    [Fact]
    public void RecordingsHoldTheModelAndTheStreamedFrames()
    {
        double[][] hand = Numbers(records.Hand);
        // Glove layout: 32 nodes × 3 numbers, then one rate value, then frames of 6 + 32 × 4 = 134
        // numbers each. For two seconds of recording, the frame count must lie between one and 2.5
        // times the rate.
        Assert.Equal(32 * 3, hand[0].Length);
        Assert.Equal(records.HandFrequency, hand[1].Single());
        Assert.InRange(hand.Length - 2, records.HandFrequency, 2.5 * records.HandFrequency);
        Assert.All(hand.Skip(2), f => Assert.Equal(6 + 32 * 4, f.Length));
        // The first and last frames must differ, so motion was recorded.
        Assert.NotEqual(hand[2], hand[hand.Length - 1]);

        double[][] body = Numbers(records.Body);
        // Suit layout: 21 nodes × 3, then 5 ends × 3, then the rate, then frames of 3 + 21 × 4 =
        // 87 numbers.
        Assert.Equal(21 * 3, body[0].Length);
        Assert.Equal(5 * 3, body[1].Length);
        Assert.Equal(records.BodyFrequency, body[2].Single());
        Assert.InRange(body.Length - 3, records.BodyFrequency, 2.5 * records.BodyFrequency);
        Assert.All(body.Skip(3), f => Assert.Equal(3 + 21 * 4, f.Length));
        Assert.NotEqual(body[3], body[body.Length - 1]);
    }

    [Fact]
    public void HandRecordingExportsToBvh()
    {
        var export = new ExportHandBvh();
        string folder = ExportHandBvh.SelectDefaultExportFolderPath(), name = ExportHandBvh.SelectDefaultExportFileName();
        string bvh = folder + "/" + name + ".bvh";
        Assert.True(export.Export(records.Hand, folder, name));
        string[] lines = Exported(() => export.IsExportOk, () => export.ExportProgress, bvh);
        File.Delete(bvh);
        Assert.NotNull(lines);
        // Root plus 20 joints per side, 41 names in all; each hand adds 5 End Sites, 10 in total.
        var joints = new[] { "Root" }.Concat(new[] { "Right", "Left" }.SelectMany(side => new[]
        {
            "Hand", "Finger00", "Finger01", "Finger02", "Finger1", "Finger10", "Finger11", "Finger12",
            "Finger2", "Finger20", "Finger21", "Finger22", "Finger3", "Finger30", "Finger31", "Finger32",
            "Finger4", "Finger40", "Finger41", "Finger42",
        }.Select(j => side + j)));
        Check(lines, joints.ToArray(), 10, Numbers(records.Hand), 2, records.HandFrequency);
    }

    [Fact]
    public void BodyRecordingExportsToBvh()
    {
        var export = new ExportBodyBvh();
        string bvh = records.Folder + "/walk.bvh";
        Assert.True(export.Export(records.Body, records.Folder, "walk"));
        string[] lines = Exported(() => export.IsExportOk, () => export.ExportProgress, bvh);
        Assert.NotNull(lines);
        string[] joints =
        {
            "Hips", "RightUpperLeg", "RightLowerLeg", "RightFoot", "LeftUpperLeg", "LeftLowerLeg", "LeftFoot",
            "Spine", "Spine1", "Spine2", "Spine3", "Neck", "Head", "RightShoulder", "RightUpperArm", "RightLowerArm",
            "RightHand", "LeftShoulder", "LeftUpperArm", "LeftLowerArm", "LeftHand",
        };
        Check(lines, joints, 5, Numbers(records.Body), 3, records.BodyFrequency);
        // the model's right thigh: 0.1 m to the right of the hips and 0.05 m down (BVH: y up, z right, cm)
        Assert.Equal("    OFFSET 0.0000 -5.0000 10.0000", lines[Array.IndexOf(lines, "  JOINT RightUpperLeg") + 2]);
    }

    [Fact]
    public void ExportCancelStopsAnExport()
    {
        // a long recording: the suit's frames over and over
        string[] body = File.ReadAllLines(records.Body);
        string path = records.Folder + "/long.mt";
        // Keeps the three header lines and repeats the frames 100 times, giving an export long
        // enough to cancel partway.
        File.WriteAllLines(path, body.Take(3).Concat(Enumerable.Repeat(body.Skip(3), 100).SelectMany(f => f)));
        var export = new ExportBodyBvh();
        Assert.True(export.Export(path, records.Folder, "long"));
        var clock = Stopwatch.StartNew();
        // Waits for 5% progress, or 20 s at most, so the cancel lands while frames are still being
        // written.
        while (export.ExportProgress < 0.05f && clock.ElapsedMilliseconds < 20000)
        {
            Thread.Sleep(5);
        }
        export.ExportCancel();
        // After the cancel, IsExportOk must turn false, no BVH may remain, and progress must be
        // back at 0.
        Assert.Null(Exported(() => export.IsExportOk, () => export.ExportProgress, records.Folder + "/long.bvh"));
        Assert.False(File.Exists(records.Folder + "/long.bvh"));
        Assert.Equal(0, export.ExportProgress);
    }

    [Fact]
    public void ARecordingOfTheOtherKindIsRefused()
    {
        var body = new ExportBodyBvh();
        // Export accepts the call and returns true; the refusal shows up later as IsExportOk
        // turning false, with no BVH file written for either exporter.
        Assert.True(body.Export(records.Hand, records.Folder, "handAsBody"));
        Assert.Null(Exported(() => body.IsExportOk, () => body.ExportProgress, records.Folder + "/handAsBody.bvh"));
        var hand = new ExportHandBvh();
        Assert.True(hand.Export(records.Body, records.Folder, "bodyAsHand"));
        Assert.Null(Exported(() => hand.IsExportOk, () => hand.ExportProgress, records.Folder + "/bodyAsHand.bvh"));
        Assert.Empty(Directory.GetFiles(records.Folder, "*.bvh"));
    }

    /// <summary>Exports a recording into the records folder with the export thread under a culture, returning the BVH's lines.</summary>
    private string[] ExportUnder(CultureInfo culture, string record, bool hand, string name)
    {
        string bvh = records.Folder + "/" + name + ".bvh";
        // DefaultThreadCurrentCulture sets the culture of threads that have none set explicitly.
        // It is reset to null in finally so that later tests run under the default culture again,
        // and the BVH is deleted whether or not the export succeeded.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        try
        {
            if (hand)
            {
                var export = new ExportHandBvh();
                Assert.True(export.Export(record, records.Folder, name));
                return Exported(() => export.IsExportOk, () => export.ExportProgress, bvh);
            }
            var body = new ExportBodyBvh();
            Assert.True(body.Export(record, records.Folder, name));
            return Exported(() => body.IsExportOk, () => body.ExportProgress, bvh);
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = null;
            File.Delete(bvh);
        }
    }

    [Fact]
    public void BvhKeepsDecimalPointsUnderACommaLocale()
    {
        foreach (string record in new[] { records.Hand, records.Body })
        {
            bool hand = record == records.Hand;
            // A null culture leaves the default unchanged.
            string[] plain = ExportUnder(null, record, hand, "plain");
            Assert.NotNull(plain);
            // under a comma locale the SDK records with decimal commas and reads them back so
            string comma = records.Folder + "/comma.mt";
            // Turns every point into a comma. The two exports must then give identical lines, so
            // the BVH keeps decimal points under de-DE.
            File.WriteAllText(comma, File.ReadAllText(record).Replace('.', ','));
            Assert.Equal(plain, ExportUnder(new CultureInfo("de-DE"), comma, hand, "comma"));
        }
    }
}
