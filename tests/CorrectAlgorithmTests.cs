/*
 * Feeds synthetic magnetometer and gyroscope samples to CorrectAlgorithm and checks the parameters
 * it fits. Samples distorts a known field by the offset o and the per-axis scale s, so the fit
 * must give back o and s.
 */
using System;
using System.Collections.Generic;
using GarreVik;
using Xunit;

public class CorrectAlgorithmTests
{
    static readonly double[] o = { 0.3, -0.2, 0.15 };
    static readonly double[] s = { 1.15, 0.9, 0.95 };

    /// <summary>Field of 0.5 turned through n directions, distorted so that (m - o)·s is the true field.</summary>
    static List<double[]> Samples(int n, bool flat = false, double zLow = -1)
    {
        // The fixed seed keeps the noise, at most ±0.0015 per axis, the same on every run.
        var r = new Random(1);
        var list = new List<double[]>();
        for (int k = 0; k < n; k++)
        {
            // z steps evenly from 1 down to zLow at sample midpoints while the angle advances by
            // the golden angle, spreading points over the sphere. With flat set, every point lies
            // on the equator instead.
            double z = flat ? 0 : 1 - (1 - zLow) * (k + 0.5) / n;
            double a = k * 2.399963;
            double q = Math.Sqrt(1 - z * z);
            double[] t = { q * Math.Cos(a), q * Math.Sin(a), z };
            var m = new double[3];
            for (int j = 0; j < 3; j++)
            {
                // Applies the distortion that (m − o)·s undoes, leaving 0.5·t plus scaled noise.
                m[j] = 0.5 * t[j] / s[j] + o[j] + (r.NextDouble() - 0.5) * 0.003;
            }
            list.Add(m);
        }
        return list;
    }

    [Fact]
    public void EllipsoidRecovered()
    {
        var frames = new List<double[][]>();
        foreach (var m in Samples(300))
        {
            frames.Add(new[] { m, new double[] { 0.1, 0.2, 0.3 } });
        }
        double[][] p = null;
        // Node 1 is flagged 0 and gets neutral parameters: offsets 0 and scales 1.
        Assert.True(CorrectAlgorithm.MagCorrect_Nodes(frames, new byte[] { 1, 0 }, ref p));
        for (int j = 0; j < 3; j++)
        {
            // p holds three offsets and then three scales, matched to 2 decimals.
            Assert.Equal(o[j], p[0][j], 2);
            Assert.Equal(s[j], p[0][j + 3], 2);
        }
        Assert.Equal(new double[] { 0, 0, 0, 1, 1, 1 }, p[1]);
    }

    [Fact]
    public void TooFewOrFlatSamplesFail()
    {
        double[] p = null;
        // Ten samples fail and leave p neutral.
        Assert.False(CorrectAlgorithm.MagCorrect_1Node(Samples(10), ref p));
        Assert.Equal(new double[] { 0, 0, 0, 1, 1, 1 }, p);
        Assert.False(CorrectAlgorithm.MagCorrect_1Node(Samples(300, true), ref p));
        // a cap above the centre, its pole read 1% long: a quarter of the sphere's span along z
        var cap = Samples(300, false, 0.5);
        cap.Add(new[] { o[0], o[1], o[2] + 1.01 * 0.5 / s[2] });
        Assert.False(CorrectAlgorithm.MagCorrect_1Node(cap, ref p));
    }

    [Fact]
    public void GyroOffsetMustExplainStillSamples()
    {
        var w = new List<double[]>();
        for (int k = 0; k < 160; k++)
        {
            w.Add(new[] { 0.02 + 0.01 * Math.Sin(k), -0.03, 0.01 });
        }
        // The accepted offset is about the negated mean of the still samples; ten times that on x
        // is rejected.
        Assert.True(CorrectAlgorithm.IsCorrectParameterOk(w, new[] { -0.02, 0.03, -0.01 }, true));
        Assert.False(CorrectAlgorithm.IsCorrectParameterOk(w, new[] { -0.2, 0.03, -0.01 }, true));
    }
}
