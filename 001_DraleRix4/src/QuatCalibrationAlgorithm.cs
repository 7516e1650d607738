using System;

namespace ZalviLio
{
    class QuatCalibrationAlgorithm1
    {
        public double[][] ObtainQuaternionS2B(double[][] q18) { throw new NotImplementedException(); }
    }

    class QuatCalibrationAlgorithm2
    {
        public double[][] ObtainQuaternionS2B(double[][] pose1, double[][] pose2, byte refNode) { throw new NotImplementedException(); }
    }
}
