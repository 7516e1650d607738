using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>
/// Calibration of the gloves and the suit through HandsMocapForUnity / BodyMocapForUnity with the stand-ins, whose
/// simulated wearer holds the calibration poses; the result is kept in CQ*.xml in the current directory.
/// </summary>
public class CalibrationTests : InTempFolder
{
    [Fact]
    public void SuitCalibrationModesFollowTheWearerWhateverTheMounting()
    {
        // the suit stand-in's wearer (stubs/SuitDevice/Wearer.cs) faces +y and, from each motion stream start,
        // holds the A-pose, then the second pose (right elbow bent 90°, right thigh raised level)
        double[][] aPose = Pose(false);
        double[][] secondPose = Pose(true);
        foreach (string mounting in new[] { "0", "1" })
        {
            using (var d = new Devices("S", "MOUNTING=" + mounting))
            {
                var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
                double[][] latest = null;
                body.motionEvent.LoadEvent(e => latest = ((ZalviLio.mocapData)e).NodesQuaternion);
                // Mode 0 runs with both mountings. Mode 1 runs only with mounting 0 and mode 2
                // only with mounting 1.
                foreach (byte mode in new byte[] { 0, (byte)(mounting == "0" ? 1 : 2) })
                {
                    // Deleted first, so File.Exists afterwards proves this calibration wrote the
                    // file.
                    File.Delete("CQ.xml");
                    Assert.True(body.Connect());
                    Assert.True(body.CalibrationStart(mode));
                    // Refused during calibration. It is accepted after a cancel and without a
                    // connection.
                    Assert.False(body.SetCalibrationMotionDegree(0.5f));
                    // State 3 is done. 15 s leaves room for the script's 8 s of poses.
                    Assert.True(Devices.WaitFor(() => body.CalibrationState()[0] == 3, 15000), "mode " + mode + " never done");
                    Assert.True(File.Exists("CQ.xml"));
                    // Leaves time for a frame computed with the new calibration to arrive.
                    Thread.Sleep(100);
                    // Mode 0 should end showing the A-pose; the other modes should end showing the
                    // second pose.
                    Same(mode == 0 ? aPose : secondPose, latest, "mode " + mode + ", mounting " + mounting);
                    body.DisConnect();
                }
                Assert.Contains("S cmd f0", d.Log);
                if (mounting == "1")
                {
                    // a new instance reads CQ.xml back: the A-pose at the next stream start; without it, not
                    foreach (bool keep in new[] { true, false })
                    {
                        if (!keep)
                        {
                            File.Delete("CQ.xml");
                        }
                        var again = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
                        latest = null;
                        again.motionEvent.LoadEvent(e => latest = ((ZalviLio.mocapData)e).NodesQuaternion);
                        Assert.True(again.Connect());
                        Assert.True(Devices.WaitFor(() => latest != null, 2000));
                        // The wearer restarts in the A-pose, so only the read-back calibration
                        // shows it within 3°.
                        Assert.Equal(keep, Close(aPose, latest));
                        again.DisConnect();
                    }
                }
            }
        }
    }

    [Fact]
    public void SuitCalibrationCancelledStopsAndBackToOriginRecentres()
    {
        using (var d = new Devices("S"))
        {
            var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
            var hips = new List<double[]>();
            body.motionEvent.LoadEvent(e =>
            {
                lock (hips)
                {
                    hips.Add(((ZalviLio.mocapData)e).NodesPosition[0]);
                }
            });
            Assert.True(body.Connect());
            Assert.True(body.CalibrationStart(0));
            Thread.Sleep(500);
            body.CalibrationCancel();
            // Long enough for a calibration that was not cancelled to have gone on. Nothing must
            // be written and 0xF0 must not be sent.
            Thread.Sleep(3500);
            Assert.Equal(new double[] { 0, 0 }, body.CalibrationState());
            Assert.False(File.Exists("CQ.xml"));
            Assert.DoesNotContain("S cmd f0", d.Log);
            Assert.True(body.SetCalibrationMotionDegree(0.5f));

            // the wearer walks 8 s into its script and the hips leave the origin; BackToOrigin brings them back at once
            Thread.Sleep(5000);
            lock (hips)
            {
                Assert.True(Horizontal(hips[hips.Count - 1]) > 0.3, "hips at " + string.Join(" ", hips[hips.Count - 1]));
                hips.Clear();
            }
            body.BackToOrigin();
            Thread.Sleep(100);
            lock (hips)
            {
                // The minimum of the first three frames, so a frame already under way before
                // BackToOrigin does not fail the test.
                Assert.True(hips.Take(3).Min(p => Horizontal(p)) < 0.1, "hips at " + string.Join(" ", hips[0]));
            }
            body.DisConnect();
        }
    }

    [Fact]
    public void GloveCalibrationFollowsTheHandWhateverTheMounting()
    {
        // the glove stand-in's hand (stubs/GloveDevice) is flat while raw frames are asked for and 2 s after motion
        // frames resume, then holds the OK pose (thumb turned in, index bent) for 3 s
        double[][][] okPose = null;
        foreach (string mounting in new[] { "0", "1" })
        {
            // Deleted for each mounting, so the Exists check covers this run only.
            File.Delete("CQ_HR.xml");
            File.Delete("CQ_HL.xml");
            using (var d = new Devices("R L", "MOUNTING=" + mounting))
            {
                var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
                GarreVik.mocapData latest = null;
                hands.motionEvent.LoadEvent(e => latest = (GarreVik.mocapData)e);
                Assert.Equal(2, hands.Connect());
                Assert.True(hands.CalibrationStart(0));
                Assert.True(Devices.WaitFor(() => hands.CalibrationState()[0] == 3, 10000), "never done");
                Assert.True(File.Exists("CQ_HR.xml") && File.Exists("CQ_HL.xml"));
                Thread.Sleep(300);
                Assert.True(Close(Flat(16), latest.NodesQuaternion_R) && Close(Flat(16), latest.NodesQuaternion_L), "flat hands");
                Thread.Sleep(3000);
                double[][][] ok = { latest.NodesQuaternion_R, latest.NodesQuaternion_L };
                Assert.False(Close(Flat(16), ok[0]));
                // The OK pose from mounting 0 must match mounting 1, so the result does not depend
                // on the mounting.
                if (okPose != null)
                {
                    Same(okPose[0], ok[0], "right OK pose");
                    Same(okPose[1], ok[1], "left OK pose");
                }
                okPose = ok;
                hands.DisConnect();

                // a new instance reads the files back; its calibration cancelled, the hand is flat again, then the OK
                // pose; a fast calibration while flat writes the files again and changes nothing
                DateTime written = File.GetLastWriteTimeUtc("CQ_HR.xml");
                var again = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
                again.motionEvent.LoadEvent(e => latest = (GarreVik.mocapData)e);
                Assert.Equal(2, again.Connect());
                Assert.True(again.CalibrationStart(0));
                Thread.Sleep(300);
                again.CalibrationCancel();
                Thread.Sleep(1000);
                Assert.True(Close(Flat(16), latest.NodesQuaternion_R) && Close(Flat(16), latest.NodesQuaternion_L), "flat hands, files read back");
                Assert.Equal(new double[] { 0, 0 }, again.CalibrationState());
                Assert.Equal(written, File.GetLastWriteTimeUtc("CQ_HR.xml"));
                again.FastCalibration(2);
                // FastCalibration must rewrite both files within 1 s.
                Assert.True(Devices.WaitFor(() => File.GetLastWriteTimeUtc("CQ_HR.xml") > written && File.GetLastWriteTimeUtc("CQ_HL.xml") > written, 1000));
                Thread.Sleep(2000);
                Same(ok[0], latest.NodesQuaternion_R, "right OK pose after fast calibration");
                Same(ok[1], latest.NodesQuaternion_L, "left OK pose after fast calibration");
                again.DisConnect();
            }
        }
    }

    [Fact]
    public void WithoutConnectionNoCalibrationAndMotionDegreeClamped()
    {
        var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
        var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
        Assert.False(hands.CalibrationStart(0));
        Assert.False(body.CalibrationStart(0));

        var hand = new HandMocapForUnity(HandModel.Right);
        object[] processing = { Field(body, "dp"), Field(hand, "dp_h") };
        Assert.True(body.SetCalibrationMotionDegree(7));
        Assert.True(hand.SetCalibrationMotionDegree(7));
        // 7 is clamped to 1, and -2 to 0 below.
        Assert.All(processing, p => Assert.Equal(1f, Field(p, "calibrationMotionDegree")));
        Assert.True(body.SetCalibrationMotionDegree(-2));
        Assert.True(hand.SetCalibrationMotionDegree(-2));
        Assert.All(processing, p => Assert.Equal(0f, Field(p, "calibrationMotionDegree")));
    }

    // The 21 body node orientations of the A-pose (arms hanging, palms in) or of the wearer's second pose.
    private static double[][] Pose(bool second)
    {
        double h = Math.Sqrt(0.5);
        double[][] pose = new double[21][];
        for (int i = 0; i < 21; i++)
        {
            // h = √0.5 = cos 45° = sin 45°, which gives 90° about y. Nodes 14-16 (right arm) turn
            // +90° and 18-20 turn -90°. The shoulders, 13 and 17, stay in the T-pose.
            pose[i] = i >= 14 && i <= 16 ? new[] { h, 0, h, 0 } : i >= 18 ? new[] { h, 0, -h, 0 } : new double[] { 1, 0, 0, 0 };
        }
        if (second)
        {
            pose[1] = new[] { h, h, 0, 0 };                 // right thigh level, forward
            pose[15] = new[] { 0.5, 0.5, 0.5, 0.5 };        // right forearm and hand level, forward: Rx(90) ⊗ Ry(90)
            pose[16] = pose[15];
        }
        return pose;
    }

    private static double[][] Flat(int n)
    {
        double[][] pose = new double[n][];
        for (int i = 0; i < n; i++)
        {
            pose[i] = new double[] { 1, 0, 0, 0 };
        }
        return pose;
    }

    // The horizontal distance of a geography position from the origin.
    private static double Horizontal(double[] p)
    {
        return Math.Sqrt(p[0] * p[0] + p[1] * p[1]);
    }

    // Whether every quaternion of b is within 3° of a's.
    private static bool Close(double[][] a, double[][] b)
    {
        for (int i = 0; i < a.Length; i++)
        {
            if (Angle(a[i], b[i]) > 3)
            {
                return false;
            }
        }
        return true;
    }

    private static void Same(double[][] expected, double[][] actual, string what)
    {
        for (int i = 0; i < expected.Length; i++)
        {
            Assert.True(Angle(expected[i], actual[i]) < 3, what + ": node " + i + " " + string.Join(" ", actual[i]));
        }
    }

    // The angle (degrees) between two orientations.
    private static double Angle(double[] a, double[] b)
    {
        double dot = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
        // |dot| treats q and -q alike. Min(1, …) stops rounding above 1 from making Acos give NaN.
        // A dot of 0.9997 gives about 2.8°.
        return 2 * Math.Acos(Math.Min(1, Math.Abs(dot))) * 180 / Math.PI;
    }

    private static object Field(object o, string name)
    {
        // Reads a private instance field by name. A renamed field gives null here and then a
        // NullReferenceException.
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
}
