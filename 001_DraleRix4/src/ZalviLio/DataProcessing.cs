/*
 * Turns each received byte frame into per-node orientations for a model and runs two optional
 * calibrations alongside. ObtainMotionData drives each frame through ObtainQuaternion, which
 * decodes and normalises the sensor quaternions, steps the pose calibration, rotates them by a
 * per-sensor sensor-to-bone table, and rebuilds dropped sensors from their parent in a fixed tree.
 * The result is then widened to the model's node list and passed with the caller's nodesPosition
 * to ObtainNodesPosition. The sensor-to-bone table is shared state: it is loaded or defaulted at
 * construction, replaced when a pose calibration finishes, and saved under the CQ name. Pose
 * calibration needs CalibrationStart and then steady frames; magnetic calibration needs
 * MagCorrectStart, repeated MagCorrectOn calls, then MagCorrectEnd or MagCorrectRecovery.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using GarreVik;


namespace ZalviLio
{
    /// <summary>
    /// Event payload for one frame: per-node positions and quaternions as double arrays, their
    /// float counterparts with the _Unity suffix, per-node Magic and AbnormalState bytes, battery
    /// level and a connection flag.
    /// </summary>
    public class mocapData : System.EventArgs
    {
        public double[][] NodesPosition;
        public double[][] NodesQuaternion;
        public byte[] Magic;
        public byte[] AbnormalState;
        public double BatteryPower;
        public bool IsConnect;
        public float[][] NodesPosition_Unity;
        public float[][] NodesQuaternion_Unity;
    }

    /// <summary>
    /// Keeps state between calls: rotations carried over from earlier frames, the sensor-to-bone
    /// table and the progress of both calibrations. Dropped sensors are rebuilt from those
    /// carried-over rotations, so results depend on the sequence of frames fed in.
    /// </summary>
    class DataProcessing
    {
        /// <summary>
        /// One quaternion per sensor with the scalar part first, starting at {1,0,0,0}; each frame
        /// it is passed by ref to GetRelativeQuat for every sensor, and GetChildQuat uses it only
        /// for a sensor whose flag is 0.
        /// </summary>
        double[][] _quaternion_b0b1;

        /// <summary>
        /// Filled by ByteToDecQuaternion through ref and kept across frames; after ObtainQuaternion
        /// it holds bone-frame values with entry 7 replaced.
        /// </summary>
        double[][] quaternion_sensor;
        /// <summary>
        /// Flags of the most recent ObtainMotionData call, copied even when that call returns
        /// false; MagCorrectRecovery reports them.
        /// </summary>
        byte[] magic_sensor_quat;
        QuaternionAlgorithm qa;
        BytesAnalysis bas;
        PositionCalculation2 pc;
        QuatCalibrationAlgorithm1 qca1;
        QuatCalibrationAlgorithm2 qca2;
        /// <summary>
        /// Name handed to XmlCQ both when loading the table at construction and when saving it
        /// after a pose calibration.
        /// </summary>
        const string fileName_CQ = "CQ";

        /// <summary>
        /// Right-multiplied onto each valid sensor quaternion and used by rawDataS2B for the five
        /// raw rows; set by InitializeCM and replaced by the qca1 or qca2 result when a pose
        /// calibration finishes.
        /// </summary>
        double[][] quaternion_SensorToBone;

        /// <summary>
        /// CalibrationStart derives the steady-frame target from this, so it must hold the real
        /// rate before calibration starts.
        /// </summary>
        double fs = 60;
        /// <summary>
        /// Five raw rows, from sensors 0, 3, 6, 13 and 17, rebuilt every frame and converted with
        /// those sensors' table entries before ObtainNodesPosition receives them.
        /// </summary>
        double[][] RawData_HiFHa = new double[5][];

        #region 公用

        /// <summary>
        /// Write-only; it changes fs only, so SetFrequency also updates pc separately.
        /// </summary>
        double setFs
        {
            set { fs = value; }
        }
        /// <summary>
        /// Returns the live array itself, so callers see later updates. CalibrationCalculation sets
        /// element 0 from the state number and element 1 as the fraction of required steady frames.
        /// </summary>
        public double[] CalibrationProgress
        {
            get { return _calibrationProgress; }
        }
        #endregion


        /*
         * DataProcessing构造函数
         * */
        public DataProcessing(double[][] Initial_NodesPosition, double[][] Initial_NodesPosition_End, double Frequency)
        {

            // Sets the frame rate first, gives every sensor an identity parent-relative rotation
            // so a sensor absent from the first frames still has a fallback, and ends by loading
            // or defaulting the sensor-to-bone table.
            fs = Frequency;

            _quaternion_b0b1 = new double[par.nodes_sensor][];//parent-child relationship represented in quaternion
            for (byte i = 0; i < par.nodes_sensor; i++)
            {
                _quaternion_b0b1[i] = new double[4] { 1, 0, 0, 0 };
            }

            // Rows stay null until the first ByteToDecQuaternion call fills them through ref.
            quaternion_sensor = new double[par.nodes_sensor][];
            magic_sensor_quat = new byte[par.nodes_sensor];
            qa = new QuaternionAlgorithm();
            bas = new BytesAnalysis();

            // Receives the same frequency and the initial node positions; later rate changes go
            // through SetFrequency.
            pc = new PositionCalculation2(
                Frequency, Initial_NodesPosition, Initial_NodesPosition_End);


            // Outer arrays only; CalibrationCalculation replaces them whole with clones of a
            // steady frame.
            calMean_Quat1 = new double[par.nodes_sensor][];
            calMean_Quat2 = new double[par.nodes_sensor][];

            qca1 = new QuatCalibrationAlgorithm1();
            qca2 = new QuatCalibrationAlgorithm2();
            InitializeCM();
        }
        /// <summary>
        /// Keeps fs and pc in step. A calibration already running keeps the calNum it computed when
        /// it started.
        /// </summary>
        public void SetFrequency(double frequency)
        {
            setFs = frequency;
            pc.Frequency = frequency;
        }

        /*
         * 从蓝牙数据中获取该帧运动数据(计算公式:Roll-Pitch-Yaw ZXY)
         * 
         * */
        public bool ObtainMotionData(int frameNumber, byte[] RecvByteData,
            ref double[][] nodesPosition, ref double[][] quaternion,
            ref byte[] magic_quaternion_sensor, ref double batteryPower, ref byte[] AbnormalState)
        {
            // Every exception from decoding, calibration or ObtainNodesPosition is caught and
            // reported as false, so the ref outputs may be partly updated when false comes back.
            // On success the result is ObtainNodesPosition's return value.
            try
            {
                //获取四元数
                bool magic_quat_arrive = ObtainQuaternion(
                        frameNumber,
                        RecvByteData,
                        ref quaternion_sensor,
                        ref magic_quaternion_sensor,
                        ref RawData_HiFHa, ref batteryPower, ref AbnormalState);
                // Taken before the arrival check, so MagCorrectRecovery sees the flags as they
                // stand after the latest frame, even a rejected one.
                magic_sensor_quat = myFunc.Clone(magic_quaternion_sensor);


                // No usable frame: quaternion and nodesPosition are not assigned by this call.
                if (magic_quat_arrive == false)
                {
                    
                    return false;
                }


                //将估计出的四元数存储以供刻画使用
                quaternion = new double[par.nodes_model][] {
                        quaternion_sensor[0],
                        quaternion_sensor[1],
                        quaternion_sensor[2],
                        quaternion_sensor[3],
                        quaternion_sensor[4],
                        quaternion_sensor[5],
                        quaternion_sensor[6],
                        //0.46
                        qa.QuaternionInterp(quaternion_sensor[0], quaternion_sensor[7], 0.46),
                        quaternion_sensor[7],
                        //0.51
                        qa.QuaternionInterp(quaternion_sensor[7], quaternion_sensor[8], 0.51),
                        quaternion_sensor[8],
                        //0.54
                        qa.QuaternionInterp(quaternion_sensor[8], quaternion_sensor[9], 0.54),
                        quaternion_sensor[9],
                        
                        quaternion_sensor[10],
                        quaternion_sensor[11],
                        quaternion_sensor[12],
                        quaternion_sensor[13],
                        quaternion_sensor[14],
                        quaternion_sensor[15],
                        quaternion_sensor[16],
                        quaternion_sensor[17]
                        };

                // The model list has 21 entries: sensors 0–6, a QuaternionInterp of sensors 0 and
                // 7 with factor 0.46, sensor 7, one of 7 and 8 with 0.51, sensor 8, one of 8 and 9
                // with 0.54, sensor 9, then sensors 10–17. Model index equals sensor index for 0–6
                // and is sensor index + 3 for 9–17. Sensor 7 here already holds ObtainQuaternion's
                // value computed from sensors 0 and 8.
                return pc.ObtainNodesPosition(quaternion, RawData_HiFHa, frameNumber, ref nodesPosition);
            }
            catch
            {
                return false;
            }
        }



        /*
         * 获取四元数
         * */
        bool ObtainQuaternion(int frameNumber, byte[] RecvByteData,
            ref double[][] quaternion_sensor, ref byte[] magic_quaternion_sensor, ref double[][] RawData_HiFHa,
            ref double BatteryPower, ref byte[] AbnormalState)
        {
            // Order within one frame: decode, normalise, battery, calibration step, sensor-to-bone
            // rotation with gap filling along the tree, override of sensor 7, then the five raw
            // rows. Calibration runs before the rotation, so it sees normalised sensor-frame
            // quaternions. A table it produces on this frame is applied in the same frame's
            // rotation loop.
            double[][] raw_data = new double[par.nodes_sensor][];
            byte[] magic_raw = new byte[par.nodes_sensor];
            double vol = 0;
            //将蓝牙中提取的传感器姿态数据bit字节流转换为实数及标志位
            if(!bas.ByteToDecQuaternion(RecvByteData, ref quaternion_sensor, ref magic_quaternion_sensor,
                ref raw_data, ref magic_raw,ref vol, ref AbnormalState))
            {
                // A failed decode leaves the battery value, calibration progress and the stored
                // relative rotations untouched for this frame.
                return false;
            }
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                // Normalised before calibration and the flag checks below read these rows.
                quaternion_sensor[i] = qa.Normalization(quaternion_sensor[i]);
            }
            
            // Maps the decoded voltage to a fraction between 0 and 1.
            BatteryPower = Voltage2Power(vol);

            /*
             * 计算校准流程
             * */
            CalibrationCalculation(quaternion_sensor,magic_quaternion_sensor);
            
            
            //从传感器四元数和方位到骨骼四元数和方位
            for (byte i = 0; i < par.nodes_sensor; i++)
            {
                // Only a sensor flagged 1 is rotated. An all-zero quaternion is demoted to flag 0,
                // so the parent-based rebuild below treats it as missing.
                if (magic_quaternion_sensor[i] == 1)
                {
                    if (quaternion_sensor[i][0] == 0 && quaternion_sensor[i][1] == 0 && quaternion_sensor[i][2] == 0 && quaternion_sensor[i][3] == 0)
                    {
                        magic_quaternion_sensor[i] = 0;
                    }
                    else
                    {
                        // Right multiplication by the sensor's table entry takes the orientation
                        // from sensor frame to bone frame.
                        quaternion_sensor[i] = qa.QuaternionMultiply(quaternion_sensor[i], quaternion_SensorToBone[i]);
                    }
                    
                }

                // Parent tree: 0 is the root with the identity as parent, 1←0, 2←1, 3←2, 4←0, 5←4,
                // 6←5, 7←0, 8←7, 9←8, 10←8, 11←10, 12←11, 13←12, 14←8, 15←14, 16←15, 17←16. Every
                // parent index is lower than its child's, so a parent already holds this frame's
                // final value when its child is handled. A missing child is rebuilt from that
                // parent and the stored relative rotation, and the relative rotation is then
                // recomputed from the result.
                switch (i)
                {
                    case 0:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(new double[] { 1, 0, 0, 0 }, _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(new double[] { 1, 0, 0, 0 }, quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 1:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 2:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[1], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[1], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 3:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[2], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[2], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 4:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 5:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[4], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[4], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 6:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[5], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[5], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 7:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[0], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[0], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 8:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[7], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[7], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 9:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[8], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[8], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 10:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[8], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[8], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 11:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[10], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[10], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 12:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[11], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[11], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 13:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[12], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[12], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 14:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[8], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[8], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 15:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[14], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[14], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 16:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[15], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[15], quaternion_sensor[i], ref _quaternion_b0b1[i]);
                        break;
                    case 17:
                        if (magic_quaternion_sensor[i] == 0)
                        {
                            qa.GetChildQuat(quaternion_sensor[16], _quaternion_b0b1[i], ref quaternion_sensor[i]);
                        }
                        qa.GetRelativeQuat(quaternion_sensor[16], quaternion_sensor[i], ref _quaternion_b0b1[i]);

                        
                        break;
                }
            }

            // Replaced only after the loop, so sensor 8's relative rotation stored this frame was
            // taken against the previous value of sensor 7. The flag is forced to 1 whatever
            // arrived.
            quaternion_sensor[7] = qa.QuaternionInterp(quaternion_sensor[0], quaternion_sensor[8], 0.46);
            magic_quaternion_sensor[7] = 1;


            // Row order must match the table indices used below (0, 3, 6, 13, 17). Changing one
            // without the other pairs a row with the wrong sensor's rotation.
            RawData_HiFHa = new double[5][]{ raw_data[0] , raw_data[3] ,raw_data[6],
                raw_data[13],raw_data[17] };

            //#注意刻画更新出来的四元数应该是在骨骼角度上定义的四元数
            //四维向量乘以3*3矩阵为四维向量
            RawData_HiFHa[0] = qa.rawDataS2B(RawData_HiFHa[0], quaternion_SensorToBone[0]);
            RawData_HiFHa[1] = qa.rawDataS2B(RawData_HiFHa[1], quaternion_SensorToBone[3]);
            RawData_HiFHa[2] = qa.rawDataS2B(RawData_HiFHa[2], quaternion_SensorToBone[6]);
            RawData_HiFHa[3] = qa.rawDataS2B(RawData_HiFHa[3], quaternion_SensorToBone[13]);
            RawData_HiFHa[4] = qa.rawDataS2B(RawData_HiFHa[4], quaternion_SensorToBone[17]);

            return true;
        }



        //电压转换电量
        double Voltage2Power(double voltage)
        {
            // Above 3.95 V gives 1. From just over 3.45 V up to 3.95 V the value rises linearly as
            // 2·(v−3.45), and 3.45 V or less gives 0. The result is then cut down, not rounded, to
            // a multiple of 0.01. Example: 3.70 V → 2·0.25 = 0.5 → 50 steps → 0.50; 4.1 V → 1.
            double power = 0;
            if (voltage > 3.95)
            {
                power = 1;
            }
            else if (voltage > 3.45)
            {
                power = 2 * (voltage - 3.45);
            }
            power = (uint)(power / 0.01) * 0.01;
            return power;
        }



        /*
        * 校准算法初始化
        * */
        void InitializeCM()
        {
            // A stored table is preferred: when the file exists, up to three reads are tried and
            // the first success returns at once. If the file is absent or all three reads fail,
            // built-in defaults are written for sensors 0 to 17. Sensors 0 and 7, 10 and 11, and
            // 14 and 15 share the same default.
            quaternion_SensorToBone = new double[par.nodes_sensor][];

            if (File.Exists(XmlCQ.XmlFilePath(fileName_CQ)))
            {
                for (int i = 0; i < 3; i++)
                {
                    if (XmlCQ.ReadXmlCQ(par.nodes_sensor, fileName_CQ, ref quaternion_SensorToBone))
                    {
                        return;
                    }
                }
            }


            for (byte i = 0; i < par.nodes_sensor; i++)
            {
                switch (i)
                {
                    case 0:
                        quaternion_SensorToBone[i] = new double[] {-0.0009,    0.0008,    0.7583,   -0.6519};
                        break;
                    case 1:
                        quaternion_SensorToBone[i] = new double[] {-0.552,   -0.6536,    0.4092,   -0.3171};
                        break;
                    case 2:
                        quaternion_SensorToBone[i] = new double[] {-0.6337,   -0.6942,   0.219,   -0.2618};
                        break;
                    case 3:
                        quaternion_SensorToBone[i] = new double[] { 0.9369,    0.3157,   -0.0506,    0.141};
                        break;
                    case 4:
                        quaternion_SensorToBone[i] = new double[] { 0.5913,    0.7871,    0.142,   -0.1031};
                        break;
                    case 5:
                        quaternion_SensorToBone[i] = new double[] { 0.6443,    0.6449,    0.248,   -0.3278};
                        break;
                    case 6:
                        quaternion_SensorToBone[i] = new double[] { 0.9401,    0.3391,   0.0166,   0.0323};
                        break;
                    case 7:
                        quaternion_SensorToBone[i] = new double[] {-0.0009,    0.0008,    0.7583,   -0.6519};
                        break;
                    case 8:
                        quaternion_SensorToBone[i] = new double[] { 0.9069,   -0.4191,   0.0182,  0.0386};
                        break;
                    case 9:
                        quaternion_SensorToBone[i] = new double[] { 0.0055,    0.068,    0.7652,   -0.6401};
                        break;
                    case 10:
                        quaternion_SensorToBone[i] = new double[] {-0.673,   0.0065,   -0.089,   -0.7342};
                        break;
                    case 11:
                        quaternion_SensorToBone[i] = new double[] {-0.673,   0.0065,   -0.089,   -0.7342};
                        break;
                    case 12:
                        quaternion_SensorToBone[i] = new double[] {-0.7631,  -0.1797,  -0.0737,  -0.6164};
                        break;
                    case 13:
                        quaternion_SensorToBone[i] = new double[] {-0.6348,  0.0384,    0.1982,  -0.7458};
                        break;
                    case 14:
                        quaternion_SensorToBone[i] = new double[] {0.6303,   0.1339,    -0.2187,  -0.7327};
                        break;
                    case 15:
                        quaternion_SensorToBone[i] = new double[] {0.6303,   0.1339,    -0.2187,  -0.7327};
                        break;
                    case 16:
                        quaternion_SensorToBone[i] = new double[] {0.644,    0.3868,    -0.3384,  -0.5667};
                        break;
                    case 17:
                        quaternion_SensorToBone[i] = new double[] {0.6592,   0.1211,    0.1724,  -0.7219};
                        break;
                }
            }
        }



        /// <summary>
        /// Delegates to pc; no state in this class changes.
        /// </summary>
        public void PositionBackToOrigin()
        {
            pc.PositionBackToOrigin();
        }



        /// <summary>
        /// Consecutive steady frames a pose must hold. Each CalibrationStart replaces the 80 with
        /// 2·fs, e.g. 120 at 60 Hz.
        /// </summary>
        int calNum = 80;
        /// <summary>
        /// States: 255 idle or aborted, 0 requested, 1 holding the first pose, 2 holding the second
        /// pose (modes 1 and 2 only), 3 steady data captured, 4 table computed.
        /// </summary>
        byte _calibrationState = 255;


        /*
         * 开启校准算法(会校准所有骨骼数据)
         * CalibrationMode为0(默认),以RightHand为中心的校准计算
         * CalibrationMode为1, 以LeftHand为中心的校准计算,当RightHand动作被遮挡时
         * CalibrationMode为2, 以Head为中心的校准计算
         * */
        public void CalibrationStart(byte CalibrationMode = 0)
        {
            // The int cast truncates, so 59.5 Hz gives 119. State 0 makes the next
            // CalibrationCalculation call reset the counters. Progress is not cleared here, so an
            // earlier run's values remain until that call reaches its progress update.
            calNum = (int)(2 * fs);
            _calibrationState = 0;
            calibrationMode = CalibrationMode;
            isCalibrationStart = true;
        }
        /*
         * 关闭校准算法
         * */
        public void CalibrationCancel()
        {
            // _calibrationState is left as it is. With isCalibrationStart false,
            // CalibrationCalculation returns at once, and a later CalibrationStart sets the state
            // back to 0.
            isCalibrationStart = false;
            _calibrationProgress[0] = 0;
            _calibrationProgress[1] = 0;
        }


        //校准准备动作的分级, 取值[0,1], 默认为0 (值越大越容易识别校准动作, 但识别到错误动作的概率也相应升高)
        public bool SetCalibrationMotionDegree(float degree)
        {
            // Refused while a calibration runs, so the threshold cannot change mid-run;
            // out-of-range values are clamped rather than rejected. The degree feeds threshold =
            // 0.03 + 0.03·degree, so 0 gives 0.03 and 0.5 gives 0.045.
            if (!isCalibrationStart)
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
        /// Baseline sum of the scalar parts of all sensor quaternions, taken on the frame the
        /// in-pose counter reaches its settling count.
        /// </summary>
        double calSum_qw;
        /// <summary>
        /// Frames in a row that passed the pose test. It drops to 0 on a failed test, and to one
        /// below the settling count when the sum drifts, so the next frame takes a new baseline.
        /// </summary>
        uint calCount = 0;

        /// <summary>
        /// Frames in a row whose scalar-part sum stayed within threshold of the baseline; reaching
        /// calNum ends the current pose.
        /// </summary>
        uint calStableCount = 0;

        /// <summary>
        /// Multiplies a row-major 3×3 matrix by (amx, amy, amz). With (0, 0, 9.8), as every caller
        /// here passes, the result is 9.8 times the third column: (m[2], m[5], m[8])·9.8.
        /// </summary>
        double[] Cam(double[] rotation_Axis1ToAxis2, double amx, double amy, double amz)
        {
            return new double[] { rotation_Axis1ToAxis2[0] * amx + rotation_Axis1ToAxis2[1] * amy + rotation_Axis1ToAxis2[2] * amz
                                        ,rotation_Axis1ToAxis2[3] * amx + rotation_Axis1ToAxis2[4] * amy + rotation_Axis1ToAxis2[5] * amz
                                        ,rotation_Axis1ToAxis2[6] * amx + rotation_Axis1ToAxis2[7] * amy + rotation_Axis1ToAxis2[8] * amz};
        }

        /// <summary>
        /// Builds a row-major 3×3 matrix from a quaternion whose scalar part is at index 0;
        /// {1,0,0,0} gives the identity matrix. Element 5 is 2(q3q4 + q1q2), which is what the pose
        /// tests read after Cam.
        /// </summary>
        double[] Cnb(double[] quaternion)
        {
            double q1, q2, q3, q4;
            q1 = quaternion[0];
            q2 = quaternion[1];
            q3 = quaternion[2];
            q4 = quaternion[3];
            return new double[] {
                                        q1*q1+q2*q2-q3*q3-q4*q4,   2*(q2*q3+q1*q4),         2*(q2*q4-q1*q3),
                                        2*(q2*q3-q1*q4),           q1*q1-q2*q2+q3*q3-q4*q4, 2*(q3*q4+q1*q2),
                                        2*(q2*q4+q1*q3),           2*(q3*q4-q1*q2),         q1*q1-q2*q2-q3*q3+q4*q4};
        }

        /// <summary>
        /// Six-node test: the y value of Cam's result must be below −7.5 for the first five nodes
        /// and above 7.5 for the sixth, i.e. beyond about 77% of 9.8 on the required side. Slots
        /// the caller left at 0 test sensor 0 instead, and a sixth slot of 0 is forced to pass.
        /// Example: an identity quaternion yields y = 0 and fails.
        /// </summary>
        bool Apose(double[][] quat_g2b, byte[] poseNodes)
        {
            double[] cnb;

            cnb = Cnb(quat_g2b[poseNodes[0]]);
            double[] ax1 = Cam(cnb, 0, 0, 9.8);

            cnb = Cnb(quat_g2b[poseNodes[1]]);
            double[] ax2 = Cam(cnb, 0, 0, 9.8);

            cnb = Cnb(quat_g2b[poseNodes[2]]);
            double[] ax3 = Cam(cnb, 0, 0, 9.8);

            cnb = Cnb(quat_g2b[poseNodes[3]]);
            double[] ax4 = Cam(cnb, 0, 0, 9.8);

            cnb = Cnb(quat_g2b[poseNodes[4]]);
            double[] ax5 = Cam(cnb, 0, 0, 9.8);

            cnb = Cnb(quat_g2b[poseNodes[5]]);
            double[] ax6 = Cam(cnb, 0, 0, 9.8);

            if (poseNodes[5] == 0)
            {
                ax6[1] = 9.8;
            }

            bool result = (ax1[1] < -7.5) && (ax2[1] < -7.5) && (ax3[1] < -7.5) &&
                (ax4[1] < -7.5) && (ax5[1] < -7.5) && (ax6[1] > 7.5);

            if(result)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Single-node first-pose test for modes 1 and 2: passes when the y value of Cam's result
        /// is below −7.5.
        /// </summary>
        bool Apose(double[][] quat_g2b, byte refNode)
        {
            double[] cnb;

            cnb = Cnb(quat_g2b[refNode]);
            double[] ax1 = Cam(cnb, 0, 0, 9.8);

            if (ax1[1] < -7.5)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Second-pose test: passes while the y value lies strictly between −3 and 3, within about
        /// 31% of 9.8 from zero. An identity quaternion (y = 0) passes.
        /// </summary>
        bool SposeOr7pose(double[][] quat_g2b, byte refNode)
        {
            double[] cnb;

            cnb = Cnb(quat_g2b[refNode]);
            double[] ax1 = Cam(cnb, 0, 0, 9.8);

            if (ax1[1] > -3 && ax1[1] < 3)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Steady frame captured at the end of the first pose in every mode, and for modes 1 and 2
        /// also at the end of the second pose. Both are inputs to the table computation.
        /// </summary>
        double[][] calMean_Quat1;
        double[][] calMean_Quat2;
        /// <summary>
        /// Set by CalibrationStart. It is cleared by CalibrationCancel, by a flag-length mismatch
        /// and when the table is computed, and it gates all work in CalibrationCalculation.
        /// </summary>
        bool isCalibrationStart = false;
        byte calibrationMode = 0;
        double[] _calibrationProgress = new double[2] { 0, 0 };
        /// <summary>
        /// Only changeable while no calibration runs.
        /// </summary>
        float calibrationMotionDegree = 0;

        //quat_g2s不是RecvByteData的实时输出
        bool CalibrationCalculation(double[][] quat_g2s, byte[] magic_quat)
        {
            // Advances the calibration by one frame. It returns true only when it reaches the
            // progress update at the end; a missing reference sensor returns false early and
            // leaves counters and progress as they were. Timing at 60 Hz with calNum 120: 60
            // frames to settle, then 120 steady frames, so a pose held still takes at least 180
            // frames (three seconds). The table is computed on the call after that.
            if (!isCalibrationStart)
            {
                return false;
            }

            // A flag array of the wrong length aborts the run and returns to idle (255).
            if (magic_quat.Length != par.nodes_sensor)
            {
                isCalibrationStart = false;
                _calibrationState = 255;
                return false;
            }

            // First frame after CalibrationStart: counters start from zero.
            if (_calibrationState == 0)
            {
                calCount = 0;
                calStableCount = 0;
                _calibrationState = 1;
            }


            // Allowed drift of the scalar-part sum between frames, from 0.03 to 0.06 depending on
            // the motion degree.
            double threshold = 0.03 + calibrationMotionDegree * 0.03;

            if (calibrationMode == 0)
            {
                #region A pose and T pose
                // Slots default to 0, so a sensor not flagged 1 leaves sensor 0 in its place.
                // Sensor 0 itself is required; without it the frame is skipped without touching
                // the counters.
                byte[] poseNodes = new byte[6];

                if (magic_quat[0] == 1)
                {
                    poseNodes[0] = 0;
                }
                else
                {
                    return false;
                }
                if (magic_quat[12] == 1)
                {
                    poseNodes[1] = 12;
                }

                if (magic_quat[16] == 1)
                {
                    poseNodes[2] = 16;
                }

                if (magic_quat[1] == 1)
                {
                    poseNodes[3] = 1;
                }

                if (magic_quat[4] == 1)
                {
                    poseNodes[4] = 4;
                }

                if (magic_quat[8] == 1)
                {
                    poseNodes[5] = 8;
                }

                if (_calibrationState == 1)
                {
                    
                    // The count advances before the pose test, so a failing frame ends at 0 and
                    // the next passing frame counts as 1.
                    calCount++;
                    if (!Apose(quat_g2s, poseNodes))
                    {
                        calCount = 0;
                        calStableCount = 0;
                    }

                    // After 60 in-pose frames the scalar parts of all sensors are summed. Frame 60
                    // stores the baseline and later frames compare against it. Example with
                    // threshold 0.03: against a baseline of 17.40, a sum of 17.42 counts as steady
                    // and 17.45 resets the steady count.
                    if (calCount >= 60)
                    {
                        double sum_qw = 0;
                        for (int i = 0; i < par.nodes_sensor; i++)
                        {
                            sum_qw += quat_g2s[i][0];
                        }
                        if (calCount == 60)
                        {
                            calSum_qw = sum_qw;
                        }

                        else if (System.Math.Abs(sum_qw - calSum_qw) < threshold)
                        {
                            calStableCount++;
                        }
                        else
                        {
                            calStableCount = 0;
                            // 59 so that the next frame's increment lands on 60 and records a
                            // fresh baseline instead of comparing to the old one.
                            calCount = 59;
                        }
                        if (calStableCount == calNum)
                        {
                            // Captures this frame's sensor-frame quaternions; state 3 is handled
                            // on the next call.
                            calMean_Quat1 = myFunc.Clone(quat_g2s);

                            _calibrationState = 3;
                        }
                    }
                    
                }
                else if (_calibrationState == 3)
                {
                    // Mode 0 goes straight from one pose to the computation, and the new table is
                    // used by the same frame's rotation loop in ObtainQuaternion. Saving is tried
                    // up to three times and stops at the first success; if all fail, the table
                    // exists in memory only.
                    quaternion_SensorToBone = qca1.ObtainQuaternionS2B(calMean_Quat1);
                    _calibrationState = 4;
                    isCalibrationStart = false;
                    calCount = 0;
                    calStableCount = 0;

                    for (int i = 0; i < 3; i++)
                    {
                        if (XmlCQ.CreateXmlCQ(quaternion_SensorToBone, fileName_CQ))
                        {
                            break;
                        }
                    }
                }
                #endregion

            #region S pose or 7 pose 以右手为中心的计算
            }
            else if (calibrationMode == 1 || calibrationMode == 2)
            {
                #region S pose or 7 pose
                // Mode 1 prefers sensor 12 and falls back to 16, and mode 2 prefers 1 and falls
                // back to 4; with neither flagged the frame is skipped. The node is chosen afresh
                // on every frame, so it can change within one run.
                byte refNode = 12;
                if (calibrationMode == 1)//以右手为中心计算
                {
                    if (magic_quat[12] == 1)
                    {
                        refNode = 12;
                    }
                    else if (magic_quat[16] == 1)
                    {
                        refNode = 16;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (calibrationMode == 2)//以头为中心的计算
                {
                    if (magic_quat[1] == 1)
                    {
                        refNode = 1;
                    }
                    else if (magic_quat[4] == 1)
                    {
                        refNode = 4;
                    }
                    else
                    {
                        return false;
                    }
                }


                if (_calibrationState == 1)
                {

                    calCount++;
                    // The first pose checks only the reference node's tilt, with the same 60-frame
                    // settle and steady count as mode 0.
                    if (!Apose(quat_g2s, refNode))
                    {
                        calCount = 0;
                        calStableCount = 0;
                    }



                    if (calCount >= 60)
                    {
                        double sum_qw = 0;
                        for (int i = 0; i < par.nodes_sensor; i++)
                        {
                            sum_qw += quat_g2s[i][0];
                        }
                        if (calCount == 60)
                        {
                            calSum_qw = sum_qw;
                        }

                        else if (System.Math.Abs(sum_qw - calSum_qw) < threshold)
                        {
                            calStableCount++;
                        }
                        else
                        {
                            calStableCount = 0;
                            calCount = 59;
                        }
                        if (calStableCount == calNum)
                        {
                            calMean_Quat1 = myFunc.Clone(quat_g2s);

                            // Unlike mode 0, the counters are reset here so the second pose starts
                            // its own settle count.
                            _calibrationState = 2;
                            calStableCount = 0;
                            calCount = 0;
                        }
                    }
                }
                else if (_calibrationState == 2)
                {
                    // Second pose: a shorter settle of 30 frames, then calNum steady frames; 29
                    // below plays the role that 59 plays for the first pose.
                    calCount++;
                    if (!SposeOr7pose(quat_g2s, refNode))
                    {
                        calCount = 0;
                        calStableCount = 0;
                    }



                    if (calCount >= 30)
                    {
                        double sum_qw = 0;
                        for (int i = 0; i < par.nodes_sensor; i++)
                        {
                            sum_qw += quat_g2s[i][0];
                        }
                        if (calCount == 30)
                        {
                            calSum_qw = sum_qw;
                        }

                        else if (System.Math.Abs(sum_qw - calSum_qw) < threshold)
                        {
                            calStableCount++;
                        }
                        else
                        {
                            calStableCount = 0;
                            calCount = 29;
                        }
                        if (calStableCount == calNum)
                        {
                            calMean_Quat2 = myFunc.Clone(quat_g2s);

                            _calibrationState = 3;
                        }
                    }

                }
                else if (_calibrationState == 3)
                {
                    // Both captured frames and the reference node chosen on this call feed the
                    // computation. Saving follows the same three-try rule as mode 0.
                    quaternion_SensorToBone = qca2.ObtainQuaternionS2B(calMean_Quat1, calMean_Quat2, refNode);
                    _calibrationState = 4;
                    isCalibrationStart = false;
                    calCount = 0;
                    calStableCount = 0;

                    for (int i = 0; i < 3; i++)
                    {
                        if (XmlCQ.CreateXmlCQ(quaternion_SensorToBone, fileName_CQ))
                        {
                            break;
                        }
                    }
                }
                #endregion
            }
            #endregion


            // State 4 reports stage 3. State 3 lasts one frame and reports fraction 1, with stage
            // 1 for mode 0 and stage 2 otherwise; that fraction stays 1 after state 4 because
            // nothing rewrites it. States 1 and 2 report calStableCount/calNum, e.g. 60 of 120
            // gives 0.5. With a mode other than 0, 1 or 2 neither branch runs, and the report
            // stays at stage 1, fraction 0.
            _calibrationProgress[0] = _calibrationState;//0: 未开始 1 A/T-pose  2 7-pose/S-pose  3 计算完成 
            if (_calibrationState == 4)
            {
                _calibrationProgress[0] = 3;
            }
            else if (_calibrationState == 3)
            {
                _calibrationProgress[1] = 1;
                if (calibrationMode == 0)
                {
                    _calibrationProgress[0] = 1;
                }
                else
                {
                    _calibrationProgress[0] = 2;
                }
            }
            else if (_calibrationState == 1 || _calibrationState == 2)
            {
                _calibrationProgress[1] = (double)calStableCount / (double)(calNum);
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







        #region 磁场校准
        /// <summary>
        /// Sensor sampled in RIGHTHAND mode; MagCorrectStart overwrites it and defaults to 13.
        /// </summary>
        byte correctNode = 13;//右手
        /// <summary>
        /// ALL-mode samples: one entry per accepted frame, each a [sensor][3] array taken from
        /// columns 6–8 of the raw rows.
        /// </summary>
        List<double[][]> corrRawData_mag_all = new List<double[][]>();
        /// <summary>
        /// RIGHTHAND-mode samples: one 3-element vector per accepted frame, from correctNode.
        /// </summary>
        List<double[]> corrRawData_mag = new List<double[]>();
        /// <summary>
        /// Holds null, "ALL" or "RIGHTHAND": the mode of the last MagCorrectOn call that decoded a
        /// frame. MagCorrectEnd picks its algorithm from it.
        /// </summary>
        string magCorrectMode;
        bool isHaveMagCorrectData;
        bool isMagCorrectStart;//正在磁场校准 接受传感器数据
        /// <summary>
        /// Filled by ByteToDecRaw on every MagCorrectOn call; MagCorrectEnd reports it back and
        /// passes it to the ALL algorithm.
        /// </summary>
        byte[] magic_magCorrect;
        /// <summary>
        /// Selects which sample buffer MagCorrectOn fills and which algorithm MagCorrectEnd runs.
        /// </summary>
        public enum MagCorrectMode
        {
            RIGHTHAND,//右前臂//静态
            ALL//全身传感器//动态
        }


        /// <summary>
        /// MagCorrectOn ignores frames until this sets the start flag. Each run also starts with
        /// empty buffers and a fresh all-zero flag array.
        /// </summary>
        public void MagCorrectStart(byte node = 13)
        {
            correctNode = node;//默认是右手 动态校准算法 这里没用
            magCorrectMode = null;
            corrRawData_mag.Clear();
            corrRawData_mag_all.Clear();
            magic_magCorrect = new byte[par.nodes_sensor];
            isHaveMagCorrectData = false;
            isMagCorrectStart = true;
        }
        /// <summary>
        /// Meant to be called once per received frame between start and end. Frames that fail to
        /// decode are dropped without changing the mode.
        /// </summary>
        public void MagCorrectOn(MagCorrectMode correctMode, byte[] RecvByteData)
        {
            if (!isMagCorrectStart)
            {
                return;
            }
            if (correctMode == MagCorrectMode.ALL)
            {
                double[][] RawData = new double[par.nodes_sensor][];
                bool magic_arrive = bas.ByteToDecRaw(RecvByteData, ref RawData, ref magic_magCorrect);
                if (!magic_arrive)
                {
                    return;
                }
                double[][] raw = new double[par.nodes_sensor][];
                // Counts sensors whose three values are all zero. A frame where every sensor is
                // zero is dropped, while one with only some zero rows is kept whole, zero rows
                // included.
                byte zeroCount = 0;
                for (int i = 0; i < par.nodes_sensor; i++)
                {
                    raw[i] = new double[3];
                    raw[i][0] = RawData[i][6];
                    raw[i][1] = RawData[i][7];
                    raw[i][2] = RawData[i][8];
                    if (raw[i][0] == 0 && raw[i][1] == 0 && raw[i][2] == 0)
                    {
                        zeroCount++;
                    }
                }
                if (zeroCount == par.nodes_sensor)
                {
                    magic_arrive = false;
                }

                if (magic_arrive)
                {
                    corrRawData_mag_all.Add(raw);
                    if (!isHaveMagCorrectData)
                    {
                        isHaveMagCorrectData = true;
                    }
                }
                magCorrectMode = "ALL";
                return;
            }



            if (correctMode == MagCorrectMode.RIGHTHAND)
            {
                double[][] RawData = new double[par.nodes_sensor][];
                if (!bas.ByteToDecRaw(RecvByteData, ref RawData, ref magic_magCorrect))
                {
                    return;
                }
                double[] raw = new double[3];
                raw[0] = RawData[correctNode][6];
                raw[1] = RawData[correctNode][7];
                raw[2] = RawData[correctNode][8];
                // Only the chosen sensor is kept, and a frame whose vector is all zero is dropped.
                if (raw[0] != 0 || raw[1] != 0 || raw[2] != 0)
                {
                    corrRawData_mag.Add(raw);
                    if (!isHaveMagCorrectData)
                    {
                        isHaveMagCorrectData = true;
                    }
                }

                magCorrectMode = "RIGHTHAND";
            }
        }
        /// <summary>
        /// Stops sampling and empties both buffers; magCorrectMode and magic_magCorrect keep their
        /// values.
        /// </summary>
        public void MagCorrectCancel()//取消磁场校准
        {
            isMagCorrectStart = false;
            isHaveMagCorrectData = false;
            corrRawData_mag.Clear();
            corrRawData_mag_all.Clear();
        }

        /// <summary>
        /// Outputs are set before the data check, so even a false return gives a new outer array of
        /// null rows, node 255 and back-ordered flags. A false return for missing data also leaves
        /// sampling running. With data, RIGHTHAND fills six parameters at the back-ordered position
        /// of correctNode and {0,0,0,1,1,1} in every other row, while ALL computes rows for all
        /// sensors and back-orders them. The run is then closed and the result is the algorithm's
        /// success flag.
        /// </summary>
        public bool MagCorrectEnd(ref double[][] CorrectParameters, ref byte[] magic_mCorrect_BackOrder, ref byte MagCorrectNode_BackOrder)//磁场校准结束
        {
            CorrectParameters = new double[par.nodes_sensor][];
            MagCorrectNode_BackOrder = 255;

            magic_mCorrect_BackOrder = bas.ReOrderBack(magic_magCorrect);
            if (!isHaveMagCorrectData)
            {
                return false;
            }

            bool success = false;
            if (magCorrectMode == "RIGHTHAND")
            {
                double[] CorrectParam = new double[6];
                success = CorrectAlgorithm.MagCorrect_1Node(corrRawData_mag, ref CorrectParam);
                MagCorrectNode_BackOrder = bas.ReOrderBack(correctNode);
                // The comparison uses the back-ordered index, so the row lands in the same order
                // as the back-ordered flags.
                for (byte i = 0; i < par.nodes_sensor; i++)
                {
                    if (i == MagCorrectNode_BackOrder)
                    {
                        CorrectParameters[i] = CorrectParam;
                    }
                    else
                    {
                        CorrectParameters[i] = new double[] { 0, 0, 0, 1, 1, 1 };
                    }
                }
            }
            else if (magCorrectMode == "ALL")//所有传感器
            {
                success = CorrectAlgorithm.MagCorrect_Nodes(corrRawData_mag_all, magic_magCorrect, ref CorrectParameters);
                CorrectParameters = bas.ReOrderBack(CorrectParameters);
            }

            magCorrectMode = null;
            MagCorrectCancel();

            return success;
        }

        /// <summary>
        /// Returns the fixed values {0,0,0,1,1,1} used for uncalibrated rows in MagCorrectEnd,
        /// without computing anything. The node is the back-ordered correctNode only for RIGHTHAND,
        /// otherwise 255. The flags come from the last ObtainMotionData frame, not from magnetic
        /// sampling, and the run is then closed with its buffers cleared.
        /// </summary>
        public double[] MagCorrectRecovery(MagCorrectMode correctMode, ref byte[] magic_mCorrect_BackOrder, ref byte MagCorrectNode_BackOrder)//磁场校准撤销(从校准数据中撤销)
        {
            MagCorrectNode_BackOrder = 255;
            if (correctMode == MagCorrectMode.RIGHTHAND)
            {
                MagCorrectNode_BackOrder = bas.ReOrderBack(correctNode);
            }

            magic_mCorrect_BackOrder = bas.ReOrderBack(magic_sensor_quat);

            magCorrectMode = null;
            MagCorrectCancel();
            return new double[] { 0, 0, 0, 1, 1, 1 };
        }
        #endregion







    }
}
