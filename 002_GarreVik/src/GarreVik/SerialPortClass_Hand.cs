/*
 * Drives one hand's device over a serial port with framed binary packets. OpenPort configures the
 * port and starts a read thread and an event thread; SendCommand sends a prepared request frame
 * and waits for its acknowledgement, after which the read thread parses streamed data frames. Each
 * accepted frame is exposed through FrameNumber, BytesData and NoDataRead, and the isSend flag
 * passes it to the event thread, which raises portEvent and then clears the flag. The
 * updateSendCommand methods build request frames in advance for getByteCommand to pick up, and
 * SendCommand_BTConnect talks AT text commands to a Bluetooth dongle on the same port.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Security.Cryptography;

namespace GarreVik
{
    internal class SerialPortClass_Hand
    {
        /// <summary>
        /// 为数据数量,即是第几次获取数据
        /// </summary>
        private int frameNumber_sharing;
        /// <summary>
        /// Last published frame. The read thread writes it only while isSend is false, and the
        /// event thread clears isSend only after portEvent returns, so it stays unchanged during
        /// the event handler.
        /// </summary>
        private byte[] bytesData_sharing;
        /// <summary>
        /// True after 38 consecutive read failures, false again on the next published frame.
        /// </summary>
        private bool noDataRead_sharing;

        public int FrameNumber
        {
            get { return frameNumber_sharing; }
        }
        public byte[] BytesData
        {
            get { return bytesData_sharing; }
        }
        public bool NoDataRead
        {
            get { return noDataRead_sharing; }
        }

        /// <summary>
        /// Raised from the event thread started in StartThread, not from the thread that opened the
        /// port.
        /// </summary>
        public EventClass portEvent;

        private Thread sendThread;
        private bool isSendThreadOk;
        /// <summary>
        /// Handshake between the two threads: the read thread sets it after publishing, and the
        /// event thread clears it after raising portEvent. Frames parsed while it is set are
        /// counted but not published.
        /// </summary>
        private bool isSend;

        private SerialPort port;
        private Thread readThread;
        private bool isReadThreadOk;

        /// <summary>
        /// Set only after a successful open; both worker loops exit once it is false.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// While false the read thread leaves the port alone, so SendCommand can read replies
        /// without it; only streaming commands set it to true.
        /// </summary>
        private bool isRead;
        /// <summary>
        /// False until the first SendCommand, which forces a Reset before the first request.
        /// </summary>
        private bool isStart;

        /// <summary>
        /// Working buffer of ReadBufferSize bytes, reused for every incoming frame.
        /// </summary>
        private byte[] byteData;//读取到的数据包分别存放
        /// <summary>
        /// Count of accepted data frames since the last reset. It goes back to 0 on short or
        /// non-data frames, while reading is off, on ClosePort and after each SendCommand.
        /// </summary>
        private int frame_Number;

        /// <summary>
        /// Consecutive read exceptions, capped at 38 until a frame finishes without error.
        /// </summary>
        private int portReadTimeOutNumber;

        private byte PKT_HEAD = 0x7B;
        private byte PKT_TAIL = 0x7D;
        /// <summary>
        /// Node byte placed at offset 5 of every outgoing frame and required at offset 5 of
        /// acknowledgements; the constructor sets 0x05 for the left hand and 0x08 for the right.
        /// </summary>
        private byte Id = 0x05;

        /// <summary>
        /// Data frames must be longer than this many bytes to be published.
        /// </summary>
        private int quat_frame_length_min = 60;
        private object obj1 = new object();

        //read bytes length
        private const int ReadBufferSize = 1024;
        /// <summary>
        /// Size of a frame with no content: head, packet number, two length bytes, 0xFF, Id,
        /// command, two content-length bytes, tail and checksum make 11.
        /// </summary>
        private const int lengthMin = 11;

        /// <summary>
        /// Prepared request frames. They stay one byte long until the matching update method runs,
        /// and SendCommand treats a one-byte frame as nothing to send.
        /// </summary>
        private byte[] theSendCommandByte_GetQuaternion = new byte[1];
        private byte[] theSendCommandByte_SystemConfigure = new byte[1];
        private byte[] theSendCommandByte_MagCP = new byte[1];
        private byte[] theSendCommandByte_GyrCP = new byte[1];
        /// <summary>
        /// Until this is set, GetQuaternion requests are built with mask 1 instead of the stored
        /// frame.
        /// </summary>
        private bool isUpdateSendCommand_GetQuaternion = false;
        #region 发送指令的常量，共11个
        /// <summary>
        /// Command codes carried at offset 6 of a frame; acknowledgements and data frames echo the
        /// code there.
        /// </summary>
        public struct theSendCommand
        {
            /// <summary>
            /// 断开连接
            /// </summary>
            public const byte BreakLink = 0x7F;
            /// <summary>
            /// 建立连接,同时发送节点ID
            /// </summary>
            public const byte Link = 0x80;
            /// <summary>
            /// 复位控制指令
            /// 设置每个主板为初始状态，上电后初始化过程，可重新设置产品过程
            /// </summary>
            public const byte Reset = 0x7E;
            /// <summary>
            /// 设置数据速率
            /// 加速度采集、处理和数据输出频率
            /// </summary>
            public const byte SetFrequency = 0x81;
            /// <summary>
            /// 获取电压-方式1
            /// 读取电池电量（单位：1mV）
            /// </summary>
            public const byte GetVoltage = 0x82;

            // GetQuaternion 获取四元数-方式1
            //读取姿态融合算法后的节点传感器坐标系的四元素（单位：0.0001）
            public const byte GetQuaternion = 0x84;
            /// <summary>
            /// 获取原始数据-方式2
            /// 读取传感器原始数据（校准处理后，真实物理量数据，单位见下表）
            /// </summary>
            public const byte GetRawData = 0x86;
            /// <summary>
            /// 磁力计椭球校正参数
            /// 最大磁力、最小磁力、偏移变量
            /// </summary>
            public const byte MagCP = 0x90;
            /// <summary>
            /// 陀螺仪数据修正-方式3
            /// 四元数解算结果数值存在偏差时，将其校正回零
            /// </summary>
            public const byte GyrCorrectRawData = 0x91;
            //GyrCP 陀螺仪数据矫正变量写入
            //对陀螺仪数据进行矫正
            public const byte GyrCP = 0x94;

            public const byte quatInitial = 0x96;
        }
        #endregion
        /// <summary>
        /// Name of the last port opened successfully, without the "//./" prefix; it is static, so
        /// all instances share it.
        /// </summary>
        private static string portName = "";
        /// <summary>
        /// SerialPortClass类的构造函数
        /// </summary>
        /// <param name="whichHand">0：左手， 1：右手</param>
        public SerialPortClass_Hand(byte whichHand)
        {
            // Any value other than 0 or 1 keeps the default 0x05.
            if (whichHand == 0)
            {
                Id = 0x05;
            }
            else if (whichHand == 1)
            {
                Id = 0x08;
            }

            PKT_HEAD = 0x7B;
            PKT_TAIL = 0x7D;

            portEvent = new EventClass();

            byteData = new byte[ReadBufferSize];
        }
        public byte Id_hand
        {
            get { return Id; }
        }
        /// <summary>
        /// 初始化方法
        /// </summary>
        /// <returns>返回初文串口名称数组</returns>
        public string[] GetPortNames()
        {
            string[] ports = null;
            try
            {
                ports = SerialPort.GetPortNames();
            }
            catch
            {
                return new string[0];
            }

            // Moves the last opened port to the front, e.g. {COM1, COM5, COM7} with portName
            // "COM5" becomes {COM5, COM1, COM7}. If the name is absent or already first, index
            // stays 0 and the order is kept.
            int index = 0;
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i] == portName)
                {
                    index = i;
                    break;
                }
            }
            if (index > 0)
            {
                ports[index] = ports[0];
                ports[0] = portName;
            }
            return ports;
        }

        //获取串口名称列表
        public static string[] PortNames()
        {
            string[] Names = null;
            try
            {
                Names = SerialPort.GetPortNames();//获取到可用的COM口
            }
            catch
            {
                // A failed lookup yields an empty array rather than null.
                Names = new string[] { };//获取到可用的COM口
            }

            return Names;
        }

        /// <summary>
        /// 方法ClosePort，断开Port连接，线程销毁，数据包索引初始化
        /// </summary>
        public void ClosePort()
        {
            // Acts only when open, so repeated calls do nothing.
            if (isOpen)
            {
                isOpen = false;
                // Clears both thread loop flags and pauses 50 ms before the port is closed under
                // them.
                CloseThread();
                try
                {
                    if (port != null)
                    {
                        port.Close();
                        port.DiscardOutBuffer();
                        port.DiscardInBuffer();
                        port = null;
                    }
                }
                catch
                {
                    // Any error here still drops the port reference.
                    port = null;
                }
                frame_Number = 0;
                
            }
        }
        /// <summary>
        /// 方法OpenPort是连接Port方法，传递参数为串口名字、波特率
        /// </summary>
        /// <param name="PortName"></param>
        /// <param name="BaudRate"></param>
        /// <returns></returns>
        public bool OpenPort(string PortName, int BaudRate = par.BaudRate)
        {
            // Reopening first closes the current port and stops its threads.
            if (isOpen)
            {
                ClosePort();
            }
            port = new SerialPort();
            port.PortName = PortName;   //设置端口号
            port.BaudRate = BaudRate;    //波特率
            port.DataBits = 8;  //数据位
            port.StopBits = StopBits.One;   //停止位
            port.Parity = Parity.None;    //校验位
            // This 80 ms timeout is what turns silence into exceptions: ReadData counts them, and
            // SendCommand treats them as "line quiet" or retries.
            port.ReadTimeout = 80;    //串口连接后，读取数据的等待时间。此处为80ms。

            port.ReadBufferSize = ReadBufferSize;//1024字节

            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
                port.Open();

                if (port.IsOpen)
                {
                    // Strips the device-path prefix for portName, e.g. "//./COM12" becomes
                    // "//./COM12#", and the text between "//./" and "#" is "COM12".
                    if (myFunc.IsContains(PortName, "//./"))
                    {
                        PortName = PortName + "#";

                        portName = myFunc.SearchString(PortName, "//./", "#");
                    }
                    else
                    {
                        portName = PortName;
                    }

                    // Clears the counters and flags; with isRead false the read thread idles until
                    // a streaming command is sent.
                    portReadTimeOutNumber = 0;
                    isRead = false;
                    isSend = false;
                    isOpen = true;
                    StartThread();

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // On any failure the port reference is dropped and the frame count reset before
                // false is returned.
                ClosePort();
                port = null;
                frame_Number = 0;
                return false;
            }

        }
        /// <summary>
        /// 方法ChangeBaudRate，变更波特率
        /// </summary>
        /// <param name="BaudRate"></param>
        public void ChangeBaudRate(int BaudRate)
        {
            // Changes the rate of the current port object, so OpenPort must have created one.
            port.BaudRate = BaudRate;
        }



        /// <summary>
        /// 方法StartThread，初始化数据包读取线程，启动数据包读取线程
        /// </summary>
        private void StartThread()
        {
            //初始化接收数据线程
            isReadThreadOk = false;
            // Each loop flag is cleared before its old thread is aborted and replaced, then set
            // again just before the new thread starts.
            if (readThread != null)
            {
                readThread.Abort();
                readThread = null;
            }
            readThread = new Thread(ReadData);
            readThread.IsBackground = true;
            isReadThreadOk = true;
            readThread.Start();

            //初始化发送数据线程
            isSendThreadOk = false;
            if (sendThread != null)
            {
                sendThread.Abort();
                sendThread = null;
            }
            sendThread = new Thread(SendData);
            sendThread.IsBackground = true;
            isSendThreadOk = true;
            sendThread.Start();
        }
        /// <summary>
        /// 方法CloseThread，关闭读线程
        /// </summary>
        private void CloseThread()
        {
            isReadThreadOk = false;
            isSendThreadOk = false;
            // Gives both loops time to see the cleared flags; each sleeps 1 ms per turn, though a
            // read can block for up to the 80 ms timeout.
            System.Threading.Thread.Sleep(50);

        }
        /// <summary>
        /// 方法ReadThread，串口读取数据包线程
        /// </summary>
        private void ReadData()
        {
            while (isOpen && isReadThreadOk)
            {
                System.Threading.Thread.Sleep(1);
                if (!isRead)
                {
                    // While reading is off, the frame count is held at 0.
                    frame_Number = 0;
                }
                else
                {
                    if (isOpen)
                    {
                        try
                        {
                            #region 读数据包的所有字节
                            // Resynchronises by discarding bytes until a head byte; if none
                            // appears within 1024 bytes, the iteration starts over.
                            for (int i = 0; i < ReadBufferSize; i++)
                            {
                                byteData[0] = (byte)port.ReadByte();
                                if (byteData[0] == PKT_HEAD)
                                {
                                    break;
                                }
                            }//帧头
                            if (byteData[0] != PKT_HEAD)
                            {
                                continue;
                            }
                            for (int i = 1; i < 4; i++)  //除头部、尾部和校验和的中间部分数据 byteData[1]：采样数 byteData[3]：字符个数  byteData[2]字符个数的2^8次项
                            {
                                byteData[i] = (byte)port.ReadByte();
                            }//read the Length
                            // The length field counts the bytes after the first six, e.g. field 5
                            // gives 11 bytes (the empty-content frame) and field 60 gives 66.
                            int pktLength = (((UInt16)byteData[2]) << 8 | byteData[3]) + 6;
                            // A length outside 11..1024 drops the frame, and the next iteration
                            // searches for a new head byte.
                            if (pktLength > ReadBufferSize || pktLength < lengthMin)   //10:指令为不含中间数据字段的字节字节数
                            {
                                continue;
                            }
                            for (int i = 4; i < pktLength; i++)
                            {
                                byteData[i] = (byte)port.ReadByte();
                            }

                            #endregion

                            #region 判断接收到的数据包是否正确（结尾是否为}），校验和是否正确。
                            // The tail sits just before the checksum; frames failing this or the
                            // checksum are ignored without touching frame_Number.
                            if (byteData[pktLength - 2] == PKT_TAIL)
                            {
                                //check the sum 
                                byte sum = byteAdd(byteData, pktLength - 1);
                                // The checksum is the byte-wrapped sum of every byte before it.
                                if (byteData[pktLength - 1] == sum)
                                {
                                    // Frames of 60 bytes or fewer reset the count instead of being
                                    // published.
                                    if (pktLength > quat_frame_length_min)//长度是否够quat_frame_length_min
                                    {
                                        // Only quaternion, raw-data and gyro-corrected frames
                                        // count as data; any other command code resets the count.
                                        if (byteData[6] == theSendCommand.GetQuaternion || byteData[6] == theSendCommand.GetRawData || byteData[6] == theSendCommand.GyrCorrectRawData)//或者加速度、角速度、磁数据
                                        {   //正确，缓存
                                            frame_Number += 1;
                                            // Frames arriving while the previous one is still
                                            // being handled are counted but not published, so gaps
                                            // in FrameNumber show skipped frames.
                                            if (!isSend)
                                            {
                                                frameNumber_sharing = frame_Number;
                                                // Publishes the first pktLength bytes of the working
                                                // buffer through myFunc.Clone.
                                                bytesData_sharing = myFunc.Clone(byteData, pktLength);
                                                noDataRead_sharing = false;
                                                isSend = true;
                                            }
                                        }
                                        else
                                        {
                                            frame_Number = 0;
                                        }
                                    }
                                    else
                                    {//长度不够就是脏数据，索引初始化
                                        frame_Number = 0;
                                    }
                                }
                            }
                            #endregion
                            // A frame read without exception, valid or not, resets the timeout
                            // count.
                            portReadTimeOutNumber = 0;
                        }
                        catch
                        {
                            // Each exception (normally an 80 ms read timeout) adds one. At 38,
                            // about 3 s of silence, NoDataRead is raised once, and the count then
                            // stays at 38 until a read succeeds.
                            if (portReadTimeOutNumber < 38)
                            {
                                portReadTimeOutNumber++;
                                if (portReadTimeOutNumber == 38)
                                {
                                    if (!isSend)
                                    {
                                        noDataRead_sharing = true;
                                        isSend = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 方法SendData，数据包解析线程
        /// </summary>
        private void SendData()
        {
            // Polls every 1 ms for a published frame or a no-data signal.
            while (isOpen && isSendThreadOk)
            {
                System.Threading.Thread.Sleep(1);
                if (isSend)
                {
                    //发送调用事件
                    portEvent.CallThisEvent();
                    // Cleared only after the handler returns, so the read thread holds back new
                    // frames until the handler finishes.
                    isSend = false;
                }
            }
        }

        /// <summary>
        /// 方法DiscardInBuffer，清空输入缓存区
        /// </summary>
        private void DiscardInBuffer()
        {
            port.DiscardInBuffer();
        }

        /// <summary>
        /// 方法DiscardOutBuffer，清空输出缓存区
        /// </summary>
        private void DiscardOutBuffer()
        {
            port.DiscardOutBuffer();
        }

        /// <summary>
        /// 方法PortWrite_byte，发送指令，byte类型
        /// </summary>
        /// <param name="SendHexData"></param>
        private void PortWrite(byte[] SendHexData)
        {
            // Write errors are swallowed, and nothing is sent while closed.
            try
            {
                if (isOpen)
                {
                    port.Write(SendHexData, 0, SendHexData.Length);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// 方法PortWrite_string，发送指令，string类型
        /// </summary>
        /// <param name="SendStrData"></param>
        private void PortWrite(string SendStrData)
        {
            try
            {
                if (isOpen)
                {
                    port.Write(SendStrData);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// 方法byteAdd，特定方式数据求和
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private byte byteAdd(byte[] data, int length, int offset = 0)
        {
            // Sums with byte wraparound, e.g. 0x7B + 0x7D + 0x90 = 0x188, which keeps 0x88.
            byte result = 0;
            for (int i = 0; i < length; i++)
            {
                result = (byte)(result + data[offset + i]);
            }
            return result;
        }
        /// <summary>
        /// To test whether send command successfully, and get the data back if in Read mode.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="isGetCommand"></param>
        /// <returns></returns>
        public byte[] SendCommand(byte cmd, ref bool isGetCommand)
        {
            // The default result is a one-byte array with isGetCommand false; callers tell success
            // from the flag or a longer array.
            isGetCommand = false;
            byte[] result = new byte[1];
            if (isOpen)
            {



                int waitTime = 150;
                bool isSendOk = false;
                byte[] breakPort = getByteCommand(theSendCommand.Reset);

                // If streaming is on or this is the first command, streaming is stopped (the read
                // thread then idles) and a Reset frame is sent, followed by a 150 ms wait.
                if (isRead || !isStart)
                {
                    isRead = false;
                    isStart = true;
                    PortWrite(breakPort);
                    System.Threading.Thread.Sleep(waitTime);
                }


                // Drains the port in up to three rounds. A read timeout means the line is quiet;
                // otherwise up to 1024 bytes are discarded and Reset is sent again.
                for (byte w = 0; w < 3; w++)
                {
                    for (int i = 0; i < ReadBufferSize; i++)
                    {
                        try
                        {
                            port.ReadByte();
                        }
                        catch
                        {
                            isSendOk = true;
                            break;
                        }
                    }
                    if (isSendOk)
                    {
                        break;
                    }
                    PortWrite(breakPort);
                    System.Threading.Thread.Sleep(waitTime);
                }

                byte[] Command;

                // Link frames are rebuilt on every call with fresh random bytes; all other
                // commands come from getByteCommand.
                if (cmd == theSendCommand.Link)
                {
                    Command = getCommandLink();
                }
                else
                {
                    Command = getByteCommand(cmd);
                }

                // A one-byte frame means the prepared command was never built, so nothing is sent.
                if (Command.Length == 1)
                {
                    return result;
                }
                // Up to three attempts; timeouts and other exceptions move on to the next attempt.
                for (byte k = 0; k < 3; k++)
                {
                    try
                    {
                        port.Write(Command, 0, Command.Length);
                        System.Threading.Thread.Sleep(waitTime);
                        byte[] recvBytes = new byte[ReadBufferSize];
                        recvBytes[0] = (byte)port.ReadByte();
                        // A reply that does not start with the head byte, or whose length is out
                        // of range, ends the call at once without retrying.
                        if (recvBytes[0] != PKT_HEAD)
                        {
                            return result;
                        }

                        for (int i = 1; i < 4; i++)
                        {
                            recvBytes[i] = (byte)port.ReadByte();
                        }
                        int pktLength = (((UInt16)recvBytes[2]) << 8 | recvBytes[3]) + 6;
                        if (pktLength > ReadBufferSize || pktLength < lengthMin)
                        {
                            return result;
                        }
                        for (int i = 4; i < pktLength; i++)
                        {
                            recvBytes[i] = (byte)port.ReadByte();
                        }
                        // Accepted only if the reply carries this hand's Id, echoes the command
                        // code, has 0x01 as its first content byte, and has a valid tail and
                        // checksum.
                        if (recvBytes[5] == Id && recvBytes[6] == Command[6] && recvBytes[9] == 0x01 && recvBytes[pktLength - 2] == PKT_TAIL)
                        {
                            byte sum = byteAdd(recvBytes, pktLength - 1);
                            if (recvBytes[pktLength - 1] == sum)
                            {
                                result = new byte[pktLength];
                                for (int i = 0; i < pktLength; i++)
                                {
                                    result[i] = recvBytes[i];
                                }
                                isGetCommand = true;
                                break;
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                // Streaming commands turn the read thread back on whether or not the
                // acknowledgement arrived; other commands leave it idle.
                frame_Number = 0;
                switch (cmd)
                {
                    case theSendCommand.GetQuaternion:
                    case theSendCommand.GetRawData:
                    case theSendCommand.GyrCorrectRawData:
                    case theSendCommand.GyrCP:
                        isRead = true;
                        break;
                }
            }
            return result;
        }

        private byte[] getCommandLink()
        {
            // The content is 16 bytes: 8 random bytes XORed with the first string give the first
            // half, and that half XORed with the second string gives the second half.
            string linkPassword_N1 = "<LINK_KEY_N1>";
            string linkPassword_N2 = "<LINK_KEY_N2>";
            byte[] randomPW = new byte[8];
            byte[] linkPW_N1 = new byte[8];
            byte[] linkPW_N2 = new byte[8];
            using (RandomNumberGenerator random1 = RandomNumberGenerator.Create())
            {
                random1.GetBytes(randomPW);
            }
            for (int i = 0; i < 8; i++)
            {
                linkPW_N1[i] = (byte)(randomPW[i] ^ linkPassword_N1[i]);
                linkPW_N2[i] = (byte)(linkPW_N1[i] ^ linkPassword_N2[i]);
            }
            byte[] link = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                if (i < 8)
                {
                    link[i] = linkPW_N1[i];
                }
                else
                {
                    link[i] = linkPW_N2[i - 8];
                }
            }

            return convertToCommand(theSendCommand.Link, link);
        }
        /// <summary>
        /// Checks that the 8 bytes at offset 31 equal the 8 bytes at offset 23 XORed with the
        /// second string.
        /// </summary>
        private bool isCommandLinkReturn(byte[] recvBytes)
        {
            bool isSendOk = true;
            string linkPassword_N2 = "<LINK_KEY_N2>";
            int startPow = 23;

            for (int i = 0; i < 8; i++)
            {
                isSendOk = isSendOk && (recvBytes[startPow + 8 + i] == (byte)(recvBytes[startPow + i] ^ linkPassword_N2[i]));
            }

            return isSendOk;
        }

        /// <summary>
        /// 配置指令，获取的节点数据
        /// </summary>
        /// <param name="needNodes"></param>
        /// <returns></returns>
        public bool updateSendCommand_GetQuaternion(byte[] needNodes)
        {
            // Builds a one-byte node mask. Entries after the first are dropped if they repeat an
            // earlier entry or exceed 5, and any node of 8 or more adds nothing.
            byte needNodesMask = 0;
            double sum = 0;
            bool skip = false;
            for (byte i = 0; i < needNodes.Length; i++)
            {
                if (i > 0)
                {
                    skip = false;
                    for (byte j = 0; j < i; j++)
                    {
                        if (needNodes[i] == needNodes[j] || needNodes[i] > 5)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip)
                    {
                        continue;
                    }
                }
                byte node = needNodes[i];
                if (node < 8)
                {
                    sum = sum + Math.Pow(2, node);
                }
            }
            // For example, nodes {0, 2, 2} give 2^0 + 2^2 = 5, so the mask is 0x05.
            needNodesMask = Convert.ToByte(sum);

            // Stores the frame and marks it ready, so later GetQuaternion requests use this mask.
            byte[] Command = convertToCommand(theSendCommand.GetQuaternion, new byte[] { needNodesMask });
            theSendCommandByte_GetQuaternion = myFunc.Clone(Command);
            isUpdateSendCommand_GetQuaternion = true;
            return true;
        }
        /// <summary>
        /// Prepares the SetFrequency frame with the given value as its single content byte.
        /// </summary>
        public bool updateSendCommand_ChangeFrequency(byte frequency = 72)
        {
            byte[] Command = convertToCommand(theSendCommand.SetFrequency, new byte[] { frequency });
            theSendCommandByte_SystemConfigure = myFunc.Clone(Command);
            return true;
        }
        /// <summary>
        /// Builds 18 bytes per node: nine big-endian shorts, the first six from the input scaled by
        /// 10000 and the last three zero. The call fails if a row has fewer than six values or a
        /// non-positive value at positions 3 to 5.
        /// </summary>
        public bool updateSendCommand_MagCP(double[][] CorrectParameters)
        {
            //磁力计矫正参数，范围-32768~32767整数。范围因子：0.0001。
            int nodesNum = CorrectParameters.Length;
            const int parNum = 9;
            byte[] content = new byte[nodesNum * parNum * 2];
            for (int i = 0; i < nodesNum; i++)
            {
                if (CorrectParameters[i].Length >= 6)
                {
                    if (CorrectParameters[i][3] <= 0 || CorrectParameters[i][4] <= 0 || CorrectParameters[i][5] <= 0)
                    {
                        return false;
                    }
                    short[] par = new short[parNum];
                    par[0] = (short)(CorrectParameters[i][0] * 10000);
                    par[1] = (short)(CorrectParameters[i][1] * 10000);
                    par[2] = (short)(CorrectParameters[i][2] * 10000);
                    par[3] = (short)(CorrectParameters[i][3] * 10000);
                    par[4] = (short)(CorrectParameters[i][4] * 10000);
                    par[5] = (short)(CorrectParameters[i][5] * 10000);
                    par[6] = 0;
                    par[7] = 0;
                    par[8] = 0;
                    for (int j = 0; j < parNum; j++)
                    {
                        // Stores the high byte first, e.g. 0.5 scales to 5000 = 0x1388, written as
                        // 0x13 then 0x88. Values outside about ±3.2768 do not fit a short.
                        content[i * parNum * 2 + j * 2 + 1] = (byte)(par[j]);
                        content[i * parNum * 2 + j * 2] = (byte)(par[j] >> 8);
                    }
                }
                else
                {
                    return false;
                }
            }
            theSendCommandByte_MagCP = convertToCommand(theSendCommand.MagCP, content);
            return true;
        }
        /// <summary>
        /// Builds one mask byte followed by 6 bytes per node (three big-endian shorts scaled by
        /// 10000); a row with fewer than three values fails the call.
        /// </summary>
        public bool updateSendCommand_GyrCP(double[][] CorrectParameters)
        {
            //陀螺仪偏移矫正参数，范围-32768~32767整数。范围因子：0.0001。
            int nodesNum = CorrectParameters.Length;
            const int parNum = 3;
            byte[] content = new byte[1 + nodesNum * parNum * 2];
            for (int i = 0; i < nodesNum; i++)
            {
                if (CorrectParameters[i].Length >= 3)
                {
                    if (CorrectParameters[i][0] != 0 || CorrectParameters[i][1] != 0 || CorrectParameters[i][2] != 0)
                    {
                        // The mask bit of node i is set when any of its offsets is non-zero, e.g.
                        // nodes 0 and 2 give 1 + 4 = 5.
                        content[0] += (byte)Math.Pow(2, i);
                    }
                    short[] par = new short[parNum];
                    par[0] = (short)(CorrectParameters[i][0] * 10000);
                    par[1] = (short)(CorrectParameters[i][1] * 10000);
                    par[2] = (short)(CorrectParameters[i][2] * 10000);
                    for (int j = 0; j < parNum; j++)
                    {
                        content[1 + i * parNum * 2 + j * 2 + 1] = (byte)(par[j]);
                        content[1 + i * parNum * 2 + j * 2] = (byte)(par[j] >> 8);
                    }
                }
                else
                {
                    return false;
                }
            }
            theSendCommandByte_GyrCP = convertToCommand(theSendCommand.GyrCP, content);
            return true;
        }
        /// <summary>
        /// Frame layout: head, packet number, big-endian length (content + 5), 0xFF, Id, command,
        /// big-endian content length, content, tail, checksum, for content + 11 bytes in all.
        /// </summary>
        private byte[] convertToCommand(byte cmd, byte[] content, byte pktNumber = 0x00)
        {
            int contentLength = 0;
            if (content != null)
                contentLength = content.Length;//content字段的字节量
            byte[] Command = new byte[contentLength + lengthMin];

            //Command[0-4]头      
            Command[0] = PKT_HEAD;
            Command[1] = pktNumber;//一般为0，最大为15
            // With one content byte, the length field is 6, and ReadData's +6 recovers the total
            // of 12 bytes.
            Command[2] = (byte)((contentLength + 5) >> 8);
            Command[3] = (byte)(contentLength + 5);
            Command[4] = 0xFF;

            //Command[5-8]内容     
            Command[5] = Id;
            Command[6] = cmd;//指令

            #region number
            Command[7] = (byte)(contentLength >> 8);//contentLength的高位
            Command[8] = (byte)(contentLength);//contentLength的低位

            for (int i = 0; i < contentLength; i++)
            {
                Command[9 + i] = content[i];
            }
            #endregion

            //Command[9 + contentLength],Command[9 + contentLength + 1]尾
            Command[9 + contentLength] = PKT_TAIL;//内容结尾符
            // Computed last, over every byte before it, including the tail.
            Command[9 + contentLength + 1] = byteAdd(Command, Command.Length - 1);//校验和

            return Command;
        }

        /// <summary>
        /// Frequency, magnetometer and gyro frames come from the stored prepared frames.
        /// GetQuaternion falls back to mask 1 until updateSendCommand_GetQuaternion runs, and every
        /// other code gets an empty-content frame.
        /// </summary>
        private byte[] getByteCommand(byte cmd)
        {
            byte[] Command = new byte[1];
            switch (cmd)
            {
                case theSendCommand.SetFrequency:
                    Command = myFunc.Clone(theSendCommandByte_SystemConfigure);
                    break;
                case theSendCommand.GetQuaternion:
                    if (isUpdateSendCommand_GetQuaternion)
                    {
                        Command = myFunc.Clone(theSendCommandByte_GetQuaternion);
                    }
                    else
                    {

                        Command = convertToCommand(theSendCommand.GetQuaternion, new byte[] { 1 });
                    }
                    break;
                case theSendCommand.MagCP:
                    Command = myFunc.Clone(theSendCommandByte_MagCP);
                    break;
                case theSendCommand.GyrCP:
                    Command = myFunc.Clone(theSendCommandByte_GyrCP);
                    break;
                default:
                    Command = convertToCommand(cmd, null);
                    break;
            }
            return Command;
        }
        #region 发送命令,动作字符
        /// <summary>
        /// Writes directly, without the isOpen check or error handling of PortWrite, so port
        /// failures reach the caller. No Reset or acknowledgement wait is done, and isRead is left
        /// unchanged.
        /// </summary>
        public void SendCommand(byte cmd)
        {
            byte[] Command = getByteCommand(cmd);
            port.Write(Command, 0, Command.Length);
        }
        #endregion

        #region 发送指令，用以蓝牙连接
        /// <summary>
        /// Returns 0xFF if the port is closed or an exception escapes, 2 if no dongle answers or no
        /// matching frame follows, 1 if a matching frame carries this hand's Id, and 0 if it
        /// carries another Id.
        /// </summary>
        public byte SendCommand_BTConnect()
        {
            byte linkState = 0xFF;
            if (isOpen)
            {
                try
                {
                    string str = "";
                    byte[] byteDataPortRead = new byte[100];
                    int readLength = 0;

                    // Runs a single time: one AT+PLIST query with a 150 ms wait.
                    for (byte i = 0; i < 1; i++)
                    {
                        PortWrite("AT+PLIST\r\n");
                        System.Threading.Thread.Sleep(150);
                        byteDataPortRead = new byte[100];
                        readLength = 0;
                        try
                        {
                            readLength = port.Read(byteDataPortRead, 0, 100);
                            if (readLength > 0)
                            {
                                str = myFunc.byte2ascii(byteDataPortRead, readLength);
                            }
                        }
                        catch
                        {
                            str = "";
                        }
                        if (str != "")
                        {
                            break;
                        }
                    }
                    // Without a "+PLIST=1," reply, the port is treated as a non-dongle USB device.
                    if (!myFunc.IsContains(str, "+PLIST=1,"))
                    {
                        linkState = 2;
                        return linkState;//该USB---非蓝牙dongle连接
                    }

                    string id = myFunc.SearchString(str, "+PLIST=1,", "\r\n");

                    PortWrite("AT+SPPCONN=" + id + "\r\n");
                    // Waits 1.5 s before one read that must hold both the dongle's reply and any
                    // device frame.
                    System.Threading.Thread.Sleep(1500);

                    try
                    {
                        str = "";
                        readLength = port.Read(byteDataPortRead, 0, 100);
                        if (readLength > 0)
                        {
                            str = myFunc.byte2ascii(byteDataPortRead, readLength);
                        }
                    }
                    catch
                    {
                    }

                    #region -

                    if (myFunc.IsContains(str, "\r\nOK\r\n") || str == "\r\nERR003\r\n")
                    {
                        linkState = 2;
                        if (myFunc.IsContains(str, "\r\nOK\r\n") && readLength > 12)
                        {
                            // Stops 10 bytes before the end so offset i + 9 stays inside the bytes
                            // read. Later matches overwrite earlier ones, so the last match
                            // decides between 1 and 0.
                            for (int i = 0; i < readLength - 9; i++)
                            {
                                if (byteDataPortRead[i] == PKT_HEAD && byteDataPortRead[i + 1] == 0x00 && byteDataPortRead[i + 4] == 0xFF && byteDataPortRead[i + 6] == 0xFF && byteDataPortRead[i + 9] == 0x01)
                                {
                                    linkState = byteDataPortRead[i + 5];
                                    if (byteDataPortRead[i + 5] == Id)
                                    {
                                        linkState = 1;//--蓝牙---dongle连接成功
                                    }
                                    else
                                    {
                                        linkState = 0;//--蓝牙dongle指定Id连接
                                    }
                                }
                            }
                        }

                    }
                    #endregion
                }
                catch
                {

                }
            }

            return linkState;
        }
        #endregion
    }
}
