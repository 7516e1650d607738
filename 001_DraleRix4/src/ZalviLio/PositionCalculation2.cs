/*
 * Reconstructs the 3D positions of a 21-node skeleton one frame at a time, from per-segment
 * orientation quaternions and the raw nine-axis samples of the hips and both feet. Each call to
 * ObtainNodesPosition stores the quaternions and rotates the hips and foot samples into the
 * navigation frame. It then picks a stationary anchor (hips, right foot or left foot) from foot
 * motion statistics kept in a 20-frame ring buffer. The legs are rebuilt outward from that anchor
 * by rotating fixed rest-pose bone vectors and chaining them, heights are corrected against the
 * initial contact heights, and the spine, head and arms are hung off the hips last. The anchor,
 * airborne foot, foot velocity and the hips and Tr/Tl positions carry over between frames.
 */
using System;

namespace ZalviLio
{
    internal class PositionCalculation2
    {
        #region 变量区
        /// <summary>
        /// Rest-pose bone offsets, each stored as child position minus parent position. They are
        /// computed once in the constructor and never change. Each frame rotates them by a
        /// segment's direction-cosine matrix to get that bone's current offset.
        /// </summary>
        private double[] vector_LurHi, vector_LlrLur, vector_FrLlr;//向量
        private double[] vector_LulHi, vector_LllLul, vector_FlLll;
        private double[] vector_Sp0Hi, vector_Sp1Sp0, vector_Sp2Sp1, vector_Sp3Sp2, vector_NeSp3, vector_HeNe;
        private double[] vector_ShrSp3, vector_AurShr, vector_AlrAur, vector_HarAlr;
        private double[] vector_ShlSp3, vector_AulShl, vector_AllAul, vector_HalAll;
        private double[] vector_TrFr, vector_XrFr, vector_TlFl, vector_XlFl;

        /// <summary>
        /// Current-frame orientation of each segment, copied from the caller's array by
        /// UpdateQuaternion. Components are read as [scalar, x, y, z] by Cbn.
        /// </summary>
        private double[] quat_Hi, quat_Lur, quat_Llr, quat_Fr;//四元数
        private double[] quat_Lul, quat_Lll, quat_Fl;
        private double[] quat_Sp0, quat_Sp1, quat_Sp2, quat_Sp3, quat_Ne, quat_He;
        private double[] quat_Shr, quat_Aur, quat_Alr, quat_Har;
        private double[] quat_Shl, quat_Aul, quat_All, quat_Hal;
        /// <summary>
        /// Current world positions, with index 2 as height. Only Hi, Tr and Tl are set by the
        /// constructor; the rest stay null until the first ObtainNodesPosition call fills them. Hi,
        /// Tr and Tl are also the starting points the next frame's chain is built from, so their
        /// values persist across frames.
        /// </summary>
        private double[] nodePosition_Hi, nodePosition_Lur, nodePosition_Llr, nodePosition_Fr;//骨骼节点位置
        private double[] nodePosition_Lul, nodePosition_Lll, nodePosition_Fl;
        private double[] nodePosition_Sp0, nodePosition_Sp1, nodePosition_Sp2, nodePosition_Sp3, nodePosition_Ne, nodePosition_He;
        private double[] nodePosition_Shr, nodePosition_Aur, nodePosition_Alr, nodePosition_Har;
        private double[] nodePosition_Shl, nodePosition_Aul, nodePosition_All, nodePosition_Hal;
        private double[] nodePosition_Tr, nodePosition_Tl, nodePosition_Xr, nodePosition_Xl;

        /// <summary>
        /// Capacity of the ring buffer _data. The same value is the window length used by
        /// ZeroVelocityDetection_new.
        /// </summary>
        private const int _dataLength = 20;
        /// <summary>
        /// 获取和设置当前帧频
        /// </summary>
        public double Frequency { get { return fs; } set { fs = value; } }
        /// <summary>
        /// Sample rate used as the divisor in every velocity and position integration step. A value
        /// of zero would turn those steps into infinities or NaN.
        /// </summary>
        private double fs;
        /// <summary>
        /// Integration state for each foot: the last integrated velocity and the last
        /// gravity-compensated acceleration. Trapezoidal steps need the previous acceleration.
        /// SetAccVelZero clears all four arrays at every detected stance.
        /// </summary>
        private double[] _vel_Fr = new double[3];
        private double[] _vel_Fl = new double[3];
        private double[] _acc_Fr = new double[3];
        private double[] _acc_Fl = new double[3];
        /// <summary>
        /// Ring buffer of the last 20 frames, each with 18 values: right-foot nine-axis data in
        /// 0..8 and left-foot data in 9..17. Within each group of nine, the first three are
        /// acceleration and the next three are angular rate.
        /// </summary>
        private double[][] _data = new double[_dataLength][];
        /// <summary>
        /// Slot index of the newest frame in _data. It is set by BufferDataUpdate, and readers walk
        /// backwards from it with wrap-around.
        /// </summary>
        private int _dataN;
        /// <summary>
        /// Empty while no jump is active. Otherwise it holds "RightFoot" or "LeftFoot" for the foot
        /// being integrated through the air. While it is non-empty, ZeroVelocityChoose forces the
        /// anchor to that foot and velocity resets are suppressed.
        /// </summary>
        private string AirborneFoot = "";
        /// <summary>
        /// Anchor chosen for the previous frame. It persists so that a frame where both feet look
        /// stationary can keep the right foot if it was already the anchor.
        /// </summary>
        private string ZeroVelNode = "Hips";
        
        //初始高度
        private double InitialNodeH_Hi;
        private double InitialNodeH_Tr;
        private double InitialNodeH_Xr;
        private double InitialNodeH_Tl;
        private double InitialNodeH_Xl;
        /// <summary>
        /// Contact heights in the fixed order Tr, Xr, Tl, Xl. Every height correction builds its
        /// candidate array in this same order, so an index from FindMin selects the matching
        /// initial height here.
        /// </summary>
        private double[] InitialMinH;

        /// <summary>
        /// Selects the unconditional height correction in the Hips branch of ObtainNodesPosition.
        /// ZeroVelocityChoose resets it to false on each call.
        /// </summary>
        private bool IsY;
        /// <summary>
        /// Counts frames that pass the free-fall test in ZeroVelocityChoose. It is not reset when a
        /// frame fails the test, so the three frames needed to declare a jump need not be
        /// consecutive.
        /// </summary>
        private int jump_num;
        #endregion

        #region 构造函数
        //构造函数（默认身体尺寸）
        /// <summary>
        /// 构造函数（默认身体尺寸）
        /// </summary>
        /// <param name="frequency"></param>
        public PositionCalculation2(double frequency)
        {
            // This constructor uses a built-in default body whose initial positions are stored
            // with index 2 as height. It derives the rest-pose bone vectors from those positions.
            fs = frequency;//帧频
            double[] nodePosition_Hi_Initial = new double[] { 0.0, 0.0, 1.113886 };
            double[] nodePosition_Lur_Initial = new double[] { 0.1055315, -0.008583521, 1.025823 };
            double[] nodePosition_Llr_Initial = new double[] { 0.1175355, -0.02374561, 0.5693157 };
            double[] nodePosition_Fr_Initial = new double[] { 0.1130979, -0.02625464, 0.1021994 };
            double[] nodePosition_Lul_Initial = new double[] { -0.1055315, -0.008583521, 1.025823 };
            double[] nodePosition_Lll_Initial = new double[] { -0.1175355, -0.02374561, 0.5693157 };
            double[] nodePosition_Fl_Initial = new double[] { -0.1130979, -0.02625464, 0.1021994 };
            double[] nodePosition_Sp0_Initial = new double[] { 0.0, 0.0, 1.209979 };
            double[] nodePosition_Sp1_Initial = new double[] { 0.0, 0.0, 1.322561 };
            double[] nodePosition_Sp2_Initial = new double[] { 0.0, 0.0, 1.442891 };
            double[] nodePosition_Sp3_Initial = new double[] { 0.0, 0.01248512, 1.560122 };
            double[] nodePosition_Ne_Initial = new double[] { 0.0, 0.0, 1.680823 };
            double[] nodePosition_He_Initial = new double[] { 0.0, 0.0, 1.780864 };
            double[] nodePosition_Shr_Initial = new double[] { 0.0490494, 2.04891e-8, 1.60075 };
            double[] nodePosition_Aur_Initial = new double[] { 0.205538, 2.04891e-8, 1.60075 };
            double[] nodePosition_Alr_Initial = new double[] { 0.464298, 2.04891e-8, 1.60075 };
            double[] nodePosition_Har_Initial = new double[] { 0.748318, 2.04891e-8, 1.60075 };
            double[] nodePosition_Shl_Initial = new double[] { -0.04904938, 0.0, 1.600753 };
            double[] nodePosition_Aul_Initial = new double[] { -0.2055377, 0.0, 1.600753 };
            double[] nodePosition_All_Initial = new double[] { -0.464298, 0.0, 1.600753 };
            double[] nodePosition_Hal_Initial = new double[] { -0.7483183, 0.0, 1.600753 };
            double[] nodePosition_Tr_Initial = new double[] { 0.113098, 0.09533871, 0.02202332 };
            double[] nodePosition_Tl_Initial = new double[] { -0.113098, 0.09533872, 0.02202332 };
            // Xr is placed beyond Fr, on the side away from Tr, by a third of the horizontal
            // Fr-to-Tr gap, at Tr's height. With the defaults, y = -0.02625464 + (-0.02625464 -
            // 0.09533871)/3 ≈ -0.066786 and z = 0.02202332. Xl is mirrored the same way from Fl
            // and Tl.
            double[] nodePosition_Xr_Initial = new double[] { nodePosition_Fr_Initial[0] + (nodePosition_Fr_Initial[0] - nodePosition_Tr_Initial[0]) / 3,
                nodePosition_Fr_Initial[1] + (nodePosition_Fr_Initial[1] - nodePosition_Tr_Initial[1]) / 3, nodePosition_Tr_Initial[2] };
            double[] nodePosition_Xl_Initial = new double[] { nodePosition_Fl_Initial[0] + (nodePosition_Fl_Initial[0] - nodePosition_Tl_Initial[0]) / 3,
                nodePosition_Fl_Initial[1] + (nodePosition_Fl_Initial[1] - nodePosition_Tl_Initial[1]) / 3, nodePosition_Tl_Initial[2] };

            InitialNodeH_Hi = nodePosition_Hi_Initial[2];
            InitialNodeH_Tr = nodePosition_Tr_Initial[2];
            InitialNodeH_Xr = nodePosition_Xr_Initial[2];
            InitialNodeH_Tl = nodePosition_Tl_Initial[2];
            InitialNodeH_Xl = nodePosition_Xl_Initial[2];
            // Records the four contact heights in the Tr, Xr, Tl, Xl order that every later
            // FindMin lookup relies on.
            InitialMinH = new double[] { InitialNodeH_Tr, InitialNodeH_Xr, InitialNodeH_Tl, InitialNodeH_Xl };

            // Bone vectors point from parent to child. Chains that run from a foot upward negate
            // them before rotating.
            vector_LurHi = Sub(nodePosition_Lur_Initial, nodePosition_Hi_Initial);
            vector_LlrLur = Sub(nodePosition_Llr_Initial, nodePosition_Lur_Initial);
            vector_FrLlr = Sub(nodePosition_Fr_Initial, nodePosition_Llr_Initial);
            vector_LulHi = Sub(nodePosition_Lul_Initial, nodePosition_Hi_Initial);
            vector_LllLul = Sub(nodePosition_Lll_Initial, nodePosition_Lul_Initial);
            vector_FlLll = Sub(nodePosition_Fl_Initial, nodePosition_Lll_Initial);
            vector_Sp0Hi = Sub(nodePosition_Sp0_Initial, nodePosition_Hi_Initial);
            vector_Sp1Sp0 = Sub(nodePosition_Sp1_Initial, nodePosition_Sp0_Initial);
            vector_Sp2Sp1 = Sub(nodePosition_Sp2_Initial, nodePosition_Sp1_Initial);
            vector_Sp3Sp2 = Sub(nodePosition_Sp3_Initial, nodePosition_Sp2_Initial);
            vector_NeSp3 = Sub(nodePosition_Ne_Initial, nodePosition_Sp3_Initial);
            vector_HeNe = Sub(nodePosition_He_Initial, nodePosition_Ne_Initial);
            vector_ShrSp3 = Sub(nodePosition_Shr_Initial, nodePosition_Sp3_Initial);
            vector_AurShr = Sub(nodePosition_Aur_Initial, nodePosition_Shr_Initial);
            vector_AlrAur = Sub(nodePosition_Alr_Initial, nodePosition_Aur_Initial);
            vector_HarAlr = Sub(nodePosition_Har_Initial, nodePosition_Alr_Initial);
            vector_ShlSp3 = Sub(nodePosition_Shl_Initial, nodePosition_Sp3_Initial);
            vector_AulShl = Sub(nodePosition_Aul_Initial, nodePosition_Shl_Initial);
            vector_AllAul = Sub(nodePosition_All_Initial, nodePosition_Aul_Initial);
            vector_HalAll = Sub(nodePosition_Hal_Initial, nodePosition_All_Initial);
            vector_TrFr = Sub(nodePosition_Tr_Initial, nodePosition_Fr_Initial);
            vector_XrFr = Sub(nodePosition_Xr_Initial, nodePosition_Fr_Initial);
            vector_TlFl = Sub(nodePosition_Tl_Initial, nodePosition_Fl_Initial);
            vector_XlFl = Sub(nodePosition_Xl_Initial, nodePosition_Fl_Initial);

            // Only the hips and the two Tr/Tl points get starting positions. Every other node is
            // first produced by a chain solve, so NodePositionMove and PositionBackToOrigin need
            // at least one prior ObtainNodesPosition call.
            nodePosition_Hi = Clone(nodePosition_Hi_Initial);
            nodePosition_Tr = Clone(nodePosition_Tr_Initial);
            nodePosition_Tl = Clone(nodePosition_Tl_Initial);
        }

        /// <summary>
        /// 构造函数（与人体特征长度优化算法一起使用）
        /// </summary>
        /// <param name="frequency"></param>
        /// <param name="Initial_NodesPosition"></param>
        /// <param name="Initial_NodesPosition_End"></param>
        public PositionCalculation2(double frequency, double[][] Initial_NodesPosition, double[][] Initial_NodesPosition_End)
        {
            // The caller's array must hold at least 21 positions in the order Hi, Lur, Llr, Fr,
            // Lul, Lll, Fl, Sp0..Sp3, Ne, He, Shr, Aur, Alr, Har, Shl, Aul, All, Hal. The end
            // array must hold Tr then Tl. The rest of the setup matches the default constructor,
            // and the inputs are copied, so later changes by the caller have no effect here.
            fs = frequency;//帧频
            double[] nodePosition_Hi_Initial = Clone(Initial_NodesPosition[0]);
            double[] nodePosition_Lur_Initial = Clone(Initial_NodesPosition[1]);
            double[] nodePosition_Llr_Initial = Clone(Initial_NodesPosition[2]);
            double[] nodePosition_Fr_Initial = Clone(Initial_NodesPosition[3]);
            double[] nodePosition_Lul_Initial = Clone(Initial_NodesPosition[4]);
            double[] nodePosition_Lll_Initial = Clone(Initial_NodesPosition[5]);
            double[] nodePosition_Fl_Initial = Clone(Initial_NodesPosition[6]);
            double[] nodePosition_Sp0_Initial = Clone(Initial_NodesPosition[7]);
            double[] nodePosition_Sp1_Initial = Clone(Initial_NodesPosition[8]);
            double[] nodePosition_Sp2_Initial = Clone(Initial_NodesPosition[9]);
            double[] nodePosition_Sp3_Initial = Clone(Initial_NodesPosition[10]);
            double[] nodePosition_Ne_Initial = Clone(Initial_NodesPosition[11]);
            double[] nodePosition_He_Initial = Clone(Initial_NodesPosition[12]);
            double[] nodePosition_Shr_Initial = Clone(Initial_NodesPosition[13]);
            double[] nodePosition_Aur_Initial = Clone(Initial_NodesPosition[14]);
            double[] nodePosition_Alr_Initial = Clone(Initial_NodesPosition[15]);
            double[] nodePosition_Har_Initial = Clone(Initial_NodesPosition[16]);
            double[] nodePosition_Shl_Initial = Clone(Initial_NodesPosition[17]);
            double[] nodePosition_Aul_Initial = Clone(Initial_NodesPosition[18]);
            double[] nodePosition_All_Initial = Clone(Initial_NodesPosition[19]);
            double[] nodePosition_Hal_Initial = Clone(Initial_NodesPosition[20]);
            double[] nodePosition_Tr_Initial = Clone(Initial_NodesPosition_End[0]);
            double[] nodePosition_Tl_Initial = Clone(Initial_NodesPosition_End[1]);
            // Xr and Xl are derived here from Fr/Tr and Fl/Tl exactly as in the default
            // constructor, rather than being read from the input.
            double[] nodePosition_Xr_Initial = new double[] { nodePosition_Fr_Initial[0] + (nodePosition_Fr_Initial[0] - nodePosition_Tr_Initial[0]) / 3,
                nodePosition_Fr_Initial[1] + (nodePosition_Fr_Initial[1] - nodePosition_Tr_Initial[1]) / 3, nodePosition_Tr_Initial[2] };
            double[] nodePosition_Xl_Initial = new double[] { nodePosition_Fl_Initial[0] + (nodePosition_Fl_Initial[0] - nodePosition_Tl_Initial[0]) / 3,
                nodePosition_Fl_Initial[1] + (nodePosition_Fl_Initial[1] - nodePosition_Tl_Initial[1]) / 3, nodePosition_Tl_Initial[2] };

            InitialNodeH_Hi = nodePosition_Hi_Initial[2];
            InitialNodeH_Tr = nodePosition_Tr_Initial[2];
            InitialNodeH_Xr = nodePosition_Xr_Initial[2];
            InitialNodeH_Tl = nodePosition_Tl_Initial[2];
            InitialNodeH_Xl = nodePosition_Xl_Initial[2];
            InitialMinH = new double[] { InitialNodeH_Tr, InitialNodeH_Xr, InitialNodeH_Tl, InitialNodeH_Xl };

            vector_LurHi = Sub(nodePosition_Lur_Initial, nodePosition_Hi_Initial);
            vector_LlrLur = Sub(nodePosition_Llr_Initial, nodePosition_Lur_Initial);
            vector_FrLlr = Sub(nodePosition_Fr_Initial, nodePosition_Llr_Initial);
            vector_LulHi = Sub(nodePosition_Lul_Initial, nodePosition_Hi_Initial);
            vector_LllLul = Sub(nodePosition_Lll_Initial, nodePosition_Lul_Initial);
            vector_FlLll = Sub(nodePosition_Fl_Initial, nodePosition_Lll_Initial);
            vector_Sp0Hi = Sub(nodePosition_Sp0_Initial, nodePosition_Hi_Initial);
            vector_Sp1Sp0 = Sub(nodePosition_Sp1_Initial, nodePosition_Sp0_Initial);
            vector_Sp2Sp1 = Sub(nodePosition_Sp2_Initial, nodePosition_Sp1_Initial);
            vector_Sp3Sp2 = Sub(nodePosition_Sp3_Initial, nodePosition_Sp2_Initial);
            vector_NeSp3 = Sub(nodePosition_Ne_Initial, nodePosition_Sp3_Initial);
            vector_HeNe = Sub(nodePosition_He_Initial, nodePosition_Ne_Initial);
            vector_ShrSp3 = Sub(nodePosition_Shr_Initial, nodePosition_Sp3_Initial);
            vector_AurShr = Sub(nodePosition_Aur_Initial, nodePosition_Shr_Initial);
            vector_AlrAur = Sub(nodePosition_Alr_Initial, nodePosition_Aur_Initial);
            vector_HarAlr = Sub(nodePosition_Har_Initial, nodePosition_Alr_Initial);
            vector_ShlSp3 = Sub(nodePosition_Shl_Initial, nodePosition_Sp3_Initial);
            vector_AulShl = Sub(nodePosition_Aul_Initial, nodePosition_Shl_Initial);
            vector_AllAul = Sub(nodePosition_All_Initial, nodePosition_Aul_Initial);
            vector_HalAll = Sub(nodePosition_Hal_Initial, nodePosition_All_Initial);
            vector_TrFr = Sub(nodePosition_Tr_Initial, nodePosition_Fr_Initial);
            vector_XrFr = Sub(nodePosition_Xr_Initial, nodePosition_Fr_Initial);
            vector_TlFl = Sub(nodePosition_Tl_Initial, nodePosition_Fl_Initial);
            vector_XlFl = Sub(nodePosition_Xl_Initial, nodePosition_Fl_Initial);

            nodePosition_Hi = Clone(nodePosition_Hi_Initial);
            nodePosition_Tr = Clone(nodePosition_Tr_Initial);
            nodePosition_Tl = Clone(nodePosition_Tl_Initial);
        }
        #endregion

        /// <summary>
        /// 更新四元数
        /// </summary>
        /// <param name="quaternion"></param>
        private void UpdateQuaternion(double[][] quaternion)
        {
            // The index order here must match the caller's quaternion array and the node order of
            // the output in ObtainNodesPosition. Each entry is copied, so the caller may reuse its
            // buffers.
            quat_Hi = Clone(quaternion[0]);
            quat_Lur = Clone(quaternion[1]);
            quat_Llr = Clone(quaternion[2]);
            quat_Fr = Clone(quaternion[3]);
            quat_Lul = Clone(quaternion[4]);
            quat_Lll = Clone(quaternion[5]);
            quat_Fl = Clone(quaternion[6]);
            quat_Sp0 = Clone(quaternion[7]);
            quat_Sp1 = Clone(quaternion[8]);
            quat_Sp2 = Clone(quaternion[9]);
            quat_Sp3 = Clone(quaternion[10]);
            quat_Ne = Clone(quaternion[11]);
            quat_He = Clone(quaternion[12]);
            quat_Shr = Clone(quaternion[13]);
            quat_Aur = Clone(quaternion[14]);
            quat_Alr = Clone(quaternion[15]);
            quat_Har = Clone(quaternion[16]);
            quat_Shl = Clone(quaternion[17]);
            quat_Aul = Clone(quaternion[18]);
            quat_All = Clone(quaternion[19]);
            quat_Hal = Clone(quaternion[20]);
        }

        /// <summary>
        /// 从右脚解算到左脚
        /// </summary>
        private void NodePositionFr2Fl()
        {
            //左右腿
            //计算坐标转换矩阵
            double[] Cbn_Hi = Cbn(quat_Hi);
            // Cbn is computed afresh for each of the seven leg segments on every call.
            double[] Cbn_Lur = Cbn(quat_Lur);
            double[] Cbn_Llr = Cbn(quat_Llr);
            double[] Cbn_Fr = Cbn(quat_Fr);
            double[] Cbn_Lul = Cbn(quat_Lul);
            double[] Cbn_Lll = Cbn(quat_Lll);
            double[] Cbn_Fl = Cbn(quat_Fl);
            //右脚
            double[] nodePosition_TrFr = MulMatrix(Cbn_Fr, Mul(-1.0, vector_TrFr));
            double[] nodePosition_XrFr = MulMatrix(Cbn_Fr, vector_XrFr);
            // Fr must be set before Xr and before the leg chain above it, because each Add uses
            // the node produced on the previous line.
            nodePosition_Fr = Add(nodePosition_Tr, nodePosition_TrFr);
            nodePosition_Xr = Add(nodePosition_Fr, nodePosition_XrFr);
            double[] nodePosition_LlrFr = MulMatrix(Cbn_Llr, Mul(-1.0, vector_FrLlr));
            double[] nodePosition_LurLlr = MulMatrix(Cbn_Lur, Mul(-1.0, vector_LlrLur));
            double[] nodePosition_HiLur = MulMatrix(Cbn_Hi, Mul(-1.0, vector_LurHi));
            nodePosition_Llr = Add(nodePosition_Fr, nodePosition_LlrFr);
            nodePosition_Lur = Add(nodePosition_Llr, nodePosition_LurLlr);
            nodePosition_Hi = Add(nodePosition_Lur, nodePosition_HiLur);
            //左脚
            double[] nodePosition_LulHi = MulMatrix(Cbn_Hi, vector_LulHi);
            double[] nodePosition_LllLul = MulMatrix(Cbn_Lul, vector_LllLul);
            double[] nodePosition_FlLll = MulMatrix(Cbn_Lll, vector_FlLll);
            double[] nodePosition_TlFl = MulMatrix(Cbn_Fl, vector_TlFl);
            double[] nodePosition_XlFl = MulMatrix(Cbn_Fl, vector_XlFl);
            nodePosition_Lul = Add(nodePosition_Hi, nodePosition_LulHi);
            nodePosition_Lll = Add(nodePosition_Lul, nodePosition_LllLul);
            nodePosition_Fl = Add(nodePosition_Lll, nodePosition_FlLll);
            nodePosition_Tl = Add(nodePosition_Fl, nodePosition_TlFl);
            nodePosition_Xl = Add(nodePosition_Fl, nodePosition_XlFl);
        }

        /// <summary>
        /// 从左脚解算到右脚
        /// </summary>
        private void NodePositionFl2Fr()
        {
            //左右腿
            //计算坐标转换矩阵
            double[] Cbn_Hi = Cbn(quat_Hi);
            double[] Cbn_Lur = Cbn(quat_Lur);
            double[] Cbn_Llr = Cbn(quat_Llr);
            double[] Cbn_Fr = Cbn(quat_Fr);
            double[] Cbn_Lul = Cbn(quat_Lul);
            double[] Cbn_Lll = Cbn(quat_Lll);
            double[] Cbn_Fl = Cbn(quat_Fl);
            //左脚
            double[] nodePosition_TlFl = MulMatrix(Cbn_Fl, Mul(-1.0, vector_TlFl));
            double[] nodePosition_XlFl = MulMatrix(Cbn_Fl, vector_XlFl);
            nodePosition_Fl = Add(nodePosition_Tl, nodePosition_TlFl);
            nodePosition_Xl = Add(nodePosition_Fl, nodePosition_XlFl);
            double[] nodePosition_LllFl = MulMatrix(Cbn_Lll, Mul(-1.0, vector_FlLll));
            double[] nodePosition_LulLll = MulMatrix(Cbn_Lul, Mul(-1.0, vector_LllLul));
            double[] nodePosition_HiLul = MulMatrix(Cbn_Hi, Mul(-1.0, vector_LulHi));
            nodePosition_Lll = Add(nodePosition_Fl, nodePosition_LllFl);
            nodePosition_Lul = Add(nodePosition_Lll, nodePosition_LulLll);
            nodePosition_Hi = Add(nodePosition_Lul, nodePosition_HiLul);
            //右脚
            double[] nodePosition_LurHi = MulMatrix(Cbn_Hi, vector_LurHi);
            double[] nodePosition_LlrLur = MulMatrix(Cbn_Lur, vector_LlrLur);
            double[] nodePosition_FrLlr = MulMatrix(Cbn_Llr, vector_FrLlr);
            double[] nodePosition_TrFr = MulMatrix(Cbn_Fr, vector_TrFr);
            double[] nodePosition_XrFr = MulMatrix(Cbn_Fr, vector_XrFr);
            nodePosition_Lur = Add(nodePosition_Hi, nodePosition_LurHi);
            nodePosition_Llr = Add(nodePosition_Lur, nodePosition_LlrLur);
            nodePosition_Fr = Add(nodePosition_Llr, nodePosition_FrLlr);
            nodePosition_Tr = Add(nodePosition_Fr, nodePosition_TrFr);
            nodePosition_Xr = Add(nodePosition_Fr, nodePosition_XrFr);
        }

        /// <summary>
        /// 从Hi解算到F
        /// </summary>
        private void NodePositionHi2F()
        {
            //左右腿
            //计算坐标转换矩阵
            double[] Cbn_Hi = Cbn(quat_Hi);
            double[] Cbn_Lur = Cbn(quat_Lur);
            double[] Cbn_Llr = Cbn(quat_Llr);
            double[] Cbn_Fr = Cbn(quat_Fr);
            double[] Cbn_Lul = Cbn(quat_Lul);
            double[] Cbn_Lll = Cbn(quat_Lll);
            double[] Cbn_Fl = Cbn(quat_Fl);

            //右脚算法 模型矩阵乘以此刻的坐标转换矩阵
            double[] nodePosition_LurHi = MulMatrix(Cbn_Hi, vector_LurHi);
            double[] nodePosition_LlrLur = MulMatrix(Cbn_Lur, vector_LlrLur);
            double[] nodePosition_FrLlr = MulMatrix(Cbn_Llr, vector_FrLlr);
            double[] nodePosition_TrFr = MulMatrix(Cbn_Fr, vector_TrFr);
            double[] nodePosition_XrFr = MulMatrix(Cbn_Fr, vector_XrFr);
            nodePosition_Lur = Add(nodePosition_Hi, nodePosition_LurHi);
            nodePosition_Llr = Add(nodePosition_Lur, nodePosition_LlrLur);
            nodePosition_Fr = Add(nodePosition_Llr, nodePosition_FrLlr);
            nodePosition_Tr = Add(nodePosition_Fr, nodePosition_TrFr);
            nodePosition_Xr = Add(nodePosition_Fr, nodePosition_XrFr);
            //左脚算法 模型矩阵乘以此刻的坐标转换矩阵
            double[] nodePosition_LulHi = MulMatrix(Cbn_Hi, vector_LulHi);
            double[] nodePosition_LllLul = MulMatrix(Cbn_Lul, vector_LllLul);
            double[] nodePosition_FlLll = MulMatrix(Cbn_Lll, vector_FlLll);
            double[] nodePosition_TlFl = MulMatrix(Cbn_Fl, vector_TlFl);
            double[] nodePosition_XlFl = MulMatrix(Cbn_Fl, vector_XlFl);
            nodePosition_Lul = Add(nodePosition_Hi, nodePosition_LulHi);
            nodePosition_Lll = Add(nodePosition_Lul, nodePosition_LllLul);
            nodePosition_Fl = Add(nodePosition_Lll, nodePosition_FlLll);
            nodePosition_Tl = Add(nodePosition_Fl, nodePosition_TlFl);
            nodePosition_Xl = Add(nodePosition_Fl, nodePosition_XlFl);
        }

        /// <summary>
        /// 从Hi解算到He和Ha
        /// </summary>
        private void NodePositionHi2HeHa()
        {
            //左右臂+头（身体）
            //计算坐标转换矩阵
            double[] Cbn_Hi = Cbn(quat_Hi);
            // The upper body always hangs from nodePosition_Hi. It must run after the leg solve of
            // the current frame so the hips value is final.
            double[] Cbn_Sp0 = Cbn(quat_Sp0);
            double[] Cbn_Sp1 = Cbn(quat_Sp1);
            double[] Cbn_Sp2 = Cbn(quat_Sp2);
            double[] Cbn_Sp3 = Cbn(quat_Sp3);
            double[] Cbn_Ne = Cbn(quat_Ne);
            double[] Cbn_He = Cbn(quat_He);
            double[] Cbn_Shr = Cbn(quat_Shr);
            double[] Cbn_Aur = Cbn(quat_Aur);
            double[] Cbn_Alr = Cbn(quat_Alr);
            double[] Cbn_Har = Cbn(quat_Har);
            double[] Cbn_Shl = Cbn(quat_Shl);
            double[] Cbn_Aul = Cbn(quat_Aul);
            double[] Cbn_All = Cbn(quat_All);
            double[] Cbn_Hal = Cbn(quat_Hal);

            //头（身体）
            double[] nodePosition_Sp0Hi = MulMatrix(Cbn_Hi, vector_Sp0Hi);
            double[] nodePosition_Sp1Sp0 = MulMatrix(Cbn_Sp0, vector_Sp1Sp0);
            double[] nodePosition_Sp2Sp1 = MulMatrix(Cbn_Sp1, vector_Sp2Sp1);
            double[] nodePosition_Sp3Sp2 = MulMatrix(Cbn_Sp2, vector_Sp3Sp2);
            double[] nodePosition_NeSp3 = MulMatrix(Cbn_Sp3, vector_NeSp3);
            double[] nodePosition_HeNe = MulMatrix(Cbn_Ne, vector_HeNe);
            nodePosition_Sp0 = Add(nodePosition_Hi, nodePosition_Sp0Hi);
            nodePosition_Sp1 = Add(nodePosition_Sp0, nodePosition_Sp1Sp0);
            nodePosition_Sp2 = Add(nodePosition_Sp1, nodePosition_Sp2Sp1);
            nodePosition_Sp3 = Add(nodePosition_Sp2, nodePosition_Sp3Sp2);
            nodePosition_Ne = Add(nodePosition_Sp3, nodePosition_NeSp3);
            nodePosition_He = Add(nodePosition_Ne, nodePosition_HeNe);
            //右臂
            double[] nodePosition_ShrSp3 = MulMatrix(Cbn_Sp3, vector_ShrSp3);
            double[] nodePosition_AurShr = MulMatrix(Cbn_Shr, vector_AurShr);
            double[] nodePosition_AlrAur = MulMatrix(Cbn_Aur, vector_AlrAur);
            double[] nodePosition_HarAlr = MulMatrix(Cbn_Alr, vector_HarAlr);
            nodePosition_Shr = Add(nodePosition_Sp3, nodePosition_ShrSp3);
            nodePosition_Aur = Add(nodePosition_Shr, nodePosition_AurShr);
            nodePosition_Alr = Add(nodePosition_Aur, nodePosition_AlrAur);
            nodePosition_Har = Add(nodePosition_Alr, nodePosition_HarAlr);
            //左臂
            double[] nodePosition_ShlSp3 = MulMatrix(Cbn_Sp3, vector_ShlSp3);
            double[] nodePosition_AulShl = MulMatrix(Cbn_Shl, vector_AulShl);
            double[] nodePosition_AllAul = MulMatrix(Cbn_Aul, vector_AllAul);
            double[] nodePosition_HalAll = MulMatrix(Cbn_All, vector_HalAll);
            nodePosition_Shl = Add(nodePosition_Sp3, nodePosition_ShlSp3);
            nodePosition_Aul = Add(nodePosition_Shl, nodePosition_AulShl);
            nodePosition_All = Add(nodePosition_Aul, nodePosition_AllAul);
            nodePosition_Hal = Add(nodePosition_All, nodePosition_HalAll);
        }

        /// <summary>
        /// 所有骨骼节点位置的移动
        /// </summary>
        /// <param name="s"></param>
        private void NodePositionMove(double[] s)
        {
            // Shifts only the hips, the six leg nodes and Tr/Tl. Xr, Xl and the upper-body nodes
            // are not moved and are recomputed by the next solve.
            for (byte i = 0; i < 3; i++)
            {
                nodePosition_Hi[i] = nodePosition_Hi[i] + s[i];
                nodePosition_Lur[i] = nodePosition_Lur[i] + s[i];
                nodePosition_Llr[i] = nodePosition_Llr[i] + s[i];
                nodePosition_Fr[i] = nodePosition_Fr[i] + s[i];
                nodePosition_Lul[i] = nodePosition_Lul[i] + s[i];
                nodePosition_Lll[i] = nodePosition_Lll[i] + s[i];
                nodePosition_Fl[i] = nodePosition_Fl[i] + s[i];
                nodePosition_Tr[i] = nodePosition_Tr[i] + s[i];
                nodePosition_Tl[i] = nodePosition_Tl[i] + s[i];
            }
        }

        /// <summary>
        /// 所有骨骼节点高度的移动（xy不变）
        /// </summary>
        /// <param name="s"></param>
        private void NodePositionMoveH(double s)
        {
            // Same node set as NodePositionMove, with the height changed only. Its input is the ZH
            // correction from ObtainNodesPosition, a positive value raising the body.
            nodePosition_Hi[2] = nodePosition_Hi[2] + s;
            nodePosition_Lur[2] = nodePosition_Lur[2] + s;
            nodePosition_Llr[2] = nodePosition_Llr[2] + s;
            nodePosition_Fr[2] = nodePosition_Fr[2] + s;
            nodePosition_Lul[2] = nodePosition_Lul[2] + s;
            nodePosition_Lll[2] = nodePosition_Lll[2] + s;
            nodePosition_Fl[2] = nodePosition_Fl[2] + s;
            nodePosition_Tr[2] = nodePosition_Tr[2] + s;
            nodePosition_Tl[2] = nodePosition_Tl[2] + s;
        }

        /// <summary>
        /// 重启后，所有骨骼节点位置归零（xy坐标为0）
        /// </summary>
        public void PositionBackToOrigin()
        {
            // Moves the hips horizontally to x = y = 0 while keeping the height. All leg nodes and
            // Tr/Tl are shifted by the same amount, so the next frame's chain starts from the
            // recentred stored positions.
            double[] PositionMove = new double[] { -nodePosition_Hi[0], -nodePosition_Hi[1], 0.0 };
            NodePositionMove(PositionMove);
        }

        #region 基本函数
        /// <summary>
        /// 克隆（一维数组）
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public double[] Clone(double[] a)
        {
            // Returns a new array of equal length, so the result does not alias the input.
            int n = a.Length;
            double[] b = new double[n];
            for (int i = 0; i < n; i++)
            {
                b[i] = a[i];
            }
            return b;
        }

        /// <summary>
        /// 克隆（二维数组）
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        double[][] Clone(double[][] a)
        {
            // Deep copy of a jagged array. Each row is reallocated at its own length, so rows of
            // different lengths are preserved.
            int n = a.Length;
            int n1 = 1;
            double[][] b = new double[n][];
            for (int i = 0; i < n; i++)
            {
                n1 = a[i].Length;
                b[i] = new double[n1];
                for (int j = 0; j < n1; j++)
                {
                    b[i][j] = a[i][j];
                }
            }
            return b;
        }

        /// <summary>
        /// 矩阵加法
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        double[] Add(double[] a, double[] b)
        {
            // The result length follows a; b must have at least that many elements.
            int n = a.Length;
            double[] c = new double[n];
            for (int i = 0; i < n; i++)
            {
                c[i] = (a[i] + b[i]);
            }
            return c;
        }

        /// <summary>
        /// 矩阵减法
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        double[] Sub(double[] a, double[] b)
        {
            // Element-wise a minus b, with the result sized by a. The constructor uses it to turn
            // pairs of node positions into bone vectors.
            int n = a.Length;
            double[] c = new double[n];
            for (int i = 0; i < n; i++)
            {
                c[i] = (a[i] - b[i]);
            }
            return c;
        }

        /// <summary>
        /// 乘法(数*矩阵)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        double[] Mul(double a, double[] b)
        {
            // Scales each element. The chain solvers call it with -1.0 to reverse a bone vector
            // before rotating it.
            int n = b.Length;
            double[] c = new double[n];
            for (int i = 0; i < n; i++)
            {
                c[i] = (a * b[i]);
            }
            return c;
        }

        /// <summary>
        /// 返回坐标变换矩阵
        /// </summary>
        /// <param name="quat"></param>
        /// <returns></returns>
        double[] Cbn(double[] quat)
        {
            // Builds the 3x3 rotation matrix in row-major order from a quaternion [a, b, c, d]
            // with a as the scalar part. The input is assumed to be of unit length, since it is
            // not normalised here. For example, [1, 0, 0, 0] gives the identity {1,0,0, 0,1,0,
            // 0,0,1}.
            double a = quat[0];
            double b = quat[1];
            double c = quat[2];
            double d = quat[3];
            return new double[] { a * a + b * b - c * c - d * d, 2 * (b * c - a * d), 2 * (b * d + a * c), 2 * (b * c + a * d), a * a - b * b + c * c - d * d, 2 * (c * d - a * b), 2 * (b * d - a * c), 2 * (c * d + a * b), a * a - b * b - c * c + d * d };
        }

        /// <summary>
        /// 矩阵乘法（方形矩阵）
        /// </summary>
        /// <param name="Matrix_m_n"></param>
        /// <param name="data_n_1"></param>
        /// <returns></returns>
        double[] MulMatrix(double[] Matrix_m_n, double[] data_n_1)
        {
            // The row count is inferred as total elements divided by the vector length. A
            // 9-element matrix times a 3-vector gives 3 rows, each the dot product of row i
            // (elements 3i..3i+2) with the vector.
            int n = Matrix_m_n.Length;//矩阵m_n元素个数
            int n1 = data_n_1.Length;//矩阵n_1元素个数
            int n2 = n / n1;//矩阵m_n的行数
            double[] Result_m_1 = new double[n2];
            for (int i = 0; i < n2; i++)
            {
                for (int j = 0; j < n1; j++)
                {
                    Result_m_1[i] = Result_m_1[i] + Matrix_m_n[j + i * n1] * data_n_1[j];
                }
            }
            return Result_m_1;
        }

        /// <summary>
        /// 寻找数组最小元素序号
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private int FindMin(double[] x)
        {
            // Builds a running minimum in y, so y[n-1] holds the overall minimum. The second loop
            // then returns the first index whose value equals it. For {0.05, 0.02, 0.03, 0.02},
            // the minimum is 0.02 and the method returns 1.
            int num = 0;
            int n = x.Length;
            double[] y = new double[n];
            y[0] = x[0];
            for (int i = 1; i < n; i++)
            {
                y[i] = x[i];
                if (y[i - 1] < y[i])
                {
                    y[i] = y[i - 1];
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (y[n - 1] == x[i])
                {
                    num = i;
                    break;
                }
            }
            return num;
        }

        /// <summary>
        /// 3维矢量的1范数
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        private double norm(double x, double y, double z)
        {
            // Euclidean length. Callers pass the z component minus 9.8, so a sensor reading of
            // exactly gravity along +z gives 0.
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// 9轴数据转化到导航坐标系
        /// </summary>
        /// <param name="Cbn_Matrix"></param>
        /// <param name="data_9Axis"></param>
        /// <returns></returns>
        double[] DataB2N_9Axis(double[] Cbn_Matrix, double[] data_9Axis)
        {
            // Expects a 9-element sample and rotates each consecutive triple (indices 0-2, 3-5,
            // 6-8) by the same matrix. The result keeps that layout.
            double[] result = new double[9];
            double[] result1 = new double[3];
            for (int i = 0; i < 3; i++)
            {
                result1 = MulMatrix(Cbn_Matrix, new double[] { data_9Axis[3 * i], data_9Axis[3 * i + 1], data_9Axis[3 * i + 2] });
                result[3 * i] = result1[0];
                result[3 * i + 1] = result1[1];
                result[3 * i + 2] = result1[2];
            }
            return result;
        }
        #endregion

        #region 足跟轨迹解算函数

        /// <summary>
        /// 更新一组数据
        /// </summary>
        /// <param name="frameNumber"></param>
        /// <param name="data_Fr"></param>
        /// <param name="data_Fl"></param>
        private void BufferDataUpdate(int frameNumber, double[] data_Fr, double[] data_Fl)
        {
            // Packs the right foot into slots 0..8 and the left foot into 9..17, matching the
            // indices the detectors read.
            double[] data = new double[18];
            for (int i = 0; i < 9; i++)
            {
                data[i] = data_Fr[i];
                data[i + 9] = data_Fl[i];
            }
            // On frame 1, every slot is filled with the first sample, so window averages are
            // defined immediately instead of mixing in empty rows.
            if (frameNumber == 1)
            {
                _dataN = 0;
                for (int i = 0; i < _dataLength; i++)
                {
                    _data[i] = Clone(data);
                }
            }
            else
            {
                // Computes (frameNumber - 1) mod 20. Frame 20 gives slot 19 and frame 21 gives
                // slot 0. Frame numbers are expected to start at 1; a frame number of 0 would give
                // slot -1.
                _dataN = frameNumber - (frameNumber - 1) / _dataLength * _dataLength - 1;
                _data[_dataN] = Clone(data);
            }
        }

        /// <summary>
        /// 滑动窗口求和平均值（n长度选取MeanLength个数据）
        /// </summary>
        /// <param name="n"></param>
        /// <param name="meanLength"></param>
        /// <returns></returns>
        private double meanFilter(int n, int meanLength = 3)
        {
            // Averages column n over the newest meanLength slots, stepping backwards and wrapping
            // below zero. For example, with _dataN = 1 and a length of 3, it reads slots 1, 0 and
            // 19.
            double result = 0.0;
            for (int i = 0; i < meanLength; i++)
            {
                int k = _dataN - i;
                if (k < 0)
                {
                    k += _dataLength;
                }
                result += _data[k][n];
            }
            result /= meanLength;
            return result;
        }

        /// <summary>
        /// 滑窗加速度幅值平均值
        /// </summary>
        /// <param name="meanLength"></param>
        /// <returns></returns>
        private double[] meanFilter_accSum(int meanLength = 10)
        {
            // For each foot, averages the deviation of acceleration magnitude from gravity over
            // the newest meanLength frames. The result holds the right foot in element 0 and the
            // left foot in element 1.
            double[] result = new double[2];
            double result_Fr = 0.0;
            double result_Fl = 0.0;
            for (int i = 0; i < meanLength; i++)
            {
                int n = _dataN - i;
                if (n < 0)
                {
                    n += _dataLength;
                }
                result_Fr += norm(_data[n][0], _data[n][1], _data[n][2] - 9.8);
                result_Fl += norm(_data[n][9], _data[n][10], _data[n][11] - 9.8);
            }
            result_Fr /= meanLength;
            result_Fl /= meanLength;
            result[0] = result_Fr;
            result[1] = result_Fl;
            return result;
        }

        /// <summary>
        /// 滑动SMA检测零速度
        /// </summary>
        /// <param name="frameNumber"></param>
        /// <param name="data_Fr"></param>
        /// <param name="data_Fl"></param>
        /// <param name="SMA_zeroMax"></param>
        private byte[] ZeroVelocityDetection(int frameNumber, double[] data_Fr, double[] data_Fl, double SMA_zeroMax = 0.3)
        {
            // The new sample must be stored before the statistics are computed, because the window
            // is read back from _data.
            BufferDataUpdate(frameNumber, data_Fr, data_Fl);
            double result_Fr = 0.0;
            double result_Fl = 0.0;
            //计算误差
            int n = 3;
            for (int i = 0; i < n; i++)
            {
                int k = _dataN - i;
                if (k < 0)
                {
                    k += _dataLength;
                }
                // Over the newest three frames, adds each acceleration component's squared
                // deviation from its three-frame mean and the squared angular-rate components.
                // Dividing by three then gives one motion statistic per foot. Small values mean
                // the foot is steady.
                result_Fr += (Math.Pow(_data[k][0] - meanFilter(0, n), 2.0) + Math.Pow(_data[k][1] - meanFilter(1, n), 2.0) + Math.Pow(_data[k][2] - meanFilter(2, n), 2.0)) + _data[k][3] * _data[k][3] + _data[k][4] * _data[k][4] + _data[k][5] * _data[k][5];
                result_Fl += (Math.Pow(_data[k][9] - meanFilter(9, n), 2.0) + Math.Pow(_data[k][10] - meanFilter(10, n), 2.0) + Math.Pow(_data[k][11] - meanFilter(11, n), 2.0)) + _data[k][12] * _data[k][12] + _data[k][13] * _data[k][13] + _data[k][14] * _data[k][14];
            }
            result_Fr /= n;
            result_Fl /= n;
            byte[] ZeroOrNot = new byte[2];
            // The right foot is marked stationary if its statistic is below the threshold;
            // otherwise whichever foot moves less is marked. The left-foot test below can then set
            // the left flag as well, so both flags may be 1. Velocity is cleared only when no jump
            // is active.
            if (result_Fr < SMA_zeroMax)
            {
                ZeroOrNot[0] = 1;
                ZeroOrNot[1] = 0;
                if (AirborneFoot == "")
                {
                    SetAccVelZero();
                }
            }
            else if (result_Fr < result_Fl)
            {
                ZeroOrNot[0] = 1;
                ZeroOrNot[1] = 0;
            }
            else
            {
                ZeroOrNot[0] = 0;
                ZeroOrNot[1] = 1;
            }
            if (result_Fl < SMA_zeroMax)
            {
                ZeroOrNot[1] = 1;
                if (AirborneFoot == "")
                {
                    SetAccVelZero();
                }
            }
            return ZeroOrNot;
        }

        /// <summary>
        /// 新的ZUPT算法
        /// </summary>
        /// <param name="frameNumber"></param>
        /// <param name="data_Fr"></param>
        /// <param name="data_Fl"></param>
        /// <returns></returns>
        private byte[] ZeroVelocityDetection_new(int frameNumber, double[] data_Fr, double[] data_Fl)
        {
            // Stores the sample first so that the 20-frame window read below includes the current
            // frame.
            BufferDataUpdate(frameNumber, data_Fr, data_Fl);
            double result_Fr = 0.0;
            double result_Fl = 0.0;
            double norm_acc_Fr = 0.0;
            double norm_acc_Fl = 0.0;
            double norm_gyro_Fr = 0.0;
            double norm_gyro_Fl = 0.0;
            //计算误差
            for (int i = 0; i < _dataLength; i++)
            {
                int k = _dataN - i;
                if (k < 0)
                {
                    k += _dataLength;
                }
                norm_acc_Fr = norm(_data[k][0], _data[k][1], _data[k][2] - 9.8);
                norm_acc_Fl = norm(_data[k][9], _data[k][10], _data[k][11] - 9.8);
                norm_gyro_Fr = norm(_data[k][3], _data[k][4], _data[k][5]);
                norm_gyro_Fl = norm(_data[k][12], _data[k][13], _data[k][14]);
                result_Fr += norm_acc_Fr + norm_gyro_Fr;
                result_Fl += norm_acc_Fl + norm_gyro_Fl;
            }
            result_Fr /= _dataLength;
            result_Fl /= _dataLength;
            double result_FrFl = result_Fr + result_Fl;
            double zu_Thr = 0.0;
            double zu_Thr_gyro = 0.0;
            // When both feet have been quiet over the window (sum below 10), tight limits of 2.5
            // for acceleration and 0.5 for angular rate apply. Otherwise looser limits of 5.5 and
            // 3.5 allow stance to be detected during vigorous motion.
            if (result_FrFl < 10)
            {
                zu_Thr = 2.5;
                zu_Thr_gyro = 0.5;
            }
            else
            {
                zu_Thr = 5.5;
                zu_Thr_gyro = 3.5;
            }
            byte[] ZeroOrNot = new byte[2];
            // The stance test uses only the current frame's raw sample, not the window. The window
            // only sets the thresholds and breaks ties.
            norm_acc_Fr = norm(data_Fr[0], data_Fr[1], data_Fr[2] - 9.8);
            norm_acc_Fl = norm(data_Fl[0], data_Fl[1], data_Fl[2] - 9.8);
            norm_gyro_Fr = norm(data_Fr[3], data_Fr[4], data_Fr[5]);
            norm_gyro_Fl = norm(data_Fl[3], data_Fl[4], data_Fl[5]);
            if (norm_acc_Fr < zu_Thr && norm_gyro_Fr < zu_Thr_gyro )
            {
                ZeroOrNot[0] = 1;
                if (AirborneFoot == "")
                {
                    SetAccVelZero();
                }
            }
            else
            {
                ZeroOrNot[0] = 0;
            }
            if (norm_acc_Fl < zu_Thr && norm_gyro_Fl < zu_Thr_gyro)
            {
                ZeroOrNot[1] = 1;
                if (AirborneFoot == "")
                {
                    SetAccVelZero();
                }
            }
            else
            {
                ZeroOrNot[1] = 0;
            }
            // At least one foot is always marked on return. If neither passed, the foot with the
            // smaller window average is chosen.
            if (ZeroOrNot[0] == 0 && ZeroOrNot[1] == 0)
            {
                if (result_Fr < result_Fl)
                {
                    ZeroOrNot[0] = 1;
                }
                else
                {
                    ZeroOrNot[1] = 1;
                }
            }
            // If both passed and their angular-rate magnitudes differ by more than 0.05, only the
            // steadier foot is kept. For example, gyro norms of 0.1 (right) and 0.3 (left) clear
            // the left flag. Differences of 0.05 or less leave both set.
            if (ZeroOrNot[0] == 1 && ZeroOrNot[1] == 1)
            {
                if (Math.Abs(norm_gyro_Fr - norm_gyro_Fl) > 0.05)
                {
                    if (norm_gyro_Fr < norm_gyro_Fl)
                    {
                        ZeroOrNot[1] = 0;
                    }
                    else
                    {
                        ZeroOrNot[0] = 0;
                    }
                }
            }
            return ZeroOrNot;
        }

        /// <summary>
        /// （左/右足）速度积分
        /// </summary>
        /// <param name="acc_Fr"></param>
        /// <param name="acc_Fl"></param>
        private void UpdateFootVelocity(double[] acc_Fr, double[] acc_Fl)
        {
            // Integrates only while no jump is active; ObtainPosition_Fr/Fl take over during a
            // jump. The caller's arrays are modified in place by the gravity subtraction, so fresh
            // copies are passed in.
            if (AirborneFoot == "")
            {
                acc_Fr[2] = acc_Fr[2] - 9.8;
                acc_Fl[2] = acc_Fl[2] - 9.8;
                double[] vel_Fr = new double[3];
                double[] vel_Fl = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    if (i == 2)
                    {
                        vel_Fr[i] = _vel_Fr[i] + (acc_Fr[i] + _acc_Fr[i]) / fs;
                        _vel_Fr[i] = vel_Fr[i];
                        _acc_Fr[i] = acc_Fr[i];
                        vel_Fl[i] = _vel_Fl[i] + (acc_Fl[i] + _acc_Fl[i]) / fs;
                        _vel_Fl[i] = vel_Fl[i];
                        _acc_Fl[i] = acc_Fl[i];
                        continue;
                    }
                    // Horizontal components use trapezoidal steps of (current + previous
                    // acceleration) / 2 / fs. The current acceleration is then kept for the next
                    // frame.
                    vel_Fr[i] = _vel_Fr[i] + (acc_Fr[i] + _acc_Fr[i]) / 2 / fs;
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];
                    vel_Fl[i] = _vel_Fl[i] + (acc_Fl[i] + _acc_Fl[i]) / 2 / fs;
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];
                }
            }
        }

        /// <summary>
        /// 右脚位置解算（速度积分）
        /// </summary>
        /// <param name="acc_Fr"></param>
        /// <param name="acc_Fl"></param>
        /// <param name="_position_Fr"></param>
        private double[] ObtainPosition_Fr(double[] acc_Fr, double[] acc_Fl, double[] _position_Fr)
        {
            // The caller passes z acceleration as 0, so after this subtraction the foot is driven
            // by -9.8 alone. With fs = 100 and zeroed state, the first step gives vz = -0.098 and
            // a height change of (-0.098 + 0)/2/100 = -0.00049.
            acc_Fr[2] = acc_Fr[2] - 9.8;
            acc_Fl[2] = acc_Fl[2] - 9.8;
            double[] vel_Fr = new double[3];
            double[] vel_Fl = new double[3];
            double[] position_Fr = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (i == 2)
                {
                    vel_Fr[i] = _vel_Fr[i] + (acc_Fr[i] + _acc_Fr[i]) / fs;
                    // The position step is trapezoidal in velocity: (new + old velocity) / 2 / fs
                    // added to the previous position. It is computed before _vel_Fr is
                    // overwritten, because it needs the old value.
                    position_Fr[i] = (vel_Fr[i] + _vel_Fr[i]) / 2 / fs + _position_Fr[i];
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];
                    // The left foot's velocity and acceleration state advance too, although only
                    // the right position is returned. This keeps both feet's history aligned frame
                    // to frame.
                    vel_Fl[i] = _vel_Fl[i] + (acc_Fl[i] + _acc_Fl[i]) / fs;
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];
                    continue;
                }
                vel_Fr[i] = _vel_Fr[i] + (acc_Fr[i] + _acc_Fr[i]) / 2 / fs;
                position_Fr[i] = (vel_Fr[i] + _vel_Fr[i]) / 2 / fs + _position_Fr[i];
                _vel_Fr[i] = vel_Fr[i];
                _acc_Fr[i] = acc_Fr[i];
                vel_Fl[i] = _vel_Fl[i] + (acc_Fl[i] + _acc_Fl[i]) / 2 / fs;
                _vel_Fl[i] = vel_Fl[i];
                _acc_Fl[i] = acc_Fl[i];
            }
            // If the foot rises more than 0.5 above its initial contact height, its vertical
            // velocity is zeroed. This caps the rise so the foot falls back from there.
            if (position_Fr[2] - InitialNodeH_Tr > 0.5)
            {
                _vel_Fr[2] = 0;
            }
            return position_Fr;
        }

        /// <summary>
        /// 左脚位置解算（速度积分）
        /// </summary>
        /// <param name="acc_Fr"></param>
        /// <param name="acc_Fl"></param>
        /// <param name="_position_Fl"></param>
        private double[] ObtainPosition_Fl(double[] acc_Fr, double[] acc_Fl, double[] _position_Fl)
        {
            // Mirror of ObtainPosition_Fr for the left foot. It subtracts gravity from the
            // caller's arrays in place and integrates the left position from the stored Tl. It
            // also keeps the right foot's velocity state advancing.
            acc_Fr[2] = acc_Fr[2] - 9.8;
            acc_Fl[2] = acc_Fl[2] - 9.8;
            double[] vel_Fr = new double[3];
            double[] vel_Fl = new double[3];
            double[] position_Fl = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (i == 2)
                {
                    vel_Fl[i] = _vel_Fl[i] + (acc_Fl[i] + _acc_Fl[i]) / fs;
                    position_Fl[i] = (vel_Fl[i] + _vel_Fl[i]) / 2 / fs + _position_Fl[i];
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];
                    vel_Fr[i] = _vel_Fr[i] + (acc_Fr[i] + _acc_Fr[i]) / fs;
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];
                    continue;
                }
                vel_Fl[i] = _vel_Fl[i] + (acc_Fl[i] + _acc_Fl[i]) / 2 / fs;
                position_Fl[i] = (vel_Fl[i] + _vel_Fl[i]) / 2 / fs + _position_Fl[i];
                _vel_Fl[i] = vel_Fl[i];
                _acc_Fl[i] = acc_Fl[i];
                vel_Fr[i] = _vel_Fr[i] + (acc_Fr[i] + _acc_Fr[i]) / 2 / fs;
                _vel_Fr[i] = vel_Fr[i];
                _acc_Fr[i] = acc_Fr[i];
            }
            // Caps the left foot's rise at 0.5 above its initial contact height by zeroing its
            // vertical velocity.
            if (position_Fl[2] - InitialNodeH_Tl > 0.5)
            {
                _vel_Fl[2] = 0;
            }
            return position_Fl;
        }
        
        /// <summary>
        /// 设置零速点（SMA和ZUPT）
        /// </summary>
        private void SetAccVelZero()
        {
            // Clears both feet at once. Integration after a stance frame restarts from rest, and
            // the previous acceleration used by the trapezoid is zero.
            for (int i = 0; i < 3; i++)
            {
                _vel_Fr[i] = 0.0;
                _vel_Fl[i] = 0.0;
                _acc_Fr[i] = 0.0;
                _acc_Fl[i] = 0.0;
            }
        }

        /// <summary>
        /// 选择零速度节点（RightFoot、LeftFoot、Hips）
        /// </summary>
        /// <param name="frameNumber"></param>
        /// <param name="data_Hi"></param>
        /// <param name="data_Fr"></param>
        /// <param name="data_Fl"></param>
        /// <returns></returns>
        private string ZeroVelocityChoose(int frameNumber, double[] data_Hi, double[] data_Fr, double[] data_Fl)
        {
            // Inputs are already rotated into the navigation frame, so subtracting 9.8 from index
            // 2 removes gravity. An all-zero sample gives a norm of exactly 9.8, the value tested
            // below.
            double norm_Hi = norm(data_Hi[0], data_Hi[1], data_Hi[2] - 9.8);
            double norm_Fr = norm(data_Fr[0], data_Fr[1], data_Fr[2] - 9.8);
            double norm_Fl = norm(data_Fl[0], data_Fl[1], data_Fl[2] - 9.8);

            double norm_Hi_g = norm(data_Hi[3], data_Hi[4], data_Hi[5]);
            double norm_Fr_g = norm(data_Fr[3], data_Fr[4], data_Fr[5]);
            double norm_Fl_g = norm(data_Fl[3], data_Fl[4], data_Fl[5]);

            // Every call starts IsY as false.
            IsY = false;
            // The full detection path runs only when neither foot's norm is exactly 9.8. Foot
            // velocity is integrated before stance detection, so a stance frame resets the
            // velocity it has just updated.
            if (norm_Fr != 9.8 && norm_Fl != 9.8)
            {
                double[] acc_Fr = new double[] { data_Fr[0], data_Fr[1], data_Fr[2], };
                double[] acc_Fl = new double[] { data_Fl[0], data_Fl[1], data_Fl[2], };
                UpdateFootVelocity(acc_Fr, acc_Fl);
                byte[] zero_Fr_Fl = ZeroVelocityDetection_new(frameNumber, data_Fr, data_Fl);
                if (zero_Fr_Fl[0] == 1 && zero_Fr_Fl[1] == 0)
                {
                    ZeroVelNode = "RightFoot";
                }
                else if (zero_Fr_Fl[0] == 0 && zero_Fr_Fl[1] == 1)
                {
                    ZeroVelNode = "LeftFoot";
                }
                else if (zero_Fr_Fl[0] == 1 && zero_Fr_Fl[1] == 1)
                {
                    // When both feet are flagged, the right foot stays the anchor only if it
                    // already was; otherwise the left foot is chosen.
                    if (ZeroVelNode == "RightFoot")
                    {
                        ZeroVelNode = "RightFoot";
                    }
                    else
                    {
                        ZeroVelNode = "LeftFoot";
                    }
                }
                // The hips override the foot choice when hips acceleration is near gravity
                // (deviation below 4), both feet are rotating (above 0.2) and the hips sit between
                // 40% and 70% of their initial height. With the default hips height of 1.113886,
                // that band is about 0.4456 to 0.7797.
                if (norm_Hi < 4 && norm_Fr_g > 0.2 && norm_Fl_g > 0.2 && nodePosition_Hi[2] < 0.7 * InitialNodeH_Hi && nodePosition_Hi[2] > 0.4 * InitialNodeH_Hi)
                {
                    ZeroVelNode = "Hips";
                    IsY = false;
                }
                if (ZeroVelNode != "Hips")
                {
                    // Looks for free fall: the hips' vertical acceleration, with gravity included,
                    // drops below 3, and at least one foot does the same. After three such frames,
                    // the foot whose upper-leg node is lower becomes both the anchor and the
                    // airborne foot.
                    if (AirborneFoot == "" && data_Hi[2] < 3)
                    {
                        if (data_Fr[2] < 3 || data_Fl[2] < 3)
                        {
                            jump_num++;
                            if (jump_num == 3)
                            {
                                jump_num = 0;
                                if (nodePosition_Lur[2] < nodePosition_Lul[2])
                                {
                                    ZeroVelNode = "RightFoot";
                                }
                                else
                                {
                                    ZeroVelNode = "LeftFoot";
                                }
                                AirborneFoot = ZeroVelNode;
                            }
                        }
                    }

                }
                // While a jump is active, the airborne foot overrides every choice above and the
                // counter is held at zero.
                if (AirborneFoot != "")
                {
                    jump_num = 0;
                    ZeroVelNode = AirborneFoot;
                }
            }
            else
            {
                // When one or both foot norms equal exactly 9.8, the anchor is fixed without
                // detection. Right foot is used if only the right norm is 9.8, left foot if only
                // the left is, and hips if both are. In the hips case, the hips are reset to their
                // initial height.
                if (norm_Fl != 9.8)
                {
                    ZeroVelNode = "RightFoot";
                }
                else if (norm_Fr != 9.8)
                {
                    ZeroVelNode = "LeftFoot";
                }
                else
                {
                    ZeroVelNode = "Hips";
                    nodePosition_Hi[2] = InitialNodeH_Hi;
                }
            }
            return ZeroVelNode;
        }
        #endregion

        public bool ObtainNodesPosition(double[][] quaternion, double[][] RawData_HiFHa, int frameNumber, ref double[][] nodesPosition)
        {
            #region 解算节点的三维坐标
            // The output array is replaced before validation, so a false return leaves the caller
            // with an array of empty rows.
            nodesPosition = new double[par.nodes_model][];
            if (quaternion.Length < par.nodes_model)
            {
                return false;
            }
            // At least five rows are required. Rows 0, 1 and 2 are read as the hips, right-foot
            // and left-foot nine-axis samples.
            if (RawData_HiFHa.Length < 5)
            {
                return false;
            }
            // Quaternions must be stored first, because every Cbn call and chain solve below reads
            // the quat_ fields.
            UpdateQuaternion(quaternion);
            //计算坐标转换矩阵
            double[] Cbn_Hi = Cbn(quat_Hi);
            double[] Cbn_Fr = Cbn(quat_Fr);
            double[] Cbn_Fl = Cbn(quat_Fl);

            //数据转换到导航坐标系
            double[] RawData_Hi = DataB2N_9Axis(Cbn_Hi, RawData_HiFHa[0]);
            double[] RawData_Fr = DataB2N_9Axis(Cbn_Fr, RawData_HiFHa[1]);
            double[] RawData_Fl = DataB2N_9Axis(Cbn_Fl, RawData_HiFHa[2]);

            //选择零速度节点
            string ZeroVelNode = ZeroVelocityChoose(frameNumber, RawData_Hi, RawData_Fr, RawData_Fl);
            switch (ZeroVelNode)
            {
                case "Hips":
                    // With the hips as anchor, both legs hang from the stored hips position. The
                    // lowest of the four contact points (Tr, Xr, Tl, Xl) is found, and ZH is the
                    // amount that would return it to its initial height. For example, Tr at 0.012
                    // with an initial 0.02202332 gives ZH ≈ 0.01.
                    NodePositionHi2F();
                    double[] posi_Fr_Fl = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                    int Min_Fr_Fl = FindMin(posi_Fr_Fl);
                    double ZH = InitialMinH[Min_Fr_Fl] - posi_Fr_Fl[Min_Fr_Fl];
                    if (IsY)
                    {
                        NodePositionMoveH(ZH);
                    }
                    else
                    {
                        // The full correction, up or down, is applied when the hips' raw second
                        // acceleration component is below -5 or the hips are within 0.5 of Tr in
                        // both x and y. Otherwise the body is only raised when something is below
                        // the floor, never lowered.
                        if (RawData_HiFHa[0][1] < -5 || (Math.Abs(nodePosition_Hi[0] - nodePosition_Tr[0]) < 0.5 && Math.Abs(nodePosition_Hi[1] - nodePosition_Tr[1]) < 0.5))
                        {
                            NodePositionMoveH(ZH);
                        }
                        else
                        {
                            if (ZH > 0)
                            {
                                NodePositionMoveH(ZH);
                            }
                        }
                    }
                    break;
                case "RightFoot":
                    // During a jump, the right foot position is integrated forward from its stored
                    // value, with vertical acceleration replaced by pure gravity in
                    // ObtainPosition_Fr. The right leg then anchors the rest of the chain.
                    if (AirborneFoot == "RightFoot")
                    {
                        double[] data_Fr_ZeroVelocity = new double[] { RawData_Fr[0], RawData_Fr[1], 0.0 };
                        double[] data_Fl_ZeroVelocity = new double[] { RawData_Fl[0], RawData_Fl[1], 0.0 };
                        nodePosition_Tr = ObtainPosition_Fr(data_Fr_ZeroVelocity, data_Fl_ZeroVelocity, nodePosition_Tr);
                    }
                    NodePositionFr2Fl();
                    if (AirborneFoot == "RightFoot")
                    {
                        double[] posi_Fr_Fl_1 = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                        int Min_Fr_Fl_1 = FindMin(posi_Fr_Fl_1);
                        double ZH_1 = InitialMinH[Min_Fr_Fl_1] - posi_Fr_Fl_1[Min_Fr_Fl_1];
                        // During a jump, the body is only raised. Once raised (a contact point
                        // reached the floor) while the right foot is moving down, the jump ends
                        // and the foot state is cleared.
                        if (ZH_1 > 0)
                        {
                            NodePositionMoveH(ZH_1);
                            if (_vel_Fr[2] < 0)
                            {
                                AirborneFoot = "";
                                SetAccVelZero();
                            }
                        }
                    }
                    else
                    {
                        double[] posi_Fr_Fl_1 = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                        int Min_Fr_Fl_1 = FindMin(posi_Fr_Fl_1);
                        double ZH_1 = InitialMinH[Min_Fr_Fl_1] - posi_Fr_Fl_1[Min_Fr_Fl_1];
                        // In the crouch height band, the body may rise by at most 0.001 per frame
                        // and is never lowered. A ZH of 0.004 is therefore spread over four
                        // frames. Outside the band, the full ZH is applied in either direction.
                        if (nodePosition_Hi[2] < 0.7 * InitialNodeH_Hi && nodePosition_Hi[2] > 0.4 * InitialNodeH_Hi)
                        {
                            if (ZH_1 > 0)
                            {
                                if (ZH_1 > 0.001)
                                {
                                    NodePositionMoveH(0.001);
                                }
                                else
                                {
                                    NodePositionMoveH(ZH_1);
                                }
                            }
                        }
                        else
                        {
                            NodePositionMoveH(ZH_1);
                        }
                    }
                    break;
                case "LeftFoot":
                    // Mirror of the right-foot branch. During a left-foot jump, the left position
                    // is integrated from the stored Tl and the chain is solved from the left foot.
                    if (AirborneFoot == "LeftFoot")
                    {
                        double[] data_Fr_ZeroVelocity_1 = new double[] { RawData_Fr[0], RawData_Fr[1], 0.0 };
                        double[] data_Fl_ZeroVelocity_1 = new double[] { RawData_Fl[0], RawData_Fl[1], 0.0 };
                        nodePosition_Tl = ObtainPosition_Fl(data_Fr_ZeroVelocity_1, data_Fl_ZeroVelocity_1, nodePosition_Tl);
                    }
                    NodePositionFl2Fr();
                    if (AirborneFoot == "LeftFoot")
                    {
                        double[] posi_Fr_Fl_2 = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                        int Min_Fr_Fl_2 = FindMin(posi_Fr_Fl_2);
                        double ZH_2 = InitialMinH[Min_Fr_Fl_2] - posi_Fr_Fl_2[Min_Fr_Fl_2];
                        // Only raises the body during a left-foot jump. Contact with the floor
                        // while the left foot moves downward ends the jump and clears the
                        // integration state.
                        if (ZH_2 > 0)
                        {
                            NodePositionMoveH(ZH_2);
                            if (_vel_Fl[2] < 0)
                            {
                                AirborneFoot = "";
                                SetAccVelZero();
                            }
                        }
                    }
                    else
                    {
                        double[] posi_Fr_Fl_2 = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                        int Min_Fr_Fl_2 = FindMin(posi_Fr_Fl_2);
                        double ZH_2 = InitialMinH[Min_Fr_Fl_2] - posi_Fr_Fl_2[Min_Fr_Fl_2];
                        // Same crouch-band rule as the right-foot branch: a rise of at most 0.001
                        // per frame inside the band, and the full correction in either direction
                        // outside it.
                        if (nodePosition_Hi[2] < 0.7 * InitialNodeH_Hi && nodePosition_Hi[2] > 0.4 * InitialNodeH_Hi)
                        {
                            if (ZH_2 > 0)
                            {
                                if (ZH_2 > 0.001)
                                {
                                    NodePositionMoveH(0.001);
                                }
                                else
                                {
                                    NodePositionMoveH(ZH_2);
                                }
                            }
                        }
                        else
                        {
                            NodePositionMoveH(ZH_2);
                        }
                    }
                    break;
                default:
                    break;
            }
            // The upper body is solved last from the final, height-corrected hips position, so it
            // reflects the corrections above.
            NodePositionHi2HeHa();
            #endregion
            // Output order matches the quaternion input order (Hi through Hal). Tr, Tl, Xr and Xl
            // are kept internally but not returned.
            double[][] data = new double[][] { nodePosition_Hi, nodePosition_Lur, nodePosition_Llr, nodePosition_Fr, nodePosition_Lul, nodePosition_Lll, 
                nodePosition_Fl, nodePosition_Sp0, nodePosition_Sp1, nodePosition_Sp2, nodePosition_Sp3, nodePosition_Ne, nodePosition_He, nodePosition_Shr, 
                nodePosition_Aur, nodePosition_Alr, nodePosition_Har, nodePosition_Shl, nodePosition_Aul, nodePosition_All, nodePosition_Hal };
            // Rows are deep-copied, so the caller cannot change the stored positions that the next
            // frame starts from.
            nodesPosition = Clone(data);
            return true;
        }
    }
}
