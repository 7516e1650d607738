using System;
using System.Collections.Generic;

namespace GarreVik
{
    static class CorrectAlgorithm
    {
        public static bool MagCorrect_1Node(List<double[]> xyz, ref double[] p) { throw new NotImplementedException(); }
        public static bool MagCorrect_Nodes(List<double[][]> frames, byte[] valid, ref double[][] p) { throw new NotImplementedException(); }
        public static bool IsCorrectParameterOk(List<double[]> w, double[] offset, bool isGyr) { throw new NotImplementedException(); }
    }
}
