using System;
using System.Collections.Generic;

namespace GarreVik
{
    /// <summary>
    /// Magnetometer hard-iron/scale fit and gyroscope offset check used by both SDKs.
    /// </summary>
    static class CorrectAlgorithm
    {
        /// <summary>
        /// Fewest samples of one sensor that a fit accepts.
        /// </summary>
        const int minSamples = 30;
        /// <summary>
        /// Largest magnitude of a parameter: the devices take each value ×10000 as int16.
        /// </summary>
        const double maxParam = short.MaxValue / par.cpConvert;
        /// <summary>
        /// Still tolerance of the gyroscope (rad/s) and accelerometer (m/s²), as the glove's still check (DataProcessing_Hand w_allowError, a_allowError).
        /// </summary>
        const double w_allowError = 0.1;
        const double a_allowError = 0.6;

        /// <summary>
        /// Fits one sensor's magnetometer samples {x, y, z}: p = {ox, oy, oz, sx, sy, sz} so that (m - o)·s lies on a sphere,
        /// mean scale 1. Returns false, p = {0, 0, 0, 1, 1, 1}, if the samples are too few or do not span an ellipsoid.
        /// </summary>
        public static bool MagCorrect_1Node(List<double[]> xyz, ref double[] p)
        {
            p = FitEllipsoid(xyz);
            if (p == null)
            {
                p = new double[] { 0, 0, 0, 1, 1, 1 };
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fits every sensor of the frames (frames[k][i] = {x, y, z} of sensor i); sensors with valid[i] == 0 or that cannot be
        /// fitted get {0, 0, 0, 1, 1, 1}. Returns whether at least one sensor was fitted.
        /// </summary>
        public static bool MagCorrect_Nodes(List<double[][]> frames, byte[] valid, ref double[][] p)
        {
            // With no frames the sensor count falls back to valid.Length. A null valid, or an
            // index past its end, counts as valid.
            int n = frames.Count > 0 ? frames[0].Length : valid.Length;
            p = new double[n][];
            bool any = false;
            // Reused for every sensor; it holds references to the frames' arrays, not copies.
            List<double[]> xyz = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                xyz.Clear();
                if (valid == null || i >= valid.Length || valid[i] != 0)
                {
                    foreach (double[][] f in frames)
                    {
                        // a sensor that sends nothing reads 0, 0, 0
                        if (f[i][0] != 0 || f[i][1] != 0 || f[i][2] != 0)
                        {
                            xyz.Add(f[i]);
                        }
                    }
                }
                // |= always evaluates the call, so every p[i] is filled even after one fit
                // succeeded.
                any |= MagCorrect_1Node(xyz, ref p[i]);
            }
            return any;
        }

        /// <summary>
        /// Whether the offset explains the still samples w: for a gyroscope (isGyr) the mean of |w + offset| per axis stays within
        /// the still tolerance, for an accelerometer the mean | |w + offset| - g | does.
        /// </summary>
        public static bool IsCorrectParameterOk(List<double[]> w, double[] offset, bool isGyr)
        {
            if (w.Count == 0)
            {
                return false;
            }
            double[] e = new double[3];
            foreach (double[] s in w)
            {
                double[] c = { s[0] + offset[0], s[1] + offset[1], s[2] + offset[2] };
                if (isGyr)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // Dividing each term by the count builds the mean as it goes. For example,
                        // samples of -0.05 with offset 0.05 give 0 on that axis.
                        e[j] += Math.Abs(c[j]) / w.Count;
                    }
                }
                else
                {
                    // Only e[0] is used for the accelerometer; e[1] and e[2] stay 0 and always
                    // pass the test.
                    e[0] += Math.Abs(Math.Sqrt(c[0] * c[0] + c[1] * c[1] + c[2] * c[2]) - par.G) / w.Count;
                }
            }
            double tol = isGyr ? w_allowError : a_allowError;
            return e[0] < tol && e[1] < tol && e[2] < tol;
        }

        /// <summary>
        /// Least-squares axis-aligned ellipsoid A x² + B y² + C z² + D x + E y + F z = 1 through the samples, centred on their
        /// mean and scaled to unit spread; null when it cannot be fitted or a parameter is out of the device's range.
        /// </summary>
        static double[] FitEllipsoid(List<double[]> xyz)
        {
            int n = xyz.Count;
            if (n < minSamples)
            {
                return null;
            }
            double[] mean = new double[3];
            foreach (double[] m in xyz)
            {
                for (int j = 0; j < 3; j++)
                {
                    mean[j] += m[j] / n;
                }
            }
            // Centring and dividing by the RMS distance from the mean keeps the normal equations
            // near unit range, whatever the sensor's units.
            double spread = 0;
            foreach (double[] m in xyz)
            {
                for (int j = 0; j < 3; j++)
                {
                    spread += (m[j] - mean[j]) * (m[j] - mean[j]) / n;
                }
            }
            spread = Math.Sqrt(spread);
            // Identical samples give spread 0, which would divide by zero below.
            if (spread <= 0)
            {
                return null;
            }

            // normal equations N·a = b of the rows (x², y², z², x, y, z) = 1
            double[,] N = new double[6, 7];
            double[] r = new double[6];
            foreach (double[] m in xyz)
            {
                for (int j = 0; j < 3; j++)
                {
                    double u = (m[j] - mean[j]) / spread;
                    r[j] = u * u;
                    r[j + 3] = u;
                }
                for (int j = 0; j < 6; j++)
                {
                    for (int k = 0; k < 6; k++)
                    {
                        N[j, k] += r[j] * r[k];
                    }
                    N[j, 6] += r[j];
                }
            }
            double[] a = Solve(N);
            // A, B and C must all be positive for an ellipsoid; otherwise the surface is a
            // hyperboloid or degenerate.
            if (a == null || a[0] <= 0 || a[1] <= 0 || a[2] <= 0)
            {
                return null;
            }

            // (u - c)ᵀ diag(A, B, C) (u - c) = 1 + Σ A c², c = -D / 2A
            double rr = 1;
            double[] p = new double[6];
            double sMean = 0;
            for (int j = 0; j < 3; j++)
            {
                double c = -a[j + 3] / (2 * a[j]);
                rr += a[j] * c * c;
                // Centre back in sensor units: mean + c·spread.
                p[j] = mean[j] + c * spread;
                p[j + 3] = Math.Sqrt(a[j]);
                sMean += p[j + 3] / 3;
            }
            // The scales are divided by their mean. A, B, C = 4, 1, 1 give roots 2, 1, 1 with mean
            // 4/3, so s = 1.5, 0.75, 0.75.
            for (int j = 0; j < 3; j++)
            {
                p[j + 3] /= sMean;
            }
            // the samples must lie on the ellipsoid (mean radial error under 10%) and span at least half of it on every axis
            double err = 0;
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (double[] m in xyz)
            {
                double d = 0;
                for (int j = 0; j < 3; j++)
                {
                    // Maps the sample onto the fit's unit sphere: sMean·s restores √A and √rr
                    // normalises the right side, so an exact fit gives d = 1 and a full axis spans
                    // 2.
                    double u = (m[j] - p[j]) / spread * sMean * p[j + 3] / Math.Sqrt(rr);
                    d += u * u;
                    lo[j] = Math.Min(lo[j], u);
                    hi[j] = Math.Max(hi[j], u);
                }
                err += Math.Abs(Math.Sqrt(d) - 1) / n;
            }
            if (err > 0.1 || hi[0] - lo[0] < 1 || hi[1] - lo[1] < 1 || hi[2] - lo[2] < 1)
            {
                return null;
            }
            for (int j = 0; j < 6; j++)
            {
                if (double.IsNaN(p[j]) || Math.Abs(p[j]) >= maxParam)
                {
                    return null;
                }
            }
            return p;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting of an augmented n × (n + 1) system; null when it is (nearly) singular.
        /// </summary>
        static double[] Solve(double[,] M)
        {
            // Works in place: the elimination overwrites M.
            int n = M.GetLength(0);
            // The pivot threshold is relative to the largest diagonal entry, so the singular check
            // does not depend on the size of the sums.
            double scale = 0;
            for (int i = 0; i < n; i++)
            {
                scale = Math.Max(scale, Math.Abs(M[i, i]));
            }
            for (int c = 0; c < n; c++)
            {
                int best = c;
                for (int i = c + 1; i < n; i++)
                {
                    if (Math.Abs(M[i, c]) > Math.Abs(M[best, c]))
                    {
                        best = i;
                    }
                }
                if (Math.Abs(M[best, c]) <= 1e-9 * scale)
                {
                    return null;
                }
                // The swap includes the right-hand column k = n.
                for (int k = 0; k <= n; k++)
                {
                    double t = M[c, k];
                    M[c, k] = M[best, k];
                    M[best, k] = t;
                }
                for (int i = c + 1; i < n; i++)
                {
                    double f = M[i, c] / M[c, c];
                    // Columns left of c are already zero in these rows, so the update starts at c.
                    for (int k = c; k <= n; k++)
                    {
                        M[i, k] -= f * M[c, k];
                    }
                }
            }
            double[] x = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double s = M[i, n];
                for (int k = i + 1; k < n; k++)
                {
                    s -= M[i, k] * x[k];
                }
                x[i] = s / M[i, i];
            }
            return x;
        }
    }
}
