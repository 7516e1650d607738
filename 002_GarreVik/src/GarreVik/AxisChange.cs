namespace GarreVik
{
    /// <summary>
    /// Unity坐标系与地理坐标系（右手系，Z向上）间的转换：地理(x, y, z) = Unity(x, z, y)
    /// </summary>
    static class AxisChange
    {
        /// <summary>
        /// Unity坐标转地理坐标
        /// </summary>
        public static double[] CoordinateUnity2Geography(float[] coordinate_Unity)
        {
            return new double[] { coordinate_Unity[0], coordinate_Unity[2], coordinate_Unity[1] };
        }

        /// <summary>
        /// 地理坐标转Unity坐标
        /// </summary>
        public static float[] CoordinateGeography2Unity(double[] coordinate_Geography)
        {
            return new float[] { (float)coordinate_Geography[0], (float)coordinate_Geography[2], (float)coordinate_Geography[1] };
        }

        /// <summary>
        /// 地理坐标系四元数(w, x, y, z)转Unity坐标系四元数(w, x, y, z)；换手性，旋转轴取反
        /// </summary>
        public static float[] QuaternionGeography2Unity(double[] quaternion_Geography)
        {
            return new float[] { (float)quaternion_Geography[0], -(float)quaternion_Geography[1], -(float)quaternion_Geography[3], -(float)quaternion_Geography[2] };
        }
    }
}
