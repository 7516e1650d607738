/*
 * Runs a body motion-capture session for a Unity scene. It finds a serial port and completes a
 * handshake on it, parses incoming frames into node positions and quaternions, converts them to
 * Unity axes, and hands them out in three ways. DataAnalysisHandler runs on each port event and
 * publishes three snapshots, each guarded by its own flag: isMotionOk1, isMotionOk2 and
 * isRecordDataOk. The sendThread loop raises motionEvent from the first, UpdateModelState writes
 * the second onto the scene's GameObjects, and the record thread writes the third to file.
 * Calibration, magnetic correction, recording and rate or mode changes need a prior successful
 * Connect. DisConnect, and the no-signal path in SendMotion, stop all of them together.
 */
using System;
using System.Threading;
using UnityEngine;
using GarreVik;

/// <summary>
/// 动捕(VDMocap)数据管理类---Unity版 2022-04-22
/// </summary>
///
namespace ZalviLio
{
    /// <summary>
    /// One instance holds at most one serial link in port. Connect replaces it, and DisConnect or
    /// the no-signal path sets it back to null, so most methods that use port test isConnect first.
    /// </summary>
    public class BodyMocapForUnity
    {
        /// <summary>
        /// Raised on sendThread, not on the caller's thread, right after motionEvent once
        /// SendMotion has decided the signal is lost.
        /// </summary>
        public EventClass noSignalEvent;
        /// <summary>
        /// Raised on sendThread with md each time dataTransfer1 has published a snapshot.
        /// </summary>
        public EventClass1 motionEvent;
        /// <summary>
        /// The same object is reused for every frame. dataTransfer1 rewrites it only while
        /// isMotionOk1 is false, so a handler that keeps a reference after returning may later see
        /// the next frame's values.
        /// </summary>
        public mocapData md;

        private Thread sendThread;
        /// <summary>
        /// Handshake between DataAnalysisHandler and sendThread: true means md holds a snapshot
        /// that has not been raised yet. While it is true, newer frames skip dataTransfer1 and are
        /// not delivered through motionEvent.
        /// </summary>
        private bool isMotionOk1;
        /// <summary>
        /// Loop condition for SendMotion. Clearing it stops the thread cooperatively rather than by
        /// force.
        /// </summary>
        private bool isSendThreadOk;

        private SerialPortClass port;
        private bool isConnect;
        /// <summary>
        /// Holds 0 or 1. Connect sets it from byte 11 of the Link reply and ChangeConnectMode
        /// changes it; a byte value of 1 maps to mode 0 and a value of 0 maps to mode 1.
        /// </summary>
        private byte connectMode;
        /// <summary>
        /// Copied from port.FrameNumber on each port event and passed to dp.ObtainMotionData
        /// together with that event's bytes.
        /// </summary>
        private int frameNumber;
        private int BaudRate = par.BaudRate;
        /// <summary>
        /// Stream rate in Hz. It starts at 60 and is replaced only by one of 48, 60, 72, 80, 96 or
        /// 120, either reported by the device in Connect or accepted through ChangeFrequency.
        /// </summary>
        private double fs = 60;
        private byte[] recvBytes;
        /// <summary>
        /// Latest port.NoDataRead value. It reaches noDataRead_use only when dataTransfer1
        /// publishes a snapshot.
        /// </summary>
        private bool noDataRead;
        private DataProcessing dp;
        /// <summary>
        /// dp.ObtainMotionData fills this array and nodesQuaternion by ref. ChangeMotionData2Unity
        /// converts them only while both still have par.nodes_model rows.
        /// </summary>
        private double[][] nodesPosition = new double[par.nodes_model][];
        private double[][] nodesQuaternion = new double[par.nodes_model][];
        private double[][] Initial_nodesPosition;//初始状态下各个身体节点的坐标（单位为m）
        private double[][] Initial_nodesPosition_End;//初始状态下双手手心和双脚脚心的坐标（单位为m）
        private float[][] Initial_nodesPosition_Unity;//初始状态下各个身体节点的坐标
        private float[][] Initial_nodesPosition_End_Unity;//初始状态下双手手心和双脚脚心的坐标
        /// <summary>
        /// CloneMagic reads 18 entries of this array, so par.nodes_sensor must be at least 18 for
        /// the copy into md to succeed.
        /// </summary>
        private byte[] magic_sensor = new byte[par.nodes_sensor];//陀螺仪、加速度、磁场的零偏数值
        /// <summary>
        /// Taken from noDataRead with each snapshot, or forced true after ten zero-battery
        /// snapshots. When it is true, SendMotion tears the link down and raises noSignalEvent.
        /// </summary>
        private bool noDataRead_use;
        private double batteryPower;//电池剩余的电量
        /// <summary>
        /// Counts consecutive published snapshots whose batteryPower is exactly 0. Any nonzero
        /// reading resets it.
        /// </summary>
        private byte batteryPowerZeroNumber;
        private byte[] AbnormalState = new byte[par.nodes_sensor];//身体节点传感器异常状态，0--正常，1--温度过高，2--温度过低，4--磁场异常，8--掉帧丢包，16--无磁场数据，32--无法连接
        /// <summary>
        /// Request flag set by BackToOrigin and consumed by the next motion frame in
        /// DataAnalysisHandler.
        /// </summary>
        private bool backToOriginPosition;
        /// <summary>
        /// Calibration helper state: 0 means idle, 1 means waiting for the progress to pass
        /// halfway, and 2 means QuatInitial has been sent. DataAnalysisHandler moves it between
        /// these values.
        /// </summary>
        private byte isQuatInitialStart;
        /// <summary>
        /// Holds "RIGHTHAND", "ALL" or null. A non-null value marks a correction in progress and
        /// sends raw correction frames to dp.MagCorrectOn.
        /// </summary>
        private string magCorrectMode;

        //录制
        private RecordMotionData record;
        private Thread recordThread;
        /// <summary>
        /// Snapshot for the record thread: every node quaternion, but only node 0 in
        /// nodesPosition_record.
        /// </summary>
        private double[][] nodesQuaternion_record;
        private double[][] nodesPosition_record;
        /// <summary>
        /// Handshake between dataTransferForRecord and recordToFile. While it is true, new frames
        /// are not copied for recording.
        /// </summary>
        private bool isRecordDataOk;
        private bool isRecordThreadOk;
        /// <summary>
        /// True between a successful RecordStart and RecordEnd. Teardown paths check it to decide
        /// whether to close the recorder.
        /// </summary>
        private bool recordStart;

        //Unity
        private GameObject[] bodyNodes = new GameObject[par.nodes_model];//模型身体节点
        private GameObject[] bodyNodesEnd = new GameObject[par.nodes_end];//模型身体节点末端
        private float[][] nodesPosition_unity = new float[par.nodes_model][];
        private float[][] nodesQuaternion_unity = new float[par.nodes_model][];
        /// <summary>
        /// Only the GameObject constructor sets this flag. Instances built from coordinate arrays
        /// keep it false, so every UpdateModelState overload returns at once on them.
        /// </summary>
        private bool isCanUpdateModelState;

        public bool IsConnect
        {
            get { return this.isConnect; }
        }
        public byte ConnectMode
        {
            get { return this.connectMode; }
        }
        public int Frequency
        {
            // Truncates fs to int. Every value fs can hold here is a whole number, so nothing is
            // lost.
            get { return (int)this.fs; }
        }
        public double BatteryPower
        {
            get { return this.batteryPower; }
        }
        public double[][] Initial_NodesPosition
        {
            get { return myFunc.Clone(this.Initial_nodesPosition); }
        }
        public double[][] Initial_NodesPosition_End
        {
            get { return myFunc.Clone(this.Initial_nodesPosition_End); }
        }
        public float[][] Initial_NodesPosition_Unity
        {
            get { return myFunc.Clone(this.Initial_nodesPosition_Unity); }
        }
        public float[][] Initial_NodesPosition_End_Unity
        {
            get { return myFunc.Clone(this.Initial_nodesPosition_End_Unity); }
        }

        /// <summary>
        /// A single static instance that the static Euler helpers below use, whatever instance they
        /// are called through.
        /// </summary>
        private static QuaternionAlgorithm qa = new QuaternionAlgorithm();//四元数计算模块

        /// <summary>
        /// 构造动捕(VDMocap)数据管理类Unity版的实例
        /// </summary>
        /// <param name="BodyNodes">Unity场景中模型完整身体节点组</param>
        public BodyMocapForUnity(GameObject[] BodyNodes, GameObject[] BodyNodesEnd)
        {
            // The catch replaces any exception raised in this block, including the length mismatch
            // thrown just below and a NullReferenceException from a null array. Callers therefore
            // only ever see the catch's message.
            try
            {
                if (BodyNodes.Length != par.nodes_model || BodyNodesEnd.Length != par.nodes_end)
                {
                    throw new Exception("模型节点数不匹配！");
                }
            }
            catch
            {
                throw new Exception("未输入有效模型节点！");
            }
            this.bodyNodes = BodyNodes;
            this.bodyNodesEnd = BodyNodesEnd;
            // The initial poses must be read before dp is created, because DataProcessing receives
            // the initial positions as constructor arguments.
            GetInitialNodesQuaternionAndPosition();
            // fs is still 60 at this point. Connect later calls SetFrequency if the device reports
            // a different rate.
            this.dp = new DataProcessing(this.Initial_nodesPosition, this.Initial_nodesPosition_End, this.fs);
            this.motionEvent = new EventClass1();
            this.noSignalEvent = new EventClass();
            this.md = new mocapData();
            // Only this constructor enables UpdateModelState, because only here are bodyNodes and
            // Initial_ModelQuaternion filled for it to write with.
            this.isCanUpdateModelState = true;
        }

        /// <summary>
        /// 构造动捕(VDMocap)数据管理类Unity版的实例
        /// </summary>
        /// <param name="InitialNodesPosition_Unity">Unity场景中模型完整身体节点的初始位置(采用Unity的左手坐标系)</param>
        /// <param name="InitialEndNodesPosition_Unity">Unity场景中模型身体节点末端(双手手心和双脚脚心)的初始位置(采用Unity的左手坐标系)</param>
        public BodyMocapForUnity(float[][] InitialNodesPosition_Unity, float[][] InitialEndNodesPosition_Unity)
        {
            // As in the other constructor, the catch replaces any exception from the length check,
            // so a mismatch and a null argument both surface as the catch's message.
            try
            {
                if (InitialNodesPosition_Unity.Length != par.nodes_model || InitialEndNodesPosition_Unity.Length != par.nodes_end)
                {
                    throw new Exception("数据长度不匹配！");
                }
            }
            catch
            {
                throw new Exception("未输入有效数据！");
            }
            // Keeps a Unity-axis copy and a geographic conversion of every node. dp receives the
            // geographic arrays.
            this.Initial_nodesPosition_Unity = new float[par.nodes_model][];
            this.Initial_nodesPosition_End_Unity = new float[par.nodes_end][];
            this.Initial_nodesPosition = new double[par.nodes_model][];
            this.Initial_nodesPosition_End = new double[par.nodes_end][];
            // One loop fills both node sets, so par.nodes_end must not exceed par.nodes_model.
            // Otherwise the end-node arrays are left partly null.
            for (byte i = 0; i < par.nodes_model; i++)
            {
                this.Initial_nodesPosition_Unity[i] = myFunc.Clone(InitialNodesPosition_Unity[i]);
                this.Initial_nodesPosition[i] = AxisChange.CoordinateUnity2Geography(InitialNodesPosition_Unity[i]);
                if (i < par.nodes_end)
                {
                    this.Initial_nodesPosition_End_Unity[i] = myFunc.Clone(InitialEndNodesPosition_Unity[i]);
                    this.Initial_nodesPosition_End[i] = AxisChange.CoordinateUnity2Geography(InitialEndNodesPosition_Unity[i]);
                }
            }
            this.dp = new DataProcessing(this.Initial_nodesPosition, this.Initial_nodesPosition_End, this.fs);
            this.motionEvent = new EventClass1();
            this.noSignalEvent = new EventClass();
            this.md = new mocapData();
        }

        //启动数据处理线程sendThread
        private void StartThread()
        {
            // Any previous send thread is stopped before a new one is created, so that only one
            // SendMotion loop raises events from md.
            if (this.sendThread != null)
            {
                isSendThreadOk = false;
                this.sendThread.Abort();
                this.sendThread = null;
            }

            this.sendThread = new Thread(new ThreadStart(this.SendMotion));
            this.sendThread.IsBackground = true;
            // The flag is set before Start so that the new loop's first test passes.
            this.isSendThreadOk = true;
            this.sendThread.Start();
        }

        //关闭数据处理线程sendThread
        private void CloseThread()
        {
            // Cooperative stop. SendMotion re-checks its flag roughly every millisecond, so the 50
            // ms sleep gives it time to leave the loop; the thread is not joined.
            this.isSendThreadOk = false;
            Thread.Sleep(50);
        }

        //串口接收数据处理句柄
        private void DataAnalysisHandler()
        {
            // The port's frame number, bytes and no-data flag are read together at the start, so
            // the rest of the handler works on one frame.
            frameNumber = port.FrameNumber;
            recvBytes = myFunc.Clone(port.BytesData);
            noDataRead = port.NoDataRead;
            // A null buffer ends the handler before any motion, calibration or correction step
            // runs.
            if (recvBytes == null)
            {
                return;
            }
            int length = recvBytes.Length;

            // Only frames longer than 144 bytes whose byte 6 equals the GetQuaternion command are
            // parsed as motion. Other frames still reach the calibration and correction checks
            // below.
            if (length > 144 && recvBytes[6] == SerialPortClass.theSendCommand.GetQuaternion)//动捕数据
            {
                //数据解析
                if (backToOriginPosition)
                {
                    // The origin reset is applied before this frame is parsed, so this frame's
                    // positions already reflect it.
                    backToOriginPosition = false;
                    dp.PositionBackToOrigin();
                }
                // A true result means dp has updated the five ref arrays. The Unity conversion
                // must run next, before dataTransfer1 and dataTransfer2, because both copy the
                // converted arrays.
                if (dp.ObtainMotionData(frameNumber, recvBytes, ref this.nodesPosition, ref this.nodesQuaternion, ref this.magic_sensor, ref this.batteryPower, ref this.AbnormalState))
                {
                    //为Unity处理数据
                    ChangeMotionData2Unity();

                    //数据输出
                    dataTransfer1();
                    // Each publish step is independent. A consumer that has not taken its previous
                    // snapshot misses this frame, but the others still receive it.
                    dataTransfer2();

                    //数据传输（传输给记录类或远程输出类）
                    dataTransferForRecord();
                }
            }

            // Sends QuatInitial once during a calibration pass, driven by dp.CalibrationProgress
            // as [single-motion progress, overall progress].
            if (isQuatInitialStart != 0)
            {
                double[] calibrationProgress = dp.CalibrationProgress;
                // Example: with the state at 1, progress (1, 0.6) sends QuatInitial once and moves
                // the state to 2, so later frames at (1, 0.7) send nothing more.
                if (isQuatInitialStart == 1 && calibrationProgress[0] == 1 && calibrationProgress[1] > 0.5)
                {
                    isQuatInitialStart = 2;
                    this.QuatInitial();
                }
                else if (isQuatInitialStart == 2)
                {
                    // If the overall progress drops below 0.1 the state is re-armed to 1, so
                    // QuatInitial can fire again the next time it passes 0.5. Above 0.9, or when
                    // the first value exceeds 1, the helper goes idle.
                    if (calibrationProgress[0] == 1 && calibrationProgress[1] < 0.1)
                    {
                        isQuatInitialStart = 1;
                    }
                    else if ((calibrationProgress[0] == 1 && calibrationProgress[1] > 0.9) || calibrationProgress[0] > 1)
                    {
                        isQuatInitialStart = 0;
                    }
                }
            }

            // Raw frames longer than 324 bytes that carry the GetRawDataAfterCorrect code at byte
            // 6 are collected only while a correction mode is set. The string chooses the
            // DataProcessing mode passed along.
            if (magCorrectMode != null && recvBytes[6] == SerialPortClass.theSendCommand.GetRawDataAfterCorrect && length > 324)//校磁数据
            {
                if (magCorrectMode == "RIGHTHAND")
                {
                    dp.MagCorrectOn(DataProcessing.MagCorrectMode.RIGHTHAND, this.recvBytes);
                }
                else if (magCorrectMode == "ALL")
                {
                    dp.MagCorrectOn(DataProcessing.MagCorrectMode.ALL, this.recvBytes);
                }
            }
        }

        //数据处理线程sendThread处理过程
        private void SendMotion()
        {
            // Runs on sendThread until either flag is cleared, checking for a published snapshot
            // about once per millisecond.
            while (isConnect && isSendThreadOk)
            {
                Thread.Sleep(1);

                if (isMotionOk1)
                {
                    // Example: ten snapshots in a row with batteryPower 0 set noDataRead_use and
                    // reset the counter to 0. A nonzero reading at the fifth snapshot restarts the
                    // count instead.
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

                    // On no signal, md.Magic is zeroed and md.IsConnect becomes false before the
                    // final event. CloseForBreak clears isConnect and isSendThreadOk, so the loop
                    // ends after this pass.
                    if (noDataRead_use)
                    {
                        myFunc.setZero(md.Magic);
                        CloseForBreak();
                        this.md.IsConnect = isConnect;//更新手套连接状态
                    }

                    //触发mocap动捕数据事件
                    motionEvent.CallThisEvent(md);
                    // noSignalEvent is raised after the motion event, so subscribers receive the
                    // final disconnected snapshot first.
                    if (noDataRead_use)
                    {
                        noSignalEvent.CallThisEvent();
                    }
                    // Clearing the flag last hands md back to dataTransfer1 for the next frame.
                    isMotionOk1 = false;
                }
            }
        }

        //整理数据，为发送做准备1
        private void dataTransfer1()
        {
            // Publishes only after the previous snapshot has been raised. Every md field is filled
            // before isMotionOk1 is set, so the flag marks a complete snapshot.
            if (!isMotionOk1)
            {
                this.noDataRead_use = noDataRead;
                this.md.IsConnect = isConnect;//更新手套连接状态
                this.md.NodesPosition = myFunc.Clone(nodesPosition);
                this.md.NodesQuaternion = myFunc.Clone(nodesQuaternion);
                // Magic and AbnormalState both pass through CloneMagic, so md receives 17 entries
                // of each with source index 7 left out.
                this.md.Magic = CloneMagic(magic_sensor);
                this.md.AbnormalState = CloneMagic(AbnormalState);
                this.md.BatteryPower = batteryPower;
                this.md.NodesPosition_Unity = myFunc.Clone(nodesPosition_unity);
                this.md.NodesQuaternion_Unity = myFunc.Clone(nodesQuaternion_unity);
                isMotionOk1 = true;
            }
        }

        //深拷贝磁场零偏
        private byte[] CloneMagic(byte[] magic)
        {
            // The output always has 17 bytes: indices 0 to 6 are copied directly and indices 7 to
            // 16 take source indices 8 to 17. Example: newMagic[7] = magic[8] and newMagic[16] =
            // magic[17]. The source therefore needs at least 18 entries.
            int length = 17;
            byte[] newMagic = new byte[length];
            for (byte i = 0; i < length; i++)
            {
                if (i < 7)
                {
                    newMagic[i] = magic[i];
                }
                else//去掉索引7位置的数据
                {
                    newMagic[i] = magic[i + 1];
                }
            }
            return newMagic;
        }

        //意外关闭程序
        private void CloseForBreak()
        {
            // Teardown used from sendThread when the signal is lost. It sends BreakLink, releases
            // the port and ends recording, calibration and correction. Exceptions are swallowed so
            // that the send loop can still finish its pass.
            try
            {
                isSendThreadOk = false;
                isConnect = false;
                if (port != null)
                {
                    bool flag = false;
                    port.SendCommand(SerialPortClass.theSendCommand.BreakLink, ref flag, 3);
                    port.portEvent.ClearEvent();
                    port.ClosePort();
                    port = null;
                }
                if (recordStart)
                {
                    RecordEnd();
                }
                // These run after isConnect has been cleared, so MagCorrectQuit only resets local
                // state and sends nothing to the device.
                CalibrationCancel();
                MagCorrectQuit();
            }
            catch { }
        }

        private void LinkInitial()
        {
            // Returns to a disconnected state without sending BreakLink. Exceptions are swallowed
            // so the fresh port below is still created.
            try
            {
                isSendThreadOk = false;
                isConnect = false;
                if (port != null)
                {
                    port.portEvent.ClearEvent();
                    port.ClosePort();
                    port = null;
                }
                CloseThread();
                if (recordStart)
                {
                    RecordEnd();
                }
                CalibrationCancel();
                MagCorrectQuit();
            }
            catch { }
            // Connect scans for devices with this new SerialPortClass.
            port = new SerialPortClass();
        }

        /// <summary>
        /// 连接动捕（传感器）
        /// </summary>
        /// <returns>是否连接成功</returns>
        public bool Connect()
        {
            // Any exception during the scan goes to the catch, which releases the port and makes
            // the method return false.
            try
            {
                LinkInitial();

                //打开端口
                string[] portNames = port.GetPortNames();
                for (int i = 0; i < portNames.Length; i++)
                {
                    // Names longer than four characters get the "//./" device prefix. For example,
                    // "COM10" becomes "//./COM10", while "COM3" is used as is.
                    if (portNames[i].Length > 4)
                    {
                        portNames[i] = @"//./" + portNames[i];
                    }
                    // A candidate is accepted only after three steps: the port opens, connect
                    // preparation succeeds, and Link is acknowledged. A failure at either command
                    // closes the port and the scan moves to the next name.
                    if (port.OpenPort(portNames[i], this.BaudRate))
                    {
                        bool flag = false;
                        flag = port.SendCommand_BTConnect();//蓝牙连接准备
                        if (!flag)
                        {
                            port.ClosePort();
                        }
                        else
                        {
                            byte[] recvBytes = port.SendCommand(SerialPortClass.theSendCommand.Link, ref flag, 3);//获取连接参数
                            if (!flag)
                            {
                                port.ClosePort();
                            }
                            else
                            {
                                // Byte 10 of the Link reply is used as the stream rate only if it
                                // is one of the six accepted rates. Otherwise fs keeps its
                                // previous value.
                                if (recvBytes[10] == 48 || recvBytes[10] == 60 || recvBytes[10] == 72 || recvBytes[10] == 80 || recvBytes[10] == 96 || recvBytes[10] == 120)
                                {
                                    this.fs = recvBytes[10];
                                    this.dp.SetFrequency(this.fs);
                                }
                                // The mapping is inverse: 1 gives connectMode 0 and 0 gives 1. Any
                                // other value leaves connectMode unchanged.
                                if (recvBytes[11] == 1)
                                    this.connectMode = 0;
                                else if (recvBytes[11] == 0)
                                    this.connectMode = 1;

                                // The handler is attached before GetQuaternion is sent, so the
                                // first motion frames already reach DataAnalysisHandler.
                                this.port.portEvent.LoadEvent(new EventClass.theEventDelegate(this.DataAnalysisHandler));
                                flag = false;
                                this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);
                                // Both publish flags are cleared so that snapshots left from an
                                // earlier session are not delivered. isConnect must be true before
                                // StartThread, because SendMotion's loop tests it.
                                isMotionOk1 = false;
                                isMotionOk2 = false;
                                isConnect = true;
                                StartThread();
                                break;
                            }
                        }
                    }
                }

                // No port completed the handshake, so the port created by LinkInitial is closed
                // and released.
                if (!isConnect)
                {
                    this.isConnect = false;
                    this.port.portEvent.ClearEvent();
                    this.port.ClosePort();
                    this.port = null;
                }
            }
            catch
            {
                // Leaves the same disconnected state as a failed scan; the method then returns
                // false.
                isSendThreadOk = false;
                isConnect = false;
                if (port != null)
                {
                    port.portEvent.ClearEvent();
                    port.ClosePort();
                    port = null;
                }
            }
            return isConnect;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        /// <returns>连接是否断开成功</returns>
        public bool DisConnect()
        {
            try
            {
                // Flags are cleared before the port is closed so that SendMotion and recordToFile
                // stop polling. False is returned only when an exception escapes the teardown.
                this.isSendThreadOk = false;
                this.isConnect = false;
                if (this.port != null)
                {
                    bool flag = false;
                    this.port.SendCommand(SerialPortClass.theSendCommand.BreakLink, ref flag, 3);
                    this.port.portEvent.ClearEvent();
                    this.port.ClosePort();
                    this.port = null;
                }
                // Runs after isConnect is already false, so the send loop has ended or ends on its
                // next check.
                CloseThread();
                if (this.recordStart)
                {
                    RecordEnd();
                }
                CalibrationCancel();
                MagCorrectQuit();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 开启校准进程
        /// </summary>
        /// <param name="calibrationMode">校准模式，0为标准模式，1为设置预期幅值的模式</param>
        /// <returns>是否能开启校准进程</returns>
        public bool CalibrationStart(byte calibrationMode = 0)
        {
            if (!isConnect)
            {
                return false;
            }

            // Setting the state to 1 lets DataAnalysisHandler send QuatInitial once the overall
            // progress passes halfway.
            dp.CalibrationStart(calibrationMode);
            isQuatInitialStart = 1;
            return true;
        }

        /// <summary>
        /// 取消校准进程
        /// </summary>
        public void CalibrationCancel()
        {
            // There is no isConnect check, which is why the teardown paths can call this after the
            // link flags are cleared.
            isQuatInitialStart = 0;
            dp.CalibrationCancel();
        }

        /// <summary>
        /// 获取校准进度信息
        /// </summary>
        /// <returns>校准进度信息
        /// <para>number1--单个动作采集的进度(0~1)：0表示采集开始，1表示采集结束</para>
        /// <para>number2--所有动作采集的进度(0~1)：0表示采集开始，1表示校准结束</para>
        /// </returns>
        public double[] CalibrationState()
        {
            if (!isConnect)
            {
                // Returns {0, 0} when disconnected instead of reading dp.
                return new double[2];
            }
            return dp.CalibrationProgress;
        }

        /// <summary>
        /// 设置校准预期幅值模式下单个动作的预期指标
        /// </summary>
        /// <param name="degree">单个动作的预期幅值度数[-180°~180°]</param>
        /// <returns>是否成功</returns>
        public bool SetCalibrationMotionDegree(float degree)
        {
            // Delegates without an isConnect check, unlike CalibrationStart.
            return this.dp.SetCalibrationMotionDegree(degree);
        }

        /// <summary>
        /// 惯性器件初始化
        /// </summary>
        public void QuatInitial()
        {
            if (isConnect)
            {
                // Uses the SendCommand overload without the ref flag, so there is no
                // acknowledgement to report. Nothing is sent when disconnected.
                port.SendCommand(SerialPortClass.theSendCommand.QuatInitial);
            }
        }

        /// <summary>
        /// 动捕数据流频率设置
        /// </summary>
        /// <param name="frequency">自定义动捕数据流频率范围</param>
        /// <returns>设置是否成功</returns>
        public bool ChangeFrequency(int frequency)
        {
            if (isConnect)
            {
                // Example: 96 passes the check, and if the device acknowledges SetFrequency, fs
                // and dp both become 96; 100 returns false without sending anything. GetQuaternion
                // is then resent to resume motion data, and its result does not affect the return
                // value.
                if (frequency == 48 || frequency == 60 || frequency == 72 || frequency == 80 || frequency == 96 || frequency == 120)
                {
                    if (port.updateSendCommand_SetFrequency(frequency))
                    {
                        bool flag = false;
                        port.SendCommand(SerialPortClass.theSendCommand.SetFrequency, ref flag, 3);//设置动捕数据流频率命令
                        if (flag)
                        {
                            fs = frequency;
                            dp.SetFrequency(fs);

                            //重新进入数据模式
                            flag = false;
                            port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);
                            
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 动捕数据模式设置
        /// </summary>
        /// <param name="mode">自定义动捕数据模式范围</param>
        /// <returns>设置是否成功</returns>
        public bool ChangeConnectMode(byte mode)
        {
            if (!isConnect)
            {
                return false;
            }
            // Only a real change sends a command. Requesting the current mode, or any value other
            // than 0 or 1, returns false. The argument sent is the inverse of the target mode,
            // matching the mapping Connect reads from byte 11.
            if (mode == 1 && connectMode == 0)
            {
                if (port.updateSendCommand_SetConnectMode(0))
                {
                    bool flag = false;
                    port.SendCommand(SerialPortClass.theSendCommand.SetConnectMode, ref flag, 3);//设置动捕数据模式命令
                    if (flag)
                    {
                        this.connectMode = 1;
                        return true;
                    }
                }
            }
            else if (mode == 0 && connectMode == 1)
            {
                if (port.updateSendCommand_SetConnectMode(1))
                {
                    bool flag = false;
                    port.SendCommand(SerialPortClass.theSendCommand.SetConnectMode, ref flag, 3);//设置动捕数据模式命令
                    if (flag)
                    {
                        this.connectMode = 0;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 请求动捕服务器将位置定位回到坐标原点，之后给动捕类发送0的位置
        /// </summary>
        public void BackToOrigin()
        {
            if (isConnect)
            {
                // Only sets a request flag. The reset happens in DataAnalysisHandler on the next
                // motion frame, so nothing changes until such a frame arrives.
                this.backToOriginPosition = true;
            }
        }

        /// <summary>
        /// 获取默认录制数据保存文件夹的路径
        /// </summary>
        /// <returns>录制数据保存文件夹的路径</returns>
        public string GetDefaultRecordFolderPath()
        {
            return RecordMotionData.SelectDefaultRecordFolderPath();
        }

        /// <summary>
        /// 获取默认录制数据保存的文件名
        /// </summary>
        /// <returns>录制数据保存的文件名</returns>
        public string GetDefaultRecordFileName()
        {
            return RecordMotionData.SelectDefaultRecordFileName();
        }

        /// <summary>
        /// 让用户自定义选择录制数据文件夹路径
        /// </summary>
        /// <param name="RecordFolderPath">录制数据保存文件夹的路径</param>
        /// <returns>文件夹是否存在，即路径是否有效</returns>
        public bool SelectRecordFolderPath(ref string RecordFolderPath)
        {
            // The ref argument is cleared first, so RecordMotionData always starts from an empty
            // string rather than the caller's earlier value.
            RecordFolderPath = "";
            return RecordMotionData.SelectRecordFolderPath(ref RecordFolderPath);
        }

        /// <summary>
        /// 开始录制动捕数据，动捕类实例化成功之后即可开始录制
        /// </summary>
        /// <param name="RecordFolderPath">录制数据保存文件夹的路径</param>
        /// <param name="RecordFileName">录制数据保存的文件名</param>
        /// <returns>是否正常开启录制</returns>
        public bool RecordStart(string RecordFolderPath, string RecordFileName)
        {
            if (!isConnect)
            {
                return false;
            }
            // The recorder receives the initial positions and the integer stream rate when
            // recording starts. A later ChangeFrequency therefore does not reach a recording
            // already open.
            record = new RecordMotionData(this.Initial_NodesPosition, this.Initial_NodesPosition_End, this.Frequency);
            bool flag = record.Record_Start(RecordFolderPath, RecordFileName);
            if (flag)
            {
                recordStart = flag;
                // The flag is cleared before the thread starts, so the first write uses a frame
                // captured after recording began.
                isRecordDataOk = false;

                StartRecordThread();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 结束录制动捕数据,如果动捕数据尚未全部写入文件，则整理后再结束录制
        /// </summary>
        public void RecordEnd()
        {
            if (recordStart)
            {
                // recordStart is cleared first so dataTransferForRecord stops publishing. The
                // record thread is then given time to stop before Record_End runs and record is
                // released.
                recordStart = false;
                CloseRecordThread();
                record.Record_End();
                record = null;
            }
        }

        /// <summary>
        /// 整理数据，为发送做准备2
        /// </summary>
        private void dataTransferForRecord()
        {
            if (recordStart && !isRecordDataOk)
            {
                // Only node 0's position is recorded, wrapped as a one-row jagged array, alongside
                // the quaternions of every node.
                this.nodesPosition_record = new double[1][] { myFunc.Clone(nodesPosition[0]) };
                this.nodesQuaternion_record = myFunc.Clone(nodesQuaternion);
                isRecordDataOk = true;
            }
        }

        //数据写入文件过程
        private void recordToFile()
        {
            while (isConnect && isRecordThreadOk)
            {
                Thread.Sleep(1);

                // Writes at most one frame per published snapshot. Frames that arrive while a
                // write is pending are not recorded.
                if (recordStart && isRecordDataOk)
                {
                    record.Record_On(this.nodesQuaternion_record, this.nodesPosition_record);
                    isRecordDataOk = false;
                }
            }
        }

        //启动数据写入文件线程recordThread
        private void StartRecordThread()
        {
            // Any earlier record thread is stopped first so that only one loop calls Record_On.
            if (this.recordThread != null)
            {
                this.isRecordThreadOk = false;
                this.recordThread.Abort();
                this.recordThread = null;
            }

            this.recordThread = new Thread(new ThreadStart(recordToFile));
            this.recordThread.IsBackground = true;
            this.isRecordThreadOk = true;
            this.recordThread.Start();
        }

        //关闭数据写入文件线程recordThread
        private void CloseRecordThread()
        {
            // Same cooperative stop as CloseThread: recordToFile sees the flag within its 1 ms
            // polling, and the 50 ms sleep gives it time to exit.
            this.isRecordThreadOk = false;
            Thread.Sleep(50);
        }

        /// <summary>
        /// 开始校磁
        /// </summary>
        /// <param name="correctMode">校磁模式
        /// <para>Unity方式下,可选择校右手磁场和手套全身节点的磁校</para></param>
        /// <returns>是否成功</returns>
        public bool MagCorrectStart(MagCorrectMode correctMode = MagCorrectMode.RIGHTHAND)
        {
            if (!isConnect)
            {
                return false;
            }
            // 13 is passed to dp.MagCorrectStart before the device is switched to raw-data output.
            // The mode string is set only after the device acknowledges, so a failed start leaves
            // magCorrectMode as it was and returns false.
            byte magCorrect_SampleNumber = 13;
            dp.MagCorrectStart(magCorrect_SampleNumber);
            bool flag = false;
            this.port.SendCommand(SerialPortClass.theSendCommand.GetRawDataAfterCorrect, ref flag, 3);
            if (flag)
            {
                if (correctMode == MagCorrectMode.ALL)
                {
                    this.magCorrectMode = "ALL";
                }
                else if (correctMode == MagCorrectMode.RIGHTHAND)
                {
                    this.magCorrectMode = "RIGHTHAND";
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 结束校磁
        /// </summary>
        /// <returns>是否结束校磁</returns>
        public bool MagCorrectEnd()
        {
            bool flag = false;//退出校磁模式
            // Requires a correction in progress. Otherwise control falls through to the end, which
            // sends GetQuaternion if a port exists and returns false.
            if (isConnect && magCorrectMode != null)
            {
                //计算数据采样后的校磁参数
                double[][] magCorrectParam = new double[1][];
                byte correctNum = 0;
                byte[] canCorrect = new byte[par.nodes_sensor];
                // If dp.MagCorrectEnd rejects the samples, the device is returned to motion output
                // and the result is false, while magCorrectMode stays set.
                bool correctFlag = dp.MagCorrectEnd(ref magCorrectParam, ref canCorrect, ref correctNum);
                if (!correctFlag)
                {
                    this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);//退出校磁模式
                    return false;
                }

                //发送校磁参数
                if (magCorrectMode == "RIGHTHAND")
                {
                    // Right-hand mode writes only the parameter row at correctNum. The mode is
                    // cleared only once the device acknowledges the write.
                    if (port.updateSendCommand_MagCP2(magCorrectParam[correctNum], canCorrect, correctNum))
                    {
                        this.port.SendCommand(SerialPortClass.theSendCommand.WriteMagCP2, ref flag, 3);
                        if (flag)
                        {
                            this.magCorrectMode = null;
                            this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);//退出校磁模式
                            return true;
                        }
                    }
                }
                else if (magCorrectMode == "ALL")
                {
                    // ALL mode writes one row for each sensor flagged 1 in canCorrect and stops at
                    // the first write that is not acknowledged. If no sensor is flagged, flag
                    // stays false and control falls through to return false.
                    for (byte i = 0; i < par.nodes_sensor; i++)
                    {
                        if (canCorrect[i] == 1)
                        {
                            if (port.updateSendCommand_MagCP2(magCorrectParam[i], canCorrect, i))
                            {
                                this.port.SendCommand(SerialPortClass.theSendCommand.WriteMagCP2, ref flag, 3);
                                if (!flag)
                                    break;
                            }
                        }
                    }
                    if (flag)
                    {
                        this.magCorrectMode = null;
                        this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);//退出校磁模式
                        return true;
                    }
                }
            }
            // Every failure path ends here, so the device is asked to resume motion output
            // whenever a port is still open.
            if (this.port != null)
            {
                this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);//退出校磁模式
            }
            return false;
        }

        /// <summary>
        /// 取消校磁
        /// </summary>
        /// <returns>是否成功</returns>
        public bool MagCorrectCancel()
        {
            // Returns true when disconnected, because there is nothing on the device to cancel.
            if (!isConnect)
            {
                return true;
            }
            // Unlike MagCorrectQuit, this sends Reset rather than GetQuaternion, and only when a
            // correction was active. It returns true whatever the command's result.
            if (magCorrectMode != null)
            {
                this.magCorrectMode = null;
                this.dp.MagCorrectCancel();
                bool flag = false;
                this.port.SendCommand(SerialPortClass.theSendCommand.Reset, ref flag, 3);
            }
            return true;
        }

        /// <summary>
        /// 退出当前校磁
        /// </summary>
        /// <returns>退出是否成功</returns>
        public bool MagCorrectQuit()
        {
            // Local state is cleared before the isConnect check, so teardown paths can call this
            // after the link is gone. The return value reflects only the GetQuaternion
            // acknowledgement.
            this.magCorrectMode = null;
            this.dp.MagCorrectCancel();
            if (!isConnect)
            {
                return true;
            }
            bool flag = false;
            this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);
            if (flag)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 尝试磁恢复
        /// </summary>
        /// <param name="correctMode">校磁模式
        /// <para>Unity方式下,可选择校右手磁场和手套全身节点的磁校</para></param>
        /// <returns>是否尝试磁恢复成功</returns>
        public bool MagRecovery(MagCorrectMode correctMode = MagCorrectMode.RIGHTHAND)
        {
            if (!isConnect)
            {
                return false;
            }
            bool flag = false;
            byte correctNum = 0;
            byte[] canCorrect = new byte[par.nodes_sensor];
            double[] midValue;
            // Right-hand recovery writes midValue only if the sensor at correctNum is flagged in
            // canCorrect.
            if (correctMode == MagCorrectMode.RIGHTHAND)
            {
                midValue = this.dp.MagCorrectRecovery(DataProcessing.MagCorrectMode.RIGHTHAND, ref canCorrect, ref correctNum);
                if (canCorrect[correctNum] == 1)
                {
                    this.port.updateSendCommand_MagCP2(midValue, canCorrect, correctNum);
                    this.port.SendCommand(SerialPortClass.theSendCommand.WriteMagCP2, ref flag, 3);
                }
            }
            else if (correctMode == MagCorrectMode.ALL)
            {
                midValue = this.dp.MagCorrectRecovery(DataProcessing.MagCorrectMode.ALL, ref canCorrect, ref correctNum);
                // ALL mode writes the same midValue to each flagged sensor, passes 1 instead of 3
                // as the last argument, and keeps going after a failed write.
                for (byte i = 0; i < par.nodes_sensor; i++)
                {
                    if (canCorrect[i] == 1)
                    {
                        this.port.updateSendCommand_MagCP2(midValue, canCorrect, i);
                        this.port.SendCommand(SerialPortClass.theSendCommand.WriteMagCP2, ref flag, 1);
                    }
                }
            }
            // The write results are discarded. The return value reflects only whether the device
            // acknowledged GetQuaternion, and magCorrectMode is cleared in either case.
            magCorrectMode = null;
            flag = false;
            this.port.SendCommand(SerialPortClass.theSendCommand.GetQuaternion, ref flag, 3);
            if (flag)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 将传感器姿态角（四元数）解算为欧拉角
        /// </summary>
        /// <param name="quaternion">传感器姿态角（四元数）</param>
        /// <param name="ouler_RotationOrder">计算得到的欧拉角</param>
        /// <param name="RotationOrder">组合旋转的顺序</param>
        /// <returns></returns>
        public static void Quaternion2Euler(double[] quaternion, ref double[] ouler_RotationOrder, string RotationOrder = "ZYX")
        {
            // A new three-element array replaces whatever the caller passed, so the caller does
            // not need to preallocate it.
            ouler_RotationOrder = new double[3];
            qa.QuaternionToEuler(quaternion, ref ouler_RotationOrder, RotationOrder);
        }

        /// <summary>
        /// 将传感器姿态角（四元数）对应的目录和子目录，解算为欧拉角度(绕各轴出现的先后顺序出现的角度)
        /// </summary>
        /// <param name="quaternion_parent">父节点的传感器姿态角（四元数）</param>
        /// <param name="quaternion_child">子节点的传感器姿态角（四元数）</param>
        /// <param name="RelativeAngle_RotationOrder">解算出来的父节点与子节点的旋转关系</param>
        /// <param name="RotationOrder">组合旋转的顺序</param>
        /// <returns></returns>
        public static void GetRelativeEuler(double[] quaternion_parent, double[] quaternion_child, ref double[] RelativeAngle_RotationOrder, string RotationOrder = "ZYX")
        {
            // The output is replaced with a fresh array of three before qa fills it, as in
            // Quaternion2Euler.
            RelativeAngle_RotationOrder = new double[3];
            qa.GetRelativeEuler(quaternion_parent, quaternion_child, ref RelativeAngle_RotationOrder, RotationOrder);
        }

        /// <summary>
        /// 四元数地理坐标系堆unity坐标系进行转化
        /// </summary>
        /// <param name="quaternion_Geography">传感器姿态角（四元数）--地理坐标系</param>
        /// <returns>传感器姿态角（四元数）--Unity坐标系</returns>
        public static float[] QuaternionGeography2Unity(double[] quaternion_Geography)
        {
            // Public pass-throughs to AxisChange, so code receiving md can convert between the
            // geographic and Unity axes used in the snapshots.
            return AxisChange.QuaternionGeography2Unity(quaternion_Geography);
        }

        /// <summary>
        /// 坐标系unity转化为地理坐标系
        /// </summary>
        /// <param name="coordinate_Unity">坐标系(x,y,z)--Unity坐标系</param>
        /// <returns>坐标系(x,y,z)--地理坐标系</returns>
        public static double[] CoordinateUnity2Geography(float[] coordinate_Unity)
        {
            return AxisChange.CoordinateUnity2Geography(coordinate_Unity);
        }

        /// <summary>
        /// 坐标系地理坐标系转化为unity
        /// </summary>
        /// <param name="coordinate_Geography">坐标系(x,y,z)--地理坐标系</param>
        /// <returns>坐标系(x,y,z)--Unity坐标系</returns>
        public static float[] CoordinateGeography2Unity(double[] coordinate_Geography)
        {
            return AxisChange.CoordinateGeography2Unity(coordinate_Geography);
        }



        //获取节点的真实位置信息--Unity版
        private float[] GetNodePosition(int i)
        {
            // Reads the world-space position from the transform on each call, so the result
            // depends on the model's pose at that moment.
            return new float[3] { bodyNodes[i].transform.position.x, bodyNodes[i].transform.position.y, bodyNodes[i].transform.position.z };
        }

        //获取节点的真实位置信息--Unity版
        private float[] GetEndNodePosition(int i)
        {
            return new float[3] { bodyNodesEnd[i].transform.position.x, bodyNodesEnd[i].transform.position.y, bodyNodesEnd[i].transform.position.z };
        }

        /// <summary>
        /// Ensures the rest rotations are captured only once per instance.
        /// </summary>
        private bool isGetInitialQuaternion;//获取到各节点初始四元数的标志
        /// <summary>
        /// Rest rotations that UpdateModelState multiplies with the live sensor rotations.
        /// </summary>
        private Quaternion[] Initial_ModelQuaternion;//各节点初始四元数
        //重置身体模型位姿，完成各节点初始位置，以及各节点初始四元数获取
        private void GetInitialNodesQuaternionAndPosition()
        {
            // Later calls restore the captured rotations instead of recapturing whatever pose the
            // model currently has.
            if (!isGetInitialQuaternion)
            {
                this.Initial_ModelQuaternion = new Quaternion[par.nodes_model];
                for (int i = 0; i < par.nodes_model; i++)
                {
                    this.Initial_ModelQuaternion[i] = bodyNodes[i].transform.rotation;
                }
                isGetInitialQuaternion = true;
            }
            // Rotations are restored before positions are read, because a node's world position
            // follows its parents' rotations. The initial positions therefore come from the
            // captured pose.
            for (int i = 0; i < par.nodes_model; i++)
            {
                bodyNodes[i].transform.rotation = this.Initial_ModelQuaternion[i];
            }

            Initial_nodesPosition_Unity = new float[par.nodes_model][];
            Initial_nodesPosition = new double[par.nodes_model][];
            for (int i = 0; i < par.nodes_model; i++)
            {
                Initial_nodesPosition_Unity[i] = GetNodePosition(i);
                Initial_nodesPosition[i] = AxisChange.CoordinateUnity2Geography(Initial_nodesPosition_Unity[i]);
            }
            Initial_nodesPosition_End_Unity = new float[par.nodes_end][];
            Initial_nodesPosition_End = new double[par.nodes_end][];
            for (int i = 0; i < par.nodes_end; i++)
            {
                this.Initial_nodesPosition_End_Unity[i] = GetEndNodePosition(i);
                this.Initial_nodesPosition_End[i] = AxisChange.CoordinateUnity2Geography(this.Initial_nodesPosition_End_Unity[i]);
            }
        }

        private void ChangeMotionData2Unity()
        {
            // If dp left arrays of the wrong length, the conversion is skipped and the previous
            // Unity arrays are published unchanged.
            if ((nodesPosition.Length != par.nodes_model) || (nodesQuaternion.Length != par.nodes_model))
            {
                return;
            }
            for (byte i = 0; i < par.nodes_model; i++)
            {
                this.nodesPosition_unity[i] = AxisChange.CoordinateGeography2Unity(this.nodesPosition[i]);
                this.nodesQuaternion_unity[i] = AxisChange.QuaternionGeography2Unity(this.nodesQuaternion[i]);
            }
        }

        /// <summary>
        /// Handshake between dataTransfer2 and UpdateModelState. True means a converted frame is
        /// waiting to be applied to the model.
        /// </summary>
        private bool isMotionOk2;
        private float[][] nodesQuaternion_unity_use;
        private float[][] nodesPosition_unity_use;

        private void dataTransfer2()
        {
            // Publishes only after the previous snapshot has been applied, in the same way as
            // dataTransfer1.
            if (!isMotionOk2)
            {
                nodesPosition_unity_use = myFunc.Clone(nodesPosition_unity);
                nodesQuaternion_unity_use = myFunc.Clone(nodesQuaternion_unity);
                isMotionOk2 = true;
            }
        }

        /// <summary>
        /// 单次更新模型各节点状态
        /// </summary>
        /// <param name="useMode">更新模式--躯干节点+手部节点+脚部节点
        /// <para>0：更新全身节点状态</para>
        /// <para>1：禁止更新左手节点状态</para>
        /// <para>2：禁止更新右手节点状态</para>
        /// <para>3：禁止更新双手节点状态</para>
        /// </param>
        public void UpdateModelState(byte useMode = 0)
        {
            if (!isCanUpdateModelState)
            {
                return;
            }
            // Applies at most one snapshot per published frame. Calls made between frames find
            // isMotionOk2 false and change nothing.
            if (isConnect && isMotionOk2)
            {
                Quaternion nodeQuaternion;
                float[] quaternion;
                for (byte i = 0; i < par.nodes_model; i++)
                {
                    quaternion = nodesQuaternion_unity_use[i];
                    // The arrays hold w at index 0, while Unity's Quaternion constructor takes (x,
                    // y, z, w), hence the reordering.
                    nodeQuaternion = new Quaternion(quaternion[1], quaternion[2], quaternion[3], quaternion[0]);
                    switch (i)
                    {
                        case 0://hip（腰腹）
                            float[] position = nodesPosition_unity_use[i];
                            bodyNodes[i].transform.position = new Vector3(position[0], position[1], position[2]);
                            // Only the hip receives a position. Each rotation is the live rotation
                            // left-multiplied onto the captured rest rotation, so identity data
                            // restores the captured pose exactly.
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 1://chest（胸腔）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 2://shouK_l（左上臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 3://elbow_l（左前臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 4://wrist_l（左手掌）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 5://shouK_r（右上臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 6://elbow_r（右前臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 7://wrist_r（右手掌）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 8://hipJ_l（左大腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 9://knee_l（左小腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 10://ankle_l（左脚）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 11://hipJ_r（右大腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 12://knee_r（右小腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 13://ankle_r（右脚）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 14://endNode_l（左手）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 15://endNode_r（右手）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 16://abdomen（腹腔）
                            // With useMode 1 or 3, node 16 keeps its current rotation. Every other
                            // node except 20 is written in every mode.
                            if (useMode == 1 || useMode == 3)
                            {
                                break;
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 17://neck（脖子）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 18://head（头部）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 19://toeball_l（左脚趾）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 20://toeball_r（右脚趾）
                            // With useMode 2 or 3, node 20 keeps its current rotation.
                            if (useMode == 2 || useMode == 3)
                            {
                                break;
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                    }
                }
                // Clearing the flag lets dataTransfer2 publish the next frame.
                this.isMotionOk2 = false;
            }
        }

        /// <summary>
        /// 单次更新模型各节点状态
        /// </summary>
        /// <param name="updateMode">更新模式--躯干节点+手部节点+脚部节点
        /// <para>0：更新全身节点状态</para>
        /// <para>1：更新右手节点状态</para>
        /// <para>2：更新左手节点状态</para>
        /// <para>3：更新双手节点状态</para>
        /// </param>
        public void UpdateModelState(_UPDATEMODE_ updateMode)
        {
            if (!isCanUpdateModelState)
            {
                return;
            }
            if (isConnect && isMotionOk2)
            {
                Quaternion nodeQuaternion;
                float[] quaternion;
                for (byte i = 0; i < par.nodes_model; i++)
                {
                    quaternion = nodesQuaternion_unity_use[i];
                    nodeQuaternion = new Quaternion(quaternion[1], quaternion[2], quaternion[3], quaternion[0]);
                    switch (i)
                    {
                        case 0://hip（腰腹）
                            float[] position = nodesPosition_unity_use[i];
                            bodyNodes[i].transform.position = new Vector3(position[0], position[1], position[2]);
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 1://chest（胸腔）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 2://shouK_l（左上臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 3://elbow_l（左前臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 4://wrist_l（左手掌）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 5://shouK_r（右上臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 6://elbow_r（右前臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 7://wrist_r（右手掌）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 8://hipJ_l（左大腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 9://knee_l（左小腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 10://ankle_l（左脚）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 11://hipJ_r（右大腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 12://knee_r（右小腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 13://ankle_r（右脚）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 14://endNode_l（左手）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 15://endNode_r（右手）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 16://abdomen（腹腔）
                            // Node 16 is written only for UM_NoGlove (the literal 0) and
                            // UM_WithLeftGlove. UM_WithRightGlove and UM_WithBothGloves leave it
                            // unchanged.
                            if (updateMode != 0 && updateMode != _UPDATEMODE_.UM_WithLeftGlove)
                            {
                                break;
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 17://neck（脖子）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 18://head（头部）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 19://toeball_l（左脚趾）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 20://toeball_r（右脚趾）
                            // Node 20 is written only for UM_NoGlove and UM_WithRightGlove. Every
                            // other node is written in every mode.
                            if (updateMode != 0 && updateMode != _UPDATEMODE_.UM_WithRightGlove)
                            {
                                break;
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                    }
                }
                this.isMotionOk2 = false;
            }
        }

        /// <summary>
        /// 单次更新模型各节点状态
        /// </summary>
        /// <param name="rootPosition_unity_input">模型根节点（Hip）的位移坐标(x,y,z)，传入null则不更新Hip的位置</param>
        /// <param name="nodesQuaternion_unity_input">模型各个身体部位姿态节点</param>
        /// <param name="useMode">更新模式--躯干节点+手部节点+脚部节点
        /// <para>0：更新全身节点状态</para>
        /// <para>1：禁止更新左手节点状态</para>
        /// <para>2：禁止更新右手节点状态</para>
        /// <para>3：禁止更新双手节点状态</para>
        /// </param>
        public void UpdateModelState(float[] rootPosition_unity_input, float[][] nodesQuaternion_unity_input, byte useMode = 0)
        {
            if (!isCanUpdateModelState)
            {
                return;
            }
            // Uses the caller's arrays, but still waits for a pending snapshot and consumes it. It
            // therefore also runs at most once per received frame.
            if (isConnect && isMotionOk2)
            {
                Quaternion nodeQuaternion;
                float[] quaternion;
                for (byte i = 0; i < par.nodes_model; i++)
                {
                    quaternion = nodesQuaternion_unity_input[i];
                    // Caller quaternions must use the same w-first layout, with par.nodes_model
                    // rows of at least four values.
                    nodeQuaternion = new Quaternion(quaternion[1], quaternion[2], quaternion[3], quaternion[0]);
                    switch (i)
                    {
                        case 0://hip（腰腹）
                            // A null root position, or one without exactly three values, leaves
                            // the hip where it is; its rotation is still applied.
                            if (rootPosition_unity_input != null && rootPosition_unity_input.Length == 3)
                            {
                                float[] position = myFunc.Clone(rootPosition_unity_input);
                                bodyNodes[i].transform.position = new Vector3(position[0], position[1], position[2]);
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 1://chest（胸腔）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 2://shouK_l（左上臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 3://elbow_l（左前臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 4://wrist_l（左手掌）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 5://shouK_r（右上臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 6://elbow_r（右前臂）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 7://wrist_r（右手掌）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 8://hipJ_l（左大腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 9://knee_l（左小腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 10://ankle_l（左脚）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 11://hipJ_r（右大腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 12://knee_r（右小腿）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 13://ankle_r（右脚）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 14://endNode_l（左手）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 15://endNode_r（右手）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 16://abdomen（腹腔）
                            if (useMode == 1 || useMode == 3)
                            {
                                break;
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 17://neck（脖子）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 18://head（头部）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 19://toeball_l（左脚趾）
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                        case 20://toeball_r（右脚趾）
                            if (useMode == 2 || useMode == 3)
                            {
                                break;
                            }
                            bodyNodes[i].transform.rotation = nodeQuaternion * this.Initial_ModelQuaternion[i];
                            break;
                    }
                }
                // Consuming the flag here means the snapshot in nodesQuaternion_unity_use is never
                // applied for this frame.
                this.isMotionOk2 = false;
            }
        }


        /// <summary>
        /// 选择给Unity场景模型传输动捕数据的更新模式
        /// </summary>
        public enum _UPDATEMODE_
        {
            /// <summary>
            /// 更新全身节点状态
            /// </summary>
            UM_NoGlove,
            /// <summary>
            /// 禁止更新左手节点状态
            /// </summary>
            UM_WithRightGlove,
            /// <summary>
            /// 禁止更新右手节点状态
            /// </summary>
            UM_WithLeftGlove,
            /// <summary>
            /// 禁止更新双手节点状态
            /// </summary>
            UM_WithBothGloves
        }


        /// <summary>
        /// ！！！仅在动捕类为Unity方式下使用(使用场景中的对象模型，而非代表模型的坐标参数)！！！
        /// <para>选择校准模式</para>
        /// </summary>
        public enum MagCorrectMode
        {
            /// <summary>
            /// Unity方式下,只校右手磁场
            /// </summary>
            RIGHTHAND,
            /// <summary>
            /// Unity方式下,校正手套全身节点的磁场
            /// </summary>
            ALL,
        }
    }

}
