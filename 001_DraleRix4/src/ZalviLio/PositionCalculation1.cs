using System;

namespace ZalviLio
{
    internal class PositionCalculation1
    {
        /// <summary>
        /// Initial position of nodes
        /// </summary>
        private double InitialNodeH_Hi;
        private double InitialNodeH_Tr;
        private double InitialNodeH_Xr;
        private double InitialNodeH_Tl;
        private double InitialNodeH_Xl;

        private double fs;

        /// <summary>
        /// Data length of buffer for zero velocity detection.
        /// </summary>
        private const int _dataLength = 10;

        /// <summary>
        /// Index number of buffer in the index cycle.
        /// </summary>
        private int _dataN;

        /// <summary>
        /// Punctured calf node height is smaller than foot height when IsY is true, they are the same when IsY is false.
        /// </summary>
        private bool IsY;

        public double Frequency
        {
            // fs divides every integration step, so it must be nonzero.
            get { return fs;}
            set{fs = value;}
        }

        /// <summary>
        /// Minimum node height array of endpoint.
        /// [right toe, right sole, left toe, left sole]
        /// </summary>
        private double[] InitialMinH = new double[4];

        /// <summary>
        /// Information of foot 
        /// Direction vector between nodes. 
        /// </summary>
        private double[] vector_LurHi = new double[3];
        private double[] vector_LlrLur = new double[3];
        private double[] vector_FrLlr = new double[3];
        private double[] vector_LulHi = new double[3];
        private double[] vector_LllLul = new double[3];
        private double[] vector_FlLll = new double[3];
        private double[] vector_TrFr = new double[3];
        private double[] vector_XrFr = new double[3];
        private double[] vector_TlFl = new double[3];
        private double[] vector_XlFl = new double[3];
 
        /// <summary>
        /// Quaternion of nodes
        /// </summary>
        private double[] quat_Hi = new double[4];
        private double[] quat_Lur = new double[4];
        private double[] quat_Llr = new double[4];
        private double[] quat_Fr = new double[4];
        private double[] quat_Lul = new double[4];
        private double[] quat_Lll = new double[4];
        private double[] quat_Fl = new double[4];

        /// <summary>
        /// Position of nodes
        /// </summary>
        private double[] nodePosition_Hi = new double[3];
        private double[] nodePosition_Lur = new double[3];
        private double[] nodePosition_Llr = new double[3];
        private double[] nodePosition_Fr = new double[3];
        private double[] nodePosition_Lul = new double[3];
        private double[] nodePosition_Lll = new double[3];
        private double[] nodePosition_Fl = new double[3];
        private double[] nodePosition_Tr = new double[3];
        private double[] nodePosition_Xr = new double[3];
        private double[] nodePosition_Tl = new double[3];
        private double[] nodePosition_Xl = new double[3];

        /// <summary>
        /// Velocity and acceleration of endpoints
        /// </summary>
        private double[] _vel_Fr = new double[3];
        private double[] _acc_Fr = new double[3];
        private double[] _vel_Fl = new double[3];
        private double[] _acc_Fl = new double[3];

        /// <summary>
        /// Buffer for zero velocity detection.
        /// 0-2: global acceleration of right foot
        /// 3-5: angular velocity of right foot
        /// 6-8: global acceleration of right toe
        /// 9-11: global acceleration of left foot
        /// 12-14: angular velocity of left foot
        /// 15-17: global acceleration of left toe  
        /// </summary>
        private double[][] _data = new double[_dataLength][];

        /// <summary>
        /// An empty string means no foot is airborne. Otherwise it holds "RightFoot" or "LeftFoot",
        /// the foot that is moved by integration.
        /// </summary>
        private string AirborneFoot = "";


        /// <summary>
        /// Set zero velocity node 
        /// </summary>
        private string ZeroVelNode = "Hips";


        /// <summary>
        ///  Constructor and initial of Position solver.
        /// </summary>
        /// <param name="frequency"></param>
        public PositionCalculation1(double frequency)
        {
            // Sampling frequency
            fs = frequency;

            //Initial node position data.
            //---Position in static condition, unit m.
            // Hips
            double[] pos_Hi = new double[] { 0, 0.0, 1.113886};
            // Right leg
            double[] pos_Lur = new double[] { 0.1055315, -0.008583521, 1.025823};
            double[] pos_Llr = new double[] { 0.1175355, -0.02374561, 0.5693157};
            double[] pos_Fr = new double[] { 0.1130979, -0.02625464, 0.1021994};
            double[] pos_Tr = new double[] { 0.113098, 0.09533871, 0.02202332};
            double[] pos_Xr = new double[] { 0.1130979, -0.06925464, 0.02202332};
            // Left leg
            double[] pos_Lul = new double[] { -0.1055315, -0.008583521, 1.025823};
            double[] pos_Lll = new double[] { -0.1175355, -0.02374561, 0.5693157};
            double[] pos_Fl = new double[] { -0.1130979, -0.02625464, 0.1021994};
            double[] pos_Tl = new double[] { -0.113098, 0.09533872, 0.02202332};
            double[] pos_Xl = new double[] { -0.1130979, -0.06925464, 0.02202332}; 

            //---Position in motion capture process. Position vector is set 0 by default.
            InitialNodeH_Hi = pos_Hi[2];
            InitialNodeH_Tr = pos_Tr[2];
            InitialNodeH_Xr = pos_Xr[2];
            InitialNodeH_Tl = pos_Tl[2];
            InitialNodeH_Xl = pos_Xl[2];
            // Standing heights of the four endpoints, in the order [Tr, Xr, Tl, Xl]. These are the
            // floor reference for dterm in ObtainNodesPosition.
            InitialMinH[0] = InitialNodeH_Tr;
            InitialMinH[1] = InitialNodeH_Xr;
            InitialMinH[2] = InitialNodeH_Tl;
            InitialMinH[3] = InitialNodeH_Xl;


            //Initial vector data, the directional vector of the parent node to the child node.
            // Right leg
            vector_LurHi = Sub(pos_Lur, pos_Hi);
            vector_LlrLur = Sub(pos_Llr, pos_Lur);
            // Bone vectors are fixed for the solver's lifetime and are later only rotated. For
            // example, Fr minus Llr is (-0.0044376, -0.0025090, -0.4671163), a shank of about
            // 0.467 m.
            vector_FrLlr = Sub(pos_Fr, pos_Llr);
            vector_TrFr = Sub(pos_Tr, pos_Fr);
            vector_XrFr = Sub(pos_Xr, pos_Fr);
            // Left leg
            vector_LulHi = Sub(pos_Lul, pos_Hi);
            vector_LllLul = Sub(pos_Lll, pos_Lul);
            vector_FlLll = Sub(pos_Fl, pos_Lll);
            vector_TlFl = Sub(pos_Tl, pos_Fl);
            vector_XlFl = Sub(pos_Xl, pos_Fl); 

            // Node Hips position initaial value.
            nodePosition_Hi = Clone(pos_Hi);

            // Only Hips, Tr and Tl are seeded because they anchor the three solvers. Every other
            // node stays at zero until the first solve.
            nodePosition_Tr = Clone(pos_Tr);
            nodePosition_Tl = Clone(pos_Tl);

        }

        /// <summary>
        /// Constructor and initial of Position solver.
        /// </summary>
        /// <param name="frequency"></param>
        public PositionCalculation1(double frequency, double[][] Initial_NodesPosition, double[][] Initial_NodesPosition_End)
        {
            // Sampling frequency
            fs = frequency;

            //Initial node position data.
            //---Position in static condition, unit m.
            double[] pos_Hi = Clone(Initial_NodesPosition[0]);

            // Right leg
            double[] pos_Lur = Clone(Initial_NodesPosition[1]);
            double[] pos_Llr = Clone(Initial_NodesPosition[2]);
            double[] pos_Fr = Clone(Initial_NodesPosition[3]);

            // Left leg
            double[] pos_Lul = Clone(Initial_NodesPosition[4]);
            double[] pos_Lll = Clone(Initial_NodesPosition[5]);
            double[] pos_Fl = Clone(Initial_NodesPosition[6]);
            
            // Other node 
            double[] pos_Bi = Clone(Initial_NodesPosition[7]);
            double[] pos_Ch = Clone(Initial_NodesPosition[8]);
            double[] pos_Nk = Clone(Initial_NodesPosition[9]);
            double[] pos_He = Clone(Initial_NodesPosition[10]);
            double[] pos_Rs = Clone(Initial_NodesPosition[11]);
            double[] pos_Rua = Clone(Initial_NodesPosition[12]);
            double[] pos_Rfa = Clone(Initial_NodesPosition[13]);
            double[] pos_Rh = Clone(Initial_NodesPosition[14]);
            double[] pos_Ls = Clone(Initial_NodesPosition[15]);
            double[] pos_Lua = Clone(Initial_NodesPosition[16]);
            double[] pos_Lfa = Clone(Initial_NodesPosition[17]);
            double[] pos_Lh = Clone(Initial_NodesPosition[18]);
            double[] pos_Pelvis = Clone(Initial_NodesPosition[19]);
            double[] pos_Pelvis_Hips = Clone(Initial_NodesPosition[20]);

            // Endpoints 
            double[] pos_Tr = Clone(Initial_NodesPosition_End[0]);
            double[] pos_Xr = Clone(Initial_NodesPosition_End[1]);
            double[] pos_Tl = Clone(Initial_NodesPosition_End[2]);
            double[] pos_Xl = Clone(Initial_NodesPosition_End[3]);

            //---Position in motion capture process. Position vector is set 0 by default.
            InitialNodeH_Hi = pos_Hi[2];
            InitialNodeH_Tr = pos_Tr[2];
            InitialNodeH_Xr = pos_Xr[2];
            InitialNodeH_Tl = pos_Tl[2];
            InitialNodeH_Xl = pos_Xl[2];
            InitialMinH[0] = InitialNodeH_Tr;
            InitialMinH[1] = InitialNodeH_Xr;
            InitialMinH[2] = InitialNodeH_Tl;
            InitialMinH[3] = InitialNodeH_Xl;


            //Initial vector data, the directional vector of the parent node to the child node.
            // Right leg
            vector_LurHi = Sub(pos_Lur, pos_Hi);
            vector_LlrLur = Sub(pos_Llr, pos_Lur);
            vector_FrLlr = Sub(pos_Fr, pos_Llr);
            vector_TrFr = Sub(pos_Tr, pos_Fr);
            vector_XrFr = Sub(pos_Xr, pos_Fr);
            // Left leg
            vector_LulHi = Sub(pos_Lul, pos_Hi);
            vector_LllLul = Sub(pos_Lll, pos_Lul);
            vector_FlLll = Sub(pos_Fl, pos_Lll);
            vector_TlFl = Sub(pos_Tl, pos_Fl);
            vector_XlFl = Sub(pos_Xl, pos_Fl); 

            // Node Hips position initaial value.
            nodePosition_Hi = Clone(pos_Hi);

            nodePosition_Tr = Clone(pos_Tr);
            nodePosition_Tl = Clone(pos_Tl);

        }

        private void UpdateQuaternion(double[][] quaternion)
        {
            // Copies are taken, so later changes to the caller's arrays do not reach the solver.
            quat_Hi = Clone(quaternion[0]);
            quat_Lur = Clone(quaternion[1]);
            quat_Llr = Clone(quaternion[2]);
            quat_Fr = Clone(quaternion[3]);
            quat_Lul = Clone(quaternion[4]);
            quat_Lll = Clone(quaternion[5]);
            quat_Fl = Clone(quaternion[6]);
        }


        /// <summary>
        ///  Position back to origin when exiting the program or opening full-body dynamic capture.
        /// </summary>
        public void PositionBackToOrigin()
        {
            // Shifts only x and y so the hips land over the origin, leaving heights unchanged.
            // Hips at (1.2, -0.5, 0.9) give a shift of (-1.2, 0.5, 0).
            double[] posZero = new double[3] { -nodePosition_Hi[0], -nodePosition_Hi[1], 0 };
            NodePositionMove(posZero);
        }


        /// <summary>
        /// Solve position of every node with right foot as support.
        /// </summary>
        private void NodePositionFr2Fl()
        {
            //Direction cosine matrix
            double[] Cbn_mHi = Cbn(quat_Hi);
            double[] Cbn_mLur = Cbn(quat_Lur);
            double[] Cbn_mLlr = Cbn(quat_Llr);
            double[] Cbn_mFr = Cbn(quat_Fr);
            double[] Cbn_mLul = Cbn(quat_Lul);
            double[] Cbn_mLll = Cbn(quat_Lll);
            double[] Cbn_mFl = Cbn(quat_Fl);

            //Calculate position of right foot by estimated endpoints.
            double[] nodePosition_TrFr = MulMatrix(Cbn_mFr, Mul(-1, vector_TrFr));

            double[] nodePosition_XrFr = MulMatrix(Cbn_mFr, vector_XrFr);

            // Tr is the anchor and is never rewritten here, so a planted toe stays put. Each bone
            // vector is rotated by the orientation of its upper node and negated when walking
            // toward the hips.
            nodePosition_Fr = Add(nodePosition_Tr, nodePosition_TrFr);
            nodePosition_Xr = Add(nodePosition_Fr, nodePosition_XrFr);

            //Backward solving.
            double[] nodePosition_LlrFr = MulMatrix(Cbn_mLlr, Mul(-1, vector_FrLlr));
            double[] nodePosition_LurLlr = MulMatrix(Cbn_mLur, Mul(-1, vector_LlrLur));
            double[] nodePosition_HiLur = MulMatrix(Cbn_mHi, Mul(-1, vector_LurHi));
            // Order matters: each node is added to the one solved just before it, from Fr to Llr
            // to Lur to Hi.
            nodePosition_Llr = Add(nodePosition_Fr, nodePosition_LlrFr);
            nodePosition_Lur = Add(nodePosition_Llr, nodePosition_LurLlr);
            nodePosition_Hi = Add(nodePosition_Lur, nodePosition_HiLur);

            //Forward solving.
            double[] nodePosition_LulHi = MulMatrix(Cbn_mHi, vector_LulHi);
            double[] nodePosition_LllLul = MulMatrix(Cbn_mLul, vector_LllLul);
            double[] nodePosition_FlLll = MulMatrix(Cbn_mLll, vector_FlLll);
            double[] nodePosition_TlFl = MulMatrix(Cbn_mFl, vector_TlFl);
            double[] nodePosition_XlFl = MulMatrix(Cbn_mFl, vector_XlFl);
            // The left leg hangs from the just-solved hips and ends in Tl and Xl.
            nodePosition_Lul = Add(nodePosition_Hi, nodePosition_LulHi);
            nodePosition_Lll = Add(nodePosition_Lul, nodePosition_LllLul);
            nodePosition_Fl = Add(nodePosition_Lll, nodePosition_FlLll);
            nodePosition_Tl = Add(nodePosition_Fl, nodePosition_TlFl);
            nodePosition_Xl = Add(nodePosition_Fl, nodePosition_XlFl);
        }


        /// <summary>
        /// Solve position of every node with left foot as support.
        /// </summary>
        private void NodePositionFl2Fr()
        {
            //Direction cosine matrix
            double[] Cbn_mHi = Cbn(quat_Hi);
            double[] Cbn_mLur = Cbn(quat_Lur);
            double[] Cbn_mLlr = Cbn(quat_Llr);
            double[] Cbn_mFr = Cbn(quat_Fr);
            double[] Cbn_mLul = Cbn(quat_Lul);
            double[] Cbn_mLll = Cbn(quat_Lll);
            double[] Cbn_mFl = Cbn(quat_Fl);

            //Calculate position of left foot by estimated endpoints.
            double[] nodePosition_TlFl = MulMatrix(Cbn_mFl, Mul(-1, vector_TlFl));

            double[] nodePosition_XlFl = MulMatrix(Cbn_mFl, vector_XlFl);

            // Tl is the anchor and is never rewritten here; the right leg is built from the hips
            // that this walk produces.
            nodePosition_Fl = Add(nodePosition_Tl, nodePosition_TlFl);
            nodePosition_Xl = Add(nodePosition_Fl, nodePosition_XlFl);

            //Backward solving.
            double[] nodePosition_LllFl = MulMatrix(Cbn_mLll, Mul(-1, vector_FlLll));
            double[] nodePosition_LulLll = MulMatrix(Cbn_mLul, Mul(-1, vector_LllLul));
            double[] nodePosition_HiLul = MulMatrix(Cbn_mHi, Mul(-1, vector_LulHi));

            nodePosition_Lll = Add(nodePosition_Fl, nodePosition_LllFl);
            nodePosition_Lul = Add(nodePosition_Lll, nodePosition_LulLll);
            nodePosition_Hi = Add(nodePosition_Lul, nodePosition_HiLul);


            //Forward solving.
            double[] nodePosition_LurHi = MulMatrix(Cbn_mHi, vector_LurHi);
            double[] nodePosition_LlrLur = MulMatrix(Cbn_mLur, vector_LlrLur);
            double[] nodePosition_FrLlr = MulMatrix(Cbn_mLlr, vector_FrLlr);

            double[] nodePosition_TrFr = MulMatrix(Cbn_mFr, vector_TrFr);
            double[] nodePosition_XrFr = MulMatrix(Cbn_mFr, vector_XrFr);
            nodePosition_Lur = Add(nodePosition_Hi, nodePosition_LurHi);
            nodePosition_Llr = Add(nodePosition_Lur, nodePosition_LlrLur);
            nodePosition_Fr = Add(nodePosition_Llr, nodePosition_FrLlr);
            nodePosition_Tr = Add(nodePosition_Fr, nodePosition_TrFr);
            nodePosition_Xr = Add(nodePosition_Fr, nodePosition_XrFr);
        }


        /// <summary>
        /// Calculated position of every node with Hips as support.
        /// </summary>
        private void NodePositionHips2Foot()
        {
            //Direction cosine matrix
            double[] Cbn_mHi = Cbn(quat_Hi);
            double[] Cbn_mLur = Cbn(quat_Lur);
            double[] Cbn_mLlr = Cbn(quat_Llr);
            double[] Cbn_mFr = Cbn(quat_Fr);
            double[] Cbn_mLul = Cbn(quat_Lul);
            double[] Cbn_mLll = Cbn(quat_Lll);
            double[] Cbn_mFl = Cbn(quat_Fl);

            //Forward solving.
            //Right foot.
            double[] nodePosition_LurHi = MulMatrix(Cbn_mHi, vector_LurHi);
            double[] nodePosition_LlrLur = MulMatrix(Cbn_mLur, vector_LlrLur);
            double[] nodePosition_FrLlr = MulMatrix(Cbn_mLlr, vector_FrLlr);

            double[] nodePosition_TrFr = MulMatrix(Cbn_mFr, vector_TrFr);
            double[] nodePosition_XrFr = MulMatrix(Cbn_mFr, vector_XrFr);
            nodePosition_Lur = Add(nodePosition_Hi, nodePosition_LurHi);
            nodePosition_Llr = Add(nodePosition_Lur, nodePosition_LlrLur);
            nodePosition_Fr = Add(nodePosition_Llr, nodePosition_FrLlr);
            nodePosition_Tr = Add(nodePosition_Fr, nodePosition_TrFr);
            nodePosition_Xr = Add(nodePosition_Fr, nodePosition_XrFr);


            //Left foot.
            double[] nodePosition_LulHi = MulMatrix(Cbn_mHi, vector_LulHi);
            double[] nodePosition_LllLul = MulMatrix(Cbn_mLul, vector_LllLul);
            double[] nodePosition_FlLll = MulMatrix(Cbn_mLll, vector_FlLll);
            double[] nodePosition_TlFl = MulMatrix(Cbn_mFl, vector_TlFl);
            double[] nodePosition_XlFl = MulMatrix(Cbn_mFl, vector_XlFl);
            nodePosition_Lul = Add(nodePosition_Hi, nodePosition_LulHi);
            nodePosition_Lll = Add(nodePosition_Lul, nodePosition_LllLul);
            nodePosition_Fl = Add(nodePosition_Lll, nodePosition_FlLll);
            nodePosition_Tl = Add(nodePosition_Fl, nodePosition_TlFl);
            nodePosition_Xl = Add(nodePosition_Fl, nodePosition_XlFl);
        }

        /// <summary>
        /// Move the nodes by the displacement vector s.
        /// </summary>
        /// <param name="s"></param>
        private void NodePositionMove(double[] s)
        {
            // Xr and Xl are left out; every solver rebuilds them from Fr and Fl.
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
        /// Move the height of Hips.
        /// </summary>
        /// <param name="s"></param>
        private void NodePositionMoveH(double s)
        {
            // Only z changes. Xr and Xl are left out here as well.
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
        /// Clone a one dimensional data.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public double[] Clone(double[] a)
        {
            int n = a.Length;
            double[] temp = new double[n];

            for (int i = 0; i < n; i++)
            {
                temp[i] = a[i];
            }
            return temp;
        }


        /// <summary>
        /// Addition operation of two one dimensional vectors.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private double[] Add(double[] a, double[] b)
        {
            int n = a.Length;
            double[] temp = new double[n];
            for (int i = 0; i < n; i++)
            {
                temp[i] = a[i] + b[i];
            }
            return temp;
        }

        /// <summary>
        /// Subtraction operation of two one dimensional vectors.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private double[] Sub(double[] a, double[] b)
        {
            int n = a.Length;
            double[] temp = new double[n];
            for (int i = 0; i < n; i++)
            {
                temp[i] = a[i] - b[i];
            }
            return temp;
        }

        /// <summary>
        /// Multiplication operation of a number and an one dimensional vector.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private double[] Mul(double a, double[] b)
        {
            int n = b.Length;
            double[] temp = new double[n];
            for (int i = 0; i < n; i++)
            {
                temp[i] = a * b[i];
            }
            return temp;
        }

        /// <summary>
        /// Calculate direction cosine matrix Cbn.
        /// </summary>
        /// <param name="quat">quaternion [q0,q1,q2,q3]</param>
        /// <returns></returns>
        private double[] Cbn(double[] quat)
        {
            double q0 = quat[0];
            double q1 = quat[1];
            double q2 = quat[2];
            double q3 = quat[3];
            double[] Cmatrix = new double[9];
            // Row-major 3x3 rotation from a scalar-first quaternion; element j*3+k is row j,
            // column k, which matches MulMatrix. It assumes a unit quaternion, since any other
            // scales vectors by |q|². [1, 0, 0, 0] gives the identity.
            Cmatrix[0] = q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3;
            Cmatrix[1] = 2 * (q1 * q2 - q0 * q3);
            Cmatrix[2] = 2 * (q1 * q3 + q0 * q2);
            Cmatrix[3] = 2 * (q1 * q2 + q0 * q3);
            Cmatrix[4] = q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3;
            Cmatrix[5] = 2 * (q2 * q3 - q0 * q1);
            Cmatrix[6] = 2 * (q1 * q3 - q0 * q2);
            Cmatrix[7] = 2 * (q2 * q3 + q0 * q1);
            Cmatrix[8] = q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3;
            return Cmatrix;
        }


        /// <summary>
        /// Multiplication operation of a two dimensional matrix and an one dimensional vector.
        /// Matrix_m_n data_n_1
        /// </summary>
        /// <param name="Matrix_m_n"> m*n data</param>
        /// <param name="data_n_1"></param>
        /// <returns></returns>
        private double[] MulMatrix(double[] Matrix_m_n, double[] data_n_1)
        {
            int n = Matrix_m_n.Length;
            int n1 = data_n_1.Length;
            // The row count comes from integer division: a 9-element matrix and a 3-vector give 3
            // rows. The matrix length must be a multiple of the vector length. temp starts zeroed,
            // so += accumulates from 0.
            int n2 = n / n1;
            double[] temp = new double[n2];
            for (int j = 0; j < n2; j++)
            {
                for (int k = 0; k < n1; k++)
                {
                    temp[j] += Matrix_m_n[k + j * n1] * data_n_1[k];
                }
            }
            return temp;
        }


        /// <summary>
        /// Find index number of minimum.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private int FindMin(double[] x)
        {
            int m = 0;
            int n = x.Length;
            double[] minX = new double[n];
            minX[0] = x[0];
            for (int i = 1; i < n; i++)
            {
                minX[i] = x[i];
                if (minX[i - 1] < minX[i])
                {
                    minX[i] = minX[i - 1];
                }
            }
            for (int j = 0; j < n; j++)
            {
                // Returns the first index holding the minimum, so ties go to the lowest index
                // (right toe before right sole). If no element equals the final minimum, as when
                // the last value is NaN, 0 is returned. An empty array throws.
                if (minX[n - 1] == x[j])
                {
                    m = j;
                    break;
                }
            }
            return m;


        }


        /// <summary>
        /// Euclidean norm: sqrt(x*x+y*y+z*z)
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        private double norm(double x, double y, double z)
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }



        /// <summary>
        /// Calculate 9-axis raw data in engineering coordinate.
        /// Cbn_Matrix: direction cosine matrix
        /// data_9Axis: 3 dimensions
        /// </summary>
        /// <param name="Cbn_Matrix"></param>
        /// <param name="data_9Axis"></param>
        /// <returns></returns>
        private double[] DataB2N_9Axis(double[] Cbn_Matrix, double[] data_9Axis)
        {
            double[] data_b2n = new double[9]; //data in navigation coordinate
            double[] temp = new double[3];

            // All three triplets are rotated by the same matrix, so data_9Axis needs at least 9
            // values. Callers treat the rotated z acceleration as carrying +9.8 of gravity.
            for (int i = 0; i < 3; i++)
            {
                temp = MulMatrix(Cbn_Matrix, new double[] {data_9Axis[3 * i], data_9Axis[3 * i + 1], data_9Axis[3 * i + 2]});
                data_b2n[3 * i] = temp[0];
                data_b2n[3 * i + 1] = temp[1];
                data_b2n[3 * i + 2] = temp[2];
            }
            return data_b2n;
        }


        /// <summary>
        /// Database used for ZUPT(zero velocity update)
        /// 0-2: global acceleration of right foot
        /// 3-5: angular velocity of right foot
        /// 6-8: global acceleration of right toe
        /// 9-11: global acceleration of left foot
        /// 12-14: angular velocity of left foot
        /// 15-17: global acceleration of left toe
        /// </summary>
        /// <param name="dataNumber"></param>
        /// <param name="data_Fr"></param>
        /// <param name="data_Fl"></param>
        private void BufferDataUpdate(int dataNumber, double[] data_Fr, double[] data_Fl)
        {
            double[] data_S = new double[18];
            for (int i = 0; i < 9; i++)
            {
                data_S[i] = data_Fr[i];
                data_S[i + 9] = data_Fl[i];
            }

            // The first sample fills all ten slots, so the 3- and 10-sample windows read real
            // values from the start. The first call must pass dataNumber 1; otherwise unfilled
            // rows are still null when the filters read them.
            if (dataNumber == 1)
            {
                _dataN = 0;
                for (int i = 0; i < _dataLength; i++)
                {
                    _data[i] = Clone(data_S);
                }
            }
            else
            {
                // Slot of this sample in the ring, equal to (dataNumber - 1) % _dataLength. For
                // example, dataNumber 11 gives 11 - 1*10 - 1 = 0 and dataNumber 25 gives 25 - 20 -
                // 1 = 4. Numbering starts at 1, and a dataNumber below 1 gives a negative slot.
                _dataN = dataNumber - ((dataNumber - 1) / _dataLength) * _dataLength - 1;
                _data[_dataN] = Clone(data_S);
            }

        }

        /// <summary>
        /// n is the Data type: 0-17
        /// </summary>
        /// <param name="n"></param>
        /// <param name="meanLength"></param>
        /// <returns></returns>
        private double meanFilter(int n, int meanLength = 3)
        {
            double meanData = 0;

            for (int i = 0; i < meanLength; i++)
            {
                // Walks back from the newest slot, wrapping once. meanLength must not exceed
                // _dataLength, because the wrap adds _dataLength only once.
                int _j = _dataN - i;
                if (_j < 0)
                {
                    _j = _j + _dataLength;
                }
                meanData = meanData + _data[_j][n];
            }

            meanData = meanData / meanLength;
            return meanData;
        }

        /// <summary>
        /// Mean norm of gravity-free acceleration of right foot and left foot.
        /// </summary>
        /// <param name="meanLength"></param>
        /// <returns></returns>
        private double[] meanFilter_accSum(int meanLength = 10)
        {
            double[] temp = new double[2];
            double meanData1 = 0;
            double meanData2 = 0;

            for (int i = 0; i < meanLength; i++)
            {
                int _j = _dataN - i;
                if (_j < 0)
                {
                    _j = _j + _dataLength;
                }
                // Gravity-free magnitude: 9.8 is taken off z, so a foot at rest reads about 0.
                meanData1 = meanData1 + norm(_data[_j][0], _data[_j][1], _data[_j][2] - 9.8);
                meanData2 = meanData2 + norm(_data[_j][9], _data[_j][10], _data[_j][11] - 9.8);
            }

            meanData1 = meanData1 / meanLength;
            meanData2 = meanData2 / meanLength;
            temp[0] = meanData1;
            temp[1] = meanData2;
            return temp;
        }


        /// <summary>
        /// Judge whether feet touch the ground.
        /// </summary>
        /// <param name="dataNumber"></param>
        /// <param name="data_Fr"></param>
        /// <param name="data_Fl"></param>
        /// <param name="T_zeroMax"></param>
        private byte[] ZeroVelocityDetection(int dataNumber, double[] data_Fr, double[] data_Fl, double T_zeroMax = 0.3)
        {
            //Update buffer
            BufferDataUpdate(dataNumber, data_Fr, data_Fl);

            //Statistical value
            double result_Fr = 0;
            double result_Fl = 0;
            int SampleLength = 3; //The length for mean-filter

            // Per-foot statistic: the mean over the last 3 samples of each acceleration axis's
            // squared deviation from its 3-sample mean, plus the squared angular rate. Below
            // T_zeroMax the foot counts as stationary. temp[0] is the right foot and temp[1] the
            // left; 1 marks a support candidate.
            for (int i = 0; i < SampleLength; i++)
            {
                int _j = _dataN - i;
                if (_j < 0)
                {
                    _j = _j + _dataLength;
                }
                result_Fr = result_Fr + Math.Pow((_data[_j][0] - meanFilter(0, SampleLength)), 2) + Math.Pow((_data[_j][1] - meanFilter(1, SampleLength)), 2) + Math.Pow((_data[_j][2] - meanFilter(2, SampleLength)), 2) + _data[_j][3] * _data[_j][3] + _data[_j][4] * _data[_j][4] + _data[_j][5] * _data[_j][5];
                result_Fl = result_Fl + Math.Pow((_data[_j][9] - meanFilter(9, SampleLength)), 2) + Math.Pow((_data[_j][10] - meanFilter(10, SampleLength)), 2) + Math.Pow((_data[_j][11] - meanFilter(11, SampleLength)), 2) + _data[_j][12] * _data[_j][12] + _data[_j][13] * _data[_j][13] + _data[_j][14] * _data[_j][14];

            }
            result_Fr = result_Fr / SampleLength;
            result_Fl = result_Fl / SampleLength;
 
            byte[] temp = new byte[2];
            if (result_Fr < T_zeroMax)
            {
                temp[0] = 1;
                temp[1] = 0;

                if (AirborneFoot == "")
                {
                    // Zero-velocity update. A stationary foot resets the integrated velocity and
                    // stored acceleration of both feet, but only while no foot is airborne.
                    SetAccVelZero();
                }

            }
            else if (result_Fr < result_Fl)
            {
                // When the right foot is moving, the foot with the smaller statistic is taken. So
                // at least one entry is always 1, and ZeroVelocityChoose never sees both at 0.
                temp[0] = 1;
                temp[1] = 0;
            }
            else
            {
                temp[0] = 0;
                temp[1] = 1;
            }

            // The left foot is checked on its own, so both entries can be 1 when both feet are
            // still.
            if (result_Fl < T_zeroMax)
                {
                temp[1] = 1;

                if (AirborneFoot == "")
                {
                    SetAccVelZero();
                }
            }
           

            return temp;
        }

        /// <summary>
        /// Update right foot velocity when the ZUPT occurs on the right foot
        /// Acceleration Update
        /// acc_Fr and acc_Fl need minus g(9.8)
        /// </summary>
        /// <param name="acc_Fr"></param>
        /// <param name="acc_Fl"></param>
        private void UpdateFootVelocity(double[] acc_Fr, double[] acc_Fl)
        {
            // Runs only while no foot is airborne. During an airborne phase, ObtainPosition_Fr and
            // ObtainPosition_Fl drive the stored velocities instead.
            if (AirborneFoot == "")
            {
                // Modifies the caller's arrays, so callers must pass copies.
                acc_Fr[2] = acc_Fr[2] - 9.8;
                acc_Fl[2] = acc_Fl[2] - 9.8;

                double[] vel_Fr = new double[3];
                double[] vel_Fl = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    if(i==2)
                    {
                        // The vertical axis uses factor 1, which is twice the trapezoid step used
                        // for x and y. With fs 100, acceleration 0.2 and previous 0.4, x and y
                        // gain 0.5*0.6/100 = 0.003 while z gains 0.006.
                        vel_Fr[i] = _vel_Fr[i] + 1*(acc_Fr[i] + _acc_Fr[i]) / fs;
                        _vel_Fr[i] = vel_Fr[i];
                        _acc_Fr[i] = acc_Fr[i];

                        vel_Fl[i] = _vel_Fl[i] + 1 * (acc_Fl[i] + _acc_Fl[i]) / fs;
                        _vel_Fl[i] = vel_Fl[i];
                        _acc_Fl[i] = acc_Fl[i];
                    }
                    else{
                        vel_Fr[i] = _vel_Fr[i] + 0.5*(acc_Fr[i] + _acc_Fr[i]) / fs;
                        _vel_Fr[i] = vel_Fr[i];
                        _acc_Fr[i] = acc_Fr[i];

                        vel_Fl[i] = _vel_Fl[i] + 0.5 * (acc_Fl[i] + _acc_Fl[i]) / fs;
                        _vel_Fl[i] = vel_Fl[i];
                        _acc_Fl[i] = acc_Fl[i];
                    }
                }
            }
        }

        /// <summary>
        /// Obtain position from acceleration after ZUPT.
        /// acc_Fr and acc_Fl need minus g(9.8)
        /// </summary>
        /// <param name="acc_Fr"></param>
        /// <param name="acc_Fl"></param>
        /// <param name="_position_Fr"></param>
        /// <returns></returns>
        private double[] ObtainPosition_Fr(double[] acc_Fr, double[] acc_Fl, double[] _position_Fr)
        {
            acc_Fr[2] = acc_Fr[2] - 9.8;
            acc_Fl[2] = acc_Fl[2] - 9.8;


            double[] vel_Fr = new double[3];
            double[] vel_Fl = new double[3];
            double[] _position = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if(i==2)
                {
                    vel_Fr[i] = _vel_Fr[i] + 1*(acc_Fr[i] + _acc_Fr[i]) / fs;
                    // Position follows the trapezoid rule on velocity, stepping by (v + v_prev) /
                    // 2 / fs with the new velocity computed first. Only the right foot gets a
                    // position, but the left velocity is still integrated.
                    _position[i] = 1*((vel_Fr[i] + _vel_Fr[i]) / fs) / 2 + _position_Fr[i];
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];

                    vel_Fl[i] = _vel_Fl[i] + 1 * (acc_Fl[i] + _acc_Fl[i]) / fs;
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];
                }
                else{
                    vel_Fr[i] = _vel_Fr[i] + 0.5*(acc_Fr[i] + _acc_Fr[i]) / fs;
                    _position[i] = 1*((vel_Fr[i] + _vel_Fr[i]) / fs) / 2 + _position_Fr[i];
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];

                    vel_Fl[i] = _vel_Fl[i] + 0.5 * (acc_Fl[i] + _acc_Fl[i]) / fs;
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];
                }
            }

            // Once the foot is more than 0.5 m above its standing toe height, vertical velocity is
            // zeroed. The next sample then starts from rest and falls under the constant -9.8.
            if(_position[2]-InitialNodeH_Tr>0.5)
            {
                _vel_Fr[2] = 0;
            }

            return _position;
        }

        /// <summary>
        /// Obtain position from acceleration after ZUPT.
        /// acc_Fr and acc_Fl need minus g(9.8)
        /// </summary>
        /// <param name="acc_Fr"></param>
        /// <param name="acc_Fl"></param>
        /// <param name="_position_Fl"></param>
        /// <returns></returns>
        private double[] ObtainPosition_Fl(double[] acc_Fr, double[] acc_Fl, double[] _position_Fl)
        {
            acc_Fr[2] = acc_Fr[2] - 9.8;
            acc_Fl[2] = acc_Fl[2] - 9.8;

            double[] vel_Fr = new double[3];
            double[] vel_Fl = new double[3];
            double[] _position = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if(i==2)
                {
                    vel_Fl[i] = _vel_Fl[i] + 1*(acc_Fl[i] + _acc_Fl[i]) / fs;
                    _position[i] = 1*((vel_Fl[i] + _vel_Fl[i]) / fs) / 2 + _position_Fl[i];
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];

                    vel_Fr[i] = _vel_Fr[i] + 1*(acc_Fr[i] + _acc_Fr[i]) / fs;
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];
                }
                else{
                    vel_Fl[i] = _vel_Fl[i] + 0.5*(acc_Fl[i] + _acc_Fl[i]) / fs;
                    _position[i] = 1*((vel_Fl[i] + _vel_Fl[i]) / fs) / 2 + _position_Fl[i];
                    _vel_Fl[i] = vel_Fl[i];
                    _acc_Fl[i] = acc_Fl[i];

                    vel_Fr[i] = _vel_Fr[i] + 0.5*(acc_Fr[i] + _acc_Fr[i]) / fs;
                    _vel_Fr[i] = vel_Fr[i];
                    _acc_Fr[i] = acc_Fr[i];
                }
            }
            
           // Mirror of the right-foot limit, measured against InitialNodeH_Tl.
           if(_position[2]-InitialNodeH_Tl>0.5)
            {
                _vel_Fl[2] = 0;
            }
            return _position;
        }

        /// <summary>
        /// Set Acc and Vel zero.
        /// </summary>
        private void SetAccVelZero()
        {
            for (int i = 0; i < 3; i++)
            {
                _vel_Fr[i] = 0;
                _vel_Fl[i] = 0;

                _acc_Fr[i] = 0;
                _acc_Fl[i] = 0;
            }
        }

        /// <summary>
        /// Jude move or stop.
        /// ZeroVelocityIdx = 1, which means the foot motion stops.
        /// ZeroVelocityIdx = 0, which means the foot motion continues.
        /// </summary>
        /// <param name="data_Hi">Acceleration and angular velocity of Hips.</param>
        /// <param name="data_Fr">Acceleration and angular velocity of right food.</param>
        /// <param name="data_Fl">Acceleration and angular velocity of left food.</param>
        /// <returns></returns>
        private string ZeroVelocityChoose(int dataNumber, double[] data_Hi, double[] data_Fr, double[] data_Fl)
        {
            double _accSumHip = norm(data_Hi[0], data_Hi[1], data_Hi[2] - 9.8);
            double _accSumFr = norm(data_Fr[0], data_Fr[1], data_Fr[2] - 9.8);
            double _accSumFl = norm(data_Fl[0], data_Fl[1], data_Fl[2] - 9.8);

            double _angleSumHip = norm(data_Hi[3], data_Hi[4], data_Hi[5]);
            double _angleSumFr = norm(data_Fr[3], data_Fr[4], data_Fr[5]);
            double _angleSumFl = norm(data_Fl[3], data_Fl[4], data_Fl[5]);

            IsY = false;


            // An all-zero acceleration rotates to (0, 0, 0) and gives exactly norm(0, 0, -9.8) =
            // 9.8. Equality therefore marks a foot that reads no acceleration, and detection runs
            // only when both feet read something.
            if (_accSumFr != 9.8 && _accSumFl != 9.8)
            {
                // Copies are needed because UpdateFootVelocity subtracts 9.8 from z in place.
                // data_Fr and data_Fl must keep gravity for ZeroVelocityDetection and for the z <
                // 5 test below.
                double[] _data_Fr = new double[] { data_Fr[0], data_Fr[1], data_Fr[2] };
                double[] _data_Fl = new double[] { data_Fl[0], data_Fl[1], data_Fl[2] };

                //Update velocity of foot when its ZUPT occurs 
                UpdateFootVelocity(_data_Fr, _data_Fl);

                //_accSumFr.._accSumFl are one-norm value of global acceleration
                //_angleSumFr.._angleSumFl are one-norm value of angle
                byte[] tempZeroVelocity = ZeroVelocityDetection(dataNumber, data_Fr, data_Fl, 0.3);

                if (tempZeroVelocity[0] == 1 && tempZeroVelocity[1] == 0)
                {
                    ZeroVelNode = "RightFoot";
                }
                else if (tempZeroVelocity[0] == 0 && tempZeroVelocity[1] == 1)
                {
                    ZeroVelNode = "LeftFoot";
                }
                else if (tempZeroVelocity[0] == 1 && tempZeroVelocity[1] == 1)
                {
                    // When both feet are still, the right foot stays support if it was support
                    // last sample. Any other previous node, including Hips, becomes LeftFoot.
                    if (ZeroVelNode == "RightFoot")
                    {
                        ZeroVelNode = "RightFoot";
                    }
                    else
                    {
                        ZeroVelNode = "LeftFoot";
                    }
                }

                // Crouch case: hips gravity-free acceleration under 4, both feet turning faster
                // than 0.2, and hips between 40% and 70% of standing height. With the default
                // standing height of 1.113886 the band runs from about 0.446 to 0.780 m.
                if (_accSumHip < 4 && _angleSumFr > 0.2 && _angleSumFl > 0.2 &&
                    nodePosition_Hi[2] < 0.7 * InitialNodeH_Hi && nodePosition_Hi[2] > 0.4 * InitialNodeH_Hi)
                {
                    ZeroVelNode = "Hips";
                    IsY = false;
                }


                // Both the hips and a foot read vertical acceleration under 5, well below the 9.8
                // seen at rest. The foot whose upper-leg node (Lur or Lul) is lower is marked
                // AirborneFoot, and from then on it is moved by integration instead of being held
                // fixed. A Hips choice is kept here.
                if (ZeroVelNode != "Hips" && AirborneFoot == "" && data_Hi[2] < 5 && (data_Fr[2] < 5 || data_Fl[2] < 5)) //The node association is abnormal.
                {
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
                else if (AirborneFoot != "")
                {
                    // While a foot is airborne it stays the support node, overriding even a Hips
                    // choice above. Velocity integration and zero-velocity resets are skipped
                    // until ObtainNodesPosition clears the airborne state.
                    ZeroVelNode = AirborneFoot;
                }
            }
            else if (_accSumFl != 9.8)
            {
                // Only the right foot reads 9.8 here, and it is taken as support without
                // detection. The next branch is the mirror case.
                ZeroVelNode = "RightFoot";
            }
            else if (_accSumFr != 9.8)
            {
                ZeroVelNode = "LeftFoot";
            }
            else
            {
                // Neither foot reads data, so the hips become support and their height is reset to
                // the standing height.
                ZeroVelNode = "Hips";
                nodePosition_Hi[2] = InitialNodeH_Hi;

            }
            return ZeroVelNode;
        }

        /// <summary>
        /// Solve position of every node.
        /// quaternion = [Quat_Hi;Quat_Lur;...;Quat_Lul;Quat_Lll]
        /// RawData_9Axis=[Hi_A;Hi_G;Hi_H;
        ///                Fr_A;Fr_G;Fr_H;
        ///                Fl_A;Fl_G;Fl_H]
        ///                
        ///  Return nodePosition_Hi
        /// </summary>
        /// <param name="quaternion"></param>
        /// <param name="RawData_HiFHa"></param>
        /// <returns></returns>
        public double[] ObtainNodesPosition(double[][] quaternion, double[][] RawData_HiFHa, int dataNumber)
        {
            // Quaternions must be stored first because the rotations and every solver below read
            // the quat fields. quaternion needs at least 7 rows, ordered Hi, Lur, Llr, Fr, Lul,
            // Lll, Fl.
            UpdateQuaternion(quaternion);

            //Calculate the data af acceleration and angular velocity for Hips, foot and foot in engineering coordinate.
            double[] data_Hi = DataB2N_9Axis(Cbn(quat_Hi), RawData_HiFHa[0]);
            // RawData_HiFHa rows are hips, right foot and left foot, each holding 9 values.
            double[] data_Fr = DataB2N_9Axis(Cbn(quat_Fr), RawData_HiFHa[1]);
            double[] data_Fl = DataB2N_9Axis(Cbn(quat_Fl), RawData_HiFHa[2]);

            //Judge endpoints stop or not
            //Find which endpoint to fix and return the associated.
            string support_Node = ZeroVelocityChoose(dataNumber, data_Hi, data_Fr, data_Fl);

            if (support_Node == "Hips")
            {
                NodePositionHips2Foot();

                double[] temp = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };

                int index_min = FindMin(temp);

                // How far the lowest endpoint sits below its standing height. For example, a right
                // toe solved at 0.012 m against 0.02202332 gives a dterm of about 0.0100, and all
                // nodes are raised by that much. A negative dterm means the lowest point is above
                // its standing height.
                double dterm = InitialMinH[index_min] - temp[index_min];


                //Position of Hip should only move backward or forward with fixed height when dterm>0
                if (IsY)
                {
                    NodePositionMoveH(dterm);
                }
                else if (RawData_HiFHa[0][1] < -5 || (Math.Abs(nodePosition_Hi[0] - nodePosition_Tr[0]) < 0.5 && Math.Abs(nodePosition_Hi[1] - nodePosition_Tr[1]) < 0.5)) //Based on right toe, the y-direction of Hips is in the same axis direction.
                {
                    // If the raw hips y acceleration is below -5, or the hips are within 0.5 m of
                    // the right toe in both x and y, the height follows dterm both up and down.
                    NodePositionMoveH(dterm);
                }
                else if (dterm > 0) //Nodes need to go up from down.
                {
                    // In every other case the Hips solve is only raised, never lowered.
                    NodePositionMoveH(dterm);
                }

            }
            else if (support_Node == "RightFoot") //Fix support point, move other unsupport points.
            {
                if (AirborneFoot == "RightFoot")
                {
                    // Vertical acceleration is passed as 0, so after ObtainPosition_Fr subtracts
                    // 9.8 the foot integrates a constant -9.8 on z. This gives a ballistic height
                    // path, while x and y follow the measured acceleration.
                    double[] _temp_Fr = new double[3] { data_Fr[0], data_Fr[1], 0 };
                    double[] _temp_Fl = new double[3] { data_Fl[0], data_Fl[1], 0 };
                    nodePosition_Tr = ObtainPosition_Fr(_temp_Fr, _temp_Fl, nodePosition_Tr);
                }

                // Tr was either just moved (airborne) or kept from the last sample (planted);
                // NodePositionFr2Fl builds every other node from it.
                NodePositionFr2Fl();

                if (AirborneFoot == "RightFoot")
                {
                    double[] temp = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                    int index_min = FindMin(temp);
                    double dterm = InitialMinH[index_min] - temp[index_min];
                    if (dterm > 0)
                    {
                        NodePositionMoveH(dterm);
                        // The airborne phase ends once the lowest endpoint had to be lifted back
                        // to its standing height while the right foot is still falling. Velocities
                        // and stored accelerations are then cleared for the next zero-velocity
                        // cycle.
                        if (_vel_Fr[2] < 0)
                        {
                            AirborneFoot ="";
                            SetAccVelZero();
                        }
                    }
                }
                else
                {
                    double[] temp = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                    int index_min = FindMin(temp);
                    double dterm = InitialMinH[index_min] - temp[index_min];

                    //Always have a dterm to ensure endpoints to move gradually.
                    if (nodePosition_Hi[2] < 0.7 * InitialNodeH_Hi && nodePosition_Hi[2] > 0.4 * InitialNodeH_Hi)
                    {
                        // In the crouch band nodes are only raised, and by at most 0.001 m per
                        // sample, so a dterm of 0.0100 takes ten samples. Outside the band the
                        // full dterm is applied in either direction, snapping the lowest endpoint
                        // to its standing height.
                        if (dterm > 0)
                        {
                            if (dterm > 0.001)
                            {
                                NodePositionMoveH(0.001);
                            }
                            else
                            {
                                NodePositionMoveH(dterm);
                            }
                        }
                    }
                    else
                    {
                        NodePositionMoveH(dterm);
                    }
                }
            }
            else if (support_Node == "LeftFoot") //Fix support point, move other unsupport points.
            {
                if (AirborneFoot == "LeftFoot")
                {
                    double[] _temp_Fr = new double[3] { data_Fr[0], data_Fr[1], 0 };
                    double[] _temp_Fl = new double[3] { data_Fl[0], data_Fl[1], 0 };
                    nodePosition_Tl = ObtainPosition_Fl(_temp_Fr, _temp_Fl, nodePosition_Tl);
                }
                NodePositionFl2Fr();

                if (AirborneFoot == "LeftFoot")
                {
                    double[] temp = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                    int index_min = FindMin(temp);
                    double dterm = InitialMinH[index_min] - temp[index_min];
                    if (dterm > 0)
                    {
                        NodePositionMoveH(dterm);
                        if (_vel_Fl[2] < 0)
                        {
                            AirborneFoot = "";
                            SetAccVelZero();
                        }
                    }
                }
                else
                {
                    double[] temp = new double[] { nodePosition_Tr[2], nodePosition_Xr[2], nodePosition_Tl[2], nodePosition_Xl[2] };
                    int index_min = FindMin(temp);
                    double dterm = InitialMinH[index_min] - temp[index_min];
                    //Always have a dterm to ensure endpoints to move gradually.
                    if (nodePosition_Hi[2] < 0.7 * InitialNodeH_Hi && nodePosition_Hi[2] > 0.4 * InitialNodeH_Hi)
                    {
                        // Same rule as the right-foot branch: in the crouch band, rise by at most
                        // 0.001 m per sample and never sink.
                        if (dterm > 0)
                        {
                            if (dterm > 0.001)
                            {
                                NodePositionMoveH(0.001);
                            }
                            else
                            {
                                NodePositionMoveH(dterm);
                            }
                        }
                    }
                    else
                    {
                        NodePositionMoveH(dterm);
                    }
                }
            }
            // Returns the field itself rather than a copy. NodePositionMove and NodePositionMoveH
            // write into this array in place, so callers should copy it to keep one sample's
            // value.
            return nodePosition_Hi;

        }
    }
}
