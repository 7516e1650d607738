using System;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>
/// The calibration algorithms on synthetic sensors: a wearer turned by a heading holds the calibration pose, each
/// sensor sits on its bone with a known mounting (sensor ⊗ mounting = bone); the algorithm must give the mountings back.
/// </summary>
public class CalibrationAlgorithmTests
{
    static readonly QuaternionAlgorithm qa = new QuaternionAlgorithm();
    static readonly double[] Default = { -0.0009, 0.0008, 0.7583, -0.6519 };

    static double[] Euler(double yaw, double pitch, double roll)
    {
        double[] q = new double[4];
        // "ZYX" order: the first argument is the yaw about z, then the pitch, then the roll.
        qa.EulerToQuaternion(new double[] { yaw, pitch, roll }, ref q, "ZYX");
        return q;
    }

    static double[] Mul(params double[][] q)
    {
        double[] r = q[0];
        for (int i = 1; i < q.Length; i++)
        {
            r = qa.QuaternionMultiply(r, q[i]);
        }
        return r;
    }

    // some mounting of sensor i: the factory one turned differently for each sensor
    static double[] Mounting(int i)
    {
        // Every sensor is turned differently: i = 0 gives (-100, -60, 0), i = 1 gives (-71, -47,
        // 41).
        return Mul(Euler(29 * i - 100, 13 * i - 60, 41 * i), Default);
    }

    static double[] Sensor(double[] bone, double[] mounting)
    {
        // Since sensor ⊗ mounting = bone, sensor = bone ⊗ mounting⁻¹.
        return Mul(bone, qa.QuaternionInverse(mounting));
    }

    static void Same(double[] expected, double[] actual)
    {
        double dot = 0;
        for (int j = 0; j < 4; j++)
        {
            dot += expected[j] * actual[j];
        }
        // |dot| is used because q and -q are the same rotation. 0.9999 allows about 1.6° (2·acos
        // 0.9999).
        Assert.True(Math.Abs(dot) > 0.9999, string.Join(" ", expected) + " <> " + string.Join(" ", actual));
    }

    // the A-pose relative to the T-pose: arms (sensors 11-13, 15-17) hang down, palms inwards
    static double[] APoseBone(int i)
    {
        // Sensor 14 and all sensors below 11 keep the T-pose orientation.
        return i >= 11 && i <= 13 ? Euler(0, 90, 0) : i >= 15 ? Euler(0, -90, 0) : Euler(0, 0, 0);
    }

    [Fact]
    public void BodyAPoseHeadingFromHips()
    {
        double[] heading = Euler(37, 0, 0);
        double[][] mounting = new double[18][];
        double[][] sensors = new double[18][];
        for (int i = 0; i < 18; i++)
        {
            mounting[i] = Mounting(i);
            sensors[i] = Sensor(Mul(heading, APoseBone(i)), mounting[i]);
        }
        // the hips sensor strapped on the back of the pelvis, turned about its own z axis
        mounting[0] = Mul(Euler(25, 0, 0), Default);
        sensors[0] = Sensor(heading, mounting[0]);

        double[][] s2b = new QuatCalibrationAlgorithm1().ObtainQuaternionS2B(sensors);

        for (int i = 0; i < 18; i++)
        {
            Same(mounting[i], s2b[i]);
        }
    }

    [Fact]
    public void BodySecondPoseHeadingFromReferenceTurn()
    {
        double[] heading = Euler(-123, 0, 0);
        double[][] mounting = new double[18][];
        double[][] pose1 = new double[18][];
        double[][] pose2 = new double[18][];
        for (int i = 0; i < 18; i++)
        {
            mounting[i] = Mounting(i);
            pose1[i] = Sensor(Mul(heading, APoseBone(i)), mounting[i]);
            pose2[i] = pose1[i];
        }
        // second pose: the right forearm (12) raised forward to the horizontal
        pose2[12] = Sensor(Mul(heading, Euler(0, 0, 90), APoseBone(12)), mounting[12]);

        double[][] s2b = new QuatCalibrationAlgorithm2().ObtainQuaternionS2B(pose1, pose2, 12);

        for (int i = 0; i < 18; i++)
        {
            Same(mounting[i], s2b[i]);
        }
    }

    [Fact]
    public void HandFlatGivesMountingsAndPalmHeading()
    {
        for (byte hand = 0; hand < 2; hand++)
        {
            double[] heading = Euler(hand == 0 ? 64 : -20, 0, 0);
            // palm sensor: x to the fingers (the model's left hand points -x), tilted on the back of the hand
            double[][] mounting = new double[6][];
            mounting[0] = Mul(Euler(180 * hand, 0, 0), Euler(0, 0, 10), Euler(0, 15, 0));
            double[][] sensors = new double[6][];
            sensors[0] = Sensor(heading, mounting[0]);
            // Finger bones are flat, so each of them is just the heading.
            for (int i = 1; i < 6; i++)
            {
                mounting[i] = Mounting(i);
                sensors[i] = Sensor(heading, mounting[i]);
            }
            double[][] s2b = null;
            double[][] quat_b0n = null;

            Assert.True(new QuatCalibrationAlgorithm_Hand().ObtainQuaternionS2B(sensors, hand, ref s2b, ref quat_b0n));

            for (int i = 0; i < 6; i++)
            {
                Same(mounting[i], s2b[i]);
            }
            Assert.Single(quat_b0n);
            // The single heading the algorithm returns is the inverse of the wearer's heading.
            Same(qa.QuaternionInverse(heading), quat_b0n[0]);
        }
    }
}
