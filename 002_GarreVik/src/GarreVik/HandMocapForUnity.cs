/*
 * Reads a motion-capture glove over a serial port and drives a Unity hand model from it. A
 * constructor records the model's starting pose, works out the palm plane and handedness from
 * nodes 4, 6 and 7, and builds the dp_h processor. Connect handshakes with a port, starts a
 * sending thread and registers DataAnalysisHandler for incoming frames. Each parsed motion frame
 * is converted to Unity axes and passed on through single-slot flags: isMotionOk1 to the thread
 * raising motionEvent, isMotionOk2 to UpdateModelState, and isRecordDataOk to the recording
 * thread. Calibration and magnetometer correction switch the glove to 0x86 frames and back to
 * 0x84.
 */
using System;
using System.Threading;
using UnityEngine;

namespace GarreVik
{
    /// <summary>
    /// Connection, per-frame processing, calibration, recording and model updates share the fields
    /// below, so the worker threads and the serial handler all read and write the same state.
    /// </summary>
    class HandMocapForUnity
    {
        /***********************其他*************************/
        //检测软件事件
        public EventClass noSignalEvent;

        /// <summary>
        /// Raised on the send thread with hd once per handed-off frame; noSignalEvent is raised
        /// right after it, only on the pass where data loss was detected.
        /// </summary>
        public EventClass1 motionEvent;
        //动作数据事件
        private handData hd;
        /// <summary>
        /// Runs SendMotion; it loops while both isConnect and isSendThreadOk are true, so clearing
        /// either one ends it.
        /// </summary>
        private Thread sendThread;//发送数据线程
        /// <summary>
        /// Cooperative stop flag: StartThread sets it before starting the thread, and CloseThread,
        /// CloseForBreak, LinkInitial and DisConnect clear it.
        /// </summary>
        private bool isSendThreadOk;//用于改变线程运行状态

        /// <summary>
        /// Hand-off flag between the serial handler and SendMotion: dataTransfer1 fills hd and sets
        /// it only while it is false, and SendMotion clears it after raising the events, so frames
        /// that arrive in between never reach hd.
        /// </summary>
        private bool isMotionOk1;
        //检测动作数据是否准备完毕

        /***************动作捕获部分*************************/

        private SerialPortClass_Hand port;
        //获取手套的串口数据

        private double fs = 72;          //动作捕获模式下为传感器采样数据，动作捕获模式下为传感器滤波后数据
        /// <summary>
        /// Set true only at the end of a successful handshake in Connect; most public operations
        /// and both worker loops test it before doing anything.
        /// </summary>
        private bool isConnect;

        /// <summary>
        /// Taken from the port on each handler call and passed to dp_h.ObtainMotionData with the
        /// frame bytes.
        /// </summary>
        private int frameNumber;
        //帧数

        private byte[] recvBytes;    //串口传输数据

        /// <summary>
        /// Refreshed from the port on every handler call, even when that frame is later ignored.
        /// </summary>
        private bool noDataRead;//检测是否有数据
        /// <summary>
        /// The value SendMotion acts on: dataTransfer1 latches noDataRead into it when hd is
        /// refilled, and SendMotion also sets it after ten consecutive zero battery readings; while
        /// true, the next pass disconnects through CloseForBreak.
        /// </summary>
        private bool noDataRead_use;

        /// <summary>
        /// Built in the constructors from the initial geographic node positions; calibration,
        /// frequency, mode and magnetometer-correction calls are all forwarded to it.
        /// </summary>
        private DataProcessing_Hand dp_h;//手部传感器数据处理类
        /// <summary>
        /// The constructors turn any value other than 0 or 1 into 1; ChangeCYMode passes its
        /// argument to dp_h as given.
        /// </summary>
        private byte CyMode;//1为无线模式，0为有线模式
        /// <summary>
        /// Chosen in the constructors by comparing the x and y spread between nodes 6 and 4, and
        /// passed to dp_h.
        /// </summary>
        private byte initialModel;//手掌所处的初始平面状态：0表示Xoy平面，1表示Yoz平面，新版PCBA消去
        /// <summary>
        /// Also passed to SerialPortClass_Hand each time LinkInitial builds a new port object.
        /// </summary>
        private byte HarOrHal;
        //右手为0，左手为1

        private double[] pro_fi2fi1;
        //有线模式下磁强计与IMU之间的比例系数

        private double[][] Initial_nodesPosition;
        //初始状态下的虚拟节点数据[个数][坐标轴]，地理坐标系
        private float[][] Initial_nodesPosition_unity;
        //初始状态下的虚拟节点数据[个数][坐标轴]，Unity坐标系

        private double[][] nodesPosition;
        //各节点的绝对位置数据,单位为m
        private double[][] endNodesPosition;
        //指尖位置

        private double[][] nodesQuaternion;
        //各节点的绝对角度数据,四元数，最左边元素为实部,归一化时需注意

        private byte[] magic_sensor;
        //磁强计数据
        private byte[] AbnormalState;
        //磁场异常状态显示：0正常状态;1-5正常状态下磁力较小;6-10正常状态下磁力较大;11有磁力异常（大于范围）状态;255刚掉线状态
        //数值10只会缓变到0为正常状态显示，反之则会缓变到11为磁力异常（大于范围）状态显示
        //从11跳转到0，很可能为95%模式下掉线置0

        private double batteryPower;//手套电池电量
        /// <summary>
        /// Counts consecutive ready frames whose batteryPower is exactly 0; SendMotion resets it to
        /// 0 on a nonzero reading or when it reaches 10.
        /// </summary>
        private byte batteryPowerZeroNumber;

        /*******动作捕获归位*******/
        private bool backToOriginPosition;

        /*****动作捕获时手掌校准部分*****/
        private bool isCalibrationStart;//检测是否开始校准
        /// <summary>
        /// Stored by CalibrationStart, but not used until the raw-data check finishes and
        /// CalibrationRawDataJudgeOn2End calls CalibrationStart_real with it.
        /// </summary>
        private byte theCalibrationMode;//校准模式

        /// <summary>
        /// Frame counter, not a flag: 0 means idle, FastCalibration sets it to 1, and
        /// fastCalibration increments it on every accepted frame until the threshold resets it to
        /// 0.
        /// </summary>
        private byte isFastCalibrationStart;//检测是否快速校准

        //判断手套是否在规定时间内完成指定动作
        private bool isCalibrationRawDataJudge;//检测是否启动
        /// <summary>
        /// Value returned by dp_h for the raw-data check; the check ends when it equals exactly 1,
        /// and CalibrationState reports 0.7 times it.
        /// </summary>
        private double calibrationRawDataJudgeProgress;//检测进度

        /***校准磁强计零偏****/
        private bool isMagCorrectStart;

        /***数据采集存储在本地***/
        private RecordMotionData record;//记录类
        /// <summary>
        /// Runs recordToFile; like sendThread it is stopped by clearing its flag and waiting rather
        /// than by joining.
        /// </summary>
        private Thread recordThread;//记录线程
        //记录数据
        private double[][] nodesQuaternion_record;
        /// <summary>
        /// Holds a single entry, the root node's position (index 0), wrapped as a one-element
        /// jagged array.
        /// </summary>
        private double[][] nodesPosition_record;
        /// <summary>
        /// Single-slot hand-off between dataTransferForRecord (sets it) and recordToFile (clears it
        /// after writing), so frames that arrive while a write is pending are not recorded.
        /// </summary>
        private bool isRecordDataOk;
        private bool isRecordThreadOk;
        /// <summary>
        /// True from a successful RecordStart until RecordEnd; CloseForBreak, LinkInitial and
        /// DisConnect use it to decide whether to end recording.
        /// </summary>
        private bool recordStart;

        /***Unity部分****/
        private GameObject[] handNodes;//手部模型节点
        /// <summary>
        /// Captured once from the model; every update multiplies the live rotation in front of
        /// these.
        /// </summary>
        private Quaternion[] Initial_ModelQuaternion;//初始状态下模型四元数
        /// <summary>
        /// Keeps the first captured rotations even if the capture routine runs again.
        /// </summary>
        private bool isGetInitialQuaternion;//检测是否已获取模型的初始状态四元数
        /// <summary>
        /// Only the GameObject constructor sets this to true; an instance built from plain
        /// positions keeps the default false, has no handNodes, and all UpdateModelState overloads
        /// return at once.
        /// </summary>
        private bool isCanUpdateModelState;
        /// <summary>
        /// Hand-off flag between dataTransfer2 (fills the _use arrays and sets it) and
        /// UpdateModelState (applies them and clears it).
        /// </summary>
        private bool isMotionOk2;
        /// <summary>
        /// Snapshot read by UpdateModelState; it is refreshed only while isMotionOk2 is false, so
        /// the working arrays below can change without touching an update in progress.
        /// </summary>
        private float[][] nodesQuaternion_unity_use;
        private float[][] nodesPosition_unity_use;
        /// <summary>
        /// Working arrays rewritten by ChangeMotionData2Unity on every successfully parsed frame.
        /// </summary>
        private float[][] nodesPosition_unity;
        private float[][] nodesQuaternion_unity;

        /// <summary>
        /// One static instance shared by the static Euler helpers below, so they work without a
        /// HandMocapForUnity object.
        /// </summary>
        private static QuaternionAlgorithm qa = new QuaternionAlgorithm();

        /// <summary>
        /// 判断是否连接
        /// </summary>
        public bool IsConnect { get { return isConnect; } }
        /// <summary>
        /// 动作传感器工作频率＝动作传感器数据采样频率/滤波频率
        /// </summary>
        public int Frequency { get { return (int)fs; } }
        /// <summary>
        /// 返回传感器电池电量，若为0则表示电量未知
        /// </summary>
        public double BatteryPower { get { return batteryPower; } }
        /// <summary>
        /// 返回初始状态下的虚拟节点数据（数组长度为16，0坐标为Root节点的位置坐标），地理坐标系，角度
        /// </summary>
        public double[][] Initial_NodesPosition { get { return myFunc.Clone(Initial_nodesPosition); } }
        /// <summary>
        /// 返回初始状态下的虚拟节点数据（数组长度为16，0坐标为Root节点的位置坐标），Unity坐标系，角度
        /// </summary>
        public float[][] Initial_NodesPosition_Unity { get { return myFunc.Clone(Initial_nodesPosition_unity); } }

        //动作捕获

        /// <summary>
        /// HandMocapForUnity构造函数，即实现与Unity之间的交互前要先创建HandMocapForUnity类
        /// </summary>
        /// <param name="initial_singleHand">初始单个手部模型节点数组（长度为16，0坐标为Root节点,Unity坐标系）</param>
        /// <param name="cyMode">动作捕获手掌校准模式：0为有线模式，1为无限模式</param>
        /// <param name="pro_f02f01">动作捕获调用FastCalibration（快速校准）函数时，陀螺仪一阶滤波系数,默认0.858</param>
        /// <param name="pro_f12f11">动作捕获调用FastCalibration（快速校准）函数时，陀螺仪二阶滤波系数,默认0.882</param>
        public HandMocapForUnity(GameObject[] initial_singleHand,
                                 byte cyMode = 0,
                            double pro_f02f01 = 0.858, double pro_f12f11 = 0.882)
        {
            //检测输入手部模型节点长度，若为16，则可运行
            try
            {
                // A null array throws inside the try, and the catch-all also catches the mismatch
                // exception thrown just below, so every failure here reaches the caller as the
                // single "no valid nodes" exception.
                if (initial_singleHand.Length != par.nodes_model)
                {
                    throw new Exception("模型节点数不匹配！");
                }
            }
            catch
            {
                throw new Exception("未输入有效模型节点！");
            }

            //判断cyMode是否输入正确，若不正确采用无线模式
            if (0 != cyMode && 1 != cyMode)
            {
                // Any value other than 0 or 1 falls back to 1.
                cyMode = 1;
            }

            //虚拟点个数
            byte VISUALNODE = 5;

            //动捕部分

            //传感器工作模式
            this.CyMode = cyMode;

            //无线模式下获取磁强计系数
            pro_fi2fi1 = new double[] { pro_f02f01, pro_f12f11, pro_f12f11, pro_f12f11, pro_f12f11 };

            //动捕部分---------------------------------------------------------------------------------

            //各节点的绝对位置数据和角度数据
            nodesPosition = new double[par.nodes_model][];
            // Five slots, the count of virtual nodes; the inner arrays start as null, and these
            // arrays are passed by ref to dp_h.ObtainMotionData on every motion frame.
            endNodesPosition = new double[VISUALNODE][];

            nodesQuaternion = new double[par.nodes_model][];
            // Sized by the sensor count, which is a separate constant from the model node count
            // used above.
            magic_sensor = new byte[par.nodes_sensor];

            //动捕unity部分---------------------------------------------------------
            nodesPosition_unity = new float[par.nodes_model][];//各节点的绝对位置数据和角度数据，Unity坐标系
            // Filled per frame by ChangeMotionData2Unity; the inner arrays are null until the
            // first successful frame.
            nodesQuaternion_unity = new float[par.nodes_model][];

            //传递手部模型节点
            handNodes = new GameObject[par.nodes_model];

            //手部模型初始状态下的节点数据
            handNodes = initial_singleHand;
            // Has to run after handNodes is assigned: it resets the model to its captured
            // rotations, then reads node positions into Initial_nodesPosition, which the
            // palm-plane test below depends on.
            GetInitialNodesQuaternionAndPosition();//获取最初模型的姿态及位置信息，更新姿态归一化参数
           
            //动捕部分---------------------------------------------------------------------------------

            //检测手掌平面模式
            double x1 = Math.Abs(Initial_nodesPosition[6][0] - Initial_nodesPosition[4][0]);
            // x1 and y1 are the absolute spreads between nodes 6 and 4 on the first two geographic
            // axes; for example node 4 at (0.00, 0.02) and node 6 at (0.01, 0.09) give x1 = 0.01
            // and y1 = 0.07, so initialModel becomes 0.
            double y1 = Math.Abs(Initial_nodesPosition[6][1] - Initial_nodesPosition[4][1]);

            // Handedness is then read from whether node 6 lies above or below node 7 on the first
            // axis, and the comparison flips between the two plane modes.
            if (x1 < y1)//x轴方向变化小，y轴方向变化大，手掌处于Yoz平面内
            {
                initialModel = 0;
                //右手和左手地理坐标系节点5,6和7的安装差异
                if (Initial_nodesPosition[6][0] > Initial_nodesPosition[7][0])
                {
                    // In plane mode 0, node 6 having the larger first coordinate than node 7 gives
                    // HarOrHal 1, which the field's notes call the left hand.
                    HarOrHal = 1;
                }
                else
                {
                    HarOrHal = 0;
                }
            }
            else//x轴方向变化小，y轴方向变化大，手掌处于Xoz平面内
            {
                // Equal spreads also land here, so a tie picks mode 1.
                initialModel = 1;
                //右手和左手地理坐标系节点5,6和7的安装差异
                if (Initial_nodesPosition[6][0] < Initial_nodesPosition[7][0])
                {
                    // Reversed comparison for mode 1: node 6 with the smaller first coordinate
                    // gives HarOrHal 1.
                    HarOrHal = 1;
                }
                else
                {
                    HarOrHal = 0;
                }
            }
            // fs is still the default 72 here; Connect and ChangeFrequency push the real rate
            // later through dp_h.SetFrequency.
            dp_h = new DataProcessing_Hand(Initial_nodesPosition, pro_fi2fi1, HarOrHal, initialModel, fs, CyMode);

            //实例化数据事件
            motionEvent = new EventClass1();
            // Both events exist before any connection, so handlers can be attached right after
            // construction.
            noSignalEvent = new EventClass();
            //实例化动作数据
            hd = new handData();
            //设定线程
            isCanUpdateModelState = true;
        }

        /// <summary>
        /// HandMocapForUnity构造函数，即实现与Unity之间的交互前要先创建HandMocapForUnity类
        /// </summary>
        /// <param name="initial_singleHandPosition_Unity">初始单个手部模型节点数组（长度为16，0坐标为Root节点,Unity坐标系，单位为m）</param>
        /// <param name="cyMode">动作捕获手掌校准模式：0为有线模式，1为无限模式</param>
        /// <param name="pro_f02f01">动作捕获调用FastCalibration（快速校准）函数时，陀螺仪一阶滤波系数,默认0.858</param>
        /// <param name="pro_f12f11">动作捕获调用FastCalibration（快速校准）函数时，陀螺仪二阶滤波系数,默认0.882</param>
        public HandMocapForUnity(float[][] initial_singleHandPosition_Unity,
                                 byte cyMode = 0,
                            double pro_f02f01 = 0.858, double pro_f12f11 = 0.882)
        {
            //检测输入手部模型节点长度，若为16，则可运行
            try
            {
                // Same catch-all as the GameObject constructor: a null array and a length mismatch
                // both reach the caller as the "no valid data" exception.
                if (initial_singleHandPosition_Unity.Length != par.nodes_model)
                {
                    throw new Exception("数据长度不匹配！");
                }
            }
            catch
            {
                throw new Exception("未输入有效数据！");
            }

            //判断cyMode是否输入正确，若不正确采用无线模式
            if (0 != cyMode && 1 != cyMode)
            {
                // Any value other than 0 or 1 falls back to 1.
                cyMode = 1;
            }

            //虚拟点个数
            byte VISUALNODE = 5;

            //动捕部分

            //传感器工作模式
            this.CyMode = cyMode;

            //无线模式下获取磁强计系数
            pro_fi2fi1 = new double[] { pro_f02f01, pro_f12f11, pro_f12f11, pro_f12f11, pro_f12f11 };

            //动捕部分---------------------------------------------------------------------------------

            //各节点的绝对位置数据和角度数据
            nodesPosition = new double[par.nodes_model][];
            // Five slots, the count of virtual nodes; the inner arrays are left null here.
            endNodesPosition = new double[VISUALNODE][];

            nodesQuaternion = new double[par.nodes_model][];
            // Sized by the sensor count, not by the model node count.
            magic_sensor = new byte[par.nodes_sensor];

            //动捕unity部分---------------------------------------------------------
            nodesPosition_unity = new float[par.nodes_model][];//各节点的绝对位置数据和角度数据，Unity坐标系
            // handNodes is never set in this constructor, so this instance only produces data for
            // the events and cannot drive a model.
            nodesQuaternion_unity = new float[par.nodes_model][];

            //传递手部模型节点数据
            Initial_nodesPosition_unity = myFunc.Clone(initial_singleHandPosition_Unity);

            //初始状态下的虚拟节点数据
            //unity坐标系转换为地理坐标系
            Initial_nodesPosition = new double[par.nodes_model][];
            // Each Unity-space position is converted to geographic axes, because the palm-plane
            // and handedness tests below and dp_h work in geographic coordinates.
            for (byte i = 0; i < par.nodes_model; ++i)
            {
                // Each row of the input must hold a valid coordinate; an inner array that
                // AxisChange cannot convert throws here, outside the length check above.
                Initial_nodesPosition[i] = AxisChange.CoordinateUnity2Geography(Initial_nodesPosition_unity[i]);
            }
            //检测手掌平面模式
            double x1 = Math.Abs(Initial_nodesPosition[6][0] - Initial_nodesPosition[4][0]);
            // Same spread test as the other constructor: for example x1 = 0.01 and y1 = 0.07
            // select initialModel 0, and equal spreads select 1.
            double y1 = Math.Abs(Initial_nodesPosition[6][1] - Initial_nodesPosition[4][1]);

            // Handedness follows from node 6 against node 7 on the first axis, with the comparison
            // reversed between the two modes.
            if (x1 < y1)//x轴方向变化小，y轴方向变化大，手掌处于Yoz平面内
            {
                initialModel = 0;
                //右手和左手地理坐标系节点5,6和7的安装差异
                if (Initial_nodesPosition[6][0] > Initial_nodesPosition[7][0])
                {
                    // Mode 0 with node 6 having the larger first coordinate gives HarOrHal 1.
                    HarOrHal = 1;
                }
                else
                {
                    HarOrHal = 0;
                }
            }
            else//x轴方向变化小，y轴方向变化大，手掌处于Xoz平面内
            {
                // Equal spreads also fall into this branch.
                initialModel = 1;
                //右手和左手地理坐标系节点5,6和7的安装差异
                if (Initial_nodesPosition[6][0] < Initial_nodesPosition[7][0])
                {
                    // Mode 1 uses the opposite comparison: node 6 with the smaller first
                    // coordinate gives HarOrHal 1.
                    HarOrHal = 1;
                }
                else
                {
                    HarOrHal = 0;
                }
            }
            // Built with the default fs of 72; the real rate is set on connect.
            dp_h = new DataProcessing_Hand(Initial_nodesPosition, pro_fi2fi1, HarOrHal, initialModel, fs, CyMode);

            //实例化数据事件
            motionEvent = new EventClass1();
            // isCanUpdateModelState is not set in this constructor, so it stays false.
            noSignalEvent = new EventClass();
            //实例化动作数据
            hd = new handData();
        }

        //开启线程
        private void StartThread()
        {
            //终止线程
            isSendThreadOk = false;

            //关闭线程
            if (sendThread != null)
            {
                // Any earlier send thread is aborted and dropped before a new one is created.
                sendThread.Abort();//关闭线程
                sendThread = null;
            }

            //开启线程
            sendThread = new Thread(SendMotion);
            // A background thread does not keep the process alive if the caller exits while
            // capture is still running.
            sendThread.IsBackground = true;//设置采样线程类型，断开动捕时可中断线程
            // Must be set before Start, or the loop condition in SendMotion would fail at once and
            // the thread would exit.
            isSendThreadOk = true;
            sendThread.Start();
        }

        //关闭线程
        private void CloseThread()
        {
            // Stops the loop cooperatively; the 50 ms sleep gives SendMotion, which sleeps 1 ms
            // per pass, time to see the flag, but nothing waits for the thread to end.
            isSendThreadOk = false;//关闭线程
            Thread.Sleep(50);//在没有中断采样线程情况下，等待采样结束
        }

        //串口数据解析
        private void DataAnalysisHandler()
        {
            //获取串口数据

            frameNumber = port.FrameNumber;//帧数

            // Frame data, count and no-data flag are taken from the port first; everything below
            // works on recvBytes.
            recvBytes = myFunc.Clone(port.BytesData);
            noDataRead = port.NoDataRead;

            //数据处理中 不可用
            //数据处理无结果 不可用
            //数据无效 不可用
            if (recvBytes == null)
            {
                // A null or short frame ends the handler here, so fast calibration, the raw-data
                // check and magnetometer correction also miss that frame.
                return;
            }
            if (recvBytes.Length < 60)
            {
                return;
            }

            // Byte 6 holds the frame's command code; only 0x84 frames go through motion parsing,
            // while 0x86 frames feed the calibration and magnetometer steps further down.
            if (recvBytes[6] == 0x84)//发送指令码，判断是否为动作数据码
            {
                //动作捕获归位
                if (backToOriginPosition)
                {
                    // The request flag is cleared before the reset, so one BackToOrigin call
                    // resets the nodes once, on the next motion frame.
                    backToOriginPosition = false;

                    //归位动作捕获所有节点于初始状态（动作捕获）
                    //登录构造函数后执行
                    dp_h.PositionBackToOrigin();
                }

                //动作捕获部分
                if (dp_h.ObtainMotionData(frameNumber, recvBytes, ref nodesPosition, ref endNodesPosition, ref nodesQuaternion, ref magic_sensor,
                                            ref batteryPower, ref AbnormalState))//处理成功
                {
                    //坐标系转换 传递数据并调用事件
                    ChangeMotionData2Unity();

                    #region Unity坐标系 数据 传递
                    //传递定义数据
                    dataTransfer1();

                    //传递用于模型数据
                    dataTransfer2();
                    #endregion

                    //记录信息
                    dataTransferForRecord();
                }
            }

            //快速校准
            if (isFastCalibrationStart > 0)
            {
                //检测是否已经停止发送指令码,15帧后执行
                fastCalibration();
            }

            //判断手套是否在规定时间内完成指定动作
            if (isCalibrationRawDataJudge && recvBytes[6] == 0x86)//72帧情况下16个传感器 4-20帧
            {
                // Raw-data checking only uses 0x86 frames, which CalibrationRawDataJudgeStart
                // asked the glove for.
                CalibrationRawDataJudgeOn2End(recvBytes);
            }

            // Magnetometer correction also consumes 0x86 frames; MagCorrectStart switched the
            // glove to them.
            if (isMagCorrectStart && recvBytes[6] == 0x86)
            {
                dp_h.MagCorrectOn(recvBytes);
            }
        }

        #region 动捕部分

        //发送线程
        private void SendMotion()
        {
            // Polls every millisecond and does work only when the serial handler has filled hd.
            while (isConnect && isSendThreadOk)//线程开始
            {
                Thread.Sleep(1);
                if (isMotionOk1)//动作数据准备完毕
                {
                    // Ten ready frames in a row with battery 0 count as lost data; for example
                    // five zeros and then a nonzero reading reset the counter, while a tenth zero
                    // resets it and sets noDataRead_use.
                    if (batteryPower == 0)
                    {
                        batteryPowerZeroNumber++;
                        if (batteryPowerZeroNumber == 10)
                        {
                            batteryPowerZeroNumber = 0;
                            noDataRead_use = true;
                        }
                    }
                    else
                    {
                        batteryPowerZeroNumber = 0;
                    }
                    //若无动作数据
                    if (noDataRead_use)
                    {
                        // On data loss the magnetometer values sent with the last event are zeroed
                        // first.
                        myFunc.setZero(hd.Magic);//磁强计数据归零

                        //执行关闭相关内容
                        CloseForBreak();

                        // CloseForBreak has just cleared isConnect, so the final event reports the
                        // glove as disconnected.
                        hd.IsConnect = isConnect;//数据连接状态
                    }

                    //数据事件
                    motionEvent.CallThisEvent(hd);
                    // motionEvent always fires before noSignalEvent; CloseForBreak cleared
                    // isSendThreadOk, so this is the loop's last pass.
                    if (noDataRead_use)
                    {
                        noSignalEvent.CallThisEvent();
                    }
                    //End数据事件

                    isMotionOk1 = false;//数据准备完毕，标记状态改变
                }
            }
        }

        //sendThread中数据传送
        private void dataTransfer1()
        {
            //确定数据传送完毕
            if (!isMotionOk1)
            {
                // noDataRead is latched only when the slot is free, so a no-data report on a
                // dropped frame is lost with that frame.
                noDataRead_use = noDataRead;

                // Every array goes through myFunc.Clone before it is stored in hd, which the send
                // thread then reads.
                hd.IsConnect = isConnect;//连接状态
                hd.BatteryPower = batteryPower;//电池电量
                hd.NodesPosition = myFunc.Clone(nodesPosition);//各节点的绝对位置数据,m
                hd.NodesQuaternion = myFunc.Clone(nodesQuaternion);//各节点的绝对角度数据，元组数，最左边元素为实部,归一化时需注意
                hd.Magic = myFunc.Clone(magic_sensor);//磁强计数据
                hd.AbnormalState = myFunc.Clone(AbnormalState);
                hd.NodesPosition_Unity = myFunc.Clone(nodesPosition_unity);//各节点的绝对位置数据,m
                hd.NodesQuaternion_Unity = myFunc.Clone(nodesQuaternion_unity);//各节点的绝对角度数据，元组数，最左边元素为实部,归一化时需注意

                // From here until SendMotion clears it, dataTransfer1 leaves hd untouched.
                isMotionOk1 = true;//置准备标记
            }
        }

        //sendThread 停止报错，停止发送命令码，关串口
        private void CloseForBreak()
        {
            // Runs on the send thread itself; all exceptions are swallowed, so a failed close
            // still leaves isConnect false.
            try
            {
                isSendThreadOk = false;//关闭线程
                // isConnect is cleared before the cleanup calls below, so CalibrationCancel and
                // MagCorrectQuit return before sending commands to the port that is closed and
                // nulled here.
                isConnect = false;

                if (port != null)
                {
                    bool isSend = false;//检测是否要求关闭成功
                    // Sends 0x7F without checking whether it went through.
                    port.SendCommand(0x7F, ref isSend);//关闭动作,有无此命令无影响
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    // The port is dropped; Connect has to build a new one through LinkInitial.
                    port = null;
                }

                //退出记录
                if (recordStart)
                {
                    // RecordEnd stops the record thread and waits 50 ms, on the send thread.
                    RecordEnd();
                }

                //退出校准
                CalibrationCancel();

                //退出校准磁强计零偏
                MagCorrectQuit();
            }
            catch
            {

            }
        }

        //串口初始化
        private void LinkInitial()
        {
            try
            {
                // isConnect and isSendThreadOk are cleared first so the worker loops stop and the
                // exit helpers below skip sending commands.
                isConnect = false;

                isSendThreadOk = false;//关闭线程

                if (port != null)
                {
                    // Unlike DisConnect, no 0x7F is sent here before the port closes.
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    port = null;
                }

                // Waits 50 ms for SendMotion to see the cleared flag.
                CloseThread();//关闭线程

                //退出记录
                if (recordStart)
                {
                    RecordEnd();
                }

                //退出校准
                CalibrationCancel();

                //退出校准磁强计零偏
                MagCorrectQuit();

            }
            catch
            {

            }

            // Outside the try, so an exception from the port constructor reaches the caller's own
            // catch in Connect; the new port is not opened yet.
            port = new SerialPortClass_Hand(HarOrHal);//重新打开端口

        }

        /// <summary>
        /// 连接节点,包括所有串口
        /// </summary>
        /// <returns>bool</returns>
        public bool Connect()
        {
            try
            {
                // Tears down any earlier session and leaves a fresh, unopened port.
                LinkInitial();//串口初始化

                string[] allPort;
                // Candidate ports are tried in the order this array returns them.
                allPort = port.GetPortNames();
                for (int i = 0; i < allPort.Length; ++i)
                {
                    // Names longer than four characters get a device prefix: "COM12" becomes
                    // "//./COM12", while "COM3" is left as it is.
                    if (allPort[i].Length > 4)//为了兼容蓝牙4及蓝牙5的虚拟串口
                    {
                        allPort[i] = "//./" + allPort[i];//串端口名大于4个字符
                    }

                    //检测端口是否存在
                    if (!port.OpenPort(allPort[i], par.BaudRate))//端口不能打开
                    {
                        continue;
                    }

                    //端口打开则进行通信
                    byte linkState = port.SendCommand_BTConnect();
                    // 0xFF and 0x00 both mean the link check failed, and the next port is tried.
                    if (linkState == 0xFF || linkState == 0x00)//485或通信故障
                    {
                        port.ClosePort();
                        continue;
                    }

                    //读取到传感器信息
                    bool isSend = false;
                    // Reply to command 0x80; without a confirmed send the port is closed and
                    // skipped.
                    byte[] sensorInfo = port.SendCommand(0x80, ref isSend);
                    if (!isSend)
                    {
                        port.ClosePort();
                        continue;
                    }

                    //校验传感器数据
                    if (sensorInfo[10] == 0x3C//60
                        || sensorInfo[10] == 0x48//72
                        || sensorInfo[10] == 0x50//80
                        || sensorInfo[10] == 0x60//96
                        || sensorInfo[10] == 0x78)//120
                    {
                        // Byte 10 of the reply is used as the rate only when it is one of the five
                        // listed values; otherwise fs keeps its earlier value and dp_h is not
                        // updated.
                        fs = (double)sensorInfo[10];
                        dp_h.SetFrequency(fs);
                    }
                    var id = myFunc.byte2ascii(sensorInfo, 10, 11);//手套的信息

                    //允许实时动作捕获
                    port.SendCommand(0x84, ref isSend);

                    // Both hand-off flags are cleared so leftovers from an earlier session do not
                    // block the first frames.
                    isMotionOk1 = false;
                    isMotionOk2 = false;
                    // Set before StartThread because the SendMotion loop exits at once if
                    // isConnect is false.
                    isConnect = true;//表示已连接
                    StartThread();//开启数据接收及显示线程
                    // The frame handler is attached after the thread starts, so the sending side
                    // is already running when frames begin to arrive.
                    port.portEvent.LoadEvent(DataAnalysisHandler);//添加处理串口数据的事件
                    // Stops at the first port that completes the whole handshake.
                    break;
                }

                // Reached with no port accepted; the unopened or last-closed port object is
                // cleared and released.
                if (!isConnect)//未找到节点端口
                {
                    isConnect = false;
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    port = null;
                }
            }
            catch
            {
                // Any exception during the scan leaves the instance disconnected, with the port
                // released if one existed.
                isConnect = false;

                isSendThreadOk = false;//关闭线程

                if (port != null)
                {
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    port = null;
                }
            }

            return isConnect;
        }

        /// <summary>
        /// 与动捕设备端口断开连接
        /// </summary>
        /// <returns>bool</returns>
        public bool DisConnect()
        {
            try
            {
                
                // Stops the send loop before the port goes away.
                isSendThreadOk = false;//关闭线程

                if (port != null)
                {
                    // 0x7F is sent only if the session was connected; in every case the port is
                    // then closed and set to null.
                    if (isConnect)
                    {
                        isConnect = false;
                        bool isSend = false;//检测是否要求关闭成功
                        port.SendCommand(0x7F, ref isSend);//关闭动作
                    }
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    port = null;
                }

                isConnect = false;//标记连接失败

                // Waits 50 ms for SendMotion to leave its loop.
                CloseThread();//关闭线程

                //退出记录
                if (recordStart)
                {
                    RecordEnd();
                }

                //退出校准
                CalibrationCancel();

                //退出校准磁强计零偏
                MagCorrectQuit();
            }
            catch
            {
                // Returns false only when an exception was thrown; disconnecting an instance that
                // was never connected returns true.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 连接节点,指定连接端口
        /// </summary>
        /// <param name="portName">端口名</param>
        /// <returns>bool</returns>
        public bool Connect(string portName)
        {
            try
            {
                // Same reset as in the scanning overload, giving a fresh, unopened port.
                LinkInitial();//串口初始化

                // Names longer than four characters get the same "//./" prefix as in the scan.
                if (portName.Length > 4)//为了兼容蓝牙4及蓝牙5的虚拟串口
                {
                    portName = "//./" + portName;//串端口名大于4个字符
                }

                //检测端口是否存在
                if (port.OpenPort(portName, par.BaudRate))//端口可以打开
                {
                    //检测蓝牙连接
                    byte linkState = port.SendCommand_BTConnect();
                    // A failed link check returns false at once after closing the port, without
                    // reaching the cleanup further down.
                    if (linkState == 0xFF || linkState == 0x00)//485或通信故障
                    {
                        port.ClosePort();
                        return false;
                    }

                    //读取到传感器信息
                    bool isSend = false;
                    byte[] sensorInfo = port.SendCommand(0x80, ref isSend);
                    // An unconfirmed 0x80 request closes the port and returns false.
                    if (!isSend)
                    {
                        port.ClosePort();
                        return false;
                    }

                    //校验传感器数据
                    if (sensorInfo[10] == 0x3C//60
                        || sensorInfo[10] == 0x48//72
                        || sensorInfo[10] == 0x50//80
                        || sensorInfo[10] == 0x60//96
                        || sensorInfo[10] == 0x78)//120
                    {
                        // Only the five listed rates are accepted from byte 10; any other value
                        // keeps the earlier fs.
                        fs = (double)sensorInfo[10];
                        dp_h.SetFrequency(fs);
                    }

                    //允许实时动作捕获
                    port.SendCommand(0x84, ref isSend);

                    isMotionOk1 = false;
                    isMotionOk2 = false;
                    // Set before StartThread so the SendMotion loop does not exit at once.
                    isConnect = true;//表示已连接
                    StartThread();//开启数据接收及显示线程
                    port.portEvent.LoadEvent(DataAnalysisHandler);//添加处理串口数据的事件
                }

                // Reached when the named port could not be opened; the port object is released.
                if (!isConnect)//未找到节点端口
                {
                    isConnect = false;
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    port = null;
                }
            }
            catch
            {
                // Any exception leaves the instance disconnected, with the port released.
                isConnect = false;

                isSendThreadOk = false;//关闭线程

                if (port != null)
                {
                    port.portEvent.ClearEvent();//清除事件
                    port.ClosePort();//关闭串口
                    port = null;
                }
            }

            return isConnect;
        }

        /// <summary>
        /// 开启动捕过程中手掌自校正模式
        /// </summary>
        /// <param name="calibrationMode">
        /// 校准模式选择：0为手掌水平静止校准;1为手掌水平且垂直于水平面静止校准</param>
        /// <returns>bool</returns>
        public bool CalibrationStart(byte calibrationMode = 0)
        {
            // Calibration has two phases: a raw-data check on 0x86 frames first, then the real
            // calibration started from CalibrationRawDataJudgeOn2End.
            if (!isConnect)//未连接串口
            {
                return false;
            }

            // The mode is stored for the second phase and not passed on here.
            theCalibrationMode = calibrationMode;
            isCalibrationStart = false;

            // The result of this call is ignored, so true here only means the glove was connected.
            CalibrationRawDataJudgeStart();//启动校正前判断
            return true;
        }

        /// <summary>
        /// 返回动捕过程中手掌自校准进度
        /// </summary>
        /// <returns>double[]</returns>
        public double[] CalibrationState()
        {
            // Combines both phases into one scale: the raw-data check fills 0 to 0.7 and the real
            // calibration fills 0.7 to 1.0; with neither phase active the result is [0, 0].
            double[] state = new double[2];//手掌自校准模式当前状态.若为数值3，则表示当前校准模式重置，手套需要重新静置。
                                         //检测手套静止判断开始
            if (isCalibrationRawDataJudge)
            {
                state[0] = 1;
                // For example, check progress 0.5 gives [1, 0.35].
                state[1] = 0.7 * calibrationRawDataJudgeProgress;
            }
            else//手套静止判断结束
            {
                //开始校准初始化
                if (isCalibrationStart)
                {
                    // For example, a real state of [1, 0.4] becomes [1, 0.7 + 0.12] = [1, 0.82]; a
                    // state of 2 passes through with its second value unchanged.
                    state = CalibrationState_real();
                    if (state[0] == 1)
                    {
                        state[1] = 0.7 + state[1] * 0.3;
                    }

                    //返回结果-若为数值0，则表示用户手套未静止，校准重置，手套需要重新静置。
                    //返回结果-若为数值1，则表示传感器已静置，开始校准。
                    //返回结果-若为数值2，则表示校准完成。
                    if (state[0] == 0)
                    {
                        // A reset report (0) is shown as the start of phase two, [1, 0.7]; this
                        // also covers a lost connection, because CalibrationState_real then
                        // returns [0, 0].
                        state[0] = 1;//重新启动校正
                        state[1] = 0.7;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// 退出动捕过程中关节自校准模式
        /// </summary>
        public void CalibrationQuit()
        {
            // Same steps as CalibrationCancel; each stops the raw-data check, sends 0x84 if
            // connected, and then stops dp_h calibration.
            CalibrationRawDataJudgeQuit();//增加指令码关闭8帧位置功能，正常退出
            CalibrationQuit_real();//退出自校准
        }

        /// <summary>
        /// 取消动捕过程中关节自校准模式
        /// </summary>
        public void CalibrationCancel()
        {
            // Also called during disconnect, when isConnect is already false and no command is
            // sent.
            CalibrationRawDataJudgeQuit();//增加指令码关闭8帧位置功能，非正常退出
            CalibrationQuit_real();//退出自校准
        }

        //开启动捕过程中关节自校准模式
        private bool CalibrationStart_real(byte calibrationMode = 0)
        {
            if (!isConnect)//未连接串口
            {
                return false;
            }
            // dp_h starts calibrating, and progress is then read back through
            // CalibrationState_real.
            dp_h.CalibrationStart(calibrationMode);
            isCalibrationStart = true;
            return true;
        }

        //退出动捕过程中手掌自校准模式
        private void CalibrationQuit_real()
        {
            // Runs whether or not calibration was active.
            dp_h.CalibrationQuit();
            isCalibrationStart = false;
        }

        //返回动捕过程中手掌自校准进度
        private double[] CalibrationState_real()
        {
            // Returns a new [0, 0] in this case, which CalibrationState reports as phase-two
            // start.
            if (!isConnect || !isCalibrationStart)//未连接串口或校准未开始
            {
                return new double[2];
            }
            return myFunc.Clone(dp_h.CalibrationProgress);
        }

        /// <summary>
        /// 设置动捕中手掌自校准运动动作的幅度大小
        /// </summary>
        /// <param name="degree">用户实际手掌掌心的足够的运动幅度，角度</param>
        /// <returns>bool</returns>
        public bool SetCalibrationMotionDegree(float degree)
        {
            // Forwarded straight to dp_h; the result comes from there.
            return dp_h.SetCalibrationMotionDegree(degree);
        }

        /// <summary>
        /// 动捕中手掌快速校正
        /// </summary>
        public void FastCalibration()
        {
            // Sends 0x96 and sets the counter to 1; the calibration itself runs later in
            // fastCalibration, once enough frames have arrived.
            if (!isConnect)//未连接串口
            {
                return;
            }
            //关闭发送动捕模式码
            port.SendCommand(0x96);

            //开启快速校准标记
            isFastCalibrationStart = 1;
        }

        //传感器快速校正
        private void fastCalibration()
        {
            if (isFastCalibrationStart > 0)
            {
                // Counts every frame that passes the null and 60-byte checks, whatever its command
                // code.
                isFastCalibrationStart++;

                // Threshold is 15 + 15 * (int)((fs - 60) / 60): 60, 72, 80 and 96 Hz give 15, and
                // 120 Hz gives 30. Because the counter starts at 1 and increments before the test,
                // at 72 Hz dp_h.FastCalibration runs on the 14th frame.
                if (isFastCalibrationStart == 15 + 15 * (int)((fs - 60) / 60))//结束
                {
                    isFastCalibrationStart = 0;
                    // The counter is back at 0, so the handler stops calling this until
                    // FastCalibration is called again.
                    dp_h.FastCalibration();
                }
            }
        }

        //启动动捕过程中校准初始环境校准
        private bool CalibrationRawDataJudgeStart()
        {
            if (!isConnect)//未连接串口
            {
                return false;
            }

            // Progress starts at 0 and the check stays off unless the 0x86 request is confirmed.
            isCalibrationRawDataJudge = false;
            calibrationRawDataJudgeProgress = 0;

            //开启输出指令码
            bool isSend = false;
            // Asks the glove for 0x86 frames, which DataAnalysisHandler passes to
            // CalibrationRawDataJudgeOn2End.
            port.SendCommand(0x86, ref isSend);
            if (isSend)
            {
                // dp_h is prepared before the flag is set, so the first 0x86 frame finds it ready.
                dp_h.CalibrationRawDataJudgeStart();
                //开启良好环境判断
                isCalibrationRawDataJudge = true;
            }

            // Mirrors whether 0x86 was confirmed.
            return isSend;
        }

        //退出动捕过程中校准
        private bool CalibrationRawDataJudgeQuit()
        {
            // dp_h is reset whether or not connected; the return value only reports whether a
            // command could be attempted.
            isCalibrationRawDataJudge = false;
            dp_h.CalibrationRawDataJudgeQuit();//退出初始校正

            if (!isConnect)//未连接串口
            {
                return false;
            }
            //关闭输出指令码
            bool isSend = false;
            // Switches the glove back to 0x84 frames; the confirmation is not checked and true is
            // returned.
            port.SendCommand(0x84, ref isSend);
            //end关闭指令码

            return true;
        }

        //动捕过程中校准初始环境校准
        private void CalibrationRawDataJudgeOn2End(byte[] recvBytes_raw)
        {
            // Frames can still be in flight after the check was stopped.
            if (!isCalibrationRawDataJudge)//判断未开启
            {
                return;
            }

            //接收到数据小于108字节
            if (recvBytes_raw.Length < 108)
            {
                // Frames shorter than 108 bytes are skipped for this check only.
                return;
            }
            calibrationRawDataJudgeProgress = dp_h.CalibrationRawDataJudgeOn2End(recvBytes_raw);
            // Only an exact 1 ends the check, and it ends once, because the flag is cleared right
            // below.
            if (calibrationRawDataJudgeProgress == 1)//指定判断结束
            {
                // Ending the check switches back to 0x84 frames, sends 0x96, and starts the real
                // calibration with the stored mode.
                isCalibrationRawDataJudge = false;
                //关闭输出指令码
                bool isSend = false;
                // The 0x84 confirmation is not checked before 0x96 is sent.
                port.SendCommand(0x84, ref isSend);

                //快速校准
                port.SendCommand(0x96);
                //自适应校准
                CalibrationStart_real(theCalibrationMode);
            }
        }

        /// <summary>
        /// 改变动作捕获设备数据频率，关闭时改变无效
        /// </summary>
        /// <param name="frequency">动作传感器数据采样频率,单位：Hz。有效输入值为：60，72，80，96，120</param>
        /// <returns>bool</returns>
        public bool ChangeFrequency(int frequency)
        {
            // Rejected before any command is sent when disconnected or when the value is zero or
            // negative.
            if (!isConnect || frequency <= 0)//站点关闭或输入无效
            {
                return false;
            }

            bool isSend = false;
            // Only the five listed rates are accepted; for example 100 reaches default and returns
            // false without touching the glove.
            switch (frequency)
            {
                case 60:
                case 72:
                case 80:
                case 96:
                case 120:
                    // The rate byte is loaded into the port's command before 0x81 is sent.
                    port.updateSendCommand_ChangeFrequency((byte)frequency);
                    // fs and dp_h change only if the glove confirms 0x81.
                    port.SendCommand(0x81, ref isSend);
                    if (isSend)//握手成功
                    {
                        // Frequency reports this value, and dp_h recomputes its rate-dependent
                        // values.
                        fs = frequency;
                        dp_h.SetFrequency(fs);//计算参数归零
                        // Restarts motion frames; true is returned whatever this confirmation
                        // says.
                        port.SendCommand(0x84, ref isSend);//继续数据传送模式
                        return true;
                    }
                    else//握手不成功
                    {
                        // A failed handshake leaves fs and dp_h unchanged.
                        return false;
                    }
                default:
                    // Any rate outside the five accepted values.
                    return false;
            }
        }

        /// <summary>
        /// 改变CY9阅读器数据模式
        /// </summary>
        /// <param name="cyMode">1为无线模式，0为有线模式</param>
        public void ChangeCYMode(byte cyMode = 0x00)
        {
            // Works whether or not connected, and the value is not limited to 0 or 1 as it is in
            // the constructors.
            CyMode = cyMode;
            dp_h.SetCYMode(CyMode);
        }

        #region 动捕过程中归位全部节点于初始状态
        /// <summary>
        /// 动捕过程中归位全部节点于初始状态
        /// </summary>
        public void BackToOrigin()
        {
            if (isConnect)//站点开启时执行
            {
                // Only sets a request; the reset happens in DataAnalysisHandler on the next 0x84
                // frame.
                backToOriginPosition = true;
            }
        }
        #endregion

        /// <summary>
        /// 将节点数据存储的默认路径
        /// </summary>
        public string GetDefaultRecordFolderPath()
        {
            // Static helper of RecordMotionData; needs no connection.
            return RecordMotionData.SelectDefaultRecordFolderPath();
        }
        /// <summary>
        /// 将节点数据存储的默认文件名
        /// </summary>
        public string GetDefaultRecordFileName()
        {
            // Static helper of RecordMotionData; needs no connection.
            return RecordMotionData.SelectDefaultRecordFileName();
        }
        /// <summary>
        /// 将节点数据存储的文件夹路径，应用前先检测返回值boll值
        /// </summary>
        /// <param name="RecordFolderPath">选择文件夹路径</param>
        /// <returns>确认选择后执行是否成功</returns>
        public bool SelectRecordFolderPath(ref string RecordFolderPath)
        {
            // The reference is cleared first, so the caller sees an empty path unless the helper
            // fills it.
            RecordFolderPath = "";
            return RecordMotionData.SelectRecordFolderPath(ref RecordFolderPath);
        }
        /// <summary>
        /// 开始将动作传感器数据存储在本地,关闭时执行无效
        /// </summary>
        /// <param name="RecordFolderPath">文件路径</param>
        /// <param name="RecordFileName">文件名</param>
        /// <returns>bool</returns>
        public bool RecordStart(string RecordFolderPath, string RecordFileName)
        {
            // Recording needs an active connection, because frames are only produced while
            // connected.
            if (!isConnect)//站点未打开
            {
                return false;
            }
            // Passes the geographic start positions from the getter and Frequency, which is fs cut
            // to an int.
            record = new RecordMotionData(Initial_NodesPosition, null, Frequency);
            // A failed start leaves recordStart false and no thread running; the new record object
            // is still kept in the field.
            bool result = record.Record_Start(RecordFolderPath, RecordFileName);
            if (result)//启动成功
            {
                recordStart = result;
                // The slot is cleared before the thread starts, so the first frame after this is
                // the first one written.
                isRecordDataOk = false;
                StartRecordThread();//开启线程
                return true;
            }
            return false;
        }
        /// <summary>
        /// 结束将动作传感器数据存储在本地
        /// </summary>
        public void RecordEnd()
        {
            // Does nothing unless recording started; safe to call from every disconnect path.
            if (recordStart)//启动成功
            {
                // recordStart is cleared before the thread stops, so recordToFile stops writing
                // before Record_End closes the recording.
                recordStart = false;
                CloseRecordThread();//关闭线程
                record.Record_End();//结束记录
                record = null;
            }
        }
        //握手记录不执行recordToFile()
        private void dataTransferForRecord()
        {
            // Runs only on successfully parsed frames and only when the previous snapshot has been
            // written.
            if (recordStart && !isRecordDataOk)
            {
                // Only the root node's position is recorded, while all node quaternions are
                // recorded.
                nodesPosition_record = new double[][] { myFunc.Clone(nodesPosition[0]) };//获取位置数据
                nodesQuaternion_record = myFunc.Clone(nodesQuaternion);//获取角度数据
                isRecordDataOk = true;                                 //置准备标记
            }
        }
        private void recordToFile()
        {
            // Ends when the connection drops or CloseRecordThread clears its flag.
            while (isConnect && isRecordThreadOk)//线程开始
            {
                Thread.Sleep(1);//线程让步1ms模式
                if (recordStart && isRecordDataOk)
                {
                    // Writes the latest snapshot, then frees the slot for the next parsed frame.
                    record.Record_On(nodesQuaternion_record, nodesPosition_record);
                    isRecordDataOk = false;//置无准备标记
                }
            }
        }
        private void StartRecordThread()    //开启记录数据线程
        {
            // Any earlier recording thread is aborted and dropped before a new one starts.
            isRecordThreadOk = false;//终止线程
            //关闭线程
            if (recordThread != null)
            {
                recordThread.Abort();//关闭线程
                recordThread = null;
            }
            //开启线程
            recordThread = new Thread(recordToFile);
            // A background thread, so it does not keep the process alive.
            recordThread.IsBackground = true;              //设置采样线程类型，断开动捕时可中断线程
            // Must be true before Start, or recordToFile would exit at once.
            isRecordThreadOk = true;
            recordThread.Start();
        }
        private void CloseRecordThread()    //关闭记录数据线程
        {
            // Cooperative stop; the 50 ms sleep gives the 1 ms loop time to finish a write before
            // Record_End runs.
            isRecordThreadOk = false;//关闭线程
            Thread.Sleep(50);//在没有中断数据记录线程情况下，等待采样结束
        }

        /// <summary>
        /// 开启校准磁强计零偏，开启时改变无效
        /// </summary>
        /// <returns>bool</returns>
        public bool MagCorrectStart()
        {
            // Sequence: load dp_h's recovered values into the port command, send 0x90, then ask
            // for 0x86 frames; failing at either send leaves correction off.
            if (!isConnect)//站点关闭
            {
                return false;
            }

            bool result = false;

            //取回初始CP
            double[][] tempCP = dp_h.MagCorrectRecovery();
            // The boolean result of this update is not checked before 0x90 is sent.
            port.updateSendCommand_MagCP(tempCP);
            //发送待关闭动捕功能
            port.SendCommand(0x90, ref result);

            // If 0x90 is not confirmed, correction does not start and the glove stays in its
            // current frame mode.
            if (!result)
            {
                return false;
            }

            //改变CP
            //发送动捕启动
            port.SendCommand(0x86, ref result);

            // Correction turns on only after 0x86 is confirmed; DataAnalysisHandler then feeds
            // 0x86 frames to dp_h.MagCorrectOn.
            if (result)//发送成功
            {
                dp_h.MagCorrectStart();
                isMagCorrectStart = result;
            }

            return result;
        }

        /// <summary>
        /// 关闭校准磁强计零偏
        /// </summary>
        /// <returns>bool</returns>
        public bool MagCorrectEnd()
        {
            // Returns true only when dp_h finishes, the port accepts the new values, and 0x90 is
            // confirmed; every failure path tries to restore 0x84 frames.
            bool result = false;
            if (isConnect && isMagCorrectStart)//开启站点且校准磁强计零偏正常开启
            {
                // One slot per sensor; dp_h fills it by ref with the new values.
                double[][] tempM = new double[par.nodes_sensor][];

                //关闭失败
                if (!dp_h.MagCorrectEnd(ref tempM))
                {
                    // A failed finish in dp_h leaves isMagCorrectStart true.
                    port.SendCommand(0x84, ref result);//关闭动捕

                    return false;
                }

                //更新动捕命令指令包
                if (port.updateSendCommand_MagCP(tempM))
                {
                    //发送待关闭动捕功能
                    port.SendCommand(0x90, ref result);

                    if (result)//发送成功
                    {
                        isMagCorrectStart = false;

                        // result is cleared so the following 0x84 send is not confused with the
                        // 0x90 confirmation; true is returned either way.
                        result = false;
                        //关闭动捕
                        port.SendCommand(0x84, ref result);

                        return true;
                    }
                }
            }

            // Reached when correction was not running, the port update failed, or 0x90 was not
            // confirmed; isMagCorrectStart keeps its value.
            if (isConnect)
            {
                port.SendCommand(0x84, ref result);//关闭动捕
            }

            // All failure paths end here with false.
            return false;
        }

        /// <summary>
        /// 退出校准磁强计零偏
        /// </summary>
        public bool MagCorrectQuit()
        {
            // Local state and dp_h are reset even when disconnected.
            isMagCorrectStart = false;
            //退出校准磁强计零偏
            dp_h.MagCorrectQuit();

            //退出校准CP
            //关闭动捕
            if (!isConnect)//站点关闭
            {
                // Called during disconnect with isConnect already false, so no command is sent
                // there.
                return false;
            }

            bool result = false;
            // Switches back to motion frames; the result reports whether 0x84 was confirmed.
            port.SendCommand(0x84, ref result);//关闭动捕
            return result;
        }

        /// <summary>
        /// 恢复磁强计出厂CP值，开启时也可恢复
        /// </summary>
        /// <returns>bool</returns>
        public bool MagRecovery()
        {
            //检测站点是否打开
            if (!isConnect)//关闭
            {
                // Needs a connection because the recovered values are written to the glove.
                return false;
            }

            // Any running correction is stopped without calling dp_h.MagCorrectQuit.
            isMagCorrectStart = false;

            //取回初始CP
            double[][] tempCP = dp_h.MagCorrectRecovery();
            // The result of this update is not checked before 0x90 is sent.
            port.updateSendCommand_MagCP(tempCP);

            bool isSend = false;
            //退出动捕指令码（0x84）
            port.SendCommand(0x90, ref isSend);
            // 0x84 is attempted only after 0x90 is confirmed, and its own confirmation is
            // returned.
            if (isSend)
            {
                isSend = false;
                // Motion frames resume after the recovered values are sent.
                port.SendCommand(0x84, ref isSend);//开启动捕
                return isSend;
            }
            return false;
        }
        #endregion

        //---------------传感器数据处理并传给Unity-----------------

        /// <summary>
        /// 静态方法，其他类调用dll,不用new,用名字.即可。将传感器的欧拉角转化为四元数.其中欧拉角的数据顺序为RotationOrder
        /// 便于同开源的API进行比较
        /// </summary>
        /// <param name="quaternion">待转换四元数</param>
        /// <param name="ouler_RotationOrder">返回相对于RotationOrder顺序的欧拉角数组，顺序为RotationOrder,角度制</param>
        /// <param name="RotationOrder">定义输出欧拉角顺序</param>
        public static void Quaternion2Euler(double[] quaternion, ref double[] ouler_RotationOrder, string RotationOrder = "ZYX")
        {
            // A new three-element array replaces whatever the caller passed, so the argument need
            // not be allocated.
            ouler_RotationOrder = new double[3];
            // Uses the shared static qa, so concurrent callers share one converter.
            qa.QuaternionToEuler(quaternion, ref ouler_RotationOrder, RotationOrder);//输入归一化后的四元数，输出角度是角度制值！！！
        }

        /// <summary>
        /// 静态方法，其他类调用dll,不用new,用名字.即可。获得两节点间相对角度，依据child相对parent旋转顺序RotationOrder,输出为角度值
        /// </summary>
        /// <param name="quaternion_parent">父节点四元数</param>
        /// <param name="quaternion_child">子节点四元数</param>
        /// <param name="RelativeAngle_RotationOrder">child节点相对于parent节点依据RotationOrder的欧拉角</param>
        /// <param name="RotationOrder">相对角度顺序设定</param>
        public static void GetRelativeEuler(double[] quaternion_parent, double[] quaternion_child, ref double[] RelativeAngle_RotationOrder, string RotationOrder = "ZYX")
        {
            // A new array replaces the caller's; the result is the child's rotation relative to
            // the parent in RotationOrder, in degrees.
            RelativeAngle_RotationOrder = new double[3];
            // Same shared qa instance as Quaternion2Euler.
            qa.GetRelativeEuler(quaternion_parent, quaternion_child, ref RelativeAngle_RotationOrder, RotationOrder);//输出值为角度制
        }

        /// <summary>
        /// 静态方法，其他类调用dll,不用new,用名字.即可。坐标系间四元数转换
        /// </summary>
        /// <param name="quaternion_Geography">地理坐标系下归一化的四元数</param>
        /// <returns>返回Unity坐标系下的归一化四元数</returns>
        public static float[] QuaternionGeography2Unity(double[] quaternion_Geography)
        {
            // Thin static wrapper over AxisChange for callers outside this class.
            return AxisChange.QuaternionGeography2Unity(quaternion_Geography);
        }

        /// <summary>
        /// 静态方法，其他类调用dll,不用new,用名字.即可。Unity坐标到地理坐标的坐标转换
        /// </summary>
        /// <param name="coordinate_Unity">Unity坐标系下的坐标</param>
        /// <returns>地理坐标系下坐标</returns>
        public static double[] CoordinateUnity2Geography(float[] coordinate_Unity)
        {
            // Thin static wrapper; the constructors use the same conversion on model positions.
            return AxisChange.CoordinateUnity2Geography(coordinate_Unity);
        }

        /// <summary>
        /// 静态方法，其他类调用dll,不用new,用名字.即可。地理坐标到Unity坐标的坐标转换
        /// </summary>
        /// <param name="coordinate_Geography">地理坐标系下坐标</param>
        /// <returns>Unity坐标系下坐标</returns>
        public static float[] CoordinateGeography2Unity(double[] coordinate_Geography)
        {
            // Thin static wrapper; ChangeMotionData2Unity uses the same conversion for each frame.
            return AxisChange.CoordinateGeography2Unity(coordinate_Geography);
        }

        //---------------------------动捕节点坐标处理---------------------
        //私有-获取手指指端XYZ位置用于对齐模型节点
        private float[] GetNodePosition(int i)
        {
            // Reads the node's world position, not its local position, so the result depends on
            // parent transforms.
            return new float[] { handNodes[i].transform.position.x, handNodes[i].transform.position.y, handNodes[i].transform.position.z };
        }

        //私有-获取模型的初始状态四元数 节点数据
        private void GetInitialNodesQuaternionAndPosition()
        {
            //获取模型的初始状态四元数
            if (!isGetInitialQuaternion)//第一次初始化，
            {
                // Captured only on the first call, so later calls restore the same reference pose
                // instead of capturing the current one.
                Initial_ModelQuaternion = new Quaternion[par.nodes_model];
                for (int i = 0; i < par.nodes_model; ++i)
                {
                    Initial_ModelQuaternion[i] = handNodes[i].transform.rotation;
                }
                // Later calls go straight to restoring the stored rotations.
                isGetInitialQuaternion = true;
            }
            //返回初始状态
            for (int i = 0; i < par.nodes_model; ++i)
            {
                // The model is put back into its reference pose before positions are read, so the
                // positions match those rotations.
                handNodes[i].transform.rotation = Initial_ModelQuaternion[i];
            }

            //声明初始状态数据
            Initial_nodesPosition = new double[par.nodes_model][];
            // Both arrays are allocated again on every call, replacing earlier initial data.
            Initial_nodesPosition_unity = new float[par.nodes_model][];

            //unity坐标系转换为地理坐标系
            for (int i = 0; i < par.nodes_model; ++i)
            {
                // Unity positions are kept as read and converted to geographic axes for the palm
                // tests and dp_h.
                Initial_nodesPosition_unity[i] = GetNodePosition(i);
                Initial_nodesPosition[i] = AxisChange.CoordinateUnity2Geography(Initial_nodesPosition_unity[i]);
            }
        }

        //私有-数据处理 坐标转换
        private void ChangeMotionData2Unity()
        {
            // Skips conversion if dp_h returned arrays of another length; the Unity arrays then
            // keep the previous frame's values.
            if (nodesPosition.Length != par.nodes_model || nodesQuaternion.Length != par.nodes_model)
            {
                return;
            }
            //节点数据调整，主要为坐标转换，角度符合右手定则
            for (byte i = 0; i < par.nodes_model; ++i)
            {
                // Positions and quaternions are converted node by node into the Unity working
                // arrays that dataTransfer1 and dataTransfer2 copy from.
                nodesPosition_unity[i] = AxisChange.CoordinateGeography2Unity(nodesPosition[i]);
                nodesQuaternion_unity[i] = AxisChange.QuaternionGeography2Unity(nodesQuaternion[i]);
            }
        }
        private void dataTransfer2()
        {
            //判断数据传递结束
            if (!isMotionOk2)
            {
                // Refreshed only while the slot is empty; frames arriving before UpdateModelState
                // consumes it are not shown on the model.
                nodesPosition_unity_use = myFunc.Clone(nodesPosition_unity);
                nodesQuaternion_unity_use = myFunc.Clone(nodesQuaternion_unity);

                // UpdateModelState may now apply the snapshot.
                isMotionOk2 = true;//动作数据准备完毕
            }
        }
        /// <summary>
        /// 使用手套节点数据刷新Unity手模型节点数据,节点数据未准备妥善前立即返回
        /// </summary>
        /// <param name="useMode">0为只更新手核坐标及各数据点角度，1为只更新各数据点角度,默认为0，其他数据默认为1</param>
        public void UpdateModelState(byte useMode = 0)
        {
            // Meant to be called from Unity's main thread, since it sets Transform values; with no
            // new frame ready it does nothing.
            if (!isCanUpdateModelState)//禁用渲染模式
            {
                return;
            }
            if (isConnect)
            {
                // Each snapshot is applied at most once, because the flag is cleared at the end.
                if (isMotionOk2)//动作数据准备妥善
                {
                    Quaternion quaternion;
                    float[] tempQ;//获取相对于世界坐标系的各个节点的四元数
                    float[] tempO;
                    for (byte i = 0; i < par.nodes_model; ++i)
                    {
                        //Unity中实例化的四元数参数顺序为x,y,z,w，需注意
                        tempQ = nodesQuaternion_unity_use[i];//传输数据后，该四元数用于对节点进行赋值
                        // Stored quaternions are ordered w, x, y, z, while Unity's constructor
                        // takes x, y, z, w; for example {1, 0, 0, 0} becomes the identity
                        // rotation.
                        quaternion = new Quaternion(tempQ[1], tempQ[2], tempQ[3], tempQ[0]);
                        switch (i)
                        {
                            case 0:
                                {
                                    // Mode 0 also moves the root to the captured position; any
                                    // other value changes rotations only.
                                    if (useMode == 0)//更新坐标系
                                    {
                                        tempO = nodesPosition_unity_use[i];//传输数据后，该坐标用于对节点进行赋值
                                        handNodes[i].transform.position = new Vector3(tempO[0], tempO[1], tempO[2]);
                                    }
                                    // The live rotation is multiplied on the left of the node's
                                    // captured rotation, so an identity reading leaves the model
                                    // in its reference pose.
                                    handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                }
                                break;
                            case 1:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 2:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 3:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 4:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 5:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 6:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 7:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 8:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i]; ;
                                break;
                            case 9:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 10:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 11:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 12:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 13:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 14:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 15:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            default:
                                continue;
                        }
                    }
                    // Marks the snapshot as used so dataTransfer2 can refill it.
                    isMotionOk2 = false;//完成数据使用，置未完成标记
                }
            }
        }

        /// <summary>
        /// 使用手套节点数据刷新Unity手模型节点数据,节点数据未准备妥善前立即返回
        /// </summary>
        /// <param name="rootPosition_unity_input">unity坐标系，三维，单位为m</param>
        public void UpdateModelState(float[] rootPosition_unity_input)
        {
            // Same flow as the mode overload, but the root position comes from the caller instead
            // of the glove.
            if (!isCanUpdateModelState)//禁用渲染模式
            {
                return;
            }
            if (isConnect)
            {
                if (isMotionOk2)//动作数据准备妥善
                {
                    Quaternion quaternion;
                    float[] tempQ;//获取相对于世界坐标系的各个节点的四元数
                    float[] tempO;
                    for (byte i = 0; i < par.nodes_model; ++i)
                    {
                        //Unity中实例化的四元数参数顺序为x,y,z,w，需注意
                        tempQ = nodesQuaternion_unity_use[i];//传输数据后，该四元数用于对节点进行赋值
                        quaternion = new Quaternion(tempQ[1], tempQ[2], tempQ[3], tempQ[0]);
                        switch (i)
                        {
                            case 0:
                                {
                                    // A null array or one whose length is not 3 leaves the root
                                    // where it is; rotations are applied in either case.
                                    if (rootPosition_unity_input != null)
                                    {
                                        if (rootPosition_unity_input.Length == 3)
                                        {
                                            tempO = myFunc.Clone(rootPosition_unity_input);
                                            handNodes[i].transform.position = new Vector3(tempO[0], tempO[1], tempO[2]);
                                        }
                                    }
                                    // Same w, x, y, z to Unity reordering and left multiplication
                                    // by the captured rotation as in the other overloads.
                                    handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                }
                                break;
                            case 1:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 2:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 3:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 4:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 5:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 6:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 7:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 8:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i]; ;
                                break;
                            case 9:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 10:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 11:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 12:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 13:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 14:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 15:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            default:
                                continue;
                        }
                    }
                    // Consumes the glove snapshot even though its root position was not used.
                    isMotionOk2 = false;//完成数据使用，置未完成标记
                }
            }
        }

        /// <summary>
        /// 使用手套节点数据刷新Unity手模型节点数据,节点数据未准备妥善前立即返回
        /// </summary>
        /// <param name="rootPosition_unity_input">unity坐标系，三维，单位为m</param>
        /// <param name="nodesQuaternion_unity_input">unity坐标系，分别表示每个节点的旋转四元数，（16×4），Quaternion = w + xi + yj + zk</param>
        public void UpdateModelState(float[] rootPosition_unity_input, float[][] nodesQuaternion_unity_input)
        {
            // The caller supplies every rotation, but an update still needs a ready glove
            // snapshot, and that snapshot is consumed.
            if (!isCanUpdateModelState)//禁用渲染模式
            {
                return;
            }
            // A null array returns before the snapshot is touched, so it stays ready for the next
            // call.
            if (nodesQuaternion_unity_input == null)
            {
                return;
            }
            if (isConnect)
            {
                if (isMotionOk2)//动作数据准备妥善
                {
                    Quaternion quaternion;
                    float[] tempQ;//获取相对于世界坐标系的各个节点的四元数
                    float[] tempO;
                    for (byte i = 0; i < par.nodes_model; ++i)
                    {
                        //Unity中实例化的四元数参数顺序为x,y,z,w，需注意
                        tempQ = nodesQuaternion_unity_input[i];//传输数据后，该四元数用于对节点进行赋值
                        // Each input row must hold w, x, y, z, with at least as many rows as model
                        // nodes.
                        quaternion = new Quaternion(tempQ[1], tempQ[2], tempQ[3], tempQ[0]);
                        switch (i)
                        {
                            case 0:
                                {
                                    if (rootPosition_unity_input != null)
                                    {
                                        if (rootPosition_unity_input.Length == 3)
                                        {
                                            // The root moves only when a three-element position is
                                            // supplied.
                                            tempO = myFunc.Clone(rootPosition_unity_input);
                                            handNodes[i].transform.position = new Vector3(tempO[0], tempO[1], tempO[2]);
                                        }
                                    }
                                    handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                }
                                break;
                            case 1:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 2:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 3:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 4:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 5:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 6:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 7:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 8:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i]; ;
                                break;
                            case 9:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 10:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 11:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 12:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 13:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 14:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            case 15:
                                handNodes[i].transform.rotation = quaternion * Initial_ModelQuaternion[i];
                                break;
                            default:
                                continue;
                        }
                    }
                    // Clears the glove snapshot even though its rotations were not used.
                    isMotionOk2 = false;//完成数据使用，置未完成标记
                }
            }
        }
    }
}
