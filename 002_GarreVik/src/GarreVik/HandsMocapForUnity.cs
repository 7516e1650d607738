/*
 * Drives a pair of hand motion-capture gloves, one right and one left, each wrapped in a
 * HandMocapForUnity, and merges their frames into one mocapData event for Unity code. Connect
 * probes the serial ports, binds each hand to a port, and starts a background send thread. Each
 * hand's frame event copies that hand's data into its own shared buffers under that hand's lock
 * and sets a ready flag. The send thread polls those flags about once a millisecond, snapshots
 * both hands into md and raises motionEvent, pacing itself on the right hand whenever it is
 * connected. An optional record thread writes the latest snapshot to a file, and calibration,
 * frequency, magnetic-correction and model-update calls go to whichever hands isConnect marks as
 * attached.
 */
using System;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

namespace GarreVik
{
    /// <summary>
    /// 光感灵手单手的动捕数据
    /// </summary>
    class handData : EventArgs
    {
        /// <summary>
        /// The per-hand frame handlers cast their event argument to this type and copy every field
        /// into the matching right or left shared buffers, so each event raised by a hand object
        /// must carry one of these.
        /// </summary>
        public bool IsConnect;
        public double[][] NodesPosition;
        public double[][] NodesQuaternion;
        public byte[] Magic;
        public byte[] AbnormalState;
        public double BatteryPower;
        public float[][] NodesPosition_Unity;
        public float[][] NodesQuaternion_Unity;
    }

    /// <summary>
    /// Owns two HandMocapForUnity instances and a send thread. The connection code held in
    /// isConnect (0 right, 1 left, 2 both, 255 none) selects which hands each public call reaches.
    /// </summary>
    public class HandsMocapForUnity
    {
        /// <summary>
        /// Frame rates the gloves use. fs starts at the 72 entry, and ChangeFrequency passes its
        /// argument on without checking it against this list.
        /// </summary>
        public struct validFrequency
        {
            public const int VF60 = 60;
            public const int VF72 = 72;
            public const int VF80 = 80;
            public const int VF96 = 96;
            public const int VF120 = 120;
        }

        /// <summary>
        /// 外部获取的动捕数据
        /// </summary>
        private mocapData md;
        /// <summary>
        /// 右手动捕数据
        /// </summary>
        private double[][] r_nodesPosition_sharing;
        /// <summary>
        /// The r_ buffers are replaced whole under lockR by getMocapData_Har and read by
        /// dataTransfer while both locks are held. InitialMocapData resets them to identity
        /// quaternions {1,0,0,0}, zeroed sensor bytes and the initial positions.
        /// r_AbnormalState_sharing is set only when a frame arrives.
        /// </summary>
        private double[][] r_nodesQuaternion_sharing;
        private byte[] r_magic_sharing;
        private byte[] r_AbnormalState_sharing;
        private double r_batteryPower_sharing;
        private bool r_isConnect_sharing;
        private float[][] r_nodesPosition_unity_sharing;
        private float[][] r_nodesQuaternion_unity_sharing;
        /// <summary>
        /// 左手动捕数据
        /// </summary>
        private double[][] l_nodesPosition_sharing;
        /// <summary>
        /// The l_ buffers mirror the right-hand ones. They are written under lockL by
        /// getMocapData_Hal and reset by InitialMocapData in the same way.
        /// </summary>
        private double[][] l_nodesQuaternion_sharing;
        private byte[] l_magic_sharing;
        private byte[] l_AbnormalState_sharing;
        private double l_batteryPower_sharing;
        private bool l_isConnect_sharing;
        private float[][] l_nodesPosition_unity_sharing;
        private float[][] l_nodesQuaternion_unity_sharing;

        /// <summary>
        /// Besides Connect and DisConnect, the frame handlers lower this value when a hand reports
        /// it is not connected. For example, 2 becomes 1 when the right hand drops, and 1 becomes
        /// 255 when the left hand then drops too.
        /// </summary>
        public byte IsConnect
        {
            //连接状态，0：右手连接，1：左手连接，2：双手连接，255：没有连接
            get { return this.isConnect; }
        }
        /// <summary>
        /// 帧数
        /// </summary>
        public int Frequency
        {
            // Connect sets this to the connected hand's frequency, the left one when both connect.
            // SendMotion then updates it each frame from the hand that drives sending.
            get { return fs; }
        }
        /// <summary>
        /// 电池电量，右手
        /// </summary>
        public double BatteryPower_R
        {
            // This is the value last stored by getMocapData_Har. InitialMocapData resets it to
            // 0.0, so it reads 0.0 after Connect until the first right-hand frame arrives.
            get { return r_batteryPower_sharing; }
        }
        /// <summary>
        /// 电池电量，左手
        /// </summary>
        public double BatteryPower_L
        {
            get { return l_batteryPower_sharing; }
        }
        /// <summary>
        /// 节点的初值位置，不会改变，右手
        /// </summary>
        public double[][] Initial_NodesPosition_R
        {
            // This is read straight from the hand object each time. RecordStart combines the right
            // and left arrays as the starting pose of a recording.
            get { return rHandMocap.Initial_NodesPosition; }
        }
        /// <summary>
        /// 节点的初值位置，不会改变，左手
        /// </summary>
        public double[][] Initial_NodesPosition_L
        {
            get { return lHandMocap.Initial_NodesPosition; }
        }
        /// <summary>
        /// 节点的初值位置，右手，Unity坐标系
        /// </summary>
        public float[][] Initial_NodesPosition_R_Unity
        {
            get { return rHandMocap.Initial_NodesPosition_Unity; }
        }
        /// <summary>
        /// 节点的初值位置，左手，Unity坐标系
        /// </summary>
        public float[][] Initial_NodesPosition_L_Unity
        {
            get { return lHandMocap.Initial_NodesPosition_Unity; }
        }

        //连接状态，0：右手连接，1：左手连接，2：双手连接，255：没有连接
        private byte isConnect = 255;
        /// <summary>
        /// 频率，帧数
        /// </summary>
        private int fs = 72/*60/72/80/96/120*/;

        /// <summary>
        /// 更新数据的同步锁
        /// </summary>
        private object lockR = new object();
        /// <summary>
        /// Each frame handler holds only its own lock. SendMotion takes both locks around
        /// dataTransfer, so md gets the two hands' buffers from a moment when neither handler is
        /// replacing them.
        /// </summary>
        private object lockL = new object();

        /// <summary>
        /// 保存获取的当前连接的串口名
        /// </summary>
        private string[] thePortNames = new string[]{"", ""};
        /// <summary>
        /// 录制效果的类
        /// </summary>
        private RecordMotionData record;
        /// <summary>
        /// 录制效果的线程
        /// </summary>
        private Thread recordThread;

        /// <summary>
        /// 用于记录的关节四元数
        /// </summary>
        private double[][] nodesQuaternion_record;
        /// <summary>
        /// 用于记录的关节位置
        /// </summary>
        private double[][] nodesPosition_record;
        /// <summary>
        /// This flag is a handshake with the record thread. dataTransferForRecord fills the record
        /// buffers and sets it, and recordToFile writes them and clears it. Frames sent while it is
        /// still set are not copied for recording.
        /// </summary>
        private bool isRecordDataOk = false;
        private bool isRecordThreadOk = false;
        /// <summary>
        /// RecordStart sets this only after the file has opened. RecordEnd clears it before
        /// stopping the thread, so no new snapshot is queued during shutdown.
        /// </summary>
        private bool recordStart = false; //开始或结束记录
        /// <summary>
        /// These hold the result of MagCorrectStart for each hand. MagCorrectEnd and MagCorrectQuit
        /// act only while the flag is true and clear it, so each successful start pairs with one
        /// end or quit.
        /// </summary>
        private bool isMagCorrectR = false;
        private bool isMagCorrectL = false; //true= magcorrectstart可用

        /// <summary>
        /// 右手无信号的事件
        /// </summary>
        public EventClass noSignalEvent_R;
        /// <summary>
        /// 左手无信号的事件
        /// </summary>
        public EventClass noSignalEvent_L;
        /// <summary>
        /// 发送动捕数据的事件
        /// </summary>
        public EventClass1 motionEvent;

        /// <summary>
        /// 发送数据的线程
        /// </summary>
        private Thread sendThread;
        /// <summary>
        /// The send loop runs only while both isSendThreadOk and isStartConnect are true.
        /// StartSendThread, CloseSendThread and CloseForBreak toggle it.
        /// </summary>
        private bool isSendThreadOk = false;
        /// <summary>
        /// Each frame handler sets its own flag, and SendMotion clears both when it sends. A left
        /// frame that arrives between two right frames is therefore sent along with the next right
        /// frame rather than on its own.
        /// </summary>
        private bool isMotionOkR = false; //false表示数据未更新
        private bool isMotionOkL = false; //false表示数据未更新
        /// <summary>
        /// 模型的对象集合--右，左
        /// </summary>
        private GameObject[] rHand;
        /// <summary>
        /// rHand and lHand are set only by the GameObject constructor. The position-array
        /// constructor leaves them null.
        /// </summary>
        private GameObject[] lHand;

        /// <summary>
        /// 右手数据-实例化
        /// </summary>
        private HandMocapForUnity rHandMocap;
        /// <summary>
        /// 左手数据-实例化
        /// </summary>
        private HandMocapForUnity lHandMocap;
        /// <summary>
        /// 是否开始连接动作采集
        /// </summary>
        private bool isStartConnect;
        /// <summary>
        /// 是否可以更新手的模型状态
        /// </summary>
        private bool isCanUpdateModelState;

        /// <summary>
        /// This overload binds real model objects, so it is the only one that sets
        /// isCanUpdateModelState. cyMode and the two proportions are passed unchanged to both
        /// hands.
        /// </summary>
        public HandsMocapForUnity(GameObject[] initial_RHand, GameObject[] initial_LHand, byte cyMode = 0, double pro_f02f01 = 0.858, double pro_f12f11 = 0.882)
        {
            rHand = initial_RHand;
            lHand = initial_LHand;

            rHandMocap = new HandMocapForUnity(rHand, cyMode, pro_f02f01, pro_f12f11);
            lHandMocap = new HandMocapForUnity(lHand, cyMode, pro_f02f01, pro_f12f11);
            noSignalEvent_R = new EventClass();
            noSignalEvent_L = new EventClass();
            motionEvent = new EventClass1();
            md = new mocapData();
            isCanUpdateModelState = true; //知道模型，可以更新
        }

        /// <summary>
        /// This overload gives each hand only its initial Unity-space positions.
        /// isCanUpdateModelState stays false, so every UpdateModelState overload returns without
        /// doing anything.
        /// </summary>
        public HandsMocapForUnity(float[][] initial_RHandPosition_Unity, float[][] initial_LHandPosition_Unity, byte cyMode = 0, double pro_f02f01 = 0.858, double pro_f12f11 = 0.882)
        {
            rHandMocap = new HandMocapForUnity(initial_RHandPosition_Unity, cyMode, pro_f02f01, pro_f12f11);
            lHandMocap = new HandMocapForUnity(initial_LHandPosition_Unity, cyMode, pro_f02f01, pro_f12f11);
            noSignalEvent_R = new EventClass();
            noSignalEvent_L = new EventClass();
            motionEvent = new EventClass1();
            md = new mocapData();
        }

        #region --Public--Connect--DisConnect--
        /// <summary>
        /// 外部调用的连接，连接成功，启动动作捕获。
        /// </summary>
        /// <returns>返回连接状态</returns>
        public byte Connect()
        {
            // Calling DisConnect first resets isConnect to 255, clears old handlers and stops any
            // previous send thread. The connection code below depends on starting from 255.
            DisConnect();

            // The buffers must be reset before the handlers are subscribed, so a send never reads
            // values left over from an earlier session.
            InitialMocapData(); //初始数据

            rHandMocap.motionEvent.LoadEvent(new EventClass1.theEventDelegate(getMocapData_Har));
            lHandMocap.motionEvent.LoadEvent(new EventClass1.theEventDelegate(getMocapData_Hal));
            // Ports used by the last successful connection come first, so each glove is usually
            // found on its first try.
            string[] portNames = getPortNames();
            Boolean isConnectHar = false;
            Boolean isConnectHal = false;
            // Each port is tried as the right hand first, and as the left hand only if the right
            // hand does not accept it. For ports {A, B}: if A takes the right hand, then B is
            // tried only as the left hand. If A refuses the right hand, then A is tried as the
            // left hand and B as the right hand.
            foreach (string name in portNames)
            {
                if (!isConnectHar)
                {
                    isConnectHar = rHandMocap.Connect(name);
                    if (isConnectHar)
                    {
                        thePortNames[0] = name;
                    }
                    else if (!isConnectHal)
                    {
                        isConnectHal = lHandMocap.Connect(name);
                        if (isConnectHal)
                        {
                            thePortNames[1] = name;
                        }
                    }
                }
                else if (!isConnectHal)
                {
                    isConnectHal = lHandMocap.Connect(name);
                    if (isConnectHal)
                    {
                        thePortNames[1] = name;
                    }
                }

                // Stop early once both hands are bound, so no further ports are opened.
                if (isConnectHar && isConnectHal)
                {
                    break;
                }
            }
            // The connection code comes from the hand objects' own IsConnect: right only gives 0,
            // left only gives 1, and both give 2. When both are connected, fs ends up with the
            // left hand's frequency.
            if (rHandMocap.IsConnect)
            {
                this.isConnect = 0;
                this.fs = rHandMocap.Frequency;
            }
            if (lHandMocap.IsConnect)
            {
                if (this.isConnect == 0)
                {
                    this.isConnect = 2;
                }
                else
                {
                    this.isConnect = 1;
                }
                this.fs = lHandMocap.Frequency;
            }
            // The send thread starts only when at least one hand is connected. Otherwise Connect
            // returns 255 and no thread runs.
            if (this.isConnect != 255)
            {
                isStartConnect = true; //连接成功
                StartSendThread();
            }
            return this.isConnect;
        }
        public bool DisConnect()
        {
            // Handlers are cleared before the hands disconnect, so no late frame lands in the
            // shared buffers. An active recording is closed first. The method returns true in
            // every case.
            this.isConnect = 255;
            this.isStartConnect = false;
            if (this.recordStart)
            {
                this.RecordEnd();
            }
            rHandMocap.motionEvent.ClearEvent();
            lHandMocap.motionEvent.ClearEvent();
            rHandMocap.DisConnect();
            lHandMocap.DisConnect();
            CloseSendThread();
            return true;
        }
        #endregion


        #region --Private--
        private void InitialMocapData()
        {
            // The quaternion arrays have par.nodes_model entries and the sensor-byte arrays have
            // par.nodes_sensor entries. The positions start from myFunc.Clone of each hand's
            // initial pose.
            r_nodesQuaternion_sharing = new double[par.nodes_model][];
            r_nodesQuaternion_unity_sharing = new float[par.nodes_model][];
            for (int i = 0; i < par.nodes_model; i++)
            {
                r_nodesQuaternion_sharing[i] = new double[] { 1, 0, 0, 0 };
                r_nodesQuaternion_unity_sharing[i] = new float[] { 1, 0, 0, 0 };
            }
            r_magic_sharing = new byte[par.nodes_sensor];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                r_magic_sharing[i] = 0;
            }
            r_nodesPosition_sharing = myFunc.Clone(rHandMocap.Initial_NodesPosition);
            r_nodesPosition_unity_sharing = myFunc.Clone(rHandMocap.Initial_NodesPosition_Unity);
            r_batteryPower_sharing = 0.0;
            r_isConnect_sharing = false;
            l_nodesQuaternion_sharing = new double[par.nodes_model][];
            l_nodesQuaternion_unity_sharing = new float[par.nodes_model][];
            for (int i = 0; i < par.nodes_model; i++)
            {
                l_nodesQuaternion_sharing[i] = new double[] { 1, 0, 0, 0 };
                l_nodesQuaternion_unity_sharing[i] = new float[] { 1, 0, 0, 0 };
            }
            l_magic_sharing = new byte[par.nodes_sensor];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                l_magic_sharing[i] = 0;
            }
            l_nodesPosition_sharing = myFunc.Clone(lHandMocap.Initial_NodesPosition);
            l_nodesPosition_unity_sharing = myFunc.Clone(lHandMocap.Initial_NodesPosition_Unity);
            l_batteryPower_sharing = 0.0;
            l_isConnect_sharing = false;
        }

        /// <summary>
        /// 获取当前的串口名,并将之前连接的串口放在最前面
        /// </summary>
        /// <returns></returns>
        private string[] getPortNames()
        {
            // With two or more ports, the remembered right port is moved to the front, then the
            // remembered left port, and the rest follow in their original order. Example: ports
            // {COM1, COM3, COM5} with remembered right COM5 and left COM1 become {COM5, COM1,
            // COM3}. If neither remembered name is present, the order is unchanged.
            string[] sPortName = SerialPortClass_Hand.PortNames();
            int length = sPortName.Length;
            int count = 0;
            string[] sPortName2 = new string[length];

            // With zero or one port, reordering changes nothing, so the list is returned as it is.
            if (length >= 2)
            {
                int indexR = -1;
                int indexL = -1;
                for (int i = 0; i < length; i++)
                {
                    if (sPortName[i] == thePortNames[0])
                    {
                        indexR = i;
                    }
                    else if (sPortName[i] == thePortNames[1])
                    {
                        indexL = i;
                    }
                    if (indexR != -1 && indexL != -1)
                    {
                        break;
                    }
                }
                if (indexR != -1)
                {
                    sPortName2[0] = sPortName[indexR];
                    count = 1;
                    if (indexL != -1)
                    {
                        sPortName2[1] = sPortName[indexL];
                        count = 2;
                    }
                }
                else if (indexL != -1)
                {
                    sPortName2[0] = sPortName[indexL];
                    count = 1;
                }

                for (int i = 0; i < length; i++)
                {
                    if (i != indexR && i != indexL)
                    {
                        sPortName2[count] = sPortName[i];
                        count++;
                    }
                }

                return sPortName2;
            }
            return sPortName;
        }

        #region --Private--for Data Com--getMocapData_Hal--sendMotion--CloseForBreak--
        /// <summary>
        /// 光感手-右手，自动获取外部获取数据的事件
        /// </summary>
        /// <param name="e"></param>
        private void getMocapData_Har(EventArgs e)
        {
            // This is subscribed to rHandMocap.motionEvent by Connect, and the cast expects a
            // handData argument. Every array is replaced with a myFunc.Clone under lockR, and
            // isMotionOkR tells SendMotion that new right-hand data is ready.
            handData data = (handData)e;
            lock (lockR)
            {
                if (r_isConnect_sharing != rHandMocap.IsConnect)
                {
                    r_isConnect_sharing = rHandMocap.IsConnect;
                }
                r_nodesPosition_sharing = myFunc.Clone(data.NodesPosition);
                r_nodesQuaternion_sharing = myFunc.Clone(data.NodesQuaternion);
                r_magic_sharing = myFunc.Clone(data.Magic);
                r_AbnormalState_sharing = myFunc.Clone(data.AbnormalState);
                r_batteryPower_sharing = data.BatteryPower;
                r_nodesPosition_unity_sharing = myFunc.Clone(data.NodesPosition_Unity);
                r_nodesQuaternion_unity_sharing = myFunc.Clone(data.NodesQuaternion_Unity);
                isMotionOkR = true;
            }
            // A frame saying the right hand is not connected removes the right hand from
            // isConnect: 0 becomes 255 and 2 becomes 1. noSignalEvent_R is raised on every such
            // frame, not just the first.
            if (r_isConnect_sharing == false)
            {
                if (this.isConnect == 0)
                {
                    this.isConnect = 255;
                }
                else if (this.isConnect == 2)
                {
                    this.isConnect = 1;
                }
                noSignalEvent_R.CallThisEvent();
            }
        }

        /// <summary>
        /// 光感手-左手，自动获取外部获取数据的事件
        /// </summary>
        /// <param name="e"></param>
        private void getMocapData_Hal(EventArgs e)
        {
            // This mirrors getMocapData_Har for the left hand, using lockL and isMotionOkL.
            handData data = (handData)e;
            lock (lockL)
            {
                if (l_isConnect_sharing != lHandMocap.IsConnect)
                {
                    l_isConnect_sharing = lHandMocap.IsConnect;
                }
                l_nodesPosition_sharing = myFunc.Clone(data.NodesPosition);
                l_nodesQuaternion_sharing = myFunc.Clone(data.NodesQuaternion);
                l_magic_sharing = myFunc.Clone(data.Magic);
                l_AbnormalState_sharing = myFunc.Clone(data.AbnormalState);
                l_batteryPower_sharing = data.BatteryPower;
                l_nodesPosition_unity_sharing = myFunc.Clone(data.NodesPosition_Unity);
                l_nodesQuaternion_unity_sharing = myFunc.Clone(data.NodesQuaternion_Unity);
                isMotionOkL = true;
            }
            // Losing the left hand turns 1 into 255 and 2 into 0, and noSignalEvent_L is raised on
            // each such frame.
            if (l_isConnect_sharing == false)
            {
                if (this.isConnect == 1)
                {
                    this.isConnect = 255;
                }
                else if (this.isConnect == 2)
                {
                    this.isConnect = 0;
                }
                noSignalEvent_L.CallThisEvent();
            }
        }

        /// <summary> 发送光感手动作数据到使用者
        /// 
        /// </summary>
        private void SendMotion()
        {
            // This runs on the background send thread started by StartSendThread, polling the
            // ready flags until a disconnect or close clears one of the loop flags.
            while (isSendThreadOk && isStartConnect)
            {
                //同步移动速度的时候，该休眠时间不可以过长，防止右手重心过多区域，但是如果较短，那么会获取不到数据，右手与左手的数据发送频率会一致。
                Thread.Sleep(1);
                if (isMotionOkR || isMotionOkL)
                {
                    // While the right hand is connected, only right-hand frames trigger a send.
                    // The left hand sets the pace only when the right hand is not connected.
                    if (r_isConnect_sharing)
                    {
                        if (isMotionOkR)
                        {
                            // Both flags are cleared before copying, so a frame that arrives
                            // during the copy is sent on the next pass.
                            isMotionOkR = false;
                            isMotionOkL = false;
                            fs = rHandMocap.Frequency;
                            // Both locks are held so md gets a matching snapshot of the two hands.
                            // The record snapshot and the event are handled after the locks are
                            // released.
                            lock (lockR)
                            {
                                lock (lockL)
                                {
                                    dataTransfer();
                                }
                            }
                            dataTransferForRecord();
                            // The same md instance is raised every time, with its fields
                            // reassigned by each dataTransfer.
                            motionEvent.CallThisEvent(md);
                        }
                    }
                    else if (l_isConnect_sharing) //如果右手没连接上，那么左手才能配置发送的频率
                    {
                        if (isMotionOkL)
                        {
                            isMotionOkR = false;
                            isMotionOkL = false;
                            // With only the left hand connected, fs follows the left hand's
                            // frequency and lockL is taken first.
                            fs = lHandMocap.Frequency;
                            lock (lockL)
                            {
                                lock (lockR)
                                {
                                    dataTransfer();
                                }
                            }
                            dataTransferForRecord();
                            motionEvent.CallThisEvent(md);
                        }
                    }
                    else if (this.isConnect == 255)
                    {
                        CloseForBreak();
                        md.IsConnect_R = r_isConnect_sharing;
                        md.IsConnect_L = l_isConnect_sharing;
                        motionEvent.CallThisEvent(md);
                        isMotionOkR = false;
                        isMotionOkL = false;
                    }
                }
            }
        }

        private void dataTransfer()
        {
            // The caller must hold lockR and lockL. Every array in md gets its own myFunc.Clone,
            // so later changes to the buffers do not reach the object already raised.
            md.IsConnect_R = r_isConnect_sharing;
            md.NodesPosition_R = myFunc.Clone(r_nodesPosition_sharing);
            md.NodesQuaternion_R = myFunc.Clone(r_nodesQuaternion_sharing);
            md.Magic_R = myFunc.Clone(r_magic_sharing);
            md.AbnormalState_R = myFunc.Clone(r_AbnormalState_sharing);
            md.BatteryPower_R = r_batteryPower_sharing;
            md.NodesPosition_R_Unity = myFunc.Clone(r_nodesPosition_unity_sharing);
            md.NodesQuaternion_R_Unity = myFunc.Clone(r_nodesQuaternion_unity_sharing);
            md.IsConnect_L = l_isConnect_sharing;
            md.NodesPosition_L = myFunc.Clone(l_nodesPosition_sharing);
            md.NodesQuaternion_L = myFunc.Clone(l_nodesQuaternion_sharing);
            md.Magic_L = myFunc.Clone(l_magic_sharing);
            md.AbnormalState_L = myFunc.Clone(l_AbnormalState_sharing);
            md.BatteryPower_L = l_batteryPower_sharing;
            md.NodesPosition_L_Unity = myFunc.Clone(l_nodesPosition_unity_sharing);
            md.NodesQuaternion_L_Unity = myFunc.Clone(l_nodesQuaternion_unity_sharing);
        }

        private void dataTransferForRecord()
        {
            // A snapshot is taken only while recording and after the previous one has been
            // written. It holds row [0] of each hand's positions, right then left, and both hands'
            // quaternions joined by the two-argument myFunc.Clone.
            if (this.recordStart && !this.isRecordDataOk) //如果开始了记录并且没有数据没有被取就更新数据
            {
                this.nodesPosition_record = new double[][] { myFunc.Clone(md.NodesPosition_R[0]), myFunc.Clone(md.NodesPosition_L[0]) };
                this.nodesQuaternion_record = myFunc.Clone(md.NodesQuaternion_R, md.NodesQuaternion_L);
                this.isRecordDataOk = true;
            }
        }

        private void CloseForBreak()
        {
            // This runs on the send thread itself. It clears isSendThreadOk so the loop exits
            // after this pass, and it closes any recording. Any exception is swallowed so the
            // final event in SendMotion still goes out.
            try
            {
                this.isSendThreadOk = false;
                this.isConnect = 255;
                this.isStartConnect = false;
                if (this.recordStart)
                {
                    this.RecordEnd();
                }
                rHandMocap.motionEvent.ClearEvent();
                lHandMocap.motionEvent.ClearEvent();
            }
            catch
            {
            }
        }
        #endregion

        #region --Private--StartSendThread-CloseSendThread--
        private void StartSendThread()
        {
            // The flag is cleared before any old thread is aborted and set again before Start, so
            // the new loop passes its first check. IsBackground keeps this thread from holding the
            // process open.
            this.isSendThreadOk = false;
            if (this.sendThread != null)
            {
                this.sendThread.Abort();
                this.sendThread = null;
            }
            this.sendThread = new Thread(SendMotion);
            this.sendThread.IsBackground = true;
            this.isSendThreadOk = true;
            this.sendThread.Start();
        }
        private void CloseSendThread()
        {
            // Only the flag is cleared. The 50 ms sleep gives the loop, which sleeps 1 ms per
            // pass, time to see it and return.
            this.isSendThreadOk = false;
            Thread.Sleep(50);
        }
        #endregion
        #endregion



        /// <summary>
        /// 进行自适应标定，这里的数值是不同的，所以直接提供一个开始和结束的接口。
        /// 如果使用者直接调用，可能引发获取的数据异常？
        /// </summary>
        /// <returns></returns>
        public bool CalibrationStart(byte calibrationMode = 0)
        {
            // The call goes to the connected hands. With both hands connected the right hand
            // starts first; if either start fails, both are cancelled and false is returned.
            // Because of &&, a failed right-hand start means the left hand is never started.
            if (this.isConnect == 255)
            {
                return false;
            }
            bool value = false;
            if (this.isConnect == 0)
            {
                value = rHandMocap.CalibrationStart(calibrationMode);
            }
            else if (this.isConnect == 1)
            {
                value = lHandMocap.CalibrationStart(calibrationMode);
            }
            else if (this.isConnect == 2)
            {
                if (rHandMocap.CalibrationStart(calibrationMode) && lHandMocap.CalibrationStart(calibrationMode))
                {
                    value = true;
                }
                else
                {
                    this.CalibrationCancel();
                }
            }
            return value;
        }

        /// <summary>
        /// 不再标定
        /// </summary>
        public void CalibrationCancel()
        {
            // Both hands are cancelled whenever any hand is connected, including a hand that is
            // not connected.
            if (this.isConnect == 255)
            {
                return;
            }
            rHandMocap.CalibrationCancel();
            lHandMocap.CalibrationCancel();
        }

        /// <summary>
        /// 获取标定状态值
        /// </summary>
        /// <returns></returns>
        public double[] CalibrationState()
        {
            // The result has two elements and stays {0, 0} when nothing is connected. With both
            // hands connected, the smaller first element is kept and the second elements are
            // averaged, counting the hand with the larger first element as 1. Example: right {2,
            // 0.4} and left {1, 0.6} give {1, 0.8}, while right {1, 0.4} and left {1, 0.6} give
            // {1, 0.5}.
            double[] value = new double[2];
            if (this.isConnect == 0)
            {
                value = rHandMocap.CalibrationState();
            }
            else if (this.isConnect == 1)
            {
                value = lHandMocap.CalibrationState();
            }
            else if (this.isConnect == 2)
            {
                value = rHandMocap.CalibrationState();
                double[] value2 = lHandMocap.CalibrationState();
                if (value[0] > value2[0])
                {
                    value[0] = value2[0];
                    value[1] = (1 + value2[1]) * 0.5;
                }
                else if (value[0] < value2[0])
                {
                    value[1] = (1 + value[1]) * 0.5;
                }
                else if (value[0] == value2[0])
                {
                    value[1] = (value[1] + value2[1]) * 0.5;
                }
            }
            return value;
        }

        /// <summary>
        /// 设置标定姿态的角度（0-30）
        /// </summary>
        /// <param name="degree"></param>
        /// <returns></returns>
        public bool SetCalibrationMotionDegree(float degree)
        {
            // Degree is passed to the hand objects as given. With both hands connected both must
            // accept it, and the left hand is not set if the right hand refuses.
            if (this.isConnect == 255)
            {
                return false;
            }
            bool value = false;
            if (this.isConnect == 0)
            {
                value = rHandMocap.SetCalibrationMotionDegree(degree);
            }
            if (this.isConnect == 1)
            {
                value = lHandMocap.SetCalibrationMotionDegree(degree);
            }
            else if (this.isConnect == 2)
            {
                value = rHandMocap.SetCalibrationMotionDegree(degree) && lHandMocap.SetCalibrationMotionDegree(degree);
            }
            return value;
        }

        /// <summary>
        /// whichHand=0右,1左,2双
        /// </summary>
        /// <param name="whichHand"></param>
        public void FastCalibration(byte whichHand)
        {
            // The hand is chosen by whichHand rather than by isConnect, and values other than 0, 1
            // and 2 do nothing.
            if (this.isConnect == 255) //并没有连接上手套设备
            {
                return;
            }
            //0:right hand, 1:left hand, 2:both hands
            if (whichHand == 0)
            {
                rHandMocap.FastCalibration();
            }
            else if (whichHand == 1)
            {
                lHandMocap.FastCalibration();
            }
            else if (whichHand == 2)
            {
                rHandMocap.FastCalibration();
                lHandMocap.FastCalibration();
            }
        }

        /// <summary>
        /// 修改频率确保数据的正确。软件端进行设置
        /// </summary>
        /// <param name="frequency">频率，60/72/80/96/120</param>
        public bool ChangeFrequency(int frequency)
        {
            // The frequency goes to the connected hands unchanged. fs is not updated here;
            // SendMotion reads the new frequency from the driving hand on its next send.
            bool value = false;
            if (this.isConnect == 255)
            {
                return false;
            }
            if (this.isConnect == 0)
            {
                value = rHandMocap.ChangeFrequency(frequency);
            }
            else if (this.isConnect == 1)
            {
                value = lHandMocap.ChangeFrequency(frequency);
            }
            else if (this.isConnect == 2)
            {
                value = rHandMocap.ChangeFrequency(frequency) && lHandMocap.ChangeFrequency(frequency);
            }
            return value;
        }

        /// <summary>更改数据的CY方式
        /// 
        /// </summary>
        /// <param name="cyMode">0:相对Y轴角速度与灵手电脑端的frequency方向转化角速度相结合（Mode0） ， 
        ///                      1:相对Y轴角速度与用户自定义的方向转化角速度相结合（Mode1）， 
        ///                      2:相对Y轴角速度与磁场环境方向转化角速度相结合（Mode2）， </param>
        public void ChangeCYMode(byte cyMode = 0)
        {
            // The mode is applied to both hand objects, with no connection check.
            rHandMocap.ChangeCYMode(cyMode);
            lHandMocap.ChangeCYMode(cyMode);
        }

        /// <summary>
        /// 所有的节点复位到初始状态
        /// </summary>
        public void BackToOrigin()
        {
            // The reset goes only to the hands that isConnect marks as connected.
            if (this.isConnect == 255)
            {
                return;
            }
            if (this.isConnect == 0)
            {
                rHandMocap.BackToOrigin();
            }
            else if (this.isConnect == 1)
            {
                lHandMocap.BackToOrigin();
            }
            else if (this.isConnect == 2)
            {
                rHandMocap.BackToOrigin();
                lHandMocap.BackToOrigin();
            }
        }


        #region --Public--Record--
        /// <summary>
        /// 获取默认的保存路径
        /// </summary>
        /// <returns></returns>
        public string GetDefaultRecordFolderPath()
        {
            return RecordMotionData.SelectDefaultRecordFolderPath();
        }

        /// <summary>
        /// 获取默认的保存文件名
        /// </summary>
        /// <returns></returns>
        public string GetDefaultRecordFileName()
        {
            return RecordMotionData.SelectDefaultRecordFileName();
        }

        /// <summary>
        /// 选择保存的路径
        /// </summary>
        /// <returns></returns>
        public bool SelectRecordFolderPath(ref string RecordFolderPath)
        {
            // The ref argument is cleared before the dialog helper fills it, so a cancelled
            // selection leaves an empty path.
            RecordFolderPath = "";
            return RecordMotionData.SelectRecordFolderPath(ref RecordFolderPath);
        }

        /// <summary>
        /// 录制效果文件，开始启动线程
        /// </summary>
        /// <param name="RecordFolderPath"></param>
        /// <param name="RecordFileName"></param>
        /// <returns></returns>
        public bool RecordStart(string RecordFolderPath, string RecordFileName)
        {
            // Recording needs a connection. The recorder gets both hands' initial positions and
            // the frequency at the moment recording starts.
            if (this.isConnect == 255)
            {
                return false;
            }
            double[][] pos = myFunc.Clone(this.Initial_NodesPosition_R, this.Initial_NodesPosition_L);
            this.record = new RecordMotionData(pos, null, this.Frequency);
            bool value = this.record.Record_Start(RecordFolderPath, RecordFileName);
            if (value)
            {
                // recordStart is set only after the file opens. isRecordDataOk is cleared so the
                // next sent frame is the first one captured.
                this.recordStart = value;
                this.isRecordDataOk = false;
                StartRecordThread();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 停止线程之后记录完成
        /// </summary>
        public void RecordEnd()
        {
            // recordStart is cleared first so dataTransferForRecord stops producing snapshots,
            // then the writer thread is stopped, and only then is the file ended and the recorder
            // dropped.
            if (this.recordStart) //如果正在录制，那么就关闭
            {
                this.recordStart = false;
                CloseRecordThread();
                this.record.Record_End();
                this.record = null;
            }
        }

        #region --Private--Record--
        private void recordToFile()
        {
            // The loop ends when both hands are lost or when CloseRecordThread clears its flag.
            // Each pass writes at most the one snapshot prepared by dataTransferForRecord.
            while (this.isConnect != 255 && isRecordThreadOk)
            {
                Thread.Sleep(1); //运行很快
                if (this.recordStart && this.isRecordDataOk)
                {
                    //写
                    this.record.Record_On(this.nodesQuaternion_record, this.nodesPosition_record);
                    this.isRecordDataOk = false;
                }
            }
        }
        private void StartRecordThread()
        {
            // This uses the same start pattern as StartSendThread: clear the flag, abort any old
            // thread, set the flag, then start a new background thread.
            this.isRecordThreadOk = false;
            if (this.recordThread != null)
            {
                this.recordThread.Abort();
                this.recordThread = null;
            }
            this.recordThread = new Thread(this.recordToFile);
            this.recordThread.IsBackground = true;
            this.isRecordThreadOk = true;
            this.recordThread.Start();
        }
        private void CloseRecordThread()
        {
            this.isRecordThreadOk = false;
            Thread.Sleep(50);
        }
        #endregion
        #endregion


        #region --Public--Magnetic Field Correct--
        /// <summary>
        /// 磁场，环境初始化
        /// whichHand=0右,1左
        /// </summary>
        public bool MagCorrectStart(byte whichHand)
        {
            // whichHand 0 is accepted only when isConnect is 0 or 2, and 1 only when it is 1 or 2;
            // any other combination returns false. The stored result decides whether MagCorrectEnd
            // or MagCorrectQuit may act later.
            if (this.isConnect == 255)
            {
                return false;
            }
            if (whichHand == 0)
            {
                if (this.isConnect == 0 || this.isConnect == 2)
                {
                    isMagCorrectR = rHandMocap.MagCorrectStart();
                    return isMagCorrectR;
                }
            }
            else if (whichHand == 1)
            {
                if (this.isConnect == 1 || this.isConnect == 2)
                {
                    isMagCorrectL = lHandMocap.MagCorrectStart();
                    return isMagCorrectL;
                }
            }
            return false;
        }

        /// <summary>
        /// 磁场恢复
        /// whichHand=0右,1左
        /// </summary>
        public bool MagCorrectEnd(byte whichHand)
        {
            // This relies on the flag from a successful MagCorrectStart rather than on the hand's
            // current state. The flag is cleared before the hand call, even if that call then
            // returns false.
            if (this.isConnect == 255)
            {
                return false;
            }
            if (whichHand == 0)
            {
                if (isMagCorrectR)
                {
                    isMagCorrectR = false;
                    return rHandMocap.MagCorrectEnd();
                }
            }
            else if (whichHand == 1)
            {
                if (isMagCorrectL)
                {
                    isMagCorrectL = false;
                    return lHandMocap.MagCorrectEnd();
                }
            }
            return false;
        }

        /// <summary> 开始磁场矫正失败之后，退出矫正状态
        /// 
        /// </summary>
        /// <param name="whichHand"></param>
        /// <returns></returns>
        public bool MagCorrectQuit(byte whichHand)
        {
            // This uses the same flag rule as MagCorrectEnd, but the hand object leaves correction
            // by calling MagCorrectQuit instead of MagCorrectEnd.
            if (this.isConnect == 255)
            {
                return false;
            }
            if (whichHand == 0)
            {
                if (isMagCorrectR)
                {
                    isMagCorrectR = false;
                    return rHandMocap.MagCorrectQuit();
                }
            }
            else if (whichHand == 1)
            {
                if (isMagCorrectL)
                {
                    isMagCorrectL = false;
                    return lHandMocap.MagCorrectQuit();
                }
            }
            return false;
        }

        /// <summary>
        /// 恢复到出厂默认
        /// whichHand=0右,1左
        /// </summary>
        public bool MagRecovery(byte whichHand)
        {
            // Unlike MagCorrectEnd and MagCorrectQuit, this needs no earlier MagCorrectStart, only
            // that the chosen hand is connected.
            if (this.isConnect == 255)
            {
                return false;
            }
            if (whichHand == 0)
            {
                if (this.isConnect == 0 || this.isConnect == 2)
                {
                    return rHandMocap.MagRecovery();
                }
            }
            else if (whichHand == 1)
            {
                if (this.isConnect == 1 || this.isConnect == 2)
                {
                    return lHandMocap.MagRecovery();
                }
            }
            return false;
        }
        #endregion


        #region --Static Function--for Unity3D--
        /// <summary>
        /// 将获取的double四元数，加入到Unity3D中，转化为欧拉角
        /// </summary>
        /// <param name="quaternion">MotionClass.NodesQuaternion中2个子元素</param>
        /// <param name="ouler_RotationOrder">返回的欧拉角（Rx-Ry-Rz）</param>
        /// <param name="RotationOrder">获取的欧拉角旋转顺序，默认ZYX</param>
        public static void Quaternion2Euler(double[] quaternion, ref double[] ouler_RotationOrder, string RotationOrder = "ZYX")
        {
            // These static helpers forward directly to the HandMocapForUnity statics of the same
            // name, so the two classes always share one conversion.
            HandMocapForUnity.Quaternion2Euler(quaternion, ref ouler_RotationOrder, RotationOrder);
        }

        /// <summary> 获取节点的相对的角度（ZYX）
        /// 
        /// </summary>
        /// <param name="quaternion_parent">MocapClass.object_MotionClass.NodesQuaternion[parent],0or1</param>
        /// <param name="quaternion_child">MocapClass.object_MotionClass.NodesQuaternion[child],0or1</param>
        /// <param name="RelativeAngle_RotationOrder">返回的相对角度（Rx-Ry-Rz）</param>
        /// <param name="RotationOrder">获取的欧拉角旋转顺序，默认ZYX</param>
        public static void GetRelativeEuler(double[] quaternion_parent, double[] quaternion_child,
            ref double[] RelativeAngle_RotationOrder, string RotationOrder = "ZYX")
        {
            HandMocapForUnity.GetRelativeEuler(quaternion_parent, quaternion_child, ref RelativeAngle_RotationOrder, RotationOrder);
        }

        /// <summary> 获取的地理坐标系下的四元数转化到unity左手系
        /// 
        /// </summary>
        /// <param name="quaternion_Geography"></param>
        /// <returns></returns>
        public static float[] QuaternionGeography2Unity(double[] quaternion_Geography)
        {
            return HandMocapForUnity.QuaternionGeography2Unity(quaternion_Geography);
        }

        /// <summary>
        /// unity世界坐标系下到地理坐标系的坐标转换。
        /// Unity:X-Mid,Y-Up,Z-Front; Geography:X-Front,Y-Left,Z-Up;
        /// </summary>
        /// <param name="coordinate_Unity">float[3]</param>
        /// <returns>double[3]</returns>
        public static double[] CoordinateUnity2Geography(float[] coordinate_Unity)
        {
            return HandMocapForUnity.CoordinateUnity2Geography(coordinate_Unity);
        }

        /// <summary>
        /// 地理坐标系下到unity世界坐标系的坐标转换。
        /// Unity:X-Mid,Y-Up,Z-Front; Geography:X-Front,Y-Left,Z-Up;
        /// </summary>
        /// <param name="coordinate_Geography">double[3]</param>
        /// <returns>float[3]</returns>
        public static float[] CoordinateGeography2Unity(double[] coordinate_Geography)
        {
            return HandMocapForUnity.CoordinateGeography2Unity(coordinate_Geography);
        }
        #endregion


        #region --Update--modelState--
        /// <summary> 更新模型状态-默认更新
        /// 
        /// </summary>
        /// <param name="useMode">0：rHandMocap & lHandMocap 都为关节系</param>
        public void UpdateModelState(byte useMode = 0)
        {
            // This does nothing unless the GameObject constructor was used, and does nothing when
            // isConnect is 255. useMode is passed unchanged to each connected hand.
            if (isCanUpdateModelState == false)
            {
                return;
            }
            if (this.isConnect == 0)
            {
                rHandMocap.UpdateModelState(useMode);
            }
            else if (this.isConnect == 1)
            {
                lHandMocap.UpdateModelState(useMode);
            }
            else if (this.isConnect == 2)
            {
                rHandMocap.UpdateModelState(useMode);
                lHandMocap.UpdateModelState(useMode);
            }
        }

        /// <summary> 更新模型状态-模型根节点位置
        /// 更新模型根节点的位置
        /// </summary>
        /// <param name="rootPosition_R_unity">标定后，传入的Unity系的价格节点在游戏坐标系中的位置：右手</param>
        /// <param name="rootPosition_L_unity">左</param>
        public void UpdateModelState(float[] rootPosition_R_unity, float[] rootPosition_L_unity)
        {
            // When only one hand is connected, the other hand's root position is ignored.
            if (isCanUpdateModelState == false)
            {
                return;
            }
            if (this.isConnect == 0)
            {
                rHandMocap.UpdateModelState(rootPosition_R_unity);
            }
            else if (this.isConnect == 1)
            {
                lHandMocap.UpdateModelState(rootPosition_L_unity);
            }
            else if (this.isConnect == 2)
            {
                rHandMocap.UpdateModelState(rootPosition_R_unity);
                lHandMocap.UpdateModelState(rootPosition_L_unity);
            }
        }

        /// <summary> 更新模型状态-模型根节点位置
        /// 更新模型根节点的位置
        /// </summary>
        /// <param name="rootPosition_R_unity">标定后，传入的Unity系的价格节点在游戏坐标系中的位置：右手</param>
        /// <param name="rootPosition_L_unity">左</param>
        /// <param name="nodesQuaternion_R_unity">标定后，传入的Unity系的价格节点在游戏中的四元数，顺序X-Mid，Y-Up，Z-Front（右手）</param>
        /// <param name="nodesQuaternion_L_unity">左</param>
        public void UpdateModelState(float[] rootPosition_R_unity, float[][] nodesQuaternion_R_unity,
            float[] rootPosition_L_unity, float[][] nodesQuaternion_L_unity)
        {
            // The root position and node quaternions are passed as a pair to each connected hand.
            // Arguments for an unconnected hand are ignored.
            if (isCanUpdateModelState == false)
            {
                return;
            }
            if (this.isConnect == 0)
            {
                rHandMocap.UpdateModelState(rootPosition_R_unity, nodesQuaternion_R_unity);
            }
            else if (this.isConnect == 1)
            {
                lHandMocap.UpdateModelState(rootPosition_L_unity, nodesQuaternion_L_unity);
            }
            else if (this.isConnect == 2)
            {
                rHandMocap.UpdateModelState(rootPosition_R_unity, nodesQuaternion_R_unity);
                lHandMocap.UpdateModelState(rootPosition_L_unity, nodesQuaternion_L_unity);
            }
        }
        #endregion


    }
}
