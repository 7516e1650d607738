using System;

namespace GarreVik
{
    class QuatCalibrationAlgorithm_Hand
    {
        public bool ObtainQuaternionS2B(double[][] q6, byte whichHand, ref double[][] s2b, ref double[][] quat_b0n) { throw new NotImplementedException(); }
    }
}
