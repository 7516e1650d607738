/*
 * Checks the SDKs' angle helpers against rotations built by hand. It covers Euler angles read back
 * from axis-angle quaternions, the Unity and geography coordinate swap, and whether a quaternion's
 * change of frame matches a change of frame for the vector it turns.
 */
using System;
using GarreVik;
using Xunit;
using ZalviLio;

public class AxisTests
{
    private static double[] AboutAxis(double degree, double x, double y, double z)
    {
        // Half the angle in radians, as a unit quaternion (w, x, y, z) needs. A 30° turn about z
        // gives (0.966, 0, 0, 0.259), which is valid only for a unit axis.
        double h = degree * Math.PI / 360;
        return new[] { Math.Cos(h), x * Math.Sin(h), y * Math.Sin(h), z * Math.Sin(h) };
    }

    private static void Near(double[] expected, double[] actual)
    {
        for (int i = 0; i < expected.Length; i++)
        {
            // Compares to 5 decimal places, walking only the length of expected.
            Assert.Equal(expected[i], actual[i], 5);
        }
    }

    // v' = q v q*, q = (w, x, y, z)
    private static double[] Rotate(double[] q, double[] v)
    {
        // Computes v + w·t + u × t with t = 2(u × v), which equals q v q* for a unit q.
        double[] u = { q[1], q[2], q[3] };
        double[] t = { 2 * (u[1] * v[2] - u[2] * v[1]), 2 * (u[2] * v[0] - u[0] * v[2]), 2 * (u[0] * v[1] - u[1] * v[0]) };
        return new[]
        {
            v[0] + q[0] * t[0] + u[1] * t[2] - u[2] * t[1],
            v[1] + q[0] * t[1] + u[2] * t[0] - u[0] * t[2],
            v[2] + q[0] * t[2] + u[0] * t[1] - u[1] * t[0],
        };
    }

    [Fact]
    public void EulerOfKnownRotations()
    {
        double[] euler = null;
        BodyMocapForUnity.Quaternion2Euler(AboutAxis(30, 0, 0, 1), ref euler);
        // The expected arrays fix the slot order: a turn about z lands first, about y second and
        // about x third.
        Near(new[] { 30.0, 0, 0 }, euler);
        HandsMocapForUnity.Quaternion2Euler(AboutAxis(-40, 1, 0, 0), ref euler);
        Near(new[] { 0, 0, -40.0 }, euler);
        BodyMocapForUnity.GetRelativeEuler(AboutAxis(30, 0, 0, 1), AboutAxis(50, 0, 0, 1), ref euler);
        // The relative angle is the second minus the first: 50 − 30 = 20.
        Near(new[] { 20.0, 0, 0 }, euler);
        HandsMocapForUnity.GetRelativeEuler(AboutAxis(10, 0, 1, 0), AboutAxis(35, 0, 1, 0), ref euler);
        Near(new[] { 0, 25.0, 0 }, euler);
    }

    [Fact]
    public void UnityGeographyRoundTrip()
    {
        float[] u = { 1f, 2f, 3f };
        double[] g = BodyMocapForUnity.CoordinateUnity2Geography(u);
        // Geography swaps y and z, so (1, 2, 3) becomes (1, 3, 2) and swaps back exactly.
        Assert.Equal(new double[] { 1, 3, 2 }, g);
        Assert.Equal(u, HandsMocapForUnity.CoordinateGeography2Unity(g));
    }

    [Fact]
    public void QuaternionChangeAgreesWithCoordinateChange()
    {
        // The axis has length 1, since 0.36 + 0.2304 + 0.4096 = 1.
        double[] q = AboutAxis(70, 0.6, -0.48, 0.64);
        double[] v = { 0.3, -1.2, 0.5 };
        double[] rotated = Rotate(q, v);

        float[] qu = BodyMocapForUnity.QuaternionGeography2Unity(q);
        float[] vu = HandsMocapForUnity.CoordinateGeography2Unity(v);
        double[] rotatedU = Rotate(Array.ConvertAll(qu, f => (double)f), Array.ConvertAll(vu, f => (double)f));
        // Rotating in geography and then converting must match converting both and rotating in
        // Unity.
        Near(Array.ConvertAll(HandsMocapForUnity.CoordinateGeography2Unity(rotated), f => (double)f), rotatedU);
    }
}
