/*
 * Turns each received packet from one hand's sensors into orientations and positions for the hand
 * model's nodes, and runs the calibration and sensor-correction routines that tune that
 * conversion. ObtainMotionData decodes the packet through BytesAnalysis_Hand and normalizes the
 * quaternions. It then steps any active calibration, applies the sensor-to-bone and root
 * corrections, and spreads the sensor orientations over the model nodes. PositionCalculation_Hand
 * turns those into positions. Calibration state lives in fields shared by the per-frame path and
 * the public Start/Quit methods, so A-pose, OK-pose and fast calibration only advance while frames
 * keep arriving through ObtainMotionData. The raw A-pose check, the gyroscope offset estimate and
 * the magnetometer correction each follow their own Start, per-frame and End call sequence on raw
 * packets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;         //  unity interface

namespace   GarreVik
{
     /// <summary>
     /// One instance serves one hand. WhichHand in the constructor (0 right, 1 left) picks the
     /// stored calibration file name, the axis swap, the interpolation routine and the OK-pose
     /// test.
     /// </summary>
     class DataProcessing_Hand
    {
#region data section

        /// <summary>
        /// Hand selector: 0 is right and 1 is left. With any other value fileName_CQ stays "CQ_H",
        /// and GetModelNodesQuaternion returns an array whose entries are all null.
        /// </summary>
        private byte HarOrHal;
        /// <summary>
        /// Sampling rate. Every calibration window is a frame count derived from it; at 100 the
        /// A-pose collection ends at (uint)(0.6*100) = 60 frames and the OK-pose collection at 150.
        /// </summary>
        private double fs;
        /// <summary>
        /// Only the value "hand" makes ObtainQuaternion left-multiply every sensor quaternion by
        /// quat_b0n[0]. "body" skips that step.
        /// </summary>
        private string cyMode;
        /// <summary>
        /// Name passed to XmlCQ for reading and writing calibration quaternions. The constructor
        /// replaces it with a per-hand name before InitializeCM reads the file.
        /// </summary>
        private string fileName_CQ = "CQ_H";
        /// <summary>
        /// 0 selects the model_A axis swap in ObtainMotionData. The value is also passed to
        /// pc.QuatCorrectAtOk during OK-pose calibration.
        /// </summary>
        private byte initialModel;

        /// <summary>
        /// Last known orientation of each sensor relative to sensor 0 (sensor 0 relative to
        /// identity). ObtainQuaternion uses it to rebuild a sensor whose valid flag is 0 on a
        /// frame.
        /// </summary>
        private double[][] _quaternion_b0b1;
        /// <summary>
        /// Per-frame sensor quaternions. ObtainQuaternion overwrites them in place, and
        /// GetModelNodesQuaternion and CalibrationCalculation_OKpose later read this field directly
        /// rather than a parameter.
        /// </summary>
        private double[][] quaternion_sensor;
        /// <summary>
        /// Sensor 0 raw data converted by qa.rawDataS2B. It is handed to pc.ObtainNodesPosition on
        /// every frame.
        /// </summary>
        private double[] RawData_Ha = new double[3];

        /// <summary>
        /// Quaternion helper used for multiply, inverse, normalization and Euler conversions
        /// throughout.
        /// </summary>
        private QuaternionAlgorithm qa;
        /// <summary>
        /// Packet decoder for both quaternion frames and raw frames.
        /// </summary>
        private BytesAnalysis_Hand bas;
        /// <summary>
        /// Computes node positions from node quaternions and supplies the OK-pose gain correction.
        /// </summary>
        private PositionCalculation_Hand pc;

        //Judge a-pose
        private bool isCalibrationRawDataJudge = false;
        /// <summary>
        /// Number of consecutive raw frames judged static for the A-pose check. Its ratio to
        /// (int)(1.5*fs) is the progress that CalibrationRawDataJudgeOn2End returns.
        /// </summary>
        private uint calRawCount_Apose;
        /// <summary>
        /// Reference raw frame that later frames of the A-pose check are compared against channel
        /// by channel.
        /// </summary>
        private double[][] CalibrationRawDataFirst;
        /// <summary>
        /// Tolerance for raw channels 0–2 when comparing against CalibrationRawDataFirst.
        /// </summary>
        private readonly double a_dValue = 1;       //加速度每轴偏差不超过1m/s2
        /// <summary>
        /// Tolerance for raw channels 3–5 in the same comparison.
        /// </summary>
        private readonly double w_dValue = 0.2;  //角速度每轴偏差不超过0.2rad/s

        //Calibration sensor orientation
        private QuatCalibrationAlgorithm_Hand qca_h;
        /// <summary>
        /// Per-sensor quaternion, right-multiplied onto each valid sensor quaternion every frame.
        /// It comes from the stored file or built-in defaults, and calibration rewrites it.
        /// </summary>
        private double[][] quaternion_SensorToBone;
        /// <summary>
        /// One-element array. Element 0 is left-multiplied onto sensor quaternions in "hand" mode,
        /// and it is saved after the sensor entries in the calibration file.
        /// </summary>
        private double[][] quat_b0n;
        /// <summary>
        /// Reference sum of the w components of the sensor quaternions. During calibration, a later
        /// frame whose sum differs by more than the tolerance counts as movement.
        /// </summary>
        private double calSum_qw = 0;
        /// <summary>
        /// Frame counter shared by A-pose and OK-pose collection. Each stage resets it to 0 when it
        /// finds _calibrationState at 0.
        /// </summary>
        private uint calCount = 0;

        /// <summary>
        /// 1 chains OK-pose calibration after the A-pose stage. Any other value ends after the
        /// A-pose stage.
        /// </summary>
        private byte theCalibrationMode;
        private bool isCalibrationStart = false;
        private bool isCalibrationStart_OKpose = false;
        /// <summary>
        /// Both calibration stages drive this one state. After the A-pose stage in mode 1 it goes
        /// back to 0, so the OK-pose stage runs through 0 to 3 again.
        /// </summary>
        private byte _calibrationState = 0xff;           // 0xff-error；0-normal；1-collecting data；2-calculating parameters；3-completion
        /// <summary>
        /// CalibrationProgress hands out this same array, so callers see each frame's updates
        /// without calling again.
        /// </summary>
        private double[]  _calibrationProgress = new double[2];    // value in [0,1] representing progress, [][0]: 0/1/2/3; [1]: progress value. At OKpose, the first number in the array is 3
        /// <summary>
        /// Copy of the frame's quaternions taken on the frame where A-pose collection completes.
        /// ObtainQuaternionS2B reads it on the following frame.
        /// </summary>
        private double[][] calMean_Quat1;
        /// <summary>
        /// Kept within [0,1] by SetCalibrationMotionDegree. Larger values widen the drift tolerance
        /// in both calibration stages.
        /// </summary>
        private float calibrationMotionDegree = 0;

        //FastCalibration
        private bool isFastCalibrationStart;

        //Calibration, magnetic disturbances
        private readonly double w_allowError = 0.1;
        /// <summary>
        /// Together with w_allowError, the per-channel tolerances dataStaticJudge applies against
        /// the gyroscope reference frame: raw channels 0–2 within 0.6 and channels 3–5 within 0.1.
        /// </summary>
        private readonly double a_allowError = 0.6;
        /// <summary>
        /// Rows stored per sensor. A sensor is complete at w_corr_n = 40 + 160 − 1 = 199, which has
        /// filled rows 0 to 159.
        /// </summary>
        private readonly int w_saveNum = 160;       //保存数据160个
        /// <summary>
        /// Static frames counted before storing starts. Storing begins at w_corr_n 40, which goes
        /// to row 0.
        /// </summary>
        private readonly int w_startSaveNum = 40;   //40个以后开始保存数据
        /// <summary>
        /// 0 until GyrCorrectOn2End has taken its first frame as the reference; that frame is only
        /// stored, not counted.
        /// </summary>
        private int w_saveDataNum = 0;
        /// <summary>
        /// Per-sensor reference raw frame for the gyroscope static test. It is replaced whenever
        /// that sensor's count restarts.
        /// </summary>
        private double[][] wCorrRawDataFirst;
        /// <summary>
        /// Per-sensor buffer of channels 3–5, sized [w_saveNum, 3].
        /// </summary>
        private double[][,] corrRawData_w;
        /// <summary>
        /// Per-sensor count of static frames. Growth stops at 199, and the count drops back to 0 on
        /// a reset.
        /// </summary>
        private int[] w_corr_n;
        /// <summary>
        /// Per-sensor count of non-static frames that were tolerated once the count had passed 20.
        /// The seventeenth such frame restarts that sensor.
        /// </summary>
        private int[] w_n_no;
        /// <summary>
        /// Each entry holds one frame: channels 6–8 for every sensor, added only when no sensor
        /// read all zeros.
        /// </summary>
        private List<double[][]> corrRawData_mag = new List<double[][]>(); 
        /// <summary>
        /// Valid flags from the most recent raw decode in MagCorrectOn. MagCorrectEnd passes them
        /// to the fit.
        /// </summary>
        private byte[] magic_raw_magCorrect = new byte[par.nodes_sensor];
        /// <summary>
        /// Set once at least one frame has been added to corrRawData_mag. MagCorrectEnd refuses to
        /// fit without it.
        /// </summary>
        bool isHaveMagCorrectData = false;
        /// <summary>
        /// Gates GyrCorrectOn2End. Cleared on cancel or when every sensor has finished.
        /// </summary>
        bool isGyrCorrectStart = false;
        /// <summary>
        /// Gates MagCorrectOn. Cleared by MagCorrectQuit, which MagCorrectEnd and
        /// MagCorrectRecovery both call.
        /// </summary>
        bool isMagCorrectStart = false;

        //calibrate the gimbal lock issue at calibration OK pose
        private double yaw_z_r;     // (X,Y,Z)=(Y,Z,X)
        /// <summary>
        /// Clamped ZYX angles of sensor 1 relative to the reference-rotated sensor 0 for the right
        /// hand, written every frame by QuatInterp_RightHand.
        /// </summary>
        private double pitch_y_r;
        private double roll_x_r;
        /// <summary>
        /// Left-hand counterparts of the angles above, written by QuatInterp_LeftHand with
        /// different yaw limits.
        /// </summary>
        private double yaw_z_l;     // (X,Y,Z)=(Y,Z,X)
        private double pitch_y_l;
        private double roll_x_l;
        /// <summary>
        /// Per-finger yaw offsets. Each frame multiplies them by zero, so qrm is always built from
        /// zero angles.
        /// </summary>
        private double[] yaw_fi_r = new double[5];
        private double[] yaw_fi_l = new double[5];
        /// <summary>
        /// Gains for the nodes derived from sensor 1. okCalibrationInitial puts them back to these
        /// values, and OK-pose calibration overwrites f00_kx and f11_ky.
        /// </summary>
        private double f00_kz = 0.8;
        private double f00_ky = 0.0;
        private double f00_kx = 0.5;     //increase to 1.0 when [45 45] or [45 -45], decrease to 0.3 at other solution
        /// <summary>
        /// Share of the measured sensor 1 angles mixed into the second interpolated node.
        /// </summary>
        private double f01_k = 0.3;
        /// <summary>
        /// Gain on the pitch of sensors 2 onward. OK-pose calibration replaces it with the second
        /// value from QuatCorrectAtOk.
        /// </summary>
        private double f11_ky = 1.0;
        /// <summary>
        /// Right hand, clamped sensor 1 angles stored as (roll, pitch, yaw). The OK-pose test reads
        /// element 0.
        /// </summary>
        private double[] eulerXYZ_f02_r = new double[3];
        /// <summary>
        /// Right hand, element 1 holds the wrapped, limited pitch of sensor 2 relative to sensor 0,
        /// taken before f11_ky is applied.
        /// </summary>
        private double[] eulerXYZ_f11_r = new double[3];
        /// <summary>
        /// Left-hand counterpart of eulerXYZ_f02_r.
        /// </summary>
        private double[] eulerXYZ_f02_l = new double[3];
        /// <summary>
        /// Left-hand counterpart of eulerXYZ_f11_r.
        /// </summary>
        private double[] eulerXYZ_f11_l = new double[3];

        /// <summary>
        /// Write-only setter for fs. SetFrequency also has to update pc, because pc got its own
        /// copy at construction.
        /// </summary>
        private double setFs    // set sampling frequency
        {
            set
            {
                fs = value;
            }
        }

        /// <summary>
        /// Element 0 holds the stage and element 1 the fraction done within it. The array is the
        /// live field, not a copy.
        /// </summary>
        public double[] CalibrationProgress
        {
            get
            {
                return _calibrationProgress;
            }
        }

        #endregion  data section

        /// <summary>
        /// The hand is chosen before InitializeCM runs, because InitializeCM loads the file named
        /// by fileName_CQ. pc is built with the starting node positions and pro_fi2fi1 and gets fs
        /// at this point.
        /// </summary>
        public  DataProcessing_Hand(double[][] Initial_NodesPosition,double[] pro_fi2fi1, byte WhichHand, byte InitialModel, double Frequency, byte CyMode)
        {
            HarOrHal = WhichHand;
            if (HarOrHal == 0)  //right
            {
                fileName_CQ = "CQ_HR";
            }
            else if (HarOrHal == 1)  //left
            {
                fileName_CQ = "CQ_HL";
            }
            fs = Frequency;
            initialModel = InitialModel;
            // Only 0 gives "hand" mode; every other value gives "body".
            if (CyMode == 0)
            {
                cyMode = "hand";
            }
            else
            {
                cyMode = "body";
            }

            // Every relative orientation starts at identity. If a sensor is flagged invalid before
            // it has ever been seen, GetChildQuat then has a value to rebuild it from.
            _quaternion_b0b1 = new double[par.nodes_sensor][];
            for (byte i = 0; i < par.nodes_sensor; i++)
            {
                _quaternion_b0b1[i] = new double[] { 1, 0, 0, 0 };
            }
            // Only the outer array is created here. ByteToDecQuaternion fills the entries through
            // its ref parameter.
            quaternion_sensor = new double[par.nodes_sensor][];

            qa = new QuaternionAlgorithm();
            bas = new BytesAnalysis_Hand();
            pc = new PositionCalculation_Hand(fs, Initial_NodesPosition, pro_fi2fi1);

            calMean_Quat1 = new double[par.nodes_sensor][];

            qca_h = new QuatCalibrationAlgorithm_Hand();
            // Loads quaternion_SensorToBone and quat_b0n. It must run after fileName_CQ is set
            // above.
            InitializeCM();
        }

        /// <summary>
        /// Keeps the local sampling rate and the position calculator in step. Calibration frame
        /// counts change at once, including in the middle of a collection.
        /// </summary>
        public void SetFrequency(double frequency)
        {
            setFs = frequency;          // set the sampling frequency of the class
            pc.Frequency = frequency;
        }

        /// <summary>
        /// Same mapping as the constructor: 0 gives "hand" and anything else gives "body".
        /// </summary>
        public void SetCYMode(byte CyMode)
        {
            if (CyMode == 0)
            {
                cyMode = "hand";
            }
            else
            {
                cyMode = "body";
            }
        }

        /// <summary>
        /// Per-frame entry point. It returns false when the packet does not decode or when anything
        /// below throws, because the catch swallows every exception. On success the node quaternion
        /// and position outputs are replaced with newly built arrays.
        /// </summary>
        public bool ObtainMotionData(int frameNumber, byte[] RecvByteData,       //in
            ref double[][] nodesPosition, ref double[][] endNodesPosition, ref double[][] nodesQuaternion, ref byte[] magic_sensor_quaternion, ref double batteryPower, ref byte[] AbnormalState)        //out

        {
            try
            {
                // Fills the sensor quaternion field and RawData_Ha, and also steps A-pose or fast
                // calibration for this frame.
                bool isObtainQuat = ObtainQuaternion(frameNumber, RecvByteData, ref quaternion_sensor,   //in
                    ref magic_sensor_quaternion, ref RawData_Ha, ref batteryPower, ref AbnormalState);           //out
                if (!isObtainQuat) return false;

                // Builds the model node quaternions from the quaternion_sensor field. The magic
                // array passed in is not read there.
                GetModelNodesQuaternion(magic_sensor_quaternion, ref nodesQuaternion);
                #region     hand orientation
                // model_A axis swap on each node quaternion stored as (w, x, y, z). For the right
                // hand (1, 0.2, 0.3, 0) becomes (1, −0.3, 0.2, 0); the left hand gives (1, 0.3,
                // −0.2, 0).
                if (initialModel == 0)  //0:model_A 1:model_B
                {
                    for (byte i = 0; i < par.nodes_model; i++)
                    {

                        if (HarOrHal == 0)  //right
                        {

                            double temp = nodesQuaternion[i][1];
                            nodesQuaternion[i][1] = -nodesQuaternion[i][2];
                            nodesQuaternion[i][2] = temp;

                        }
                        else if (HarOrHal == 1)  //left
                        {
                            double temp = nodesQuaternion[i][1];
                            nodesQuaternion[i][1] = nodesQuaternion[i][2];
                            nodesQuaternion[i][2] = -temp;
                        }
                    }
                }
                #endregion
                // Positions are computed from the swapped quaternions. Any OK-pose calibration is
                // stepped inside this call, after the position succeeds.
                GetModelNodesPosition(magic_sensor_quaternion, nodesQuaternion, ref nodesPosition, ref endNodesPosition);
                return isObtainQuat;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Order per frame: decode, normalize, step calibration, apply sensor-to-bone, relate each
        /// sensor to sensor 0, apply quat_b0n in hand mode, then convert sensor 0 raw data.
        /// Calibration therefore sees normalized quaternions that do not yet carry the
        /// sensor-to-bone correction.
        /// </summary>
        private bool ObtainQuaternion(int frameNumber, byte[] RecvByteData, ref double[][] quaternion_sensor,
            ref byte[] magic_quaternion_sensor, ref double[] RawData_Ha, ref double BatteryPower, ref byte[] AbnormalState)
        {
            double[][] RawData = new double[par.nodes_sensor][];
            byte[] magic_raw = new byte[par.nodes_sensor];

            double voltage = 0;
            // Decodes the packet into sensor quaternions with their valid flags, raw channels with
            // their flags, battery voltage and abnormal-state bytes. Nothing else runs if decoding
            // fails.
            bool isByte2Dec = bas.ByteToDecQuaternion(RecvByteData, ref quaternion_sensor, ref magic_quaternion_sensor,                        //out
                                                ref RawData, ref magic_raw, ref voltage, ref AbnormalState);                                          //out
            if (!isByte2Dec)
            {
                return false;
            }

            //normalization
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                // Normalized before calibration and the corrections, so both see unit quaternions.
                quaternion_sensor[i] = qa.Normalization(quaternion_sensor[i]);
            }
            //BatteryPower
            BatteryPower = Voltage2Power(voltage);

            #region calibration
            // A-pose calibration takes precedence. A pending fast calibration only runs on a frame
            // where the full calibration is off.
            if (isCalibrationStart)
            {
                CalibrationCalculation(quaternion_sensor, magic_quaternion_sensor, HarOrHal);
            }
            else if (isFastCalibrationStart)
            {
                FastCalibrationCalculation(quaternion_sensor, magic_quaternion_sensor, HarOrHal);
            }
            #endregion



            // sensor_{i} to bone_{i}
            for (byte i = 0; i < par.nodes_sensor; i++)
            {
                // A valid sensor whose quaternion is all zeros is flagged invalid instead of being
                // multiplied. It is then rebuilt from its last relative orientation below.
                if (magic_quaternion_sensor[i] == 1)
                {
                    if (quaternion_sensor[i][0] == 0 && quaternion_sensor[i][1] == 0 && quaternion_sensor[i][2] == 0 && quaternion_sensor[i][3] == 0)     //防止被零除错误——那颗传感器原本收到的传感器四元数就是零！
                    {
                        magic_quaternion_sensor[i] = 0;
                    }
                    else
                    {
                        quaternion_sensor[i] = qa.QuaternionMultiply(quaternion_sensor[i], quaternion_SensorToBone[i]);
                    }
                };
                // Sensor 0 is related to identity and sensors 1–5 to sensor 0. Because i ascends,
                // sensor 0 has already been converted on this frame when the others use it. An
                // invalid sensor is first rebuilt from its stored relative orientation, and then
                // that relative orientation is recomputed from the rebuilt value.
                switch (i)
                {
                    case 0:
                        if (magic_quaternion_sensor[i] == 0) qa.GetChildQuat(new double[] { 1, 0, 0, 0 }, _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        qa.GetRelativeQuat(new double[] { 1, 0, 0, 0 }, quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 1:
                        if (magic_quaternion_sensor[i] == 0) qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 2:
                        if (magic_quaternion_sensor[i] == 0) qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 3:
                        if (magic_quaternion_sensor[i] == 0) qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 4:
                        if (magic_quaternion_sensor[i] == 0) qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 5:
                        if (magic_quaternion_sensor[i] == 0) qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                }
                // quat_b0n
                if (cyMode == "hand")
                {
                    // Runs at the end of each iteration. Sensors 1–5 are therefore related to
                    // sensor 0 after sensor 0 has already been multiplied by quat_b0n[0], and
                    // _quaternion_b0b1[0] is taken before that multiplication.
                    quaternion_sensor[i] = qa.QuaternionMultiply(quat_b0n[0], quaternion_sensor[i]);
                }
            }

            //raw data of hand nodes; eulerZYX
            RawData_Ha = qa.rawDataS2B(RawData[0], quaternion_SensorToBone[0]);

            return true;
        }

        /// <summary>
        /// Maps battery voltage to a 0–1 level: above 3.95 gives 1, from 3.45 to 3.95 it is linear,
        /// and anything else gives 0. The result is truncated, not rounded, to hundredths; 3.7
        /// gives 2*0.25 = 0.5.
        /// </summary>
        private double Voltage2Power(double voltage)
        {
            double BatteryPower = 0;
            if (voltage > 3.95) BatteryPower = 1;
            else if (voltage > 3.45) BatteryPower =  2 * (voltage - 3.45); // → 2 * Ubat - 6.9;
            BatteryPower = (uint)(BatteryPower / 0.01) * 0.01;        //保留两位小数

            return BatteryPower;
        }

        /// <summary>
        /// quat_b0n starts at identity. If the stored file exists, reading is tried up to three
        /// times. A good read supplies the sensor-to-bone entries from indices 0 upward and
        /// quat_b0n from index 6. Otherwise every sensor gets the same built-in quaternion and
        /// quat_b0n stays identity.
        /// </summary>
        private void InitializeCM()
        {
            quaternion_SensorToBone = new double[par.nodes_sensor][];
            quat_b0n = new double[1][];
            quat_b0n[0] = new double[] { 1, 0, 0, 0 };

            bool readXml = false;
            if (System.IO.File.Exists(XmlCQ.XmlFilePath(fileName_CQ)))
            {
                // One slot more than the sensor count, for the quat_b0n entry that follows the
                // sensor entries.
                double[][] cq = new double[par.nodes_sensor + 1][];
                for (byte j = 0; j != 3; j++)
                {
                    readXml = XmlCQ.ReadXmlCQ(7, fileName_CQ, ref cq);
                    if (readXml) break;
                }

                if (readXml)
                {
                    // The array is recreated, so arrays handed out earlier keep their old
                    // contents.
                    quaternion_SensorToBone = new double[par.nodes_sensor][];
                    for (byte i = 0; i != par.nodes_sensor; i++)
                    {
                        quaternion_SensorToBone[i] = cq[i];
                    }
                    quat_b0n[0] = cq[6];
                }
            }
            // Reached when the file is missing or all three reads failed. The defaults are the
            // same for each sensor index 0 to 5.
            if (!readXml)
            {
                for (byte i = 0; i < par.nodes_sensor; i++)
                {
                    switch (i)
                    {
                        case 0:
                            quaternion_SensorToBone[0] = new double[] { -0.0009, 0.0008, 0.7583, -0.6519 }; break;
                        case 1:
                            quaternion_SensorToBone[1] = new double[] { -0.0009, 0.0008, 0.7583, -0.6519 }; break;
                        case 2:
                            quaternion_SensorToBone[2] = new double[] { -0.0009, 0.0008, 0.7583, -0.6519 }; break;
                        case 3:
                            quaternion_SensorToBone[3] = new double[] { -0.0009, 0.0008, 0.7583, -0.6519 }; break;
                        case 4:
                            quaternion_SensorToBone[4] = new double[] { -0.0009, 0.0008, 0.7583, -0.6519 }; break;
                        case 5:
                            quaternion_SensorToBone[5] = new double[] { -0.0009, 0.0008, 0.7583, -0.6519 }; break;
                    }
                }
            }
        }

        #region calculate node position and quaternion
        /// <summary>
        /// Picks the interpolation by hand. For any hand value other than 0 or 1 the output stays
        /// an array of nulls.
        /// </summary>
        private void GetModelNodesQuaternion(byte[] magic_sensor_quaternion, ref double[][] quaternion_nodesModel)
        {
            quaternion_nodesModel = new double[par.nodes_model][];
            if (HarOrHal == 0)  //0,1,2,..16, Right Hand
            {
                quaternion_nodesModel = QuatInterp_RightHand(quaternion_sensor);
            }
            else if (HarOrHal == 1)  //0,-1,-2,...,-16,Left Hand
            {
                quaternion_nodesModel = QuatInterp_LeftHand(quaternion_sensor);
            }
        }
        /// <summary>
        /// Output arrays are recreated each frame; the end-node array has five entries. OK-pose
        /// calibration reads the angles the interpolation stored on this same frame, so it is only
        /// stepped after a successful position.
        /// </summary>
        private void GetModelNodesPosition(byte[] magic_sensor_quaternion, double[][] quaternion_nodesModel,
            ref double[][] position_nodesModel, ref double[][] position_nodesModel_end)
        {
            position_nodesModel = new double[par.nodes_model][];
            position_nodesModel_end = new double[5][];

            bool isObtainPosition = pc.ObtainNodesPosition(quaternion_nodesModel, RawData_Ha, ref position_nodesModel, ref position_nodesModel_end);  //out
            if (isObtainPosition && isCalibrationStart_OKpose)
            {
                CalibrationCalculation_OKpose(magic_sensor_quaternion, HarOrHal);
            }
        }

        /// <summary>
        /// Builds the right-hand node quaternions from the sensor quaternions. q1[0] is sensor 0.
        /// Sensor 1 (j = 0) fills q1[1..3] through damped Euler angles. Sensor j+1 for j ≥ 1 fills
        /// q1[1+3j..3+3j] from a single pitch angle, so j = 1 fills 4–6 and j = 4 fills 13–15. Each
        /// result is sensor 0 times a local rotation.
        /// </summary>
        private double[][] QuatInterp_RightHand(double[][] quat_sensor_RightHand)
        {
            double[][] q1 = new double[par.nodes_model][];
            // Copied so that the node output does not share an array with the sensor buffer.
            q1[0] = new double[] { quat_sensor_RightHand[0][0], quat_sensor_RightHand[0][1], quat_sensor_RightHand[0][2], quat_sensor_RightHand[0][3] };


            double[] qrm = new double[] { 1, 0, 0, 0 };
            double[] eulerZYX = new double[3];
            double[][] q11 = new double[3][];

            double pitch_fi2 = 0;   //init
            double pitch_fi1 = 0;


            #region q1

            // i holds the sensor count, so j runs over the sensors after sensor 0, with sensor j+1
            // handled on each pass.
            for (byte i = par.nodes_sensor, j = 0; j < i - 1; j++)
            {
                // Orientation of sensor j+1 relative to sensor 0. The j = 0 branch replaces it
                // with one relative to a rotated sensor 0.
                double[] quat_1to2 = qa.QuaternionMultiply(qa.QuaternionInverse(quat_sensor_RightHand[0]), quat_sensor_RightHand[j + 1]);  // quaternion of adjacent 2 segments
                if (j == 0)
                {
                    {
                        double[] quatRef = new double[4];
                        // Reference rotation of −45 on the third ZYX angle. Sensor 1 is measured
                        // relative to sensor 0 times this rotation, and all three of its nodes are
                        // rebuilt on the same base.
                        qa.EulerToQuaternion(new double[] { 0, 0, -45 }, ref quatRef, "ZYX");
                        double[] quatRefed = qa.QuaternionMultiply(quat_sensor_RightHand[0], quatRef); // 1*Ref
                        quat_1to2 = qa.QuaternionMultiply(qa.QuaternionInverse(quatRefed), quat_sensor_RightHand[1]);

                        qa.QuaternionToEuler(quat_1to2, ref eulerZYX, "ZYX");
                        yaw_z_r = eulerZYX[0];
                        pitch_y_r = eulerZYX[1];
                        roll_x_r = eulerZYX[2];

                        #region boundary
                        // Right-hand limits: yaw [−110, 60], pitch [−55, 55], roll [−130, 100].
                        // The left hand uses yaw [−50, 100] instead.
                        if (yaw_z_r > 60) yaw_z_r = 60;
                        else if (yaw_z_r < -110) yaw_z_r = -110;
                        if (pitch_y_r > 55) pitch_y_r = 55;
                        else if (pitch_y_r < -55) pitch_y_r = -55;
                        if (roll_x_r > 100) roll_x_r = 100;
                        else if (roll_x_r < -130) roll_x_r = -130;
                        #endregion

                        // The third node takes the full clamped rotation of sensor 1 on the
                        // reference base.
                        qa.EulerToQuaternion(new double[] { yaw_z_r, pitch_y_r, roll_x_r }, ref q1[3], "ZYX");     // 3
                        q1[3] = qa.QuaternionMultiply(quatRefed, q1[3]);    // 1*Ref*Rot


                        #region gimbal lock
                        // Saved as (roll, pitch, yaw) for the OK-pose test and QuatCorrectAtOk.
                        eulerXYZ_f02_r = new double[] { roll_x_r, pitch_y_r, yaw_z_r };
                        eulerZYX[1] = f00_ky * pitch_y_r;
                        // Roll is compressed toward 45 by f00_kx. With roll 85 and gain 0.5 it
                        // becomes 0.5*40+45 = 65, and is then limited to [−35, 70]. Pitch is
                        // scaled by f00_ky and limited to ±5.
                        eulerZYX[2] = f00_kx * (roll_x_r - 45) + 45;     //45~0.5, the more it close to 0, the less effect the f00_kx takes
                        if (eulerZYX[1] > 5) eulerZYX[1] = 5;
                        else if (eulerZYX[1] < -5) eulerZYX[1] = -5;
                        if (eulerZYX[2] > 70) eulerZYX[2] = 70;
                        else if (eulerZYX[2] < -35) eulerZYX[2] = -35;

                        double f00_f = f00_kz;   //filter
                        // Yaw weight that peaks at roll 45. At 45 it is 0.8; at 55 it is 0.8*e^−1
                        // ≈ 0.29. Below −20 a second curve applies instead, which gives
                        // 0.8*(e^−0.8 − e^−2.45) ≈ 0.29 at −35.
                        if (eulerZYX[2] > -20)
                        {
                            f00_f = f00_kz * Math.Exp(-Math.Pow(eulerZYX[2] - 45, 2) * 1 / 100);
                        }
                        else
                        {
                            f00_f = f00_kz * (Math.Exp(-Math.Pow(eulerZYX[2] + 55, 2) * 1 / 500) - Math.Exp(-Math.Pow(35, 2) * 1 / 500));
                        }
                        // Damped yaw, limited to ±20, is used for the first node.
                        eulerZYX[0] = 1 * yaw_z_r * f00_f;    // 45°: 1*z, 50°: 10%f00.
                        if (eulerZYX[0] > 20) eulerZYX[0] = 20;
                        else if (eulerZYX[0] < -20) eulerZYX[0] = -20;

                        // First node: the damped angles rotated onto the reference base.
                        qa.EulerToQuaternion(new double[] { eulerZYX[0], eulerZYX[1], eulerZYX[2] }, ref q1[1], "ZYX");   // 1 
                        q1[1] = qa.QuaternionMultiply(quatRefed, q1[1]);

                        // Second node: 70 % damped plus 30 % measured for each angle. Measured yaw
                        // 30 and damped yaw 20 give 0.7*20+0.3*30 = 23.
                        eulerZYX[0] = (1 - f01_k) * eulerZYX[0] + f01_k * yaw_z_r;
                        eulerZYX[1] = (1 - f01_k) * eulerZYX[1] + f01_k * pitch_y_r;
                        eulerZYX[2] = (1 - f01_k) * eulerZYX[2] + f01_k * roll_x_r;
                        qa.EulerToQuaternion(eulerZYX, ref q1[2], "ZYX");                               // 2
                        q1[2] = qa.QuaternionMultiply(quatRefed, q1[2]);
                        #endregion
                    }
                }
                else
                {
                    // Keeps only the w and y parts of the relative quaternion, leaving a rotation
                    // about Y, and renormalizes it. When both parts are zero the quaternion stays
                    // zero.
                    q11[1] = new double[] { quat_1to2[0], 0, quat_1to2[2], 0 };
                    double b_value = Math.Sqrt(q11[1][0] * q11[1][0] + q11[1][2] * q11[1][2]);
                    if (b_value != 0)
                    {
                        q11[1][0] = q11[1][0] / b_value;
                        q11[1][2] = q11[1][2] / b_value;
                    }

                    // In YZX order the first returned angle is the rotation about Y.
                    qa.QuaternionToEuler(q11[1], ref eulerZYX, "YZX");

                    pitch_fi1 = eulerZYX[0];
                    #region boundary
                    // Unwraps and limits the right-hand pitch. Values below −170 get 360 added
                    // (−175 becomes 185). Values from −170 to −90, both excluded, become 190 (−120
                    // becomes 190). Anything still below −10 becomes −10 (−50 becomes −10).
                    if (pitch_fi1 < -170)
                    {
                        pitch_fi1 += 360;
                    }
                    if (pitch_fi1 < -90 && pitch_fi1 > -170)
                    {
                        pitch_fi1 = 190;
                    }                    
                    if (pitch_fi1 < -10)
                    {
                        pitch_fi1 = -10;
                    }
                    // Only sensor 2 (j = 1) is kept for the OK-pose check, and it is kept before
                    // the gain below.
                    if (j == 1)
                    {
                        eulerXYZ_f11_r = new double[] { 0, pitch_fi1, 0 };
                    }
                    #endregion
                    // The gain can push the pitch out of range, so it is limited again to [−10,
                    // 190] before it sets the middle node of this finger.
                    pitch_fi1 = f11_ky * pitch_fi1;   //float
                    if (pitch_fi1 < -10) pitch_fi1 = -10;
                    else if (pitch_fi1 > 190) pitch_fi1 = 190;


                    qa.EulerToQuaternion(new double[] { 0, pitch_fi1, 0 }, ref q11[1], "ZYX");  //Y ∈[-10,190]

                    // First node of the finger, from a quadratic of the pitch capped at 90. Pitch
                    // 90 gives 0.0027*8100 + 0.0414*90 ≈ 25.6. A pitch of 0 or below is scaled by
                    // 0.8.
                    if (pitch_fi1 > 0)                         //0，90，260，360
                    {
                        pitch_fi2 = 0.0027 * Math.Pow(pitch_fi1, 2) + 0.0414 * pitch_fi1;        //y=ax*x+bx    a = 0.00278;b = 0.041389
                        if (pitch_fi2 > 90) pitch_fi2 = 90;
                    }
                    else
                    {
                        pitch_fi2 = 0.8 * pitch_fi1;
                    }
                    qa.EulerToQuaternion(new double[] { 0, pitch_fi2, 0 }, ref q11[0], "ZYX");

                    // Third node of the finger, from a second quadratic capped at 250. Pitch 90
                    // gives about 0.78 + 112.19 ≈ 113.0. A pitch of 0 or below is scaled by 1.2.
                    if (pitch_fi1 > 0)                         //0，90，260，360
                    {
                        pitch_fi2 = 0.000096178 * Math.Pow(pitch_fi1, 2) + 1.2466 * pitch_fi1;
                        if (pitch_fi2 > 250) pitch_fi2 = 250;
                    }
                    else
                    {
                        pitch_fi2 = 1.2 * pitch_fi1;
                    }
                    qa.EulerToQuaternion(new double[] { 0, pitch_fi2, 0 }, ref q11[2], "ZYX");


                    // The factor of zero makes every yaw angle 0, so qrm comes from all-zero
                    // angles.
                    yaw_fi_r[j] = 0.0000000000000 * pitch_fi1;    //yaw fiTheta
                    qa.EulerToQuaternion(new double[] { yaw_fi_r[j], 0, 0 }, ref qrm, "ZYX");       //{-15,15,-40,40,-50,50}

                    for (byte m = 0; m != 3; m++)
                    {
                        quat_1to2 = qa.QuaternionMultiply(qrm, q11[m]);        //   1*rm.*q12

                        // World node = sensor 0 · qrm · local pitch node. Only the pitch of the
                        // finger sensor reaches these nodes; its other rotation components are
                        // dropped.
                        q1[1 + m + j * 3] = qa.QuaternionMultiply(quat_sensor_RightHand[0], quat_1to2); //  1*rm*q12
                    }
                }
            }
            #endregion
            return q1;
        }
        /// <summary>
        /// Mirror of QuatInterp_RightHand for the left hand. It has the same output layout, other
        /// yaw limits, and a pitch that runs negative within [−190, 10], with the quadratics
        /// flipped in sign.
        /// </summary>
        private double[][] QuatInterp_LeftHand(double[][] quat_sensor_LeftHand)
        {
            double[][] q1 = new double[par.nodes_model][];
            q1[0] = new double[] { quat_sensor_LeftHand[0][0], quat_sensor_LeftHand[0][1], quat_sensor_LeftHand[0][2], quat_sensor_LeftHand[0][3] };


            double[] qrm = new double[] { 1, 0, 0, 0 };
            double[] eulerZYX = new double[3];
            double[][] q11 = new double[3][];

            double pitch_fi2 = 0;   //init
            double pitch_fi1 = 0;


            #region q1

            for (byte i = par.nodes_sensor, j = 0; j < i - 1; j++)
            {
                double[] quat_1to2 = qa.QuaternionMultiply(qa.QuaternionInverse(quat_sensor_LeftHand[0]), quat_sensor_LeftHand[j + 1]);  // quaternion of adjacent 2 segments
                if (j == 0)
                {
                    {
                        // Same −45 reference on the third ZYX angle as the right hand, so both
                        // hands rebuild sensor 1 on the same base.
                        double[] quatRef = new double[4];
                        qa.EulerToQuaternion(new double[] { 0, 0, -45 }, ref quatRef, "ZYX");
                        double[] quatRefed = qa.QuaternionMultiply(quat_sensor_LeftHand[0], quatRef); // 1*Ref
                        quat_1to2 = qa.QuaternionMultiply(qa.QuaternionInverse(quatRefed), quat_sensor_LeftHand[1]);

                        qa.QuaternionToEuler(quat_1to2, ref eulerZYX, "ZYX");
                        yaw_z_l = eulerZYX[0];
                        pitch_y_l = eulerZYX[1];
                        roll_x_l = eulerZYX[2];

                        #region boundary
                        // Left-hand yaw limits are [−50, 100]. Pitch and roll limits match the
                        // right hand.
                        if (yaw_z_l > 100) yaw_z_l = 100;
                        else if (yaw_z_l < -50) yaw_z_l = -50;
                        if (pitch_y_l > 55) pitch_y_l = 55;
                        else if (pitch_y_l < -55) pitch_y_l = -55;
                        if (roll_x_l > 100) roll_x_l = 100;
                        else if (roll_x_l < -130) roll_x_l = -130;
                        #endregion

                        qa.EulerToQuaternion(new double[] { yaw_z_l, pitch_y_l, roll_x_l }, ref q1[3], "ZYX");     // 3
                        q1[3] = qa.QuaternionMultiply(quatRefed, q1[3]);    // 1*Ref*Rot

                        #region gimbal lock 
                        // Saved as (roll, pitch, yaw). The left OK-pose test also requires element
                        // 0 below zero.
                        eulerXYZ_f02_l = new double[] { roll_x_l, pitch_y_l, yaw_z_l };
                        eulerZYX[1] = f00_ky * pitch_y_l;   // Y: literally fi_12 
                        eulerZYX[2] = f00_kx * (roll_x_l - 45) + 45;     //flexion,  45 to -35 to 45 of (0.5,0),  and +35
                        if (eulerZYX[1] > 5) eulerZYX[1] = 5;
                        else if (eulerZYX[1] < -5) eulerZYX[1] = -5;
                        if (eulerZYX[2] > 70) eulerZYX[2] = 70;
                        else if (eulerZYX[2] < -35) eulerZYX[2] = -35;

                        double f00_f = f00_kz;   //filter
                        if (eulerZYX[2] > -20)
                        {
                            f00_f = f00_kz * Math.Exp(-Math.Pow(eulerZYX[2] - 45, 2) * 1 / 100);
                        }
                        else
                        {
                            f00_f = f00_kz * (Math.Exp(-Math.Pow(eulerZYX[2] + 55, 2) * 1 / 500) - Math.Exp(-Math.Pow(35, 2) * 1 / 500));
                        }
                        eulerZYX[0] = 1 * yaw_z_l * f00_f;    // 45°: 100%f00, 50°: 10%f00.
                        if (eulerZYX[0] > 20) eulerZYX[0] = 20;
                        else if (eulerZYX[0] < -20) eulerZYX[0] = -20;

                        qa.EulerToQuaternion(new double[] { eulerZYX[0], eulerZYX[1], eulerZYX[2] }, ref q1[1], "ZYX");   // 1
                        q1[1] = qa.QuaternionMultiply(quatRefed, q1[1]);

                        // Same 70/30 blend as the right hand, for the second node.
                        eulerZYX[0] = (1 - f01_k) * eulerZYX[0] + f01_k * yaw_z_l;
                        eulerZYX[1] = (1 - f01_k) * eulerZYX[1] + f01_k * pitch_y_l;
                        eulerZYX[2] = (1 - f01_k) * eulerZYX[2] + f01_k * roll_x_l;
                        qa.EulerToQuaternion(eulerZYX, ref q1[2], "ZYX");                               // 2
                        q1[2] = qa.QuaternionMultiply(quatRefed, q1[2]);
                        #endregion
                    }
                }
                else
                {
                    // Y-only projection of the relative quaternion, the same as for the right
                    // hand.
                    q11[1] = new double[] { quat_1to2[0], 0, quat_1to2[2], 0 };
                    double b_value = Math.Sqrt(q11[1][0] * q11[1][0] + q11[1][2] * q11[1][2]);
                    if (b_value != 0)
                    {
                        q11[1][0] = q11[1][0] / b_value;
                        q11[1][2] = q11[1][2] / b_value;
                    }

                    qa.QuaternionToEuler(q11[1], ref eulerZYX, "YZX");

                    pitch_fi1 = eulerZYX[0];

                    #region boundary
                    // Left-hand unwrap. Values above 170 have 360 subtracted (175 becomes −185).
                    // Values from 90 to 170, both excluded, become −190 (120 becomes −190).
                    // Anything still above 10 becomes 10 (50 becomes 10).
                    if (pitch_fi1 > 170)
                    {
                        pitch_fi1 -= 360;
                    }
                    if (pitch_fi1 > 90 && pitch_fi1 < 170)
                    {
                        pitch_fi1 = -190;
                    }                    
                    if (pitch_fi1 > 10) pitch_fi1 = 10;
                    if (j == 1)
                    {
                        // Sensor 2 pitch kept for the left OK-pose test, which looks for values
                        // between −150 and −60.
                        eulerXYZ_f11_l = new double[] { 0, pitch_fi1, 0 };
                    }
                    #endregion
                    pitch_fi1 = f11_ky * pitch_fi1;   //float 
                    if (pitch_fi1 > 10) pitch_fi1 = 10;
                    else if (pitch_fi1 < -190) pitch_fi1 = -190;


                    qa.EulerToQuaternion(new double[] { 0, pitch_fi1, 0 }, ref q11[1], "ZYX");  //Y ∈[-190,10]

                    // Mirrored first-node curve capped at −90. Pitch −90 gives −21.87 − 3.73 ≈
                    // −25.6. A pitch of 0 or above is scaled by 0.8.
                    if (pitch_fi1 < 0)                         //0，90，260，360
                    {
                        pitch_fi2 = -0.0027 * Math.Pow(pitch_fi1, 2) + 0.0414 * pitch_fi1;        //y=ax*x+bx    a = 0.00278;b = 0.041389
                        if (pitch_fi2 < -90) pitch_fi2 = -90;
                    }
                    else
                    {
                        pitch_fi2 = 0.8 * pitch_fi1;
                    }
                    qa.EulerToQuaternion(new double[] { 0, pitch_fi2, 0 }, ref q11[0], "ZYX");

                    // Mirrored third-node curve capped at −250. A pitch of 0 or above is scaled by
                    // 1.2.
                    if (pitch_fi1 < 0)                         //0，90，260，360
                    {
                        pitch_fi2 = -0.000096178 * Math.Pow(pitch_fi1, 2) + 1.2466 * pitch_fi1;
                        if (pitch_fi2 < -250) pitch_fi2 = -250;
                    }
                    else
                    {
                        pitch_fi2 = 1.2 * pitch_fi1;
                    }
                    qa.EulerToQuaternion(new double[] { 0, pitch_fi2, 0 }, ref q11[2], "ZYX");

                    yaw_fi_l[j] = 0.0000000000000 * pitch_fi1;    //yaw fiTheta
                    qa.EulerToQuaternion(new double[] { yaw_fi_l[j], 0, 0 }, ref qrm, "ZYX");       //{-15,15,-40,40,-50,50}

                    for (byte m = 0; m != 3; m++)
                    {
                        quat_1to2 = qa.QuaternionMultiply(qrm, q11[m]);        //   1*rm.*q12

                        // Sensor 0 times the local rotation, filling the same node slots as on the
                        // right hand.
                        q1[1 + m + j * 3] = qa.QuaternionMultiply(quat_sensor_LeftHand[0], quat_1to2);
                    }
                }
            }
            #endregion
            return q1;
        }
        #endregion
        //Calibrate the gimbal lock issue at calibration OK pose


        #region calibration OK pose
        private void okCalibrationInitial()
        {
            // Puts the gains back to their field defaults, so each calibration starts from the
            // same interpolation before OK-pose calibration rewrites f00_kx and f11_ky.
            f00_kz = 0.8;
            f00_ky = 0.0;
            f00_kx = 0.5;     //increase to 1.0 when [45 45] or [45 -45], decrease to 0.3 at other solution
            f01_k = 0.3;
            f11_ky = 1.0;
        }

        /// <summary>
        /// Forwards to the position calculator, whose accumulated position state it resets.
        /// </summary>
        public void PositionBackToOrigin()
        {
            pc.PositionBackToOrigin();
        }
        #endregion

        #region Apose
        public void CalibrationRawDataJudgeStart()
        {
            // The count restarts at 0, so the first static frame after starting becomes the new
            // reference.
            calRawCount_Apose = 0;
            isCalibrationRawDataJudge = true;
        }

        public void CalibrationRawDataJudgeQuit()
        {
            // Further calls to CalibrationRawDataJudgeOn2End then return 0.
            isCalibrationRawDataJudge = false;
        }

        /// <summary>
        /// Returns progress toward a held static A-pose as calRawCount_Apose / (int)(1.5*fs). It
        /// returns 0 when the check is not running, when the packet is shorter than 108 bytes
        /// (which also resets the count), or when decoding fails. On reaching exactly 1 the check
        /// turns itself off.
        /// </summary>
        public double CalibrationRawDataJudgeOn2End(byte[] recvBytes_raw)
        {
            // A-pose judge
            if (!isCalibrationRawDataJudge) return 0;    //Judgement not start
            if (recvBytes_raw.Length < 108)
            {
                calRawCount_Apose = 0;
                return 0;      //Recv Raw Data Length <108
            }

            double[][] rawData_cal = new double[par.nodes_sensor][];
            byte[] magic_cal = new byte[par.nodes_sensor];
            double[] bp_cal = new double[par.nodes_sensor];

            //raw analysis
            bool isTrue = bas.ByteToDecRaw(recvBytes_raw, ref rawData_cal, ref magic_cal, ref bp_cal);
            if (!isTrue)
            {
                return 0;                //Bytes convert to decimal ERROR
            }

            //judgement
            bool dataIsStatic = (rawData_cal[0][2] > 7.5) && (Math.Abs(rawData_cal[1][1]) < 5) && (Math.Abs(rawData_cal[2][1]) < 5) && (Math.Abs(rawData_cal[3][1]) < 5) && (Math.Abs(rawData_cal[4][1]) < 5) && (Math.Abs(rawData_cal[5][1]) < 5);

            // Static here means sensor 0 channel 2 above 7.5 and channel 1 of sensors 1–5 within
            // ±5. Failing this on any frame resets the count.
            if (dataIsStatic)
            {
                if (calRawCount_Apose == 0)
                {
                    // The first qualifying frame becomes the reference that later frames must stay
                    // close to.
                    CalibrationRawDataFirst = myFunc.Clone(rawData_cal);
                    calRawCount_Apose += 1;
                }
                else
                {
                    isTrue = true;
                    for (int i = 0; i < par.nodes_sensor; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            // Every sensor must keep channels 0–2 within a_dValue and channels 3–5
                            // within w_dValue of the reference. The first mismatch ends the scan.
                            isTrue = isTrue && (Math.Abs(rawData_cal[i][j] - CalibrationRawDataFirst[i][j]) < a_dValue) && (Math.Abs(rawData_cal[i][j + 3] - CalibrationRawDataFirst[i][j + 3]) < w_dValue);
                            if (!isTrue) break;
                        }
                        if (!isTrue) break;        //it is not static now.兼容性：改进前，判断是当前计数等于20秒（20s*fs）。
                    }

                    if (isTrue)
                    {
                        calRawCount_Apose += 1;
                    }
                    else
                    {
                        // When the frame moves away from the reference, the response depends on
                        // how far the hold has got. At 100 Hz, a count above 130 is cut back to
                        // 130. A count from 51 to 130 loses 1. Either way the reference moves to
                        // this frame. A count of 50 or less starts over.
                        if (calRawCount_Apose > (uint)(1.3 * fs))
                        {
                            CalibrationRawDataFirst = myFunc.Clone(rawData_cal);
                            calRawCount_Apose = (uint)(1.3 * fs);
                        }
                        else if (calRawCount_Apose > (uint)(0.5 * fs))
                        {
                            CalibrationRawDataFirst = myFunc.Clone(rawData_cal);
                            calRawCount_Apose -= 1;
                        }
                        else
                        {
                            calRawCount_Apose = 0;
                        }
                    }
                }
            }
            else
            {
                calRawCount_Apose = 0;
            }

            // The divisor is cast to int; at fs 100 it is 150, so 75 static frames report 0.5.
            double calRawJudgement = (double)calRawCount_Apose / (int)(1.5 * fs);
            if (calRawJudgement == 1)
            {
                isCalibrationRawDataJudge = false;
            }
            return calRawJudgement;
        }
        #endregion

        #region calibration
        /// <summary>
        /// Resets the gains and the progress array and arms the per-frame A-pose stage. calCount
        /// itself is reset on the first frame, which finds state 0. Mode 1 chains OK-pose
        /// calibration afterwards.
        /// </summary>
        public void CalibrationStart(byte calibrationMode = 0)
        {
            okCalibrationInitial();
            theCalibrationMode = calibrationMode;
            isCalibrationStart = true;
            isCalibrationStart_OKpose = false;
            _calibrationState = 0;
            _calibrationProgress[0] = 0;
            _calibrationProgress[1] = 0;
        }
        /// <summary>
        /// Stops both stages and zeroes progress. _calibrationState keeps its current value.
        /// </summary>
        public void CalibrationQuit()
        {
            isCalibrationStart = false;
            isCalibrationStart_OKpose = false;
            _calibrationProgress[0] = 0;
            _calibrationProgress[1] = 0;
        }

        /// <summary>
        /// Accepted only while neither calibration stage is running, and clamped to [0,1] (1.4
        /// becomes 1). Returns false, leaving the old value, otherwise.
        /// </summary>
        public bool SetCalibrationMotionDegree(float degree)
        {            
            if (!isCalibrationStart && !isCalibrationStart_OKpose)      //only can be called before Apose calibration and okpose calibration
            {
                if (degree < 0)
                {
                    degree = 0;
                }
                else if (degree > 1)
                {
                    degree = 1;
                }
                calibrationMotionDegree = degree;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Multiplies a row-major 3×3 matrix, stored as nine values, by the vector (amx, amy, amz).
        /// </summary>
        private double[] Cam(double[] rotation_Axis1ToAxis2, double amx, double amy, double amz)
        {
            double[] a_r = new double[3];
            a_r[0] = rotation_Axis1ToAxis2[0] * amx + rotation_Axis1ToAxis2[1] * amy + rotation_Axis1ToAxis2[2] * amz;
            a_r[1] = rotation_Axis1ToAxis2[3] * amx + rotation_Axis1ToAxis2[4] * amy + rotation_Axis1ToAxis2[5] * amz;
            a_r[2] = rotation_Axis1ToAxis2[6] * amx + rotation_Axis1ToAxis2[7] * amy + rotation_Axis1ToAxis2[8] * amz;
            return a_r;
        }

        /// <summary>
        /// Builds, in row-major order, the transpose of the usual rotation matrix of quaternion (w,
        /// x, y, z). For a unit quaternion, Cam with this matrix rotates a reference-frame vector
        /// into the sensor frame.
        /// </summary>
        private double[] Cnb(double[] quaternion)
        {
            double q0 = quaternion[0];
            double q1 = quaternion[1];
            double q2 = quaternion[2];
            double q3 = quaternion[3];
            double[] q = new double[9] { q0 * q0 + q1 * q1 - q2 * q2 - q3 * q3, 2 * (q1 * q2 + q0 * q3), 2 * (q1 * q3 - q0 * q2), 2 * (q1 * q2 - q0 * q3), q0 * q0 - q1 * q1 + q2 * q2 - q3 * q3, 2 * (q2 * q3 + q0 * q1), 2 * (q1 * q3 + q0 * q2), 2 * (q2 * q3 - q0 * q1), q0 * q0 - q1 * q1 - q2 * q2 + q3 * q3 };
            return q;   //nb, person "[Person Phone] = [gravity Phone in person]"
        }

        /// <summary>
        /// Rotates (0, 0, par.G) into the frame of each sensor indexed by Hand. It then applies the
        /// same thresholds as the raw A-pose check: entry 0's third component above 7.5, and the
        /// second component of entries 1–5 within ±5. An index left at 0 reuses sensor 0's
        /// quaternion.
        /// </summary>
        private bool Apose(double[][] quat_g2s, byte[] Hand)   //把Cam和Cnb合成Apose
        {
            double[] cnb_ = Cnb(quat_g2s[Hand[0]]);
            double[] cam_ = Cam(cnb_, 0, 0, par.G);
            cnb_ = Cnb(quat_g2s[Hand[1]]);
            double[] cam_1 = Cam(cnb_, 0, 0, par.G);
            cnb_ = Cnb(quat_g2s[Hand[2]]);
            double[] cam_2 = Cam(cnb_, 0, 0, par.G);
            cnb_ = Cnb(quat_g2s[Hand[3]]);
            double[] cam_3 = Cam(cnb_, 0, 0, par.G);
            cnb_ = Cnb(quat_g2s[Hand[4]]);
            double[] cam_4 = Cam(cnb_, 0, 0, par.G);
            cnb_ = Cnb(quat_g2s[Hand[5]]);
            double[] cam_5 = Cam(cnb_, 0, 0, par.G);
            return (cam_[2] > 7.5 && Math.Abs(cam_1[1]) < 5 && Math.Abs(cam_2[1]) < 5 && Math.Abs(cam_3[1]) < 5 && Math.Abs(cam_4[1]) < 5 && Math.Abs(cam_5[1]) < 5);
        }

        /// <summary>
        /// Called once per frame while A-pose calibration is on. State 0 resets the count, state 1
        /// collects until the pose has held for (uint)(0.6*fs) frames, and on the next frame state
        /// 2 computes and saves the corrections. Reaching state 3 either ends the calibration or,
        /// in mode 1, hands over to OK-pose. Frames with sensor 0 invalid return false without
        /// changing anything.
        /// </summary>
        private bool CalibrationCalculation(double[][] quat_g2s, byte[] magic_quat, byte whichHand)   //相当于ObtainMotionData函数
        {
            if (!isCalibrationStart)
            {
                return false;
            }

            int MagicLength = magic_quat.Length;
            // A flag array of the wrong length aborts calibration with the error state 0xff.
            if (MagicLength != par.nodes_sensor)
            {
                isCalibrationStart = false;
                _calibrationState = 0xff;
                return false;
            }

            if (_calibrationState == 0)
            {
                calCount = 0;              //reset
                _calibrationState = 1;

                _calibrationProgress[0] = 1;    // 在设计上，开始报1
            }

            // Drift tolerance on the summed w components: 0.02 at degree 0, rising to 0.03 at
            // degree 1.
            double ae_value = 0.02 + calibrationMotionDegree * 0.01;   // default 0.02; above 0.02 照顾头部稍做动作；below 照顾别拿太稳了
            // Index table for Apose. Valid sensors map to themselves, and invalid ones stay 0 so
            // that sensor 0 stands in for them.
            byte[] hand = new byte[par.nodes_sensor];
            for (byte i = 0; i != par.nodes_sensor; i++)
            {
                hand[i] = 0;
            }
            if (magic_quat[0] == 1)
            {
                hand[0] = 0;
            }
            else
            {
                return false;
            }
            if (magic_quat[1] == 1)
            {
                hand[1] = 1;
            }
            if (magic_quat[2] == 1)
            {
                hand[2] = 2;
            }
            if (magic_quat[3] == 1)
            {
                hand[3] = 3;
            }
            if (magic_quat[4] == 1)
            {
                hand[4] = 4;
            }
            if (magic_quat[5] == 1)
            {
                hand[5] = 5;
            }

            if (_calibrationState == 1)  //Collecting data
            {
                calCount += 1;
                // Any frame that fails the pose test resets the count. Counting restarts on the
                // next frame that passes.
                if (!Apose(quat_g2s, hand))  //not static, calCount = 0
                {
                    calCount = 0;
                }
                if (calCount >= 1)
                {
                    double sumQuatW = 0;
                    for (int i = 0; i < MagicLength; i++)
                    {
                        sumQuatW += quat_g2s[i][0];
                    }
                    // The first counted frame sets the reference w-sum. Later frames are compared
                    // against it.
                    if (calCount == 1)
                    {
                        calSum_qw = sumQuatW;
                    }
                    else if (Math.Abs(sumQuatW - calSum_qw) > ae_value)
                    {
                        // On drift, a count below (uint)(0.3*fs) loses 1 and any higher count is
                        // cut to that value; both take the new sum as reference. At 100 Hz, drift
                        // at count 45 sends it back to 30.
                        if (calCount < (uint)(0.3 * fs))
                        {
                            calSum_qw = sumQuatW;
                            calCount -= 1;
                        }
                        else
                        {
                            calSum_qw = sumQuatW;
                            calCount = (uint)(0.3 * fs);
                        }
                    }

                    // Completion needs an exact match, so at 100 Hz the frame with count 60 is the
                    // one copied.
                    if (calCount == (uint)(0.6 * fs))   //Collecting Data Over
                    {
                        calMean_Quat1 = myFunc.Clone(quat_g2s);
                        _calibrationState = 2;
                    }
                }
            }
            else if (_calibrationState == 2)    //Calculating parameters,  from quaternion to euler
            {
                // Runs on the frame after collection ended. It rewrites quaternion_SensorToBone
                // and quat_b0n from the copied frame. The calibration stops whether or not this
                // succeeds.
                bool isObtainS2B = qca_h.ObtainQuaternionS2B(calMean_Quat1, whichHand,         //in                      
                ref quaternion_SensorToBone, ref quat_b0n);             //out

                _calibrationState = 3;
                isCalibrationStart = false;
                calCount = 0;

                if (isObtainS2B)
                {
                    //Create XML
                    for (byte i = 0; i != 3; i++)
                    {
                        // The saved list is the sensor entries followed by the quat_b0n entries.
                        // Writing is attempted up to three times, and a failed write leaves the
                        // new values in memory only.
                        int cqLength = par.nodes_sensor + quat_b0n.Length;      //13 = 6 + 7; 进一步改进方式：未来兼容将其他Segment也进行校正，量为7。
                        double[][] cq_12Calculated = new double[cqLength][];
                        for (byte j = 0; j < cqLength; j++)
                        {
                            if (j < par.nodes_sensor)
                            {
                                cq_12Calculated[j] = myFunc.Clone(quaternion_SensorToBone[j]);
                            }
                            else
                            {
                                cq_12Calculated[j] = myFunc.Clone(quat_b0n[j - par.nodes_sensor]);
                            }
                        }
                        bool createXml = XmlCQ.CreateXmlCQ(cq_12Calculated, fileName_CQ);     // should be 1, because in this step, the sensor and the bones have been aligned   [1] to deduce [quat_b0n]
                        if (createXml)
                            break;
                    }
                }
            }

            if (_calibrationState == 3)
            {
                // Mode 1 restarts the state at 0 for the OK-pose stage and reports stage 2 with
                // progress 0.
                if (theCalibrationMode == 1)
                {
                    isCalibrationStart_OKpose = true;
                    _calibrationState = 0;          // do again

                    // change to feedback OK pose
                    _calibrationProgress[0] = 2;
                    _calibrationProgress[1] = 0;
                }
                else            // default mode
                {
                    // Default mode reports stage 3. The progress code below sets element 1 to 0
                    // for this state.
                    _calibrationProgress[0] = 3;
                }
            }

            // calculate progress  value
            if (_calibrationState == 2)     // if calculating parameters
            {
                _calibrationProgress[1] = 1;    // set to (1)
            }
            else if (_calibrationState == 1)      // if collecting data
            {
                // Fraction of the collection window. At 100 Hz a count of 30 reports 0.5.
                _calibrationProgress[1] = (double)calCount / (double)((uint)(0.6 * fs));
                if (_calibrationProgress[1] < 0)
                {
                    _calibrationProgress[1] = 0;
                }
            }
            else
            {
                _calibrationProgress[1] = 0;
            }

            return true;
        }
        /// <summary>
        /// Stepped from GetModelNodesPosition each frame after the A-pose stage in mode 1. It waits
        /// until sensors 0–2 are valid and the stored finger angles match the OK pose. It then
        /// holds for (uint)(1.5*fs) frames, asks pc.QuatCorrectAtOk for new f00_kx and f11_ky, and
        /// finishes.
        /// </summary>
        private bool CalibrationCalculation_OKpose(byte[] magic_sensor_quaternion, byte whichHand)
        {
            if(!isCalibrationStart_OKpose)
            {
                return false;
            }

            int MagicLength = magic_sensor_quaternion.Length;
            if (MagicLength != par.nodes_sensor)
            {
                isCalibrationStart_OKpose = false;// OKPOSE Calibration doesn't require the use of the 6-th sensor.
                _calibrationState = 0xff;
                return false;
            }

            if (_calibrationState == 0)
            {
                calCount = 0;              //reset
                _calibrationState = 1;
            }

            // Tighter drift tolerance than the A-pose stage: 0.007 at degree 0 and 0.014 at degree
            // 1.
            double ae_value = 0.007 + calibrationMotionDegree * 0.007;

            if (magic_sensor_quaternion[0] != 1 || magic_sensor_quaternion[1] != 1 || magic_sensor_quaternion[2] != 1)
            {
                return false;         //repeat until OK pose return
            }
            //Whether i have reached the okpose
            bool okposeBool = false;
            // Right hand OK pose: the stored sensor 1 roll is negative and the sensor 2 pitch lies
            // between 60 and 150. Both come from this frame's interpolation.
            if (whichHand == 0)  //right
            {                    //smaller .. 90
                if (eulerXYZ_f02_r[0] < 0 && eulerXYZ_f11_r[1] > 60 && eulerXYZ_f11_r[1] < 150)
                {
                    okposeBool = true;
                }
            }
            else if (whichHand == 1)  //left
            {
                // Left-hand mirror: the roll is negative and the sensor 2 pitch lies between −150
                // and −60.
                if (eulerXYZ_f02_l[0] < 0 && eulerXYZ_f11_l[1] < -60 && eulerXYZ_f11_l[1] > -150)
                {
                    okposeBool = true;
                }
            }

            if (_calibrationState == 1)  //Collecting data
            {
                calCount += 1;
                if (!okposeBool)  //not static, calCount = 0
                {
                    calCount = 0;
                }
                if (calCount >= 1)
                {
                    double sumQuatW = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        // Only sensors 0–2 contribute to the reference sum, and they are read from
                        // the shared quaternion_sensor field.
                        sumQuatW += quaternion_sensor[i][0];
                    }
                    if (calCount == 1)
                    {
                        calSum_qw = sumQuatW;
                    }
                    else if (Math.Abs(sumQuatW - calSum_qw) > ae_value)
                    {
                        // On drift at 100 Hz, counts above 100 are cut to 100 and counts from 51
                        // to 100 lose 1, both taking the new sum as reference. Counts of 50 or
                        // less restart at 0 and keep the old reference until the count is back at
                        // 1.
                        if (calCount > (uint)(1.0 * fs))
                        {
                            calSum_qw = sumQuatW;
                            calCount = (uint)(1.0 * fs);
                        }
                        else if (calCount > (uint)(0.5 * fs))
                        {
                            calSum_qw = sumQuatW;
                            calCount -= 1;
                        }
                        else
                        {
                            calCount = 0;
                        }
                    }

                    // Exact match on (uint)(1.5*fs), which is 150 frames at 100 Hz.
                    if (calCount == (uint)(1.5 * fs))   //Collecting Data Over
                    {
                        _calibrationState = 2;

                        #region gimbal lock corrected
                        if (_calibrationState == 2)
                        {
                            // Starting values handed to QuatCorrectAtOk, which may replace them.
                            // Element 0 becomes f00_kx and element 1 becomes f11_ky.
                            double[] f00_kxy = new double[2] { 0.5, 1.0 };
                            if (whichHand == 0)  //right
                            {
                                pc.QuatCorrectAtOk(eulerXYZ_f02_r, eulerXYZ_f11_r, ref f00_kxy, initialModel);
                            }
                            else if (whichHand == 1)  //left
                            {
                                pc.QuatCorrectAtOk(eulerXYZ_f02_l, eulerXYZ_f11_l, ref f00_kxy, initialModel);
                            }
                            f00_kx = f00_kxy[0];
                            f11_ky = f00_kxy[1];

                            _calibrationState = 3;

                            isCalibrationStart_OKpose = false;
                        }
                        #endregion
                    }
                }
            }

            // OK pose
            if (_calibrationState == 2 || _calibrationState == 3)
            {
                // Stage 3 with full progress is reported once the gains are set. The stage itself
                // ends on that same frame.
                _calibrationProgress[0] = 3;
                _calibrationProgress[1] = 1;
            }
            else if (_calibrationState == 1)      // if collecting data
            {
                // Fraction of the OK-pose window. At 100 Hz a count of 75 reports 0.5.
                _calibrationProgress[1] = (double)calCount / (double)((uint)(1.5 * fs));
                if (_calibrationProgress[1] < 0)
                {
                    _calibrationProgress[1] = 0;
                }
            }
            else
            {
                _calibrationProgress[1] = 0;
            }

            return true;
        }

        #endregion

        #region fastCalibration
        /// <summary>
        /// Queues a one-frame calibration for the next decoded frame. A second call while one is
        /// queued does nothing.
        /// </summary>
        public void FastCalibration()
        {
            if (isFastCalibrationStart) return;

            okCalibrationInitial();
            isFastCalibrationStart = true;
        }

        /// <summary>
        /// Consumes the request on the first frame it sees, whatever the outcome. If that single
        /// frame passes the A-pose test with sensor 0 valid, the corrections are computed from it
        /// and saved. Returns true only when ObtainQuaternionS2B succeeds; a failed attempt needs a
        /// new FastCalibration call.
        /// </summary>
        private bool FastCalibrationCalculation(double[][] quat_g2s, byte[] magic_quat, byte whichHand)   //相当于ObtainMotionData函数
        {
            if (!isFastCalibrationStart)
            {
                return false;
            }


            isFastCalibrationStart = false;
            if (isCalibrationStart)
            {
                return false;
            }

            int MagicLength = magic_quat.Length;
            if (MagicLength != par.nodes_sensor)
            {
                return false;
            }
            // Same index table as in CalibrationCalculation: invalid sensors point at sensor 0.
            byte[] hand = new byte[par.nodes_sensor];
            for (byte i = 0; i != par.nodes_sensor; i++)
            {
                hand[i] = 0;
            }
            if (magic_quat[0] == 1)
            {
                hand[0] = 0;
            }
            else
            {
                return false;
            }
            if (magic_quat[1] == 1)
            {
                hand[1] = 1;
            }
            if (magic_quat[2] == 1)
            {
                hand[2] = 2;
            }
            if (magic_quat[3] == 1)
            {
                hand[3] = 3;
            }
            if (magic_quat[4] == 1)
            {
                hand[4] = 4;
            }
            if (magic_quat[5] == 1)
            {
                hand[5] = 5;
            }
            if (Apose(quat_g2s, hand))
            {
                bool isObtainS2B = qca_h.ObtainQuaternionS2B(quat_g2s, whichHand,         //in                      
                ref quaternion_SensorToBone, ref quat_b0n);             //out
                if (isObtainS2B)
                {
                    //Create XML
                    for (byte i = 0; i != 3; i++)
                    {
                        // Saves the sensor entries followed by quat_b0n, with up to three write
                        // attempts, as the full calibration does.
                        int cqLength = par.nodes_sensor + quat_b0n.Length;      //13 = 6 + 7; 进一步改进方式：未来兼容将其他Segment也进行校正，量为7。

                        double[][] cq_12Calculated = new double[cqLength][];
                        for (byte j = 0; j < cqLength; j++)
                        {
                            if (j < par.nodes_sensor)
                            {
                                cq_12Calculated[j] = myFunc.Clone(quaternion_SensorToBone[j]);
                            }
                            else
                            {
                                cq_12Calculated[j] = myFunc.Clone(quat_b0n[j - par.nodes_sensor]);
                            }
                        }
                        bool createXml = XmlCQ.CreateXmlCQ(cq_12Calculated, fileName_CQ);     // should be 1, because in this step, the sensor and the bones have been aligned   [1] to deduce [quat_b0n]
                        if (createXml)
                            break;
                    }
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region magneticDistrubance
        /// <summary>
        /// Allocates fresh per-sensor buffers and counters. The next packet passed to
        /// GyrCorrectOn2End becomes the reference frame.
        /// </summary>
        public void GyrCorrectStart()
        {
            wCorrRawDataFirst = new double[par.nodes_sensor][];

            corrRawData_w = new double[par.nodes_sensor][,];
            w_corr_n = new int[par.nodes_sensor];
            w_n_no = new int[par.nodes_sensor];

            for (int i = 0; i < par.nodes_sensor; i++)
            {
                corrRawData_w[i] = new double[w_saveNum, 3];
                w_corr_n[i] = 0;
                w_n_no[i] = 0;
            }
            w_saveDataNum = 0;
            isGyrCorrectStart = true;
        }

        public void GyrCorrectCancel()
        {
            // Only stops collection; buffers and counts are kept, so getGyrCorrectProgress still
            // reports the last state.
            isGyrCorrectStart = false;
        }

        /// <summary>
        /// Feed one raw packet per call. wCP is replaced with an array of nulls on every call and
        /// filled only when this returns true, which happens once every sensor has counted 199
        /// static frames. The first frame after start only sets the reference.
        /// </summary>
        public bool GyrCorrectOn2End(byte[] RecvByteData, ref double[][] wCP)
        {
            wCP = new double[par.nodes_sensor][];
            if (!isGyrCorrectStart)
                return false;

            double[][] rawData_w = new double[par.nodes_sensor][];
            byte[] magic_w = new byte[par.nodes_sensor];
            double[] bp_w = new double[par.nodes_sensor];

            //raw analysis
            bool isTrue_w = bas.ByteToDecRaw(RecvByteData, ref rawData_w, ref magic_w, ref bp_w);
            if (!isTrue_w)
            {
                return false;
            }

            if (w_saveDataNum == 0)
            {
                wCorrRawDataFirst = myFunc.Clone(rawData_w);
                w_saveDataNum = 1;
                return false;
            }

            for (int i = 0; i < par.nodes_sensor; i++)
            {
                // Sensors already at 199 are skipped, so a sensor that finishes early stops
                // changing while the others catch up.
                if (w_corr_n[i] < (w_startSaveNum + w_saveNum - 1))
                {
                    if (dataStaticJudge(rawData_w[i], wCorrRawDataFirst[i]))
                    {
                        w_corr_n[i] += 1;
                        if (w_corr_n[i] >= w_startSaveNum)
                        {
                            // Static frames from count 40 onward store gyroscope channels 3–5,
                            // count 40 going to row 0 and count 199 to row 159.
                            corrRawData_w[i][w_corr_n[i] - w_startSaveNum, 0] = rawData_w[i][3];
                            corrRawData_w[i][w_corr_n[i] - w_startSaveNum, 1] = rawData_w[i][4];
                            corrRawData_w[i][w_corr_n[i] - w_startSaveNum, 2] = rawData_w[i][5];
                        }
                    }
                    else if(w_corr_n[i] > 20)
                    {
                        // Once a sensor has passed 20 static frames it tolerates movement. The
                        // seventeenth tolerated frame restarts that sensor from 0 with a new
                        // reference, and later rows overwrite from row 0.
                        w_n_no[i]++;
                        if(w_n_no[i] > 16)
                        {
                            w_n_no[i] = 0;
                            w_corr_n[i] = 0;
                            wCorrRawDataFirst[i] = myFunc.Clone(rawData_w[i]);
                        }
                    }
                    else
                    {
                        // Movement within the first 20 static frames restarts the sensor at once,
                        // with this frame as its new reference.
                        w_corr_n[i] = 0;
                        wCorrRawDataFirst[i] = myFunc.Clone(rawData_w[i]);
                    }
                }
            }

            bool isAllSaved = true;
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                // Every sensor must be exactly at the final count; the first one that is not stops
                // the scan.
                isAllSaved = isAllSaved && w_corr_n[i] == (w_startSaveNum + w_saveNum - 1);
                if (!isAllSaved) break;
            }
            if (isAllSaved)
            {
                isGyrCorrectStart = false;
                wCP = GyrCorrectEnd();
            }
            return isAllSaved;
        }



        public double getGyrCorrectProgress()
        {
            // Mean count over the target 199. Counts averaging 100 report about 0.50.
            return myFunc.Mean(w_corr_n) / (double)(w_startSaveNum + w_saveNum - 1);
        }
        /// <summary>
        /// For each sensor, turns its 160 stored rows into a three-value offset. An offset that
        /// fails CorrectAlgorithm.IsCorrectParameterOk against those rows is replaced by zeros.
        /// </summary>
        private double[][] GyrCorrectEnd()
        {
            double[][] wCorrectParameters = new double[par.nodes_sensor][];

            List<double> w_x = new List<double>();
            List<double> w_y = new List<double>();
            List<double> w_z = new List<double>();
            List<double[]> w = new List<double[]>();

            for (int i = 0; i < par.nodes_sensor; i++)
            {
                w_x.Clear();
                w_y.Clear();
                w_z.Clear();
                w.Clear();
                for (int j = 0; j < w_saveNum; j++)
                {
                    w_x.Add(corrRawData_w[i][j, 0]);
                    w_y.Add(corrRawData_w[i][j, 1]);
                    w_z.Add(corrRawData_w[i][j, 2]);
                    w.Add(new double[] { corrRawData_w[i][j, 0], corrRawData_w[i][j, 1], corrRawData_w[i][j, 2] });
                }
                wCorrectParameters[i] = getOptimalOffset(w_x, w_y, w_z);

                bool isCorPaOk = CorrectAlgorithm.IsCorrectParameterOk(w, wCorrectParameters[i], true);
                if (!isCorPaOk) wCorrectParameters[i] = new double[3];
            }
            w_x.Clear();
            w_y.Clear();
            w_z.Clear();
            w.Clear();
            return wCorrectParameters;
        }

        /// <summary>
        /// Sorts each axis in place and negates myFunc.Mean over the sorted list, called with n/2
        /// and n/4 (80 and 40 for 160 rows).
        /// </summary>
        private double[] getOptimalOffset(List<double> w_x, List<double> w_y, List<double> w_z)
        {
            double[] wp = new double[3];
            int n = w_x.Count;
            myFunc.QuickSort(w_x, 0, n - 1);
            wp[0] = -myFunc.Mean(w_x, n / 2, n / 4);
            n = w_y.Count;
            myFunc.QuickSort(w_y, 0, n - 1);
            wp[1] = -myFunc.Mean(w_y, n / 2, n / 4);
            n = w_z.Count;
            myFunc.QuickSort(w_z, 0, n - 1);
            wp[2] = -myFunc.Mean(w_z, n / 2, n / 4);
            return wp;
        }

        /// <summary>
        /// True when raw channels 0–2 are within a_allowError and channels 3–5 within w_allowError
        /// of the reference. The first failing axis ends the check.
        /// </summary>
        private bool dataStaticJudge(double[] rawData, double[] rawDataFirst)
        {
            bool cond = true;
            for (int i = 0; i < 3; i++)
            {
                cond = cond && (Math.Abs(rawData[i] - rawDataFirst[i])) < a_allowError && (Math.Abs(rawData[i + 3] - rawDataFirst[i + 3])) < w_allowError;
                if (!cond) break;
            }
            return cond;
        }

        /// <summary>
        /// Discards earlier samples and arms MagCorrectOn.
        /// </summary>
        public void MagCorrectStart()
        {
            corrRawData_mag.Clear();
            isHaveMagCorrectData = false;
            isMagCorrectStart = true;
        }
        public void MagCorrectQuit() //强行退出
        {
            isMagCorrectStart = false;
            isHaveMagCorrectData = false;
            corrRawData_mag.Clear();
        }
        /// <summary>
        /// Packets shorter than 108 bytes, or that fail to decode, are ignored. Channels 6–8 of
        /// each sensor form the sample. One all-zero sensor drops the whole frame. The valid flags
        /// are overwritten on every decoded packet, not only when a frame is kept.
        /// </summary>
        public void MagCorrectOn(byte[] RecvByteData)
        {
            if (!isMagCorrectStart)
                return;

            if (RecvByteData.Length < 108)
            {
                return;
            }

            bool magicTest = false;
            double[][] rawData_mag = new double[par.nodes_sensor][];
            double[] bp_w = new double[par.nodes_sensor];

            //raw analysis
            bool isTrue_mag = bas.ByteToDecRaw(RecvByteData, ref rawData_mag, ref magic_raw_magCorrect, ref bp_w);

            if (!isTrue_mag)
            {
                return;
            }

            double[][] magRawData = new double[par.nodes_sensor][];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                magicTest = true;
                magRawData[i] = new double[] { rawData_mag[i][6], rawData_mag[i][7], rawData_mag[i][8]};
                if (magRawData[i][0] == 0 && magRawData[i][1] == 0 && magRawData[i][2] == 0)
                {
                    magicTest = false;
                    break;
                }
            }

            if (magicTest)
            {
                corrRawData_mag.Add(magRawData);
                if (!isHaveMagCorrectData)
                    isHaveMagCorrectData = true;
            }
        }
        /// <summary>
        /// Needs at least one stored frame. It fits correction parameters from all frames using the
        /// flags of the last decoded packet. Collection is stopped and its data cleared whether or
        /// not the fit succeeds.
        /// </summary>
        public bool MagCorrectEnd(ref double[][] CorrectParameters)
        {
            CorrectParameters = new double[par.nodes_sensor][];
            if (!isHaveMagCorrectData || corrRawData_mag.Count <= 0)
                return false;
            bool ERfit = CorrectAlgorithm.MagCorrect_Nodes(corrRawData_mag, magic_raw_magCorrect, ref CorrectParameters);
            MagCorrectQuit();
            return ERfit;
        }

        /// <summary>
        /// Gives each sensor the values {0,0,0,1,1,1} and discards any magnetometer collection in
        /// progress.
        /// </summary>
        public double[][] MagCorrectRecovery()
        {
            double[][] CorrectParameters = new double[par.nodes_sensor][];
            for (byte j = 0; j < par.nodes_sensor; j++)
            {
                CorrectParameters[j] = new double[] {0,0,0,1,1,1};
            }
            MagCorrectQuit();

            return CorrectParameters;
        }
        #endregion
    }
}
