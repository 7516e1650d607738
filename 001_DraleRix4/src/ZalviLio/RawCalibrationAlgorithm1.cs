/*
 * Builds per-node orientation quaternions from nine-value readings, with helpers that rotate
 * readings and turn quaternions into matrices. ObtainQuaternionS2B reads one heading angle from
 * node 0 after a fixed axis remap. For each node it then derives three angles from that node's
 * first and last triples, inverts the quaternion they form and multiplies it by the shared node-0
 * heading. Fixed ±90° turns about the second axis are then applied to set node indices.
 * Quaternions are stored scalar first as [w, x, y, z], and the class keeps no state, so calls may
 * come in any order.
 */
using System;

namespace ZalviLio
{
    class RawCalibrationAlgorithm1
    {
        public RawCalibrationAlgorithm1()
        {
        }

        /// <summary>
        /// Gives each of the nodes the identity quaternion [1, 0, 0, 0]. Zero nodes yield an empty
        /// array.
        /// </summary>
        public double[][] ObtainInitialQuaternionS2B(int nodes)
        {
            double[][] initialQuaternionS2B = new double[nodes][];
            double[] data = new double[] { 1, 0, 0, 0 };
            for (int index = 0; index < nodes; index++)
            {
                // Cloned so each node owns its own array. A shared array would let a change to one
                // node's quaternion show up in all of them.
                initialQuaternionS2B[index] = Clone(data);
            }

            return initialQuaternionS2B;
        }

        public double[][] ObtainQuaternionS2B(double[] data1)
        {
            // Each node takes nine consecutive values, and integer division drops any trailing
            // remainder, so 20 values give 2 nodes. Indices 11 to 17 are written below, so fewer
            // than 18 nodes throws IndexOutOfRangeException.
            int nodes = data1.Length / 9;
            double[][] initialQuaternionS2B = new double[nodes][];
            double[] node00data = new double[9];
            for (int index = 0; index < 9; index++)
            {
                node00data[index] = data1[index];
            }

            // Only node 0's readings set this heading, and every node's result is multiplied by
            // it.
            double[] tempGeography2Bone0Q = getGeography2Bone0Quaternion(node00data);

            for (int index1 = 0; index1 < nodes; index1++)
            {
                // Values 3 to 5 of each node are not read here.
                double gx = data1[9 * index1];
                double gy = data1[9 * index1 + 1];
                double gz = data1[9 * index1 + 2];
                double mx = data1[9 * index1 + 6];
                double my = data1[9 * index1 + 7];
                double mz = data1[9 * index1 + 8];
                // z is the angle about the first axis and x the tilt, both taken from the first
                // triple.
                double z = Math.Atan2(gy, gz);
                double x = Math.Atan2(-gx, Math.Sqrt(gy * gy + gz * gz));
                // y is a heading from the last triple after the two tilts are undone. Exact zeros
                // then force angles to 0: with gy 0 and gz negative, Atan2 gives π for z, but z
                // becomes 0.
                double y = Math.Atan2(mz * Math.Sin(z) - my * Math.Cos(z), (my * Math.Sin(z) + mz * Math.Cos(z)) * Math.Sin(x) + mx * Math.Cos(x)); if (gy == 0)
                {
                    z = 0;
                }
                if (gx == 0)
                {
                    x = 0;
                }
                if (my == 0 && mz == 0)
                {
                    y = 0;
                }
                // Half-angle products combine the three angles into one scalar-first quaternion.
                // When the other angles are zero, z alone fills the first vector part, x the
                // second and y the third.
                double[] n00ToXYZQ = new double[] { (Math.Cos(0.5 * y) * Math.Cos(0.5 * x) * Math.Cos(0.5 * z) + Math.Sin(0.5 * y) * Math.Sin(0.5 * x) * Math.Sin(0.5 * z)),
                    (Math.Cos(0.5 * y) * Math.Cos(0.5 * x) * Math.Sin(0.5 * z) - Math.Sin(0.5 * y) * Math.Sin(0.5 * x) * Math.Cos(0.5 * z)),
                    (Math.Cos(0.5 * y) * Math.Sin(0.5 * x) * Math.Cos(0.5 * z) + Math.Sin(0.5 * y) * Math.Cos(0.5 * x) * Math.Sin(0.5 * z)),
                    (Math.Sin(0.5 * y) * Math.Cos(0.5 * x) * Math.Cos(0.5 * z) - Math.Cos(0.5 * y) * Math.Sin(0.5 * x) * Math.Sin(0.5 * z))
                };

                double[] n00ToXYZInverseQ = quaternionInverse(n00ToXYZQ);
                // The node's own orientation is inverted and placed on the left of the shared
                // heading. The order matters because quaternion products do not commute.
                initialQuaternionS2B[index1] = quaternionMultiply(n00ToXYZInverseQ, tempGeography2Bone0Q);
            }

            double half_pi = Math.PI * 0.5;
            // cos(π/4) with sin(π/4) on the second vector part is a 90° turn about the second
            // axis, multiplied on the right of each chosen node's quaternion.
            double[] halfPiQuaternion = new double[] { Math.Cos(0.5 * half_pi), 0.0, Math.Sin(0.5 * half_pi), 0.0 };
            initialQuaternionS2B[11] = quaternionMultiply(initialQuaternionS2B[11], halfPiQuaternion);
            initialQuaternionS2B[12] = quaternionMultiply(initialQuaternionS2B[12], halfPiQuaternion);
            initialQuaternionS2B[13] = quaternionMultiply(initialQuaternionS2B[13], halfPiQuaternion);
            // With exactly 38 nodes, indices 18 through 27 also get the +90° turn, because the
            // loop stops at 38 - 10 = 28.
            if (nodes == 38)
            {
                for (int index1 = 18; index1 < nodes - 10; index1++)
                {
                    initialQuaternionS2B[index1] = quaternionMultiply(initialQuaternionS2B[index1], halfPiQuaternion);
                }
            }

            double minus_half_pi = -Math.PI * 0.5;
            // Same axis turned -90°: w = cos(-π/4) and the second vector part is sin(-π/4).
            double[] minusHalfPiQuaternion = new double[] { Math.Cos(0.5 * minus_half_pi), 0.0, Math.Sin(0.5 * minus_half_pi), 0.0 };
            initialQuaternionS2B[15] = quaternionMultiply(initialQuaternionS2B[15], minusHalfPiQuaternion);
            initialQuaternionS2B[16] = quaternionMultiply(initialQuaternionS2B[16], minusHalfPiQuaternion);
            initialQuaternionS2B[17] = quaternionMultiply(initialQuaternionS2B[17], minusHalfPiQuaternion);
            if (nodes == 38)
            {
                // With 38 nodes, indices 28 through 37 get the -90° turn, so every index from 18
                // to 37 is turned one way or the other.
                for (int index1 = 28; index1 < nodes; index1++)
                {
                    initialQuaternionS2B[index1] = quaternionMultiply(initialQuaternionS2B[index1], minusHalfPiQuaternion);
                }
            }

            return initialQuaternionS2B;
        }

        /// <summary>
        /// Remaps node 0's first and last triples through csb, which sends (x, y, z) to (-x, -z,
        /// -y), then derives tilt and heading angles as the main loop does. Only heading c is kept,
        /// as a rotation about the third axis: [cos(c/2), 0, 0, sin(c/2)].
        /// </summary>
        private double[] getGeography2Bone0Quaternion(double[] node00data)
        {
            double[] csb = new double[] { -1, 0, 0, 0, 0, -1, 0, -1, 0 };
            double[] tempGAm1 = new double[3];
            double[] tempGAm2 = new double[3];

            tempGAm1 = Cam(csb, node00data[0], node00data[1], node00data[2]);
            tempGAm2 = Cam(csb, node00data[6], node00data[7], node00data[8]);

            double gx = tempGAm1[0];
            double gy = tempGAm1[1];
            double gz = tempGAm1[2];
            double mx = tempGAm2[0];
            double my = tempGAm2[1];
            double mz = tempGAm2[2];
            double b = Math.Atan2(gy, gz);
            double a = Math.Atan2(-gx, Math.Sqrt(gy * gy + gz * gz));
            double c = Math.Atan2(mz * Math.Sin(b) - my * Math.Cos(b), (my * Math.Sin(b) + mz * Math.Cos(b)) * Math.Sin(a) + mx * Math.Cos(a));
            double theta = 0.5 * c;

            return new double[] { (Math.Cos(theta)), 0, 0, (Math.Sin(theta)) };
        }

        /// <summary>
        /// Hamilton product with scalar first. For example, [0,1,0,0] times [0,0,1,0] gives
        /// [0,0,0,1], so i times j equals k.
        /// </summary>
        private double[] quaternionMultiply(double[] quat1, double[] quat2)
        {
            return new double[] {
                (quat1[0]*quat2[0]+(-1)*quat1[1]*quat2[1]+(-1)*quat1[2]*quat2[2]+(-1)*quat1[3]*quat2[3]),
                (quat1[1]*quat2[0]+(1)*quat1[0]*quat2[1]+(-1)*quat1[3]*quat2[2]+(1)*quat1[2]*quat2[3]),
                (quat1[2]*quat2[0]+(1)*quat1[3]*quat2[1]+(1)*quat1[0]*quat2[2]+(-1)*quat1[1]*quat2[3]),
                (quat1[3]*quat2[0]+(-1)*quat1[2]*quat2[1]+(1)*quat1[1]*quat2[2]+(1)*quat1[0]*quat2[3]),
            };
        }

        private double[] quaternionInverse(double[] quat)
        {
            double[] quatConjugate = new double[4];
            quatConjugate[0] = quat[0];
            quatConjugate[1] = -quat[1];
            quatConjugate[2] = -quat[2];
            quatConjugate[3] = -quat[3];
            // Dividing the conjugate by the squared norm also works for non-unit quaternions. An
            // all-zero input divides by zero and yields NaN entries.
            double normsquare = quat[0] * quat[0] + quat[1] * quat[1] + quat[2] * quat[2] + quat[3] * quat[3];
            return new double[] { quatConjugate[0] / normsquare, quatConjugate[1] / normsquare, quatConjugate[2] / normsquare, quatConjugate[3] / normsquare };
        }

        /// <summary>
        /// Multiplies the row-major 3×3 matrix csb by the vector (amx, amy, amz).
        /// </summary>
        private double[] Cam(double[] csb, double amx, double amy, double amz)
        {
            double[] result = new double[3];

            result[0] = csb[0] * amx + csb[1] * amy + csb[2] * amz;
            result[1] = csb[3] * amx + csb[4] * amy + csb[5] * amz;
            result[2] = csb[6] * amx + csb[7] * amy + csb[8] * amz;

            return result;
        }

        private double[] Clone(double[] a)
        {
            int n = a.Length;
            double[] copy = new double[n];
            for (int i = 0; i < n; i++)
            {
                copy[i] = a[i];
            }
            return copy;
        }

        /// <summary>
        /// Applies the row-major 3×3 matrix to each of the three triples in a nine-value reading,
        /// including the middle triple that the quaternion code skips. An identity matrix returns
        /// the values unchanged.
        /// </summary>
        public static double[] DataS2B(double[] data_9Axis, double[] SensorToBone_Matrix)
        {
            double[] data_9Axis_S2B = new double[9];
            for (int index = 0; index < 3; index++)
            {
                data_9Axis_S2B[3 * index] = SensorToBone_Matrix[0] * data_9Axis[3 * index] + SensorToBone_Matrix[1] * data_9Axis[3 * index + 1] + SensorToBone_Matrix[2] * data_9Axis[3 * index + 2];
                data_9Axis_S2B[3 * index + 1] = SensorToBone_Matrix[3] * data_9Axis[3 * index] + SensorToBone_Matrix[4] * data_9Axis[3 * index + 1] + SensorToBone_Matrix[5] * data_9Axis[3 * index + 2];
                data_9Axis_S2B[3 * index + 2] = SensorToBone_Matrix[6] * data_9Axis[3 * index] + SensorToBone_Matrix[7] * data_9Axis[3 * index + 1] + SensorToBone_Matrix[8] * data_9Axis[3 * index + 2];
            }
            return data_9Axis_S2B;
        }

        public static double[] quaternion2rotationMatrix(double[] quaternion_nb)
        {
            //返回列向量优先的旋转矩阵
            double q0 = quaternion_nb[0], q1 = quaternion_nb[1], q2 = quaternion_nb[2], q3 = quaternion_nb[3];
            double[] saveArr = new double[9];
            // Example: the identity quaternion [1, 0, 0, 0] gives 1 at positions 0, 4 and 8 and 0
            // elsewhere.
            saveArr[0] = q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3;
            saveArr[1] = 2 * (q1 * q2 + q0 * q3);
            saveArr[2] = 2 * (q1 * q3 - q0 * q2);
            saveArr[3] = 2 * (q1 * q2 - q0 * q3);
            saveArr[4] = q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3;
            saveArr[5] = 2 * (q2 * q3 + q0 * q1);
            saveArr[6] = 2 * (q1 * q3 + q0 * q2);
            saveArr[7] = 2 * (q2 * q3 - q0 * q1);
            saveArr[8] = q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3;

            return saveArr;
        }
    }
}
