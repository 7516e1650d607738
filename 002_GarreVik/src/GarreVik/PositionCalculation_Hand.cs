/*
 * Turns a set of per-node orientation quaternions into 3-D positions for a palm node, fifteen
 * finger joints in five chains of three, and one extrapolated end point per chain. The constructor
 * records each chain segment as an offset vector in the starting pose. ObtainNodesPosition must
 * run first: it stores the incoming quaternions and then rotates and chains those offsets from the
 * palm position. QuatCorrectAtOk reuses the stored quaternions to grid-search two correction
 * factors that bring the first two chains' end points together; it overwrites the quaternions and
 * positions of those two chains as it goes.
 */
using System;

namespace GarreVik {
	internal class PositionCalculation_Hand {
		private double fs;
		public double Frequency {
			get {
				return fs;
			}
			set {
				fs = value;
			}
		}
		private double[] Initial_NodePosition_Ha;
		private QuaternionAlgorithm qa = new QuaternionAlgorithm();

		private double[] vector_F00Ha;
		private double[] vector_F01F00;
		private double[] vector_F02F01;
		private double[] vector_F0eF02;

		private double[] vector_F10Ha;
		private double[] vector_F11F10;
		private double[] vector_F12F11;
		private double[] vector_F1eF12;

		private double[] vector_F20Ha;
		private double[] vector_F21F20;
		private double[] vector_F22F21;
		private double[] vector_F2eF22;

		private double[] vector_F30Ha;
		private double[] vector_F31F30;
		private double[] vector_F32F31;
		private double[] vector_F3eF32;

		private double[] vector_F40Ha;
		private double[] vector_F41F40;
		private double[] vector_F42F41;
		private double[] vector_F4eF42;

		private double[] quat_Ha;
		private double[] quat_F00;
		private double[] quat_F01;
		private double[] quat_F02;

		private double[] quat_F10;
		private double[] quat_F11;
		private double[] quat_F12;

		private double[] quat_F20;
		private double[] quat_F21;
		private double[] quat_F22;

		private double[] quat_F30;
		private double[] quat_F31;
		private double[] quat_F32;

		private double[] quat_F40;
		private double[] quat_F41;
		private double[] quat_F42;


		private double[] nodePosition_Ha;
		private double[] nodePosition_F00;
		private double[] nodePosition_F01;
		private double[] nodePosition_F02;
		private double[] nodePosition_F0e;

		private double[] nodePosition_F10;
		private double[] nodePosition_F11;
		private double[] nodePosition_F12;
		private double[] nodePosition_F1e;

		private double[] nodePosition_F20;
		private double[] nodePosition_F21;
		private double[] nodePosition_F22;
		private double[] nodePosition_F2e;

		private double[] nodePosition_F30;
		private double[] nodePosition_F31;
		private double[] nodePosition_F32;
		private double[] nodePosition_F3e;

		private double[] nodePosition_F40;
		private double[] nodePosition_F41;
		private double[] nodePosition_F42;
		private double[] nodePosition_F4e;

		//F0e-F1e方向性矫正系数
		private double _f00_kx = f00_kx;
		/// <summary>
		/// Defaults for the two tunable factors. The search in QuatCorrectAtOk writes its results
		/// into _f00_kx and _f11_ky, while QuatInterp_Finger_0_1 reads f00_ky, f00_kz and f01_k
		/// directly, so those three never change at run time.
		/// </summary>
		private const double f00_kx = 0.5;
		private const double f00_ky = 0;//ky固定取0
		private const double f00_kz = 0.8;
		private const double f01_k = 0.3;
		/// <summary>
		/// Working value of the pitch factor for the F1 chain; it keeps the last search result
		/// between calls and is reset to f11_ky only at the start of a search.
		/// </summary>
		private double _f11_ky = f11_ky;
		private const double f11_ky = 1;

		/// <summary>
		///参数初始化
		/// Matlab-初始化函数
		/// </summary>
		/// <param name="frequency"></param>
		/// <param name="Initial_NodesPosition"></param>
		public PositionCalculation_Hand(double frequency, double[][] Initial_NodesPosition,double[] pro_fi2fi1) {
			//采样频率
			this.fs = frequency;
			//复制各个学点的初始位置
			Initial_NodePosition_Ha = Clone(Initial_NodesPosition[0]);
			// Row order of Initial_NodesPosition is palm at 0, then F00..F02, F10..F12, F20..F22,
			// F30..F32 and F40..F42 at 1 to 15, so at least 16 rows are needed. Each row needs
			// three coordinates, and pro_fi2fi1 needs five factors.
			double[] F00 = Clone(Initial_NodesPosition[1]);
			double[] F01 = Clone(Initial_NodesPosition[2]);
			double[] F02 = Clone(Initial_NodesPosition[3]);
			double[] F10 = Clone(Initial_NodesPosition[4]);
			double[] F11 = Clone(Initial_NodesPosition[5]);
			double[] F12 = Clone(Initial_NodesPosition[6]);
			double[] F20 = Clone(Initial_NodesPosition[7]);
			double[] F21 = Clone(Initial_NodesPosition[8]);
			double[] F22 = Clone(Initial_NodesPosition[9]);
			double[] F30 = Clone(Initial_NodesPosition[10]);
			double[] F31 = Clone(Initial_NodesPosition[11]);
			double[] F32 = Clone(Initial_NodesPosition[12]);
			double[] F40 = Clone(Initial_NodesPosition[13]);
			double[] F41 = Clone(Initial_NodesPosition[14]);
			double[] F42 = Clone(Initial_NodesPosition[15]);

			//根据指定的比例因子计算出节点的末端位置
			double[] F0e = new double[] { F02[0] + pro_fi2fi1[0] * (F02[0] - F01[0]), F02[1] + pro_fi2fi1[0] * (F02[1] - F01[1]),
			F02[2] + pro_fi2fi1[0] * (F02[2] - F01[2]) };
			// Each end point extends a chain's last segment by its factor: with F01=(0,0,0),
			// F02=(1,0,0) and a factor of 0.5, F0e becomes (1.5,0,0). A factor of 0 puts the end
			// point on the last joint.
			double[] F1e = new double[] { F12[0] + pro_fi2fi1[1] * (F12[0] - F11[0]), F12[1] + pro_fi2fi1[1] * (F12[1] - F11[1]),
			F12[2] + pro_fi2fi1[1] * (F12[2] - F11[2]) };
			double[] F2e = new double[] { F22[0] + pro_fi2fi1[2] * (F22[0] - F21[0]), F22[1] + pro_fi2fi1[2] * (F22[1] - F21[1]),
			F22[2] + pro_fi2fi1[2]*(F22[2]- F21[2]) };
			double[] F3e = new double[] { F32[0] + pro_fi2fi1[3] * (F32[0] - F31[0]), F32[1] + pro_fi2fi1[3] * (F32[1] - F31[1]),
			F32[2] + pro_fi2fi1[3] * (F32[2]- F31[2]) };
			double[] F4e = new double[] { F42[0] + pro_fi2fi1[4] * (F42[0] - F41[0]), F42[1] + pro_fi2fi1[4] * (F42[1] - F41[1]),
			F42[2] + pro_fi2fi1[4] * (F42[2] - F41[2]) };


			//计算手坐标系下的向量(节点的位置坐标系统)
			vector_F00Ha = Sub(F00, Initial_NodePosition_Ha);
			// Segment offsets measured in the starting pose. NodesPositionHa2Fi later rotates each
			// one by its parent node's orientation, so changing these changes every computed
			// position.
			vector_F01F00 = Sub(F01, F00);
			vector_F02F01 = Sub(F02, F01);
			vector_F0eF02 = Sub(F0e, F02);

			vector_F10Ha = Sub(F10, Initial_NodePosition_Ha);
			vector_F11F10 = Sub(F11, F10);
			vector_F12F11 = Sub(F12, F11);
			vector_F1eF12 = Sub(F1e, F12);

			vector_F20Ha = Sub(F20, Initial_NodePosition_Ha);
			vector_F21F20 = Sub(F21, F20);
			vector_F22F21 = Sub(F22, F21);
			vector_F2eF22 = Sub(F2e, F22);

			vector_F30Ha = Sub(F30, Initial_NodePosition_Ha);
			vector_F31F30 = Sub(F31, F30);
			vector_F32F31 = Sub(F32, F31);
			vector_F3eF32 = Sub(F3e, F32);

			vector_F40Ha = Sub(F40, Initial_NodePosition_Ha);
			vector_F41F40 = Sub(F41, F40);
			vector_F42F41 = Sub(F42, F41);
			vector_F4eF42 = Sub(F4e, F42);

			//复制手坐标系原点位置
			nodePosition_Ha = Clone(Initial_NodePosition_Ha);
		}

		/// <summary>
		/// 接受实时在线算法解算出来的四元数
		/// Matlab-InitPost函数
		/// </summary>
		/// <param name="quaternion">
		/// quaternion[16][4]
		/// 0~3对应Ha，4~7对应F00,8~11对应F01，12~15对应F02 
		/// 16~19对应F10,20~23对应F11，24~27对应F12
		/// 28~31对应F20,32~35对应F21，36~39对应F22
		/// 40~43对应F30,44~47对应F31，48~51对应F32
		/// 52~55对应F40,56~59对应F41，60~63对应F42
		/// </param>
		private void UpdateQuaternion(double[][] quaternion) {
			// Cloning keeps the stored quaternions separate from the caller's arrays.
			// QuatInterp_Finger_0_1 later replaces quat_F00 through quat_F12, and those changes do
			// not reach the caller.
			quat_Ha = Clone(quaternion[0]);
			quat_F00 = Clone(quaternion[1]);
			quat_F01 = Clone(quaternion[2]);
			quat_F02 = Clone(quaternion[3]);
			quat_F10 = Clone(quaternion[4]);
			quat_F11 = Clone(quaternion[5]);
			quat_F12 = Clone(quaternion[6]);
			quat_F20= Clone(quaternion[7]);
			quat_F21 = Clone(quaternion[8]);
			quat_F22 = Clone(quaternion[9]);
			quat_F30 = Clone(quaternion[10]);
			quat_F31 = Clone(quaternion[11]);
			quat_F32 = Clone(quaternion[12]);
			quat_F40 = Clone(quaternion[13]);
			quat_F41 = Clone(quaternion[14]);
			quat_F42 = Clone(quaternion[15]);
		}

		/// <summary>
		/// 将手掌相对手的位置转换到大地坐标系中，得到所有节点的大地坐标系下的位置
		/// Matlab-PosCalculationFcn
		/// </summary>
		private void NodesPositionHa2Fi() {
			// Each quaternion becomes a 3x3 rotation. A segment is rotated by the node at its
			// start: the palm for the first joint of every chain, and the previous joint for each
			// later segment.
			double[] Cbn_quat_Ha = Cbn(quat_Ha);
			double[] Cbn_quat_F00 = Cbn(quat_F00);
			double[] Cbn_quat_F01 = Cbn(quat_F01);
			double[] Cbn_quat_F02 = Cbn(quat_F02);
			double[] Cbn_quat_F10 = Cbn(quat_F10);
			double[] Cbn_quat_F11 = Cbn(quat_F11);
			double[] Cbn_quat_F12 = Cbn(quat_F12);
			double[] Cbn_quat_F20 = Cbn(quat_F20);
			double[] Cbn_quat_F21 = Cbn(quat_F21);
			double[] Cbn_quat_F22 = Cbn(quat_F22);
			double[] Cbn_quat_F30 = Cbn(quat_F30);
			double[] Cbn_quat_F31 = Cbn(quat_F31);
			double[] Cbn_quat_F32 = Cbn(quat_F32);
			double[] Cbn_quat_F40 = Cbn(quat_F40);
			double[] Cbn_quat_F41 = Cbn(quat_F41);
			double[] Cbn_quat_F42 = Cbn(quat_F42);
			// Every rotated offset is computed before any position, so the ordering concern
			// applies only to the chained sums that follow.
			double[] temp00 = MulMatrix(Cbn_quat_Ha, vector_F00Ha);
			double[] temp01 = MulMatrix(Cbn_quat_F00, vector_F01F00);
			double[] temp02 = MulMatrix(Cbn_quat_F01, vector_F02F01);
			double[] temp0e = MulMatrix(Cbn_quat_F02, vector_F0eF02);
			double[] temp10 = MulMatrix(Cbn_quat_Ha, vector_F10Ha);
			double[] temp11 = MulMatrix(Cbn_quat_F10, vector_F11F10);
			double[] temp12 = MulMatrix(Cbn_quat_F11, vector_F12F11);
			double[] temp1e = MulMatrix(Cbn_quat_F12, vector_F1eF12);
			double[] temp20 = MulMatrix(Cbn_quat_Ha, vector_F20Ha);
			double[] temp21 = MulMatrix(Cbn_quat_F20, vector_F21F20);
			double[] temp22 = MulMatrix(Cbn_quat_F21, vector_F22F21);
			double[] temp2e = MulMatrix(Cbn_quat_F22, vector_F2eF22);
			double[] temp30 = MulMatrix(Cbn_quat_Ha, vector_F30Ha);
			double[] temp31 = MulMatrix(Cbn_quat_F30, vector_F31F30);
			double[] temp32 = MulMatrix(Cbn_quat_F31, vector_F32F31);
			double[] temp3e = MulMatrix(Cbn_quat_F32, vector_F3eF32);
			double[] temp40 = MulMatrix(Cbn_quat_Ha, vector_F40Ha);
			double[] temp41 = MulMatrix(Cbn_quat_F40, vector_F41F40);
			double[] temp42 = MulMatrix(Cbn_quat_F41, vector_F42F41);
			double[] temp4e = MulMatrix(Cbn_quat_F42, vector_F4eF42);
			// Positions are accumulated joint by joint from nodePosition_Ha, so each node depends
			// on the one before it and the order of these lines matters. nodePosition_Ha itself is
			// not recomputed here; only the move methods and the constructor set it.
			nodePosition_F00 = Add(nodePosition_Ha, temp00);
			nodePosition_F01 = Add(nodePosition_F00, temp01);
			nodePosition_F02 = Add(nodePosition_F01, temp02);
			nodePosition_F0e = Add(nodePosition_F02, temp0e);
			nodePosition_F10 = Add(nodePosition_Ha, temp10);
			nodePosition_F11 = Add(nodePosition_F10, temp11);
			nodePosition_F12 = Add(nodePosition_F11, temp12);
			nodePosition_F1e = Add(nodePosition_F12, temp1e);
			nodePosition_F20 = Add(nodePosition_Ha, temp20);
			nodePosition_F21 = Add(nodePosition_F20, temp21);
			nodePosition_F22 = Add(nodePosition_F21, temp22);
			nodePosition_F2e = Add(nodePosition_F22, temp2e);
			nodePosition_F30 = Add(nodePosition_Ha, temp30);
			nodePosition_F31 = Add(nodePosition_F30, temp31);
			nodePosition_F32 = Add(nodePosition_F31, temp32);
			nodePosition_F3e = Add(nodePosition_F32, temp3e);
			nodePosition_F40 = Add(nodePosition_Ha, temp40);
			nodePosition_F41 = Add(nodePosition_F40, temp41);
			nodePosition_F42 = Add(nodePosition_F41, temp42);
			nodePosition_F4e = Add(nodePosition_F42, temp4e);
		}


		/// <summary>
		/// Recomputes only the F0 chain from the current quaternions, so the search loop avoids
		/// recomputing all five chains on every trial.
		/// </summary>
		private void NodesPositionHa2F0() {
			double[] Cbn_quat_Ha = Cbn(quat_Ha);
			double[] Cbn_quat_F00 = Cbn(quat_F00);
			double[] Cbn_quat_F01 = Cbn(quat_F01);
			double[] Cbn_quat_F02 = Cbn(quat_F02);
			double[] temp00 = MulMatrix(Cbn_quat_Ha, vector_F00Ha);
			double[] temp01 = MulMatrix(Cbn_quat_F00, vector_F01F00);
			double[] temp02 = MulMatrix(Cbn_quat_F01, vector_F02F01);
			double[] temp0e = MulMatrix(Cbn_quat_F02, vector_F0eF02);
			
			nodePosition_F00 = Add(nodePosition_Ha, temp00);
			nodePosition_F01 = Add(nodePosition_F00, temp01);
			nodePosition_F02 = Add(nodePosition_F01, temp02);
			nodePosition_F0e = Add(nodePosition_F02, temp0e);
		}

		/// <summary>
		/// Same as the F0 version but for the F1 chain. Together the two refresh exactly the end
		/// points that ds_F0eF1e compares.
		/// </summary>
		private void NodesPositionHa2F1() {
			double[] Cbn_quat_Ha = Cbn(quat_Ha);
			double[] Cbn_quat_F10 = Cbn(quat_F10);
			double[] Cbn_quat_F11 = Cbn(quat_F11);
			double[] Cbn_quat_F12 = Cbn(quat_F12);
			double[] temp10 = MulMatrix(Cbn_quat_Ha, vector_F10Ha);
			double[] temp11 = MulMatrix(Cbn_quat_F10, vector_F11F10);
			double[] temp12 = MulMatrix(Cbn_quat_F11, vector_F12F11);
			double[] temp1e = MulMatrix(Cbn_quat_F12, vector_F1eF12);
			
			nodePosition_F10 = Add(nodePosition_Ha, temp10);
			nodePosition_F11 = Add(nodePosition_F10, temp11);
			nodePosition_F12 = Add(nodePosition_F11, temp12);
			nodePosition_F1e = Add(nodePosition_F12, temp1e);
		}



		/// <summary>
		/// 移动坐标系
		/// </summary>
		/// <param name="s"></param>
		private void NodePositionMove(double[] s) {
			//每个节点都加上s
			for (byte i = 0; i < 3; i++) {
				// Shifts the arrays in place, so NodesPositionHa2Fi must already have filled every
				// position. Arrays already returned by ObtainNodesPosition are clones and do not
				// move.
				nodePosition_Ha[i] += s[i];
				nodePosition_F00[i] += s[i];
				nodePosition_F01[i] += s[i];
				nodePosition_F02[i] += s[i];
				nodePosition_F0e[i] += s[i];
				nodePosition_F10[i] += s[i];
				nodePosition_F11[i] += s[i];
				nodePosition_F12[i] += s[i];
				nodePosition_F1e[i] += s[i];
				nodePosition_F20[i] += s[i];
				nodePosition_F21[i] += s[i];
				nodePosition_F22[i] += s[i];
				nodePosition_F2e[i] += s[i];
				nodePosition_F30[i] += s[i];
				nodePosition_F31[i] += s[i];
				nodePosition_F32[i] += s[i];
				nodePosition_F3e[i] += s[i];
				nodePosition_F40[i] += s[i];
				nodePosition_F41[i] += s[i];
				nodePosition_F42[i] += s[i];
				nodePosition_F4e[i] += s[i];
			}
		}


		/// <summary>
		/// In-place shift of every node along the third coordinate only; the first two coordinates
		/// are untouched.
		/// </summary>
		private void NodePositionMoveH(double s) {//s为z方向平动距离
			nodePosition_Ha[2] += s;
			nodePosition_F00[2] += s;
			nodePosition_F01[2] += s;
			nodePosition_F02[2] += s;
			nodePosition_F0e[2] += s;
			nodePosition_F10[2] += s;
			nodePosition_F11[2] += s;
			nodePosition_F12[2] += s;
			nodePosition_F1e[2] += s;
			nodePosition_F20[2] += s;
			nodePosition_F21[2] += s;
			nodePosition_F22[2] += s;
			nodePosition_F2e[2] += s;
			nodePosition_F30[2] += s;
			nodePosition_F31[2] += s;
			nodePosition_F32[2] += s;
			nodePosition_F3e[2] += s;
			nodePosition_F40[2] += s;
			nodePosition_F41[2] += s;
			nodePosition_F42[2] += s;
			nodePosition_F4e[2] += s;
		}

		/// <summary>
		/// 一维数组拷贝（克隆）
		/// </summary>
		/// <param name="a">源数组</param>
		/// <returns></returns>
		public double[] Clone(double[] a) {
			// Makes a new array of the same length with the same values, so later writes to either
			// array do not affect the other.
			int vecLen = a.Length;
			double[] clone = new double[vecLen];
			for (int i = 0; i < vecLen; i++) {
				clone[i] = a[i];
			}
			return clone;
		}

		/// <summary>
		/// 二维数组拷贝（克隆）
		/// </summary>
		/// <param name="a">源数组</param>
		/// <returns></returns>
		private double[][] Clone(double[][] a) {
			// Copies each row separately, so rows may differ in length. A row that is null makes
			// a[r].Length throw.
			int row = a.Length;
			int col = 1;
			double[][] clone = new double[row][];
			for (int r = 0; r < row; r++) {
                col = a[r].Length;
				clone[r] = new double[col];
				for (int c = 0; c < col; c++) {
					clone[r][c] = a[r][c];
				}
			}
			return clone;
		}


		/// <summary>
		/// 一维向量与向量之间的加法运算
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		private double[] Add(double[] a, double[] b) {
			// The length comes from a, so b must be at least as long; extra elements in b are
			// ignored.
			int n = a.Length;
			double[] c = new double[n];
			for (int i = 0; i < n; i++) {
				c[i] = a[i] + b[i];
			}
			return c;
		}

		/// <summary>
		/// 一维向量与向量之间的减法运算
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		private double[] Sub(double[] a, double[] b) {
			// Element-wise a minus b, with the same length rule as Add.
			int n = a.Length;
			double[] c = new double[n];
			for (int i = 0; i < n; i++) {
				c[i] = a[i] - b[i];
			}
			return c;
		}

		/// <summary>
		/// 一维向量与标量的乘法运算
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		private double[] Mul(double a, double[] b) {
			// Scales every element of b by a into a new array.
			int n = b.Length;
			double[] c = new double[n];
			for (int i = 0; i < n; i++) {
				c[i] = a * b[i];
			}
			return c;
		}

		/// <summary>
		/// quat2cbn函数：计算出矩阵C可以将B坐标系下的向量转换到N坐标系
		/// </summary>
		/// <param name="quat">59-65字节直接对应</param>
		/// <returns>返回方向余弦矩阵-9个元素竖着存储</returns>
		private double[] Cbn(double[] quat) {
			// Element 0 is the scalar part and elements 1 to 3 the vector part. For a quaternion
			// that is not unit length, the matrix is also scaled by its squared length.
			double q0 = quat[0];
			double q1 = quat[1];
			double q2 = quat[2];
			double q3 = quat[3];
			// Nine values, read row by row by MulMatrix. Identity (1,0,0,0) gives the identity
			// matrix. (0.7071,0,0,0.7071) gives rows (0,-1,0), (1,0,0), (0,0,1): a quarter turn
			// about the third axis that maps the first axis onto the second.
			return new double[] { q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3,
			2 * (q1 * q2 - q0 * q3),
			2 * (q1 * q3 + q0 * q2),
			2 * (q1 * q2 + q0 * q3),
			q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3,
			2 * (q2 * q3 - q0 * q1),
			2 * (q1 * q3 - q0 * q2),
			2 * (q2 * q3 + q0 * q1),
			q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3 };
		}

		/// <summary>
		/// 矩阵乘向量函数：
		/// 设A为m*n的矩阵，B为n*1的列向量，那么C=AB是一个m*1的列向量
		/// </summary>
		/// <param name="Matrix_m_n">按照其自身由上而下一行行排列成的一列矩阵</param>
		/// <param name="data_n_1"></param>
		/// <returns></returns>
		private double[] MulMatrix(double[] Matrix_m_n, double[] data_n_1) {
			// Treats the flat matrix as rows of the vector's length.
			int Matrix_m_n_length=  Matrix_m_n.Length;
			int data_n_1_length = data_n_1.Length;
			// The row count comes from integer division, so with nine matrix values and a
			// three-element vector there are three rows; any leftover values are ignored.
			int row=Matrix_m_n_length/data_n_1_length;
			double[] result = new double[row];
			for (int y = 0; y < row; y++) {
				for (int x = 0; x < data_n_1_length; x++) {
					// result starts at zeros because new double arrays are zero-filled, so the sum
					// needs no explicit reset.
					result[y]+= Matrix_m_n[x + y * data_n_1_length] * data_n_1[x];
				}
			}
			return result;
		}



		/// <summary>
		/// 寻找数组中最小值的位置
		/// </summary>
		/// <param name="x"></param>
		/// <returns></returns>
		private int FindMin(double[] x) {
			// Returns the index of the smallest value, or 0 for an empty or single-element array.
			int minlocation = 0;
			int length = x.Length;
			if (length <= 1) {
				return 0;
			}else {
				double temp = x[0];
				for (int i = 1; i < length; i++) {
					// The strict comparison keeps the first index on ties. For {3,1,1} the result
					// is 1, not 2.
					if (temp > x[i]) {
						minlocation = i;
						temp = x[i];
					}
				}
				return minlocation;
			}
		}

		/// <summary>
		/// 求向量的一范数
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="z"></param>
		/// <returns></returns>
		private double norm(double x, double y, double z) {
			// Euclidean length of (x, y, z): for (3,4,0) the result is 5.
			return System.Math.Sqrt(x * x + y * y + z * z);
		}

		/// <summary>
		/// 9轴姿态变换函数
		/// </summary>
		/// <param name="Cbn_Matrix"></param>
		/// <param name="data_9Axis"></param>
		/// <returns></returns>
		private double[] DataB2N_9Axis(double[] Cbn_Matrix, double[] data_9Axis) {
			// Rotates three consecutive triples of a nine-value sample with the same matrix,
			// keeping their order in the output.
			double[] result = new double[9];
			double[] tempToaccmetor = new double[3];
			for (int i = 0; i < 3; i++) {
				// The matrix is applied to elements 3i..3i+2, so a nine-element input yields three
				// rotated triples.
				tempToaccmetor = MulMatrix(Cbn_Matrix, new double[] { data_9Axis[3 * i], data_9Axis[3 * i + 1], data_9Axis[3 * i + 2] });
				result[3 * i] = tempToaccmetor[0];
				result[3 * i + 1] = tempToaccmetor[1];
				result[3 * i + 2] = tempToaccmetor[2];
			}
			return result;
		}

		/// <summary>
		/// 接收到数据后才开始做解算
		/// 该函数计算所有学点的空间直角坐标和所有末端位置(ffinal在真实环境中没有)
		/// </summary>
		/// <param name="quaternion">由算法接口提供</param>
		/// <param name="RawData_Ha">手掌的9轴数据9个元素</param>
		/// <param name="nodesPosition">系统返回的值</param>
		/// <param name="endNodesPosition">系统返回的值</param>
		/// <returns>返回值表示处理成功与否</returns>
		public bool ObtainNodesPosition(double[][] quaternion, double[] RawData_Ha, ref double[][] nodesPosition,
			ref double[][] endNodesPosition) {
			nodesPosition = new double[par.nodes_model][];
			endNodesPosition = new double[5][];
			//判断数据是否通过校验
			if (quaternion.Length < par.nodes_model || RawData_Ha.Length < 9) {
				// Both outputs are assigned before this check, so on failure the caller gets
				// arrays of null rows rather than its old values.
				return false;
			}

			//复制计算路途中所需的数据
			UpdateQuaternion(quaternion);
			//该步仅用于测试
			DataB2N_9Axis(Cbn(quat_Ha), RawData_Ha);

			//计算节点位置
			NodesPositionHa2Fi();

			//计算节点位置，放在一个二维数组中
			double[][] oriented = new double[par.nodes_model][] {nodePosition_Ha,nodePosition_F00,nodePosition_F01,nodePosition_F02,
			nodePosition_F10,nodePosition_F11,nodePosition_F12,
			nodePosition_F20,nodePosition_F21,nodePosition_F22,
			nodePosition_F30,nodePosition_F31,nodePosition_F32,
			nodePosition_F40,nodePosition_F41,nodePosition_F42};
			// Callers receive copies, so later moves or searches that change the fields do not
			// change the returned positions.
			nodesPosition = Clone(oriented);

			//末端位置,放在一个二维数组中
			double[][] endpoint = new double[5][] { nodePosition_F0e, nodePosition_F1e, nodePosition_F2e, nodePosition_F3e, nodePosition_F4e };
			// End points come back as a separate five-row array in chain order F0 to F4.
			endNodesPosition = Clone(endpoint);
			return true;
		}


		/// <summary>
		/// 位移回到原始位置
		/// </summary>
		public void PositionBackToOrigin() {
			//平移日目标位置减去当前位置
			double[] s = new double[] { Initial_NodePosition_Ha[0] - nodePosition_Ha[0], Initial_NodePosition_Ha[1] - nodePosition_Ha[1],
			Initial_NodePosition_Ha[2] - nodePosition_Ha[2] };
			// Moves every node by the palm's offset from its start. With a start of (0,0,0) and a
			// current palm at (2,1,0), s is (-2,-1,0), and the palm lands back on its start.
			NodePositionMove(s);
		}

		/// <summary>
		/// Straight-line distance between the F0 and F1 chain end points; QuatInterp_Finger_0_1
		/// returns it as the quantity the search minimizes.
		/// </summary>
		public double ds_F0eF1e() {
			return Math.Sqrt(Math.Pow((nodePosition_F0e[0] - nodePosition_F1e[0]), 2) + Math.Pow((nodePosition_F0e[1] - nodePosition_F1e[1]), 2)
				+ Math.Pow((nodePosition_F0e[2] - nodePosition_F1e[2]), 2));
		}

		/// <summary>
		/// 计算出横滚方向 俯仰方向的优化系数
		/// </summary>
		/// <param name="euler_xyzRPY_f02"></param>
		/// <param name="euler_xyzRPY_f11"></param>
		/// <param name="k_ok">返回横滚和俯仰的方向矫正系数</param>
		/// <returns></returns>
		public bool QuatCorrectAtOk(double[] euler_xyzRPY_f02, double[] euler_xyzRPY_f11, ref double[] k_ok, byte initialModel = 0) {
			// This value is replaced at the end. When no search runs, the caller gets whatever
			// _f00_kx and _f11_ky already hold, which is 0.5 and 1 until a search has changed
			// them.
			k_ok = new double[] { f00_kx, f11_ky };
			double[] n = new double[21];
			// Uses quaternions stored by an earlier ObtainNodesPosition or search. Without them
			// the quat fields are null and this throws.
			NodesPositionHa2F0();
			NodesPositionHa2F1();
			// The search runs only when the two end points are more than 0.001 apart in the
			// current pose.
			if (ds_F0eF1e() > 0.001) {//循环里调用了方法计算的矫正系数不一定有效可能需要在外部不停监测调整一次若误差大的话,因式每次更新的姿态数据
				// Two alternating passes. The second pass re-searches the roll factor using the
				// pitch factor found in the first, then re-searches the pitch factor.
				for (int i = 0; i < 2; i++) {
					n = new double[21];
					if (i == 0) {
						// Only the first pass starts the roll sweep from the default pitch factor
						// of 1.
						_f11_ky = f11_ky;
					}

					// Roll factor sweep: 21 trials from 0.40 to 0.60 in steps of 0.01.
					double start = 0.4;//确定一个起始数值
					for (int j = 0; j < 21; j++) {
						// Each trial rewrites quat_F00, F01, F10, F11 and F12 and the F0 and F1
						// positions, so after the sweeps they reflect the last trial, not the
						// chosen factor.
						_f00_kx = start + j * 0.01;
						n[j] = QuatInterp_Finger_0_1(euler_xyzRPY_f02, euler_xyzRPY_f11, initialModel);
					}
					var minIndex = FindMin(n);
					// Index 7, for example, gives a factor of 0.40 + 0.07 = 0.47.
					_f00_kx = start + minIndex * 0.01;
					n = new double[41];
					// Pitch factor sweep: 41 trials from 0.80 to 1.20 in steps of 0.01.
					start = 0.8;
					for (int j = 0; j < 41; j++) {
						_f11_ky = start + j * 0.01;
						n[j] = QuatInterp_Finger_0_1(euler_xyzRPY_f02, euler_xyzRPY_f11, initialModel);
					}
					minIndex = FindMin(n);
					// Index 20, for example, gives 0.80 + 0.20 = 1.00.
					_f11_ky = start + minIndex * 0.01;
				}
			}
			k_ok = new double[] { _f00_kx, _f11_ky };
			return true;
		}



		/// <summary>
		/// 该函数计算大拇指旋内旋外计算
		/// 代码相当于OCComputationPost脚本的第278行到329行
		/// 需要得到的数据
		/// (1)把角度转换为弧度
		/// (2)kx(横滚方向)和ky(俯仰方向)校正系数
		/// (3)model23(级联模型)
		/// (4)roll、yaw、pitch从手坐标系到大地坐标系下的旋转矩阵
		/// </summary>
		/// <param name="euler_xyzRPY_f02"></param>
		/// <param name="euler_xyzRPY_f11"></param>
		/// <returns></returns>
		private double QuatInterp_Finger_0_1(double[] euler_xyzRPY_f02, double[] euler_xyzRPY_f11, byte initialModel = 0) {
			// Builds new quaternions for the F00/F01 and F10/F11/F12 joints from two Euler-style
			// inputs and the current factors. It then recomputes both chains and returns the gap
			// between their end points.
			double pitchDegree;
			double rollDegree;
			double yawDegree;
			double[] euler_zyx_persud;
			byte handModel = 0;

			// The sign of the F1 input's second angle picks the hand mode.
			if (euler_xyzRPY_f11[1] > 0) {
				handModel = 0;
			} else if (euler_xyzRPY_f11[1] < 0) {
				handModel = 1;
			} else {
				// When that angle is exactly 0, every trial returns 0. FindMin then takes index 0,
				// so the search settles on 0.40 and 0.80.
				return 0;
			}

			// The palm quaternion is mapped back out of the selected mode before it serves as the
			// reference for the new joint orientations.
			euler_zyx_persud = quat_modelChangeBack(quat_Ha, handModel, initialModel);
			quat_modelChangeBack(quat_F02, handModel, initialModel);

			//手指F02初始姿态
			pitchDegree = f00_ky * euler_xyzRPY_f02[1];
			// The roll is scaled around 45. With a factor of 0.5 and an input of 85, the roll
			// becomes 0.5 × 40 + 45 = 65. Because f00_ky is 0, the pitch here is always 0, so its
			// ±5 clamp is only reached if that constant changes.
			rollDegree = _f00_kx * (euler_xyzRPY_f02[0] - 45) + 45;
			if (pitchDegree > 5) {
				pitchDegree = 5;
			} else if (pitchDegree < -5) {
				pitchDegree = -5;
			}
			// Roll is held in the range -35 to 70 before it drives the yaw gain.
			if (rollDegree > 70) {
				rollDegree = 70;
			} else if (rollDegree < -35) {
				rollDegree = -35;
			}

			// The yaw gain depends on the clamped roll and uses one of two curves with the
			// boundary at -20.
			double kz = f00_kz;
			if (rollDegree > -20) {
				// For a roll of 65, the exponent is -(20²)(0.01) = -4, so kz ≈ 0.8 × 0.0183 ≈
				// 0.015, and yaw is strongly damped away from a roll of 45.
				kz = f00_kz * Math.Exp(-Math.Pow(rollDegree - 45, 2) * 0.01);//拇指小中指参考曲线
			} else {
				// For a roll of -35, the gain is 0.8 × (e^-0.8 − e^-2.45) ≈ 0.8 × (0.449 − 0.086)
				// ≈ 0.29. The subtracted term brings the gain to 0 at a roll of -20 and at -90.
				kz = f00_kz * (Math.Exp(-Math.Pow(rollDegree + 55, 2) * 0.002) - Math.Exp(-Math.Pow(35, 2) * 0.002));//拇指食指参考曲线
			}
			// The scaled yaw is held to ±20 after the gain.
			yawDegree = kz * euler_xyzRPY_f02[2];
			if (yawDegree > 20) {
				yawDegree = 20;
			} else if (yawDegree < -20) {
				yawDegree = -20;
			}

			double[] euler_zyx_F02 = new double[4];
			double[] euler_zyx_ex = new double[4];
			// Angles go in as yaw, pitch, roll with the "ZYX" order string, matching the call for
			// the fixed -45 roll offset that follows.
			qa.EulerToQuaternion(new double[] { yawDegree, pitchDegree, rollDegree }, ref euler_zyx_F02, "ZYX");
			qa.EulerToQuaternion(new double[] { 0, 0, -45 }, ref euler_zyx_ex, "ZYX");
			// The reference is the mapped palm orientation combined with the fixed -45 roll. F00
			// and F01 are both built on top of it.
			var quatRefed = qa.QuaternionMultiply(euler_zyx_persud, euler_zyx_ex);
			quat_F00 = qa.QuaternionMultiply(quatRefed, euler_zyx_F02);

			//f01 (F00 calculate back f01)
			double[] euler_zyx_F01 = new double[4];
			// F01 blends 0.7 of the clamped F00 angle with 0.3 of the raw input, and the result is
			// not clamped again. A clamped yaw of 20 with a raw 40 gives 26.
			yawDegree = 0.7 * yawDegree + f01_k * euler_xyzRPY_f02[2];//可调节--------------
			pitchDegree = 0.7 * pitchDegree + f01_k * euler_xyzRPY_f02[1];//可调节--------------
			rollDegree = 0.7 * rollDegree + f01_k * euler_xyzRPY_f02[0];//可调节--------------
			qa.EulerToQuaternion(new double[] { yawDegree, pitchDegree, rollDegree }, ref euler_zyx_F01, "ZYX");
			quat_F01 = qa.QuaternionMultiply(quatRefed, euler_zyx_F01);

			//f10
			double pitchDegreef10noClosed= 0;
			double pitchDegreef10closed = 0;
			double[] euler_zyx_f10_noclose = new double[4];
			double[] euler_zyx_f10_closing = new double[4];
			double[] euler_zyx_f10_closed = new double[4];
			// In mode 0 this product is positive and in mode 1 negative, because the sweep factors
			// are all at least 0.8.
			double pitchdegree = _f11_ky * euler_xyzRPY_f11[1];
			if (handModel == 0) {//左手模式的计算------------------------------
				// Mode 0 caps the scaled pitch at 190. The two curves below then give the pitch
				// for the first and third F1 joints.
				if (pitchdegree > 190) {
					pitchdegree = 190;
				}
				// At a pitch of 100, this gives 27 + 4.14 = 31.14. At 190 it would be about 105.3,
				// which is capped at 90.
				pitchDegreef10noClosed = 0.0027 * Math.Pow(pitchdegree, 2) + 0.0414 * pitchdegree;
				if (pitchDegreef10noClosed > 90) {
					pitchDegreef10noClosed = 90;//90
				}
				// At a pitch of 100, this gives 0.96 + 124.66 ≈ 125.62. At 190 it gives about
				// 240.3, which is below the 250 cap.
				pitchDegreef10closed = 9.6178e-05 * Math.Pow(pitchdegree, 2) + 1.2466 * pitchdegree;//俯仰角最大
				if (pitchDegreef10closed > 250) {
					pitchDegreef10closed = 250;//250
				}
			} else if (handModel == 1) {
				// Mode 1 mirrors mode 0 with signs flipped. A pitch of -100 gives -31.14 and about
				// -125.62, and the floors are -190, -90 and -250.
				if (pitchdegree < -190) {
					pitchdegree = -190;
				}
				pitchDegreef10noClosed = -0.0027 * Math.Pow(pitchdegree, 2) + 0.0414 * pitchdegree;
				if (pitchDegreef10noClosed < -90) {
					pitchDegreef10noClosed = -90;
				}
				pitchDegreef10closed = -9.6178e-05 * Math.Pow(pitchdegree, 2) + 1.2466 * pitchdegree;
				if (pitchDegreef10closed < -250) {
					pitchDegreef10closed = -250;
				}
			}


            // The three F1 joints share the input's yaw and roll and differ only in pitch: the
            // open curve, the scaled pitch itself, and the closed curve.
            qa.EulerToQuaternion(new double[] { euler_xyzRPY_f11[2], pitchDegreef10noClosed, euler_xyzRPY_f11[0] }, ref euler_zyx_f10_noclose, "ZYX");
            qa.EulerToQuaternion(new double[] { euler_xyzRPY_f11[2], pitchdegree, euler_xyzRPY_f11[0] }, ref euler_zyx_f10_closing, "ZYX");
			qa.EulerToQuaternion(new double[] { euler_xyzRPY_f11[2], pitchDegreef10closed, euler_xyzRPY_f11[0] }, ref euler_zyx_f10_closed, "ZYX");

			// These are built on the mapped palm orientation without the -45 offset used for the
			// F0 chain.
			quat_F10 = qa.QuaternionMultiply(euler_zyx_persud, euler_zyx_f10_noclose);
			quat_F11 = qa.QuaternionMultiply(euler_zyx_persud, euler_zyx_f10_closing);
			quat_F12 = qa.QuaternionMultiply(euler_zyx_persud, euler_zyx_f10_closed);

			// Each new joint quaternion is mapped back into the hand mode, undoing the earlier
			// mapping of the palm. quat_F02 is not changed here, so the F0 end segment keeps its
			// stored orientation.
			quat_F00 = quat_modelChange(quat_F00, handModel, initialModel);
			quat_F01 = quat_modelChange(quat_F01, handModel, initialModel);
			quat_F10 = quat_modelChange(quat_F10, handModel, initialModel);
            quat_F11 = quat_modelChange(quat_F11, handModel, initialModel);
            quat_F12 = quat_modelChange(quat_F12, handModel, initialModel);
			// Only the F0 and F1 chains are recomputed; the other chains keep their last
			// positions.
			NodesPositionHa2F0();
			NodesPositionHa2F1();

			return ds_F0eF1e();
		}


		/// <summary>
		/// With initialModel 0, swaps the two middle quaternion components with a sign change; any
		/// other initialModel returns a plain copy. In mode 0, (1,2,3,4) becomes (1,-3,2,4).
		/// </summary>
		private double[] quat_modelChange(double[] quaternion, byte HarOrHal, byte initialModel = 0) {
			// The result starts as a copy, so components 0 and 3 pass through unchanged and the
			// input array is never written.
			double[] result=new double[4] { quaternion[0], quaternion[1], quaternion[2], quaternion[3]};
			if (initialModel == 0) {
				if (HarOrHal == 0) {
					// The mode 1 branch below uses the opposite signs: (1,2,3,4) becomes
					// (1,3,-2,4).
					result[1] = -quaternion[2];
					result[2] = quaternion[1];
				}else if(HarOrHal == 1) {
					result[1] = quaternion[2];
					result[2] = -quaternion[1];
				}
			}
			return result;
		}

		/// <summary>
		/// Exact inverse of quat_modelChange for the same mode and initialModel. In mode 0,
		/// applying quat_modelChange to (1,2,3,4) gives (1,-3,2,4), and this maps it back to
		/// (1,2,3,4).
		/// </summary>
		private double[] quat_modelChangeBack(double[] quaternion, byte HarOrHal, byte initialModel = 0) {
			double[] result = new double[4] { quaternion[0], quaternion[1], quaternion[2], quaternion[3] };
			if (initialModel == 0) {
				if (HarOrHal == 0) {
					// Mode 0 here uses mode 1's mapping from quat_modelChange, and mode 1 below
					// uses mode 0's, which is what makes each one undo the other.
					result[1] = quaternion[2];
					result[2] = -quaternion[1];
				} else if (HarOrHal == 1) {
					result[1] = -quaternion[2];
					result[2] = quaternion[1];
				}
			}
			return result;
		}

	}
}
