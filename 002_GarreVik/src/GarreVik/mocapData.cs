/*
 * Holds one merged frame for both hands, which SendMotion fills through dataTransfer and then
 * raises with motionEvent.
 */
using System;
using System.IO.Ports;

namespace GarreVik
{
    /// <summary>
    /// 动作捕获数据
    /// </summary>
    public class mocapData : EventArgs
    {
        /// <summary>
        /// The _Unity arrays hold float values in Unity axes, while the others hold double values
        /// in the glove's own axes.
        /// </summary>
        public double[][] NodesPosition_R;
        public double[][] NodesQuaternion_R;
        public byte[] Magic_R;
        public byte[] AbnormalState_R;
        public double BatteryPower_R;
        public bool IsConnect_R;
        public float[][] NodesPosition_R_Unity;
        public float[][] NodesQuaternion_R_Unity;

        public double[][] NodesPosition_L;
        public double[][] NodesQuaternion_L;
        public byte[] Magic_L;
        public byte[] AbnormalState_L;
        public double BatteryPower_L;
        public bool IsConnect_L;
        public float[][] NodesPosition_L_Unity;
        public float[][] NodesQuaternion_L_Unity;
    }
}
