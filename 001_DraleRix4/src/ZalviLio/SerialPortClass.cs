/*
 * Drives a sensor module over a serial port: opening the port starts two background threads, one
 * that parses framed packets (0x5B head, 0x5D tail, additive checksum) and one that raises
 * portEvent. The isSend flag is a one-slot handoff between them. The read thread publishes
 * FrameNumber, BytesData and NoDataRead only while isSend is false, and the event thread clears it
 * after the event handler returns. The synchronous SendCommand overload pauses streaming through
 * isRead, then resets and drains the port, sends the command and validates the reply, and resumes
 * streaming only for the two data-reading commands. Commands are framed by convertToCommand, and
 * the update methods fill cached templates that some commands need before the reply-checking
 * SendCommand will send them.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Threading;
using GarreVik;

namespace ZalviLio
{
  internal class SerialPortClass
  {
      /// <summary>
      /// Command codes placed at byte 6 of an outgoing frame; replies echo the code at the same
      /// position, which is how ReadData and SendCommand recognise them.
      /// </summary>
      public struct theSendCommand
      {
          public const byte QuatInitial = 0xF0;  // 240, 初始化 最后反馈 1,
          public const byte BreakLink   = 0x7F;  // 127, 断开 不反馈

          public const byte Link      = 0x80;  // 128, 连接 反馈 1
          public const byte Reset     = 0x81;  // 129, 复位 最后反馈 1,
          public const byte SetFrequency   = 0x82;  // 130, 设定频率 反馈 1
          public const byte SetConnectMode = 0x83;  // 131, 设定连接方式 反馈1
          public const byte GetVoltage = 0x84;  // 132, 读电量 数字：0 ~ 4
          public const byte GetQuaternion   = 0x85;  // 133, 读四元数 int2 * 4
          public const byte GetRawDataAfterCorrect = 0x87;  // 135, 读动作
          public const byte WriteMagCP2 = 0x8D; // 141
      };

      // 准备共享 shared 是共享的变量缩写 不是电脑型号
      private int frameNumber_shared = 0;
      /// <summary>
      /// Written only by the read thread and only while no event is pending, so a portEvent handler
      /// sees a value that stays fixed until it returns.
      /// </summary>
      public int FrameNumber // 供外部做简单判断，请给专门的程序传递数据
      {
          get { return frameNumber_shared; }
      }
      private byte[] bytesData_shared = new byte[1];
      /// <summary>
      /// Replaced with a fresh copy of one whole validated frame, head through checksum, each time
      /// a frame is published; its length equals the frame length.
      /// </summary>
      public byte[] BytesData
      {
          get { return bytesData_shared; }
      }
      private object obj1 = new object();

      private bool noDataRead_shared = false;
      /// <summary>
      /// Set to true once the read thread has hit 50 failed reads in a row; reset to false by the
      /// next published frame.
      /// </summary>
      public bool NoDataRead
      {
          get { return noDataRead_shared; }
      }

      public EventClass portEvent;

      /// <summary>
      /// The event thread polls isSend every millisecond and raises portEvent; isSendThreadOk and
      /// isOpen both have to stay true for it to keep running.
      /// </summary>
      private Thread sendThread;
      private bool isSendThreadOk = false;
      private bool isSend = false;

      private SerialPort port = null;
      private Thread readThread;
      private bool isReadThreadOk = false;
      private bool isOpen = false;
      /// <summary>
      /// Gate for streaming: ReadData only consumes bytes while this is true, so the synchronous
      /// SendCommand clears it to keep the read thread away from its reply.
      /// </summary>
      private bool isRead = false;
      /// <summary>
      /// False until the first synchronous SendCommand, which then always sends a Reset before
      /// draining the port.
      /// </summary>
      private bool isStart = false;
      /// <summary>
      /// Working buffer owned by the read thread; ReadData parses each frame in place, and it is
      /// copied out before publishing.
      /// </summary>
      private byte[] byteData;

      /// <summary>
      /// Static, so the last opened port name is shared by every instance and used by GetPortNames
      /// to put it first.
      /// </summary>
      private static string portName = "";

      /// <summary>
      /// Counts consecutive accepted quaternion frames since the last reset; any short frame,
      /// non-quaternion reply, close or synchronous command sets it back to 0.
      /// </summary>
      private int frame_Number = 0;  // 某一捕获场景的帧序数

      /// <summary>
      /// Reaches 50 and then stays there until a frame header and length are read successfully, so
      /// NoDataRead is raised only once per silent stretch.
      /// </summary>
      private int portReadTimeOutNumber = 0;  // 打开串口连续读不到任何数据的计数器

      // 读取数据的最大长度 当前使用 142字节 为35(传感器上限)+4字节(帧头+帧尾+节点号+包长)
      private const int ReadBufferSize = 2048;
      /// <summary>
      /// Head, sequence byte and two length bytes; the length field counts the bytes after these
      /// plus 2, so the total frame size is the field plus 6.
      /// </summary>
      private const int headLength = 4;         //数据包头长度
      /// <summary>
      /// A length field below 6 gives a total under 12 and the frame is dropped, as is any total
      /// above ReadBufferSize.
      /// </summary>
      private const int lengthMin = 12;       //数据包头+数据+包尾最小长度
      private const byte PKT_HEAD = 0x5B;  //数据包头
      private const byte PKT_TAIL = 0x5D;  //数据包尾

      public SerialPortClass()
      {
          portEvent = new EventClass();
          byteData = new byte[ReadBufferSize];
      }

      /// <summary>
      /// GetPortNames 获取本机串口
      /// </summary>
      /// <returns></returns>
      public string[] GetPortNames()
      {
          // Returns the system port list with the last successfully opened name swapped to index
          // 0. If that name is absent or already first, the order is left unchanged, and if
          // enumeration throws, an empty array is returned.
          string[] array=null;
          try {
              array = SerialPort.GetPortNames();
          }catch {
              return new string[0];
          } 
          int index = 0;
          for (int i = 0; i < array.Length; i++)
          {
              if (array[i]==portName)
                {
                    index=i;
                    break;
                }
          }
          // Swap rather than shift: with ["COM1","COM2","COM5"] and portName "COM5", the result is
          // ["COM5","COM2","COM1"].
          if(index > 0)
            {
                array[index]=array[0];
                array[0]=portName;
            }
          return array;
      }


      /// <summary>
      /// 关闭串口
      /// </summary>
      public void ClosePort()
      {
          if (isOpen == true)
          {
              // Cleared before the threads are told to stop, so both loop conditions fail at once
              // and PortWrite stops writing.
              isOpen = false;
              // Only lowers the thread flags and sleeps 50 ms so the loops can notice; the threads
              // are not joined.
              CloseThread();
              try
              {
                  port.DiscardOutBuffer();
                  port.DiscardInBuffer();
                  port.Close();
                  port = null;
              }
              catch
              {
                  // Any failure while discarding or closing still drops the reference, so a later
                  // OpenPort starts from a new SerialPort.
                  port = null;
              }
              frame_Number = 0;
          }
      }

      /// <summary>
      /// Set once updateSendCommand_GetQuaternion has stored a node-selection template; after that
      /// the template replaces the built-in default payload.
      /// </summary>
      private bool isUpdateSendCommand_GetQuaternion = false;
      /// <summary>
      /// 打开串口
      /// </summary>
      /// <param name="PortName">串口号</param>
      /// <param name="BaudRate">波特率</param>
      /// <returns></returns>
      public bool OpenPort(string PortName, Int32 BaudRate)
      {
          // Re-opening always closes first, which stops the previous threads and resets the frame
          // counter.
          if (isOpen == true)
          {
              ClosePort();
          }
          port = new SerialPort();
          port.PortName = PortName;
          port.BaudRate = BaudRate;
          port.DataBits = 8;
          port.StopBits = StopBits.One;
          port.Parity = Parity.None;
          // 80 ms timeout makes each ReadByte throw when the line is idle. ReadData counts these
          // throws toward NoDataRead, and SendCommand uses them to know the input has been
          // drained.
          port.ReadTimeout = 80;
          port.ReadBufferSize = ReadBufferSize;
          try
          {
              if (port.IsOpen) 
                  port.Close();
              port.Open();
              if (port.IsOpen)
              {

                  // The name is stored only after a successful open. Device paths that contain the
                  // "//./" prefix get a "#" appended, and SearchString is then called with that
                  // prefix and marker to derive the stored name.
                  portName = PortName;
                  if(myFunc.IsContains( PortName, "//./")){
                      PortName +="#";
                      portName = myFunc.SearchString(PortName,"//./","#");
                  }
                  portReadTimeOutNumber = 0;
                  // Streaming starts disabled; nothing is parsed until a synchronous SendCommand
                  // for GetQuaternion or GetRawDataAfterCorrect sets isRead.
                  isRead = false;
                  isSend = false;
                  isOpen = true;
                  StartThread();
                  return true;
              }
              return false;
          }
          catch
          {
              // A failed open goes through ClosePort, but it only acts when isOpen is true, so the
              // explicit reset of port and frame_Number covers a port that never opened.
              ClosePort();
              port = null;
              frame_Number = 0;
              return false;
          }
      }
      /// <summary>
      /// 改变波特率
      /// </summary>
      /// <param name="BaudRate"></param>
      public void ChangeBaudRate(int BaudRate)
      {
          // Applies to the live port object, so a port must have been opened first.
          port.BaudRate = BaudRate;
      }

      // 读线程函数
      private void StartThread()
      {
          // The read thread is created before the send thread, and both flags are raised before
          // Start so that the loop conditions hold on the first check.
          if (readThread != null)
          {
              isReadThreadOk = false;
              readThread.Abort();
              readThread = null;
          }
          readThread = new Thread(ReadData);
          readThread.IsBackground = true;
          isReadThreadOk = true;
          readThread.Start();
          if (sendThread != null)
          {
              isSendThreadOk = false;
              sendThread.Abort();
              sendThread = null;
          }
          sendThread = new Thread(SendData);
          sendThread.IsBackground = true;
          isSendThreadOk = true;
          sendThread.Start();
      }

      private void CloseThread()
      {
          isReadThreadOk = false;
          isSendThreadOk = false;
          Thread.Sleep(50);
      }

      /// <summary>
      /// Frame parser loop. It scans up to 2048 bytes for the head byte and reads three more header
      /// bytes, then computes the total length and reads the rest. It checks the tail at length-2
      /// and an additive checksum at length-1, and publishes frames of 144 bytes or more when the
      /// event slot is free.
      /// </summary>
      private void ReadData()
      {
          while (isOpen && isReadThreadOk)
          {
              // The 1 ms sleep keeps the loop from spinning while isRead is false.
              Thread.Sleep(1);
              if (isRead && isOpen)
              {
                  try
                  {
                      Int32 bCount;
                      // 找到数据的包头
                      for (int i = 0; i < ReadBufferSize; i++)
                      {
                          byteData[0] = (byte)port.ReadByte();
                          if (byteData[0] == PKT_HEAD)
                          {
                              break;
                          }
                      }
                      // If 2048 bytes arrive without a head byte, the scan starts over; the
                      // timeout counter is not reset on this path.
                      if (byteData[0] != PKT_HEAD)
                      {
                          continue;
                      }
                      // 数据长度为 byteHead[2] * 256 + byteHead[3]
                      // 读取后续四个字节  [1]:包序号   [2]节点号  [3]:长度高位   [4]:长度低位
                      for (int i = 1; i < headLength; i++)
                      {
                          byteData[i] = (byte)port.ReadByte();
                      }
                      // 取数据长度
                      bCount = (UInt16)((byteData[2] << 8) | (byteData[3])) + 6;
                      // 如果接受数据长度小于等于0或大于 ReadBufferSize 则丢弃数据
                      if (bCount > ReadBufferSize || bCount < lengthMin)
                      {
                          continue;
                      }
                      // 读取后面的所有字节  bCount = 6 + 数据内容的长度
                      for (int i = headLength; i < bCount; i++)
                      {
                          byteData[i] = (byte)port.ReadByte();
                      }
                      // 校验1 帧尾
                      if (byteData[bCount-2] == PKT_TAIL)
                      {
                          // 校验2 累加和校验
                          byte checkS = byteAdd(byteData, bCount-1, 0);

                          if (byteData[bCount-1] == checkS)
                          {
                              frame_Number++;  // 帧序数
                              // Valid frames shorter than 144 bytes reset the counter and are not
                              // published.
                              if (bCount < 144)
                              {
                                  // 断开指令 不返回数据
                                  frame_Number = 0;
                              }
                              else
                              {
                                  // 确定返回值是读取四元数的值
                                  if (byteData[6] != theSendCommand.GetQuaternion)
                                  {
                                      // 如果返回的数据不是读取四元数的数据
                                      frame_Number = 0;
                                  }
                                  // While an earlier event is still being handled, isSend stays
                                  // true and this frame is discarded rather than queued.
                                  if (!isSend)
                                  {
                                      frameNumber_shared = frame_Number;
                                      bytesData_shared = myFunc.Clone(byteData, bCount);
                                      noDataRead_shared = false;
                                      isSend = true;
                                  }
                              }
                          }
                      }
                      // Any read that got through head and length counts as activity, even if the
                      // tail or checksum check failed.
                      portReadTimeOutNumber = 0;
                      
                  }
                  catch
                  {
                        // Each timeout or port error adds one. At 80 ms per timeout, 50 in a row
                        // is roughly four seconds of silence before NoDataRead is signalled
                        // through the same event slot.
                        if (portReadTimeOutNumber < 50)
                        {
                            portReadTimeOutNumber ++;
                            if (portReadTimeOutNumber == 50)
                            {
                                if (!isSend)
                                {
                                    noDataRead_shared = true;
                                    isSend = true;
                                }
                            }
                        }
                       
                  }
              }
          }
      }

      private void SendData()
      {
          while (isOpen && isSendThreadOk)
          {
              Thread.Sleep(1);
              if (isSend)
              {
                  // The handler runs on this thread. isSend is cleared only after it returns, so
                  // the read thread cannot replace the shared fields during the call.
                  portEvent.CallThisEvent();
                  isSend = false;
              }
          }
      }

      private void DiscardInBuffer()
      {
          port.DiscardInBuffer();
      }
      private void DiscardOutBuffer()
      {
          port.DiscardOutBuffer();
      }

      /// <summary>
      /// Writes only while isOpen and swallows any port exception, so callers get no indication
      /// that a write failed.
      /// </summary>
      private void PortWrite(byte[] SendHexData)
       {
           try
           {
               if (isOpen)
               {
                   port.Write(SendHexData, 0, SendHexData.Length);
               }
           }
           catch
           {

           }
       }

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

           }
       }

      // 当前命令中字符内容和 checksum 累加和校验时使用， 不支持二进制和大数组
      private byte byteAdd(byte[] data, int length, int offset = 0)
      {
          // The byte accumulator wraps modulo 256, which is the checksum used for both incoming
          // and outgoing frames.
          byte datasum = 0;

          for (int i = 0; i < length; i++)
          {
              datasum += data[offset+i];
          }
          return datasum;
      }

      //===============兼容三代开始

      public void SendCommand(byte cmd)
      {
          // Fire-and-forget overload: the port must already be open, exceptions from Write reach
          // the caller, and no reply is read. The 50 ms pause spaces out consecutive commands.
          byte[] send;
          if (cmd == theSendCommand.Link)
          {
              send = getCommandLink();
          }
          else
          {
              send = getByteCommand(cmd);
          }
            
          port.Write(send, 0, send.Length);
          
          Thread.Sleep(50);
      }

      /// <summary>
      /// SendCommand() 兼容三代 保留原来接口
      /// </summary>
      /// <param name="cmd">命令</param>
      /// <param name="isGetCommand">解析到命令</param>
      /// <param name="sendTimes">发送次数</param>
      /// <returns></returns>
      public byte[] SendCommand(byte cmd, ref bool isGetCommand, byte sendTimes = 3)
      {
          // Returns the full validated reply frame. Otherwise it returns a 1-byte array with
          // isGetCommand false, which happens when the port is closed, the command template is
          // unset, or every attempt fails.
          isGetCommand = false;
          byte[] result = new byte[1];
          if (isOpen)
          {
              Int32 sendTimeInterval = 150; // 当前为150ms的时间间隔  140  150

              bool isStop = false;
              byte[] resetBytes = getByteCommand(theSendCommand.Reset);
              // A Reset is sent when streaming was active or when this is the first command, and
              // streaming is switched off before that.
              if (isRead == true || isStart == false)
              {
                  isRead = false;
                  isStart = true;
                  PortWrite(resetBytes);
                  Thread.Sleep(sendTimeInterval);
              }
              // 清空缓存 防止数据粘接在一起 最多重复三次
              for (byte k = 0; k < 3; k++)
              {
                  // Drains up to 2048 bytes. Once a read times out the input is empty and all
                  // draining stops. Otherwise another Reset is sent and up to three rounds run in
                  // total.
                  for (int j = 0; j < ReadBufferSize; j++)
                  {
                      try
                      {
                          port.ReadByte();
                      }
                      catch
                      {
                          isStop = true;
                          break;
                      }
                  }

                  if (isStop)
                  {
                      break;
                  }
                  PortWrite(resetBytes);
                  Thread.Sleep(sendTimeInterval);
              }

              
              byte[] send;
              if (cmd == theSendCommand.Link)  
              {
                  send = getCommandLink();
              }
              else
              {
                  send = getByteCommand(cmd);
              }
              
              // A 1-byte frame is the placeholder left by getByteCommand for a command whose
              // template was never built by its update method.
              if (send.Length == 1) // 命令尚未设定，不发送
              {
                  return result;
              }

              for (byte k = 0; k < sendTimes; k++)
              {
                  try
                  {
                      port.Write(send, 0, send.Length);
                      Thread.Sleep(sendTimeInterval);

                      // 判断是否读取到数据
                      byte[] buffer = new byte[ReadBufferSize];
                      buffer[0] = (byte)port.ReadByte();
                      if (buffer[0] != PKT_HEAD)  // 0x5B  第一位不是 5B 返回 超时
                      {
                          // An immediate return here also skips the frame counter reset and the
                          // isRead restore at the end.
                          return result;
                      }
                      Int32 bufferLeng;  // 为保持代码清晰度和原来命名一致
                      // 读数据的第二位 分别为 包序号 包内节点数 节点号
                      for (int i = 1; i < headLength; i++)
                      {
                          buffer[i] = (byte)port.ReadByte();
                      }
                      // 读后面四位 读取的数据总长度 包头1个字节 + 包序号 1个字节 + 包内节点数 1个字节 + 节点号 1个字节  + 数据流水号（发送命令时为0）1个字节
                      // + 指令表明 1个字节 + 发送数据中数据的字节个数 + 接受数据中数据的字节个数 + 包尾 1个字节 + 校验 1个字节
                      // 后四位的数据构成是： 第2个字节 【数据流水号（发送命令时为0）】1个字节 + 第3个字节 【指令表明】1个字节 
                      // + 第4+x1个字节 【发送数据中数据的字节个数】 2个字节 
                      // + 第6+x1个字节 【接受数据中数据的字节个数】 2个字节
                      // 后四位的值为： 1字节  + 1字节 + 发送数据字节个数（x1） 
                      // + 2字节（指令部分占2个字节  +  发送数据部分占1-n个字节 + 接受数据大于等于2个字节）
                      // 因此bufferLeng就是后四位的值 + 6  = 6 + x1 + 6 + x2 = 12 + 发送数据部分1个字节（含指令部分2个字节） + 接受数据大于等于2个字节 

                      bufferLeng = (UInt16)((buffer[2] << 8) | (buffer[3])) + 6;
                      if (bufferLeng > ReadBufferSize || bufferLeng < lengthMin)
                      {
                          return result;
                      }
                      // 读后续数据长度
                      for (Int32 i = headLength; i < bufferLeng; i++)
                      {
                          buffer[i] = (byte)port.ReadByte();
                      }
                      // 指令位置必须相同 且帧尾正确
                      if (buffer[6] == send[6] && buffer[9] == 1 && buffer[bufferLeng - 2] == PKT_TAIL)
                      {
                          // 校验2 累加和校验
                          byte checkS = byteAdd(buffer, bufferLeng - 1, 0);
                          if (buffer[bufferLeng - 1] == checkS)
                          {
                              result = new byte[bufferLeng];
                              for (Int32 i = 0; i < bufferLeng; i++)
                              {
                                  result[i] = buffer[i];
                              }

                              // Link replies also have to pass isCommandLinkReturn. Otherwise the
                              // checksum-valid frame is still returned, but isGetCommand stays
                              // false.
                              if(buffer[6] == theSendCommand.Link){ // 如果发出的是连接指令 那么判断连接指令是否正确返回
                                  if (isCommandLinkReturn(buffer)){
                                      isGetCommand = true;
                                  }
                              }else{
                                  isGetCommand = true; // 如果是其他可以执行的指令，只要返回指令了，就认为正确返回
                              }
                              break;
                          }
                      }
                      
                  }
                  catch
                  {
                      
                  }
              }
              // Only the two data-reading commands resume streaming; any other command leaves the
              // read thread idle until one of them is sent.
              frame_Number = 0;
              if (cmd == theSendCommand.GetRawDataAfterCorrect || cmd == theSendCommand.GetQuaternion)
                  isRead = true;
          }
          return result;
      }

        private byte[] getCommandLink(){
            // ASCII表 数字字符 0 打印出来是 48 都是直接在C#用形如 '0' 这样的写法
            string str = "dt56xy88";
            string str2 = "@#$%^&*!";
            byte[] random = new byte[8];
            byte[] skey = new byte[8];
            byte[] tempkey = new byte[8];
            using (RandomNumberGenerator ran = RandomNumberGenerator.Create())
            {
                // Eight fresh random bytes per call, so every Link frame carries a different
                // 16-byte payload.
                ran.GetBytes(random);
            }
            for(int i=0; i<8; i++){
                // Each character code is XORed with a byte and truncated to 8 bits. The first half
                // of the payload is random XOR str, and the second half is that first half XOR
                // str2.
                skey[i] = (byte)(random[i] ^ str[i]);
                tempkey[i] = (byte)(skey[i] ^ str2[i]);
            }
            byte[] ckey;
            ckey = new byte[16];
            for(int i=0; i<16; i++){
                if(i<8){
                    ckey[i] = skey[i];
                }else{
                    ckey[i] = tempkey[i-8];
                }
            }

            return convertToCommand(theSendCommand.Link, ckey); 
        }

        private bool isCommandLinkReturn(byte[] recvBytes){
            bool resultVerify = true;
            string str2 = "@#$%^&*!";

            // The reply key starts at byte 44 (6 + 6 + 32) and its second half at byte 52, so the
            // reply must be at least 60 bytes.
            int offsetAddr = 6 + 6 + 32; // 这是针对新型模块已经删除了包数于节点数两个字节 + 四元数数据

            for(int i=0; i<8; i++){
                // Checks the same half-to-half relation the sent payload has: each byte at 52+i
                // must equal the byte at 44+i XOR the i-th character of str2.
                resultVerify = resultVerify && (recvBytes[offsetAddr+8+i] == (byte)(recvBytes[offsetAddr+i] ^ str2[i]));
            }

            return resultVerify;
        }

        private byte[] getByteCommand(byte cmd){
            byte[] cmdByte = new byte[1];
            switch(cmd){
                case theSendCommand.SetFrequency:
                    // Cached templates are cloned so that callers never hold the stored array;
                    // until their update method runs they are the 1-byte placeholders.
                    cmdByte = myFunc.Clone(theSendCommandByte_SetFrequency);
                    break;
                case theSendCommand.SetConnectMode:
                    cmdByte = myFunc.Clone(theSendCommandByte_SetConnectMode);
                    break;
                case theSendCommand.GetQuaternion:
                    if (isUpdateSendCommand_GetQuaternion == true)  // 是否有用户传入参数，如果有，则用户设定，如果没有则上行要求全部数据
                    {
                        cmdByte = myFunc.Clone(theSendCommandByte_GetQuaternion);
                    }
                    else
                    {
                        cmdByte = convertToCommand(theSendCommand.GetQuaternion, new byte[] {0x00, 0x49, 0x21});
                    }
                    break;
                case theSendCommand.WriteMagCP2:
                    cmdByte = myFunc.Clone(theSendCommandByte_MagCP2);
                    break;
                default:
                    // Every other code, including Reset, becomes a frame with no payload, 11 bytes
                    // long.
                    cmdByte = convertToCommand(cmd, null);
                    break;
            }

            return cmdByte;

        }

        /// <summary>
        /// convertToCommand 转换成字节流待发送, 四代的v9001中，pktNumber指代了有几个包 0表示包数取默认值，单指令 1表示包数取默认值，多指令表示包数
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="content"></param>
        /// <param name="pktNumber">0表示包数取默认值，单指令</param>
        /// <returns></returns>
        private byte[] convertToCommand(byte cmd, byte[] content, byte pktNumber = 0){
            Int32 length = 0;
            if (content != null)
            {
                length = content.Length;
            }
            // 数据的长度为 最小发送值 + content实际内容的长度
            byte[] send = new byte[length + 11]; // 最小发送值 11 
            send[0] = PKT_HEAD;
            send[1] = pktNumber;  // 包数
            // The field is payload + 5, so the receiver's field + 6 equals the array size: a
            // 1-byte payload gives 12 bytes with a field of 6.
            send[2] = (byte)((length + 5) >> 8);  // 不包含2字节定义的长度 
            send[3] = (byte)((length + 5));       
            send[4] = 0xff;

            send[5] = 0xff;
            send[6] = cmd;
            send[7] = (byte)((length) >> 8);  // 指令的长度 计算时不包括两字节的长度
            send[8] = (byte)((length));
            for (Int32 i = 0; i < length; i++)
            {
                send[headLength + 5 + i] = content[i];
            }
            send[headLength + 5 + length] = PKT_TAIL;
            // The checksum covers every byte before it, including the tail.
            send[headLength + 5 + length + 1] = byteAdd(send, send.Length - 1, 0);

            return send;
        }

          public bool updateSendCommand_GetQuaternion(byte[] needNodes){
              byte[] needBytes = new byte[3];
              double[] needByteD = new double[3]; 
              int num = needNodes.Length; // 改为以测试者需要使用的节点数
              bool isInvalidNode = false; 
              // Builds a 24-bit node mask, one bit per node in three bytes. Example: {0, 3, 9, 16}
              // gives 0x09, 0x02 and 0x01.
              for(byte i=0; i<num; i++)
              {
                  // Only later entries are checked: repeats of earlier nodes and nodes above 17
                  // are skipped, while the first entry is only limited to below 24.
                  if (i>0)
                  {
                      isInvalidNode = false;
                      for (byte j = 0; j < i; j++)
                      {
                          if (needNodes[i] == needNodes[j] || needNodes[i] > 17)
                          {
                               isInvalidNode = true;
                               break;
                          }
                      }

                      if (isInvalidNode == true)
                          continue;
                  }

                  byte n = needNodes[i];
                  if(n<8){
                      needByteD[0] += Math.Pow(2,n);
                  }else if(n<16){
                      needByteD[1] += Math.Pow(2,(n-8));
                  }else if(n<24){ // 上限8字节 64位，然而目前全身式动捕的方案，上限为18/20个节点，在此处留余下冗余设置为24节点
                      needByteD[2] += Math.Pow(2,(n-16));
                  }
              }
              for(byte i=0; i<3; i++)
              {
                  // Each sum uses distinct powers of two below 256, so the conversion is exact.
                  needBytes[i] = Convert.ToByte(needByteD[i]); // 改为既可以表达多少个数，也可以指定取哪个节点
              }
              byte[] sendByte = convertToCommand(theSendCommand.GetQuaternion, needBytes);
              theSendCommandByte_GetQuaternion = myFunc.Clone(sendByte);  
              isUpdateSendCommand_GetQuaternion = true;
              
              return true;
        }

        public bool updateSendCommand_SetFrequency(int frequency){
              
              // Only the low 8 bits are sent: 300 becomes 44.
              byte[] sendByte = convertToCommand(theSendCommand.SetFrequency, new byte[] {(byte)(frequency)}); // 频率 第一个参数的冗余16bit，只有低8bit即1字节有效，最大值255Hz
              theSendCommandByte_SetFrequency = myFunc.Clone(sendByte);  
              
              return true;
        }

        public bool updateSendCommand_SetConnectMode(byte connectMode){ // 现在只支持无线
              
              byte[] sendByte = convertToCommand(theSendCommand.SetConnectMode, new byte[] {connectMode});
              theSendCommandByte_SetConnectMode = myFunc.Clone(sendByte);  
              
              return true;
        }

        byte[] theSendCommandByte_GetQuaternion = new byte[1]; 
        byte[] theSendCommandByte_SetFrequency = new byte[1]; 
        byte[] theSendCommandByte_MagCP2 = new byte[1]; 
        byte[] theSendCommandByte_SetConnectMode = new byte[1]; 
        public bool updateSendCommand_MagCP2(double[] CorrectParameters, byte[] magic_mcp, byte CorrectNode){
            UInt32 node_canCheck = 0;
            Int16 tempMagCP2 = 0;
            byte[] sendContent = new byte[21];
            // Nothing is built unless the flag for this node is 1, and the stored template keeps
            // its previous value when the method returns false.
            if(magic_mcp[CorrectNode] == 1){
                CorrectParameters = magCPToAll(CorrectParameters);
                // Node bit as three big-endian bytes, high byte first, which is the reverse of the
                // GetQuaternion mask order. Node 9 gives 0x00, 0x02, 0x00.
                node_canCheck = (UInt32)(Math.Pow(2,CorrectNode));
                sendContent[0] = (byte)((node_canCheck>>16)&0xff);
                sendContent[1] = (byte)((node_canCheck>>8)&0xff);
                sendContent[2] = (byte)((node_canCheck)&0xff);

                for(Int32 i=0; i<9; i++){
                    // Each of the nine values is scaled by par.cpConvert and truncated to Int16,
                    // then stored high byte first at offsets 3 to 20.
                    tempMagCP2 = (Int16)(CorrectParameters[i] * par.cpConvert);
                    sendContent[3 + i*2] = (byte)((tempMagCP2 >> 8)&0xff);
                    sendContent[3 + i*2+1] = (byte)(tempMagCP2&0xff);
                }
                theSendCommandByte_MagCP2 = convertToCommand(theSendCommand.WriteMagCP2, sendContent);
                return true;
            }else{
                return false;
            }
        }

        private double[] magCPToAll(double[] mcp){
            // Pads to nine values in groups of three. Missing groups get 0.0 in the first and
            // third groups and 1.0 in the middle group. Inputs of 3–5 values fill the first group
            // and 6–8 values fill the first two, and any extra values in a partial group are
            // ignored.
            double[] magCPAll = new double[9];
            if(mcp == null)
            {
                for (int i = 0; i<3; i++)
                {
                    magCPAll[i] = 0.0;
                    magCPAll[i+3] = 1.0;
                    magCPAll[i+6] = 0.0;
                }
            }
            else if( mcp.Length < 3)
            {
                for (int i = 0; i<3; i++)
                {
                    magCPAll[i] = 0.0;
                    magCPAll[i+3] = 1.0;
                    magCPAll[i+6] = 0.0;
                }
            }
            else if( mcp.Length < 6)
            {
                for (int i = 0; i<3; i++)
                {
                    magCPAll[i] = mcp[i];
                    magCPAll[i+3] = 1.0;
                    magCPAll[i+6] = 0.0;
                }
            }
            else if( mcp.Length < 9)
            {
                for (int i = 0; i<3; i++)
                {
                    magCPAll[i] = mcp[i];
                    magCPAll[i+3] = mcp[i+3];
                    magCPAll[i+6] = 0.0;
                }
            }
            else
            {
                for (int i = 0; i<9; i++)
                {
                    magCPAll[i] = mcp[i];
                }
            }

            return magCPAll;
        }

        /// <summary>
        /// 4G动捕模块专用 蓝牙操作
        /// </summary>
        /// <returns></returns>
        public bool SendCommand_BTConnect()
        {
            bool result = false;
            if (isOpen)
            {
                try
                {
                    string readString = "";
                    byte[] readByte = new byte[100];
                    Int32 byteCount = 0;
                    // The loop runs exactly once. The early break only matters if the count is
                    // raised to retry while the module is starting up.
                    for(byte i=0; i<1; i++)
                    {
                        // 发送查询蓝牙设备信号
                        PortWrite("AT+PLIST" + "\r\n");
                        Thread.Sleep(150);
                        readByte = new byte[100];
                        byteCount = 0;
                        try
                        {
                            byteCount = port.Read(readByte, 0, 100);   
                            if (byteCount > 0)
                            {
                            readString = myFunc.byte2ascii(readByte, byteCount);
                            }
                        }
                        catch
                        {
                                
                        }
                        if(readString != "")  // 模块启动时需要大概 1s 左右，因此需要反复多次检查
                        {
                            break;
                        }
                    }

                    // If the module lists no device, including an empty reply, the method still
                    // returns true. It returns false only when a connect was attempted and the
                    // reply lacked "\r\nOK\r\n".
                    if (myFunc.IsContains(readString, "+PLIST=1,"))
                    {
                        string ids = myFunc.SearchString(readString, "+PLIST=1,", "\r\n");
                        PortWrite("AT+SPPCONN=" + ids + "\r\n");
                        Thread.Sleep(50);
                        try
                        {
                            readString = "";
                            byteCount = port.Read(readByte, 0, 100);
                            if (byteCount > 0)
                            {
                                readString = myFunc.byte2ascii(readByte, byteCount);
                            }
                        }
                        catch
                        {

                        }

                        if (myFunc.IsContains(readString, "\r\nOK\r\n"))
                        {
                            // After an OK the method blocks for 3 seconds before returning true.
                            Thread.Sleep(3000);
                            result = true;
                        }
                    }
                    else
                    {
                        result = true;
                    }
                }
                catch
                {
                   return result;
                }
            }
            return result;
           
        }


    }
}
