// Stands in for the person wearing the body suit: the 18 body segments the suit's sensors sit on, the pose they are
// in over time, the fixed sensor mountings, and what each sensor feels (gravity, angular rate, the earth's field).
//
// Frame: geography, right-handed, x right, y forward (the wearer faces +y), z up. A segment's orientation is its
// rotation from the model's T-pose (identity = T-pose); a sensor's quaternion is segment ⊗ mounting.
// Device slots: 0 hips, 1 chest, 2 head, 3-5 right upper arm/forearm/hand, 6-8 left, 9-11 right thigh/shin/foot,
// 12-14 left, 15 right shoulder, 16 left shoulder, 17 spine.
// Mountings (MOUNTING=0 or 1, fixed per sensor): each sensor's y axis lies along its segment, pointing away from the
// body (hips down, chest/spine/head up, arms and shoulders outwards, thighs/shins down, feet forward), twisted about
// it and tilted 3-8° off it, differently in the two mountings; the hips sensor has z out of the back in both (tilt only).
//
// Script, in seconds since it (re)started (SuitDevice restarts it when a motion stream starts and on 0xF0):
//   0 - 3.5    A-pose, still: standing straight, arms hanging straight down at the sides (upper arm, forearm and hand
//              turned 90° down from the T-pose about the forward axis), legs straight.
//   3.5 - 4    moves into the second pose.
//   4 - 7.5    second pose, still: A-pose with the right elbow bent 90° (right forearm and hand level, pointing
//              forward) and the right knee raised (right thigh level, pointing forward; shin and foot hanging).
//   7.5 - 8    moves into walking.
//   8 -        walks on the spot (1 stride/s): hips twist and bob, legs and arms swing, elbows and knees bend, head nods.
// While raw frames are asked for (0x87) the wearer, in the A-pose, tumbles: turning about z at 0.37 turns/s and
// about x at 0.61 turns/s, so every sensor sees the field from many directions.
using System;

namespace SuitDevice
{
    /// <summary>Quaternions (w, x, y, z) as double[4].</summary>
    static class Q
    {
        /// <summary>Rotation by deg degrees about the unit axis (x, y, z).</summary>
        public static double[] Axis(double x, double y, double z, double deg)
        {
            double h = deg * Math.PI / 360;
            double s = Math.Sin(h);
            return new[] { Math.Cos(h), x * s, y * s, z * s };
        }

        /// <summary>Hamilton product a ⊗ b.</summary>
        public static double[] Mul(double[] a, double[] b)
        {
            return new[]
            {
                a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3],
                a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2],
                a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1],
                a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0],
            };
        }

        /// <summary>The inverse of a unit quaternion.</summary>
        public static double[] Conj(double[] q)
        {
            return new[] { q[0], -q[1], -q[2], -q[3] };
        }

        /// <summary>The world vector v seen in the frame that q turns into the world: q* v q.</summary>
        public static double[] ToFrame(double[] q, double[] v)
        {
            double[] r = Mul(Mul(Conj(q), new[] { 0, v[0], v[1], v[2] }), q);
            return new[] { r[1], r[2], r[3] };
        }
    }

    /// <summary>The simulated wearer and the suit's sensors on it.</summary>
    class Wearer
    {
        /// <summary>Script times (s): A-pose held, a move, second pose held.</summary>
        public const double HoldA = 3.5, Move = 0.5, Hold2 = 3.5;

        private static readonly double[] Gravity = { 0, 0, 9.8 };   // what a still accelerometer reads (m/s², up)
        private static readonly double[] Field = { 0, 0.3, -0.4 };  // earth's field (gauss): north = forward, dipping

        private readonly double[][] mounting = new double[18][];

        /// <summary>Per sensor: hard-iron offset (gauss) and per-axis scale; the magnetometer reads field / scale + offset.</summary>
        public readonly double[][] Offset = new double[18][], Scale = new double[18][];

        /// <summary>Mounting 0 or 1: two different fixed ways the sensors sit on their segments.</summary>
        public Wearer(int mountingChoice)
        {
            for (int i = 0; i < 18; i++)
            {
                // the sensor's y axis lies along its segment (pointing away from the body; hips down, chest up),
                // twisted about that axis and tilted a few degrees off it
                double[] along;
                if (i == 0 || i >= 9 && i <= 13 && i != 11)
                {
                    along = Q.Axis(1, 0, 0, -90);
                }
                else if (i >= 3 && i <= 5 || i == 15)
                {
                    along = Q.Axis(0, 0, 1, -90);
                }
                else if (i >= 6 && i <= 8 || i == 16)
                {
                    along = Q.Axis(0, 0, 1, 90);
                }
                else if (i == 11 || i == 14)
                {
                    along = new double[] { 1, 0, 0, 0 };
                }
                else
                {
                    along = Q.Axis(1, 0, 0, 90);
                }
                // the hips sensor lies flat on the back, z out of it, as the factory mounting: only its tilt differs
                double twist = i == 0 ? 180 : mountingChoice == 0 ? 37 * i + 15 : 180 - 53 * i;
                double tilt = mountingChoice == 0 ? 4 + 2 * (i % 3) : -3 - 2 * (i % 3);
                mounting[i] = Q.Mul(Q.Mul(along, Q.Axis(0, 1, 0, twist)), Q.Axis(1, 0, 0, tilt));

                Offset[i] = new[] { 0.08 * Math.Sin(1.3 * i + 0.5), 0.08 * Math.Cos(0.7 * i + 1.1), 0.08 * Math.Sin(2.1 * i + 2) };
                Scale[i] = new[] { 1 + 0.1 * Math.Sin(0.9 * i + 0.3), 1 + 0.1 * Math.Cos(1.7 * i + 0.2), 1 + 0.1 * Math.Sin(0.4 * i + 1.5) };
            }
        }

        /// <summary>The 18 sensor quaternions at script time t, or at tumbling time t.</summary>
        public double[][] Sensors(double t, bool tumbling)
        {
            double[][] s = tumbling ? Segments(new double[11], Q.Mul(Q.Axis(0, 0, 1, 360 * 0.37 * t), Q.Axis(1, 0, 0, 360 * 0.61 * t)))
                                    : Segments(Angles(t), new double[] { 1, 0, 0, 0 });
            for (int i = 0; i < 18; i++)
            {
                s[i] = Q.Mul(s[i], mounting[i]);
            }
            return s;
        }

        /// <summary>What sensor i feels, in its own frame, when it turns from q to q2 in h seconds:
        /// accelerometer (m/s²), gyroscope (rad/s), true earth field (gauss).</summary>
        public double[] Feel(double[] q, double[] q2, double h)
        {
            double[] a = Q.ToFrame(q, Gravity);
            double[] d = Q.Mul(Q.Conj(q), q2);
            double sign = d[0] < 0 ? -1 : 1;
            double[] m = Q.ToFrame(q, Field);
            return new[] { a[0], a[1], a[2], sign * 2 * d[1] / h, sign * 2 * d[2] / h, sign * 2 * d[3] / h, m[0], m[1], m[2] };
        }

        // Joint angles (degrees) at script time t: hips twist, hips bob, head nod, arm swing R/L, elbow R/L,
        // thigh lift R/L, knee bend R/L. The A-pose is all zero.
        private static double[] Angles(double t)
        {
            double[] second = { 0, 0, 0, 0, 0, 90, 0, 90, 0, 90, 0 };
            if (t < HoldA)
            {
                return new double[11];
            }
            if (t < HoldA + Move)
            {
                return Blend(new double[11], second, (t - HoldA) / Move);
            }
            if (t < HoldA + Move + Hold2)
            {
                return second;
            }
            double p = 2 * Math.PI * t;
            double[] walk =
            {
                6 * Math.Sin(p), 2 * Math.Sin(2 * p), 4 * Math.Sin(p / 2), -25 * Math.Sin(p), 25 * Math.Sin(p),
                25 + 10 * Math.Cos(p), 25 - 10 * Math.Cos(p), 25 * Math.Sin(p), -25 * Math.Sin(p),
                15 + 15 * Math.Cos(p), 15 - 15 * Math.Cos(p),
            };
            if (t < HoldA + 2 * Move + Hold2)
            {
                return Blend(second, walk, (t - HoldA - Move - Hold2) / Move);
            }
            return walk;
        }

        private static double[] Blend(double[] a, double[] b, double s)
        {
            s = s * s * (3 - 2 * s);
            double[] r = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                r[i] = a[i] + (b[i] - a[i]) * s;
            }
            return r;
        }

        // The 18 segment orientations for joint angles j, the whole body turned by root.
        private static double[][] Segments(double[] j, double[] root)
        {
            double[] hips = Q.Mul(Q.Mul(root, Q.Axis(0, 0, 1, j[0])), Q.Axis(1, 0, 0, j[1]));
            double[] chest = Q.Mul(hips, Q.Axis(0, 0, 1, -j[0]));
            double[] down = Q.Axis(0, 1, 0, 90);
            double[] forearmR = Q.Mul(Q.Mul(chest, Q.Axis(1, 0, 0, j[3] + j[5])), down);
            double[] forearmL = Q.Mul(Q.Mul(chest, Q.Axis(1, 0, 0, j[4] + j[6])), Q.Conj(down));
            double[] shinR = Q.Mul(hips, Q.Axis(1, 0, 0, j[7] - j[9]));
            double[] shinL = Q.Mul(hips, Q.Axis(1, 0, 0, j[8] - j[10]));
            return new[]
            {
                hips, chest, Q.Mul(chest, Q.Axis(1, 0, 0, j[2])),
                Q.Mul(Q.Mul(chest, Q.Axis(1, 0, 0, j[3])), down), forearmR, forearmR,
                Q.Mul(Q.Mul(chest, Q.Axis(1, 0, 0, j[4])), Q.Conj(down)), forearmL, forearmL,
                Q.Mul(hips, Q.Axis(1, 0, 0, j[7])), shinR, shinR,
                Q.Mul(hips, Q.Axis(1, 0, 0, j[8])), shinL, shinL,
                chest, chest, Q.Mul(hips, Q.Axis(0, 0, 1, -j[0] / 2)),
            };
        }
    }
}
