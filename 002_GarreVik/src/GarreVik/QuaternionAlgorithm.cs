/*
 * Converts between Euler angles in degrees and quaternions held as four-element arrays with the
 * scalar first. It also builds direction cosine matrices, rotates three stacked 3-vectors by a
 * quaternion's matrix, and derives a child's orientation relative to a parent, either as Euler
 * angles or as a quaternion. Quaternion-to-Euler conversion, absolute or relative, goes through
 * GetCnb (with GetCbn for the parent). It then reads one matrix element with Asin for the middle
 * angle and element pairs with Atan2 for the outer two, chosen by a rotation-order string, and
 * returns false for an order it does not handle. The class has no fields, so every method depends
 * only on its arguments. Normalization and QuaternionInterp write into arrays they are given,
 * while the other helpers return new arrays.
 */
using System;

namespace GarreVik
{
    /// <summary>
    /// 静切动切算法类
    /// </summary>
    class QuaternionAlgorithm
    {
        /// <summary>
        /// Sets nothing; with no fields in the class, calls on one instance never affect each other
        /// through the instance.
        /// </summary>
        public QuaternionAlgorithm()
        {

        }

        /// <summary>
        /// 欧拉角到四元数的转换
        /// </summary>
        /// <param name="euler_RotationOrder">输入的欧拉角（角度值）</param>
        /// <param name="quaternion">输出的四元数</param>
        /// <param name="RotationOrder">输入的欧拉角的旋转顺序</param>
        /// <returns></returns>
        public bool EulerToQuaternion(double[] euler_RotationOrder, ref double[] quaternion, string RotationOrder = "ZYX")
        {
            // Angles are read in the order the rotation-order letters name them: for "ZYX", index
            // 0 is the angle about Z, 1 about Y and 2 about X. Any length other than three returns
            // false and leaves the output untouched.
            if (euler_RotationOrder.Length != 3)
            {
                return false;
            }
            // Degrees are converted to radians in a local array, so the caller's input is not
            // modified.
            double[] euler = new double[3];
            euler[0] = euler_RotationOrder[0] * Math.PI / 180;
            euler[1] = euler_RotationOrder[1] * Math.PI / 180;
            euler[2] = euler_RotationOrder[2] * Math.PI / 180;

            // Each branch builds a scalar-first quaternion [w, x, y, z] from the cosines and sines
            // of the half angles. Worked example for ZYX with (90, 0, 0): the half angle is 45°,
            // so w = cos45 = 0.7071, x = y = 0 and z = sin45 = 0.7071; all-zero angles give [1, 0,
            // 0, 0].
            if (RotationOrder == "ZYX")
            {
                quaternion = new double[]{Math.Cos(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Cos(euler[2]*0.5)+Math.Sin(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Sin(euler[2]*0.5),
                                          Math.Cos(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Sin(euler[2]*0.5)-Math.Sin(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Cos(euler[2]*0.5),
                                          Math.Cos(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Cos(euler[2]*0.5)+Math.Sin(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Sin(euler[2]*0.5),
                                          Math.Sin(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Cos(euler[2]*0.5)-Math.Cos(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Sin(euler[2]*0.5)};
            }
            else if (RotationOrder == "ZXY")
            {
                // For ZXY, euler[1] is the angle about X and euler[2] the angle about Y, so the x
                // component carries sin of the second half angle and y carries sin of the third,
                // with the signs this order requires.
                quaternion = new double[]{Math.Cos(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Cos(euler[2]*0.5)-Math.Sin(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Sin(euler[2]*0.5),
                                          Math.Cos(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Cos(euler[2]*0.5)-Math.Sin(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Sin(euler[2]*0.5),
                                          Math.Cos(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Sin(euler[2]*0.5)+Math.Sin(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Cos(euler[2]*0.5),
                                          Math.Sin(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Cos(euler[2]*0.5)+Math.Cos(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Sin(euler[2]*0.5)};
            }
            else if (RotationOrder == "YZX")
            {
                // For YZX, euler[0] is about Y, euler[1] about Z and euler[2] about X; component 2
                // carries sin of the first half angle, component 3 that of the second and
                // component 1 that of the third.
                quaternion = new double[]{Math.Cos(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Cos(euler[2]*0.5)-Math.Sin(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Sin(euler[2]*0.5),
                                          Math.Cos(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Sin(euler[2]*0.5)+Math.Sin(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Cos(euler[2]*0.5),
                                          Math.Sin(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Cos(euler[2]*0.5)+Math.Cos(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Sin(euler[2]*0.5),
                                          Math.Cos(euler[0]*0.5)*Math.Sin(euler[1]*0.5)*Math.Cos(euler[2]*0.5)-Math.Sin(euler[0]*0.5)*Math.Cos(euler[1]*0.5)*Math.Sin(euler[2]*0.5)};
            }
            else
            {
                // Only ZYX, ZXY and YZX are built here; any other string returns false with the
                // output unchanged, while QuaternionToEuler accepts six orders, so a round trip
                // works only through these three.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 四元数到欧拉角的转换
        /// </summary>
        /// <param name="quaternion">输入的四元数</param>
        /// <param name="euler_RotationOrder">输出的欧拉角</param>
        /// <param name="RotationOrder">输出的欧拉角的旋转顺序</param>
        /// <returns></returns>
        public bool QuaternionToEuler(double[] quaternion, ref double[] euler_RotationOrder, string RotationOrder = "ZYX")
        {
            // The output is allocated before the order is checked, so an unsupported order still
            // replaces the caller's array with zeros before false is returned.
            euler_RotationOrder = new double[3];
            // The quaternion is used as given; every matrix entry is quadratic in its components,
            // so a quaternion of length L scales all entries by L².
            matrix x = GetCnb(quaternion);//Cnb

            // For ZYX the middle angle comes from element (0,2) through Asin, and the outer angles
            // from Atan2 of pairs in row 0 and column 2. The first and last angles therefore lie
            // within ±180 and the middle one within [−90, 90].
            if (RotationOrder == "ZYX")//ZYX
            {
                // Rounding can push this element slightly past ±1, where Math.Asin returns NaN;
                // clamping first keeps the middle angle finite. The clamp edits only the local
                // matrix, and every branch below clamps its own Asin element the same way.
                if (x.GetElement(0, 2) > 1)
                { x.SetElement(0, 2, 1); }
                else if (x.GetElement(0, 2) < -1)
                { x.SetElement(0, 2, -1); }

                // Worked example: the quaternion [0.7071, 0, 0, 0.7071] built above gives Atan2(1,
                // 0) = 90, Asin(0) = 0 and Atan2(0, 1) = 0, recovering (90, 0, 0).
                euler_RotationOrder[0] = Math.Atan2(x.GetElement(0, 1), x.GetElement(0, 0)) * 180 / Math.PI;
                euler_RotationOrder[1] = Math.Asin(-x.GetElement(0, 2)) * 180 / Math.PI;
                euler_RotationOrder[2] = Math.Atan2(x.GetElement(1, 2), x.GetElement(2, 2)) * 180 / Math.PI;
            }
            else if (RotationOrder == "ZXY")//ZXY
            {
                // ZXY reads its middle angle (about X) from element (1,2), so that element is the
                // one clamped; the first angle uses row 1 and the last uses column 2.
                if (x.GetElement(1, 2) > 1)
                { x.SetElement(1, 2, 1); }
                else if (x.GetElement(1, 2) < -1)
                { x.SetElement(1, 2, -1); }

                euler_RotationOrder[0] = Math.Atan2(-x.GetElement(1, 0), x.GetElement(1, 1)) * 180 / Math.PI;
                euler_RotationOrder[1] = Math.Asin(x.GetElement(1, 2)) * 180 / Math.PI;
                euler_RotationOrder[2] = Math.Atan2(-x.GetElement(0, 2), x.GetElement(2, 2)) * 180 / Math.PI;
            }
            else if (RotationOrder == "XYZ")//XYZ
            {
                // XYZ takes its middle angle from (2,0) and its outer angles from row 2 and column
                // 0.
                if (x.GetElement(2, 0) > 1)
                { x.SetElement(2, 0, 1); }
                else if (x.GetElement(2, 0) < -1)
                { x.SetElement(2, 0, -1); }

                euler_RotationOrder[0] = Math.Atan2(-x.GetElement(2, 1), x.GetElement(2, 2)) * 180 / Math.PI;
                euler_RotationOrder[1] = Math.Asin(x.GetElement(2, 0)) * 180 / Math.PI;
                euler_RotationOrder[2] = Math.Atan2(-x.GetElement(1, 0), x.GetElement(0, 0)) * 180 / Math.PI;
            }
            else if (RotationOrder == "XZY")//XZY
            {
                // XZY takes its middle angle from the negated (1,0) and its outer angles from row
                // 1 and column 0.
                if (x.GetElement(1, 0) > 1)
                { x.SetElement(1, 0, 1); }
                else if (x.GetElement(1, 0) < -1)
                { x.SetElement(1, 0, -1); }

                euler_RotationOrder[0] = Math.Atan2(x.GetElement(1, 2), x.GetElement(1, 1)) * 180 / Math.PI;
                euler_RotationOrder[1] = Math.Asin(-x.GetElement(1, 0)) * 180 / Math.PI;
                euler_RotationOrder[2] = Math.Atan2(x.GetElement(2, 0), x.GetElement(0, 0)) * 180 / Math.PI;
            }
            else if (RotationOrder == "YZX")//YZX
            {
                // YZX takes its middle angle from (0,1) and its outer angles from row 0 and column
                // 1.
                if (x.GetElement(0, 1) > 1)
                { x.SetElement(0, 1, 1); }
                else if (x.GetElement(0, 1) < -1)
                { x.SetElement(0, 1, -1); }

                euler_RotationOrder[0] = Math.Atan2(-x.GetElement(0, 2), x.GetElement(0, 0)) * 180 / Math.PI;
                euler_RotationOrder[1] = Math.Asin(x.GetElement(0, 1)) * 180 / Math.PI;
                euler_RotationOrder[2] = Math.Atan2(-x.GetElement(2, 1), x.GetElement(1, 1)) * 180 / Math.PI;
            }
            else if (RotationOrder == "YXZ")//YXZ
            {
                // YXZ takes its middle angle from the negated (2,1) and its outer angles from row
                // 2 and column 1.
                if (x.GetElement(2, 1) > 1)
                { x.SetElement(2, 1, 1); }
                else if (x.GetElement(2, 1) < -1)
                { x.SetElement(2, 1, -1); }

                euler_RotationOrder[0] = Math.Atan2(x.GetElement(2, 0), x.GetElement(2, 2)) * 180 / Math.PI;
                euler_RotationOrder[1] = Math.Asin(-x.GetElement(2, 1)) * 180 / Math.PI;
                euler_RotationOrder[2] = Math.Atan2(x.GetElement(0, 1), x.GetElement(1, 1)) * 180 / Math.PI;
            }
            else
            {
                // Unknown order strings return false, leaving the zero-filled output in place.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取相对欧拉角
        /// </summary>
        /// <param name="quaternion_parent">输入的父节点四元数</param>
        /// <param name="quaternion_child">输入的子节点四元数</param>
        /// <param name="RelativeAngle_RotationOrder">输出的相对欧拉角</param>
        /// <param name="RotationOrder">输出的欧拉角顺序</param>
        /// <returns></returns>
        public bool GetRelativeEuler(double[] quaternion_parent, double[] quaternion_child, ref double[] RelativeAngle_RotationOrder, string RotationOrder = "ZYX")
        {
            // The output is zero-filled before the order is checked, so an unsupported order
            // leaves zeros in the caller's variable.
            RelativeAngle_RotationOrder = new double[3];
            // GetCbn is the transpose of GetCnb; for a unit quaternion the transpose undoes that
            // rotation.
            matrix Cbn = GetCbn(quaternion_parent);//父节点
            matrix Cnb = GetCnb(quaternion_child);

            // The child's matrix times the transpose of the parent's expresses the child's
            // orientation relative to the parent. Equal unit parent and child quaternions give the
            // identity, so every order returns (0, 0, 0). The operand order matters because matrix
            // products do not commute.
            matrix x = Cnb * Cbn;//父子节点间的余弦矩阵

            // The six branches repeat QuaternionToEuler's element choices and clamps exactly, so a
            // formula changed in one method has to be changed in the other too.
            if (RotationOrder == "ZYX")//ZYX
            {
                if (x.GetElement(0, 2) > 1)
                { x.SetElement(0, 2, 1); }
                else if (x.GetElement(0, 2) < -1)
                { x.SetElement(0, 2, -1); }

                RelativeAngle_RotationOrder[0] = Math.Atan2(x.GetElement(0, 1), x.GetElement(0, 0)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[1] = Math.Asin(-x.GetElement(0, 2)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[2] = Math.Atan2(x.GetElement(1, 2), x.GetElement(2, 2)) * 180 / Math.PI;
            }
            else if (RotationOrder == "ZXY")//ZXY
            {
                if (x.GetElement(1, 2) > 1)
                { x.SetElement(1, 2, 1); }
                else if (x.GetElement(1, 2) < -1)
                { x.SetElement(1, 2, -1); }

                RelativeAngle_RotationOrder[0] = Math.Atan2(-x.GetElement(1, 0), x.GetElement(1, 1)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[1] = Math.Asin(x.GetElement(1, 2)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[2] = Math.Atan2(-x.GetElement(0, 2), x.GetElement(2, 2)) * 180 / Math.PI;
            }
            else if (RotationOrder=="XYZ")
            {
                if (x.GetElement(2, 0) > 1)
                { x.SetElement(2, 0, 1); }
                else if (x.GetElement(2, 0) < -1)
                { x.SetElement(2, 0, -1); }
                RelativeAngle_RotationOrder[0] = Math.Atan2(-x.GetElement(2, 1), x.GetElement(2, 2)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[1] = Math.Asin(x.GetElement(2, 0)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[2] = Math.Atan2(-x.GetElement(1, 0), x.GetElement(0, 0)) * 180 / Math.PI;
            }
            else if (RotationOrder == "XZY")
            {
                if (x.GetElement(1, 0) > 1)
                { x.SetElement(1, 0, 1); }
                else if (x.GetElement(1, 0) < -1)
                { x.SetElement(1, 0, -1); }
                RelativeAngle_RotationOrder[0] = Math.Atan2(x.GetElement(1, 2), x.GetElement(1, 1)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[1] = Math.Asin(-x.GetElement(1, 0)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[2] = Math.Atan2(x.GetElement(2, 0), x.GetElement(0, 0)) * 180 / Math.PI;
            }
            else if (RotationOrder == "YZX")
            {
                if (x.GetElement(0, 1) > 1)
                { x.SetElement(0, 1, 1); }
                else if (x.GetElement(0, 1) < -1)
                { x.SetElement(0, 1, -1); }
                RelativeAngle_RotationOrder[0] =Math.Atan2(-x.GetElement(0, 2), x.GetElement(0, 0)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[1] =Math.Asin(x.GetElement(0, 1)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[2] =Math.Atan2(-x.GetElement(2, 1), x.GetElement(1, 1)) * 180 / Math.PI;
            }
            else if (RotationOrder == "YXZ")
            {
                if (x.GetElement(2, 1) > 1)
                { x.SetElement(2, 1, 1); }
                else if (x.GetElement(2, 1) < -1)
                { x.SetElement(2, 1, -1); }

                RelativeAngle_RotationOrder[0] =Math.Atan2(x.GetElement(2, 0), x.GetElement(2, 2)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[1] =Math.Asin(-x.GetElement(2, 1)) * 180 / Math.PI;
                RelativeAngle_RotationOrder[2] =Math.Atan2(x.GetElement(0, 1), x.GetElement(1, 1)) * 180 / Math.PI;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 由四元数求余弦矩阵
        /// </summary>
        /// <param name="quaternion_nb">代表导航坐标系到载体坐标系的转换关系</param>
        /// <returns></returns>
        private matrix GetCnb(double[] quaternion_nb)
        {
            // Exactly four elements are read, scalar first; a shorter array throws
            // IndexOutOfRangeException and extra elements are ignored.
            double q0 = quaternion_nb[0];
            double q1 = quaternion_nb[1];
            double q2 = quaternion_nb[2];
            double q3 = quaternion_nb[3];
            // The nine entries are listed row by row. Example: [1, 0, 0, 0] gives the identity,
            // and [0.7071, 0, 0, 0.7071] gives rows (0, 1, 0), (−1, 0, 0), (0, 0, 1).
            double[] Cnb = { (q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3), (2 * (q1 * q2 + q0 * q3)), (2 * (q1 * q3 - q0 * q2)),
                             (2 * (q1 * q2 - q0 * q3)), (q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3), (2 * (q2 * q3 + q0 * q1)),
                             (2 * (q1 * q3 + q0 * q2)), (2 * (q2 * q3 - q0 * q1)), (q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3) };
            return new matrix(3, 3, Cnb);
        }

        /// <summary>
        /// 由四元数求载体坐标系到导航坐标系的余弦矩阵
        /// <para>矩阵函数.GetElement(i, j)得到矩阵的[i,j]元素</para>
        /// </summary>
        /// <param name="quaternion_nb">代表导航坐标系到载体坐标系的转换关系</param>
        /// <returns></returns>
        private matrix GetCbn(double[] quaternion_nb)
        {

            double q0 = quaternion_nb[0];
            double q1 = quaternion_nb[1];
            double q2 = quaternion_nb[2];
            double q3 = quaternion_nb[3];
            // Each off-diagonal entry equals its mirror in GetCnb, with the q0 terms' sign
            // flipped, making this matrix the transpose of GetCnb's; the diagonal is shared.
            double[] Cbn = { (q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3), 2 * (q1 * q2 - q0 * q3), 2 * (q1 * q3 + q0 * q2),
                             2 * (q1 * q2 + q0 * q3), (q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3), 2 * (q2 * q3 - q0 * q1),
                             2 * (q1 * q3 - q0 * q2), 2 * (q2 * q3 + q0 * q1), (q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3) };
            return new matrix(3, 3, Cbn);
        }

        /// <summary>
        /// 四元数相乘
        /// </summary>
        /// <param name="quat1"></param>
        /// <param name="quat2"></param>
        /// <returns></returns>
        public double[] QuaternionMultiply(double[] quat1, double[] quat2)//计算两个四元数相乘
        {
            // Hamilton product quat1 ⊗ quat2 with the scalar at index 0. It does not commute:
            // [0,1,0,0] ⊗ [0,0,1,0] = [0,0,0,1], while the reverse order gives [0,0,0,−1].
            double[] product = {
                quat1[0]*quat2[0]+(-quat1[1])*quat2[1]+(  -quat1[2])*quat2[2]+(  -quat1[3])*quat2[3],
                quat1[1]*quat2[0]+  quat1[0] *quat2[1]+(  -quat1[3])*quat2[2]+  quat1[2] *quat2[3],
                quat1[2]*quat2[0]+  quat1[3] *quat2[1]+  quat1[0] *quat2[2]+(  -quat1[1])*quat2[3],
                quat1[3]*quat2[0]+(-quat1[2])*quat2[1]+  quat1[1] *quat2[2]+  quat1[0] *quat2[3]};
            return product;
        }

        /// <summary>
        /// 四元数求逆，根据数学书上的式子
        /// </summary>
        /// <param name="quat"></param>
        /// <returns></returns>
        public double[] QuaternionInverse(double[] quat) //求四元数的逆
        {
            // The conjugate negates the vector part; dividing it by the squared norm gives the
            // inverse, which for a unit quaternion equals the conjugate.
            double[] quat_f = new double[4];//conj
            quat_f[0] = quat[0];
            quat_f[1] = -quat[1];
            quat_f[2] = -quat[2];
            quat_f[3] = -quat[3];
            double lenSqr;

            lenSqr = (quat[0] * quat[0]) + (quat[1] * quat[1]) + (quat[2] * quat[2]) + (quat[3] * quat[3]);
            // A zero quaternion has no inverse; a divisor of 1 avoids dividing by zero, so the
            // result is the zero quaternion (with negated zeros in the vector part) instead of
            // NaNs.
            if (lenSqr == 0)
            {
                lenSqr = 1;
            }
            // Example: [2, 0, 0, 0] has squared norm 4 and inverts to [0.5, 0, 0, 0]; [0, 1, 0, 0]
            // inverts to [0, −1, 0, 0].
            double[] invQuat = { quat_f[0] / lenSqr, quat_f[1] / lenSqr, quat_f[2] / lenSqr, quat_f[3] / lenSqr };
            return invQuat;
        }

        /// <summary>
        /// 四元数插值
        /// </summary>
        /// <param name="quat1"></param>
        /// <param name="quat2"></param>
        /// <param name="t_quat2"></param>
        /// <returns></returns>
        public double[] QuaternionInterp(double[] quat1, double[] quat2, double t_quat2 = 0.5)
        {
            // For unit quaternions the four-dimensional dot product is the cosine of the angle
            // between them.
            double cosOmega = quat1[0] * quat2[0] + quat1[1] * quat2[1] + quat1[2] * quat2[2] + quat1[3] * quat2[3];
            // q and −q describe the same rotation, so a negative dot product is handled by
            // flipping quat2, which makes the blend take the shorter arc. The flip is written into
            // the caller's quat2 array, which stays negated after the call.
            if (cosOmega < 0.0)
            {
                cosOmega = -cosOmega;
                quat2[0] = -quat2[0];
                quat2[1] = -quat2[1];
                quat2[2] = -quat2[2];
                quat2[3] = -quat2[3];
            }
            double k0, k1 = 0;
            // Spherical weights are used unless the quaternions are nearly parallel (1 − cos ≤
            // 0.0001). There sin(omega) approaches zero and the division would blow up, so plain
            // linear weights are used and the normalization afterwards restores unit length.
            if (1.0 - cosOmega > 0.0001)
            {
                double omega = Math.Acos(cosOmega);
                double invSinOmega = 1.0 / Math.Sin(omega);
                // Example: quat1 = [1,0,0,0], quat2 = [0.7071,0,0,0.7071], t = 0.5 gives cos =
                // 0.7071, omega = π/4, invSinOmega = 1.4142 and k0 = k1 = sin(π/8)·1.4142 =
                // 0.5412. The result is [0.9239, 0, 0, 0.3827], a 45° turn halfway to 90°.
                k0 = Math.Sin((1.0 - t_quat2) * omega) * invSinOmega;
                k1 = Math.Sin(t_quat2 * omega) * invSinOmega;
            }
            else
            {
                k0 = 1.0 - t_quat2;
                k1 = t_quat2;
            }
            // t = 0 yields quat1 and t = 1 yields quat2 (possibly flipped); t is not clamped, so
            // values outside 0..1 extrapolate along the arc.
            double[] quat = { (k0 * quat1[0] + k1 * quat2[0]), (k0 * quat1[1] + k1 * quat2[1]), (k0 * quat1[2] + k1 * quat2[2]), (k0 * quat1[3] + k1 * quat2[3]) };
            //归一化
            quat = Normalization(quat);
            return quat;
        }

        /// <summary>
        /// 任意一个数组的归一化
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public double[] Normalization(double[] data)
        {
            // Works on any length and divides the caller's array in place, returning that same
            // array rather than a copy. Example: [3, 4] becomes [0.6, 0.8].
            int count = data.Length;
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += data[i] * data[i];
            }
            sum = Math.Sqrt(sum);
            // An all-zero vector has length zero and is returned unchanged instead of being
            // divided into NaNs.
            if (sum != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    data[i] = data[i] / sum;
                }
            }
            return data;
        }

        /// <summary>
        /// data_sensor要转换到骨骼 
        /// </summary>
        /// <param name="data_9Axis"></param>
        /// <param name="SensorToBone_quaternion"></param>
        /// <returns></returns>
        public double[] rawDataS2B(double[] data_9Axis, double[] SensorToBone_quaternion)
        {
            // data_9Axis holds three consecutive 3-vectors at indices 0–2, 3–5 and 6–8, and each
            // is multiplied by the 3×3 matrix read row by row from the flat array. Fewer than nine
            // inputs throw IndexOutOfRangeException; elements after index 8 are ignored.
            double[] data_solve = new double[9];
            double[] rotationMatrix = quaternion2rotationMatrix(SensorToBone_quaternion);
            for (int i = 0; i < 3; i++)
            {
                // Output component k is row k of the matrix dotted with the vector; for example,
                // with [0.7071, 0, 0, 0.7071] the vector (1, 0, 0) becomes (0, −1, 0).
                data_solve[3 * i] = rotationMatrix[0] * data_9Axis[3 * i] + rotationMatrix[1] * data_9Axis[3 * i + 1] + rotationMatrix[2] * data_9Axis[3 * i + 2];
                data_solve[3 * i + 1] = rotationMatrix[3] * data_9Axis[3 * i] + rotationMatrix[4] * data_9Axis[3 * i + 1] + rotationMatrix[5] * data_9Axis[3 * i + 2];
                data_solve[3 * i + 2] = rotationMatrix[6] * data_9Axis[3 * i] + rotationMatrix[7] * data_9Axis[3 * i + 1] + rotationMatrix[8] * data_9Axis[3 * i + 2];
            }
            return data_solve;
        }

        /// <summary>
        /// 由四元数得到朝向矩阵
        /// </summary>
        /// <param name="quaternion_nb"></param>
        /// <returns></returns>
        public double[] quaternion2rotationMatrix(double[] quaternion_nb)
        {
            double q0 = quaternion_nb[0];
            double q1 = quaternion_nb[1];
            double q2 = quaternion_nb[2];
            double q3 = quaternion_nb[3];
            // Same nine entries, in the same row-by-row order, as GetCnb, but returned as a flat
            // array; rawDataS2B relies on indices 0–2 being the first row.
            double[] Cnb = { q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3, 2 * (q1 * q2 + q0 * q3), 2 * (q1 * q3 - q0 * q2),
                                 2 * (q1 * q2 - q0 * q3),q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3, 2 * (q2 * q3 + q0 * q1),
                                 2 * (q1 * q3 + q0 * q2), 2 * (q2 * q3 - q0 * q1),q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3 };
            return Cnb;
        }


        public double[] quat_norm(double[] quat)
        {
            // Unlike Normalization, this writes to a new four-element array and leaves the input
            // unchanged; only the first four input elements are used.
            double[] quat_norm1 = new double[4];
            double length = Math.Sqrt(Math.Pow(quat[0], 2) + Math.Pow(quat[1], 2) + Math.Pow(quat[2], 2) + Math.Pow(quat[3], 2));
            // A zero quaternion is divided by 1, so the result is all zeros rather than NaN.
            if (length == 0)
            {
                length = 1;
            }
            for (int i = 0; i < 4; i++)
            {
                quat_norm1[i] = quat[i] / length;
            }
            return quat_norm1;
        }

        public void GetRelativeQuat(double[] quaternion_nb0_parent, double[] quaternion_nb1_child, ref double[] quaternion_b0b1)
        {
            // The relative quaternion is inverse(parent) ⊗ child; with the parent's inverse on the
            // left, GetChildQuat can rebuild the child by multiplying by the parent on the left.
            double[] x = QuaternionInverse(quaternion_nb0_parent);//Cb0n
            quaternion_b0b1 = QuaternionMultiply(x, quaternion_nb1_child);
        }

        public void GetChildQuat(double[] quaternion_nb0_parent, double[] quaternion_b0b1, ref double[] quaternion_nb1_child)
        {
            // parent ⊗ (inverse(parent) ⊗ child) equals child for any nonzero parent, so this
            // reverses GetRelativeQuat as long as the product order stays parent first.
            quaternion_nb1_child = QuaternionMultiply(quaternion_nb0_parent, quaternion_b0b1);
        }
    }
}
