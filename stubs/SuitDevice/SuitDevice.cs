// Stands in for the body-suit hardware of the ZalviLio SDK (001_DraleRix4): speaks the suit protocol as
// SerialPortClass.cs and BytesAnalysis.cs read it, raw binary on standard input/output (socat links it to a pty).
// Frames: 5B, packet no., len(2) = total - 6, FF, FF, cmd, n(2), content(n), 5D, sum of all earlier bytes; values
// big-endian. Every command is acked (same cmd, byte 9 = 1) except 0xF0. Commands: 0x80 link (reply: frame rate at 10,
// connect mode at 11, the 16 link bytes at 44..59), 0x81 reset/stop, 0x82 set rate, 0x83 set connect mode, 0x85
// motion stream (content = raw mask), 0x87 raw stream, 0x8D magnetometer parameters of one sensor, 0xF0 orientation
// initialisation, 0x7F disconnect; 0x85 and 0xF0 restart the wearer's script. Frames of the glove protocol (7B...7D)
// are ignored; AT lines too unless BT=1, then it answers as a Bluetooth receiver (AT+PLIST, AT+SPPCONN=<id>).
// Every frame is computed from the simulated wearer (Wearer.cs). Env: MOUNTING=1 (second sensor mounting), BT=1,
// OFF_AFTER=<s> (the suit switches off, silent for good, s seconds after its first motion stream started),
// DEVICE_LOG=<file> (appends "S cmd <hex>", "S at <AT line>", "S magtrue ...", "S magparam ...").
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SuitDevice
{
    static class Program
    {
        private const string BluetoothId = "5C0272A1B3E9";
        private static readonly object sync = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly string logPath = Environment.GetEnvironmentVariable("DEVICE_LOG");
        private static readonly bool bt = Environment.GetEnvironmentVariable("BT") == "1";
        private static Wearer wearer;
        private static Stream output;
        private static byte packetNo;
        private static byte rate = 60;
        private static byte connectMode;
        private static byte[] rawMask = { 0x00, 0x49, 0x21 };
        private static readonly double[][] magParam = new double[18][];
        private static byte streaming;       // 0, 0x85 or 0x87
        private static double streamStart;   // clock time of frame 0 of the stream
        private static long frameCount;
        private static double scriptStart;   // clock time the wearer's script (re)started
        private static double offAt = double.MaxValue;   // clock time the suit switches off
        private static bool off;

        private static void Main()
        {
            wearer = new Wearer(Environment.GetEnvironmentVariable("MOUNTING") == "1" ? 1 : 0);
            connectMode = (byte)(bt ? 1 : 0);
            for (int i = 0; i < 18; i++)
            {
                magParam[i] = new double[] { 0, 0, 0, 1, 1, 1 };
                Log("magtrue " + i + " " + Join(wearer.Offset[i]) + " " + Join(wearer.Scale[i]));
            }
            output = Console.OpenStandardOutput();
            new Thread(Stream) { IsBackground = true }.Start();

            Stream input = Console.OpenStandardInput();
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[256];
            int n;
            while ((n = input.Read(chunk, 0, chunk.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    buf.Add(chunk[i]);
                }
                Parse(buf);
            }
        }

        // Takes the complete commands (and AT lines) off the front of buf; keeps a frame not yet complete.
        private static void Parse(List<byte> buf)
        {
            int p = 0;
            while (p < buf.Count)
            {
                if (bt && buf[p] == 'A' && buf.Count - p < 3)
                {
                    break;
                }
                if (bt && Text(buf, p, 3) == "AT+")
                {
                    int end = p;
                    while (end + 1 < buf.Count && !(buf[end] == '\r' && buf[end + 1] == '\n'))
                    {
                        end++;
                    }
                    if (end + 1 >= buf.Count)
                    {
                        break;
                    }
                    AtLine(Text(buf, p, end - p));
                    p = end + 2;
                    continue;
                }
                if (buf[p] != 0x5B)
                {
                    p++;
                    continue;
                }
                if (buf.Count - p < 6)
                {
                    break;
                }
                int total = ((buf[p + 2] << 8) | buf[p + 3]) + 6;
                if (total < 11 || total > 64 || buf[p + 4] != 0xFF || buf[p + 5] != 0xFF)
                {
                    p++;
                    continue;
                }
                if (buf.Count - p < total)
                {
                    break;
                }
                byte[] f = buf.GetRange(p, total).ToArray();
                if (f[total - 2] != 0x5D || f[total - 1] != Sum(f, total - 1))
                {
                    p++;
                    continue;
                }
                Command(f[6], buf.GetRange(p + 9, (f[7] << 8) | f[8]).ToArray());
                p += total;
            }
            buf.RemoveRange(0, p);
        }

        private static void AtLine(string line)
        {
            Log("at " + line);
            if (line == "AT+PLIST")
            {
                Write(Encoding.ASCII.GetBytes("+PLIST=1," + BluetoothId + "\r\n"));
            }
            else if (line == "AT+SPPCONN=" + BluetoothId)
            {
                Write(Encoding.ASCII.GetBytes("\r\nOK\r\n"));
            }
        }

        private static void Command(byte cmd, byte[] content)
        {
            Log("cmd " + cmd.ToString("x2"));
            lock (sync)
            {
                if (off)
                {
                    return;
                }
                switch (cmd)
                {
                    case 0x80:
                        streaming = 0;
                        byte[] reply = new byte[51];
                        reply[0] = 1;
                        reply[1] = rate;
                        reply[2] = connectMode;
                        Array.Copy(content, 0, reply, 35, Math.Min(16, content.Length));
                        Write(Frame(cmd, reply));
                        return;
                    case 0x81:
                    case 0x7F:
                        streaming = 0;
                        break;
                    case 0x82:
                        rate = content[0];
                        break;
                    case 0x83:
                        connectMode = content[0];
                        break;
                    case 0x85:
                    case 0x87:
                        if (cmd == 0x85 && content.Length == 3)
                        {
                            rawMask = content;
                        }
                        Write(Frame(cmd, new byte[] { 1 }));
                        streaming = cmd;
                        streamStart = clock.Elapsed.TotalSeconds;
                        frameCount = 0;
                        if (cmd == 0x85)
                        {
                            scriptStart = streamStart;
                            string offAfter = Environment.GetEnvironmentVariable("OFF_AFTER");
                            if (offAfter != null && offAt == double.MaxValue)
                            {
                                offAt = streamStart + double.Parse(offAfter, CultureInfo.InvariantCulture);
                            }
                        }
                        return;
                    case 0x8D:
                        uint mask = (uint)(content[0] << 16 | content[1] << 8 | content[2]);
                        for (int i = 0; i < 18; i++)
                        {
                            if ((mask >> i & 1) == 1)
                            {
                                for (int k = 0; k < 6; k++)
                                {
                                    magParam[i][k] = (short)(content[3 + 2 * k] << 8 | content[4 + 2 * k]) / 10000.0;
                                }
                                Log("magparam " + i + " " + Join(magParam[i]));
                            }
                        }
                        break;
                    case 0xF0:
                        scriptStart = clock.Elapsed.TotalSeconds;
                        return;
                }
                Write(Frame(cmd, new byte[] { 1 }));
            }
        }

        // Sends the stream's frames at the set rate.
        private static void Stream()
        {
            while (true)
            {
                lock (sync)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    if (now >= offAt)
                    {
                        off = true;
                        streaming = 0;
                    }
                    double due = streamStart + frameCount / (double)rate;
                    if (streaming != 0 && now >= due)
                    {
                        if (now - due > 0.1)
                        {
                            streamStart = due = now;
                            frameCount = 0;
                        }
                        Write(streaming == 0x85 ? MotionFrame(due - scriptStart) : RawFrame(due - streamStart));
                        frameCount++;
                    }
                }
                Thread.Sleep(1);
            }
        }

        // 0x85: [10..12] quaternion mask, [13..15] raw mask, 18 × (w, x, y, z) ×1e4, a raw block (acc, gyro, mag)
        // per sensor in the raw mask, battery mV.
        private static byte[] MotionFrame(double t)
        {
            const double h = 0.001;
            double[][] q = wearer.Sensors(t, false);
            double[][] q2 = wearer.Sensors(t + h, false);
            uint mask = (uint)(rawMask[0] << 16 | rawMask[1] << 8 | rawMask[2]);
            List<byte> c = new List<byte> { 1, 0x03, 0xFF, 0xFF, rawMask[0], rawMask[1], rawMask[2] };
            for (int i = 0; i < 18; i++)
            {
                double sign = q[i][0] < 0 ? -1 : 1;
                for (int k = 0; k < 4; k++)
                {
                    Put(c, sign * q[i][k] * 10000);
                }
            }
            for (int i = 0; i < 18; i++)
            {
                if ((mask >> i & 1) == 1)
                {
                    PutRaw(c, i, wearer.Feel(q[i], q2[i], h));
                }
            }
            Put(c, 4000);
            return Frame(0x85, c.ToArray());
        }

        // 0x87: [10..12] mask, 18 × (acc, gyro, mag, temperature ×1e-3).
        private static byte[] RawFrame(double t)
        {
            const double h = 0.001;
            double[][] q = wearer.Sensors(t, true);
            double[][] q2 = wearer.Sensors(t + h, true);
            List<byte> c = new List<byte> { 1, 0x03, 0xFF, 0xFF };
            for (int i = 0; i < 18; i++)
            {
                PutRaw(c, i, wearer.Feel(q[i], q2[i], h));
                Put(c, 25000);
            }
            return Frame(0x87, c.ToArray());
        }

        // Acc, gyro and magnetometer as the suit sends them: the field distorted by the sensor's offset and scale,
        // then corrected with the parameters it was sent.
        private static void PutRaw(List<byte> c, int i, double[] feel)
        {
            for (int k = 0; k < 3; k++)
            {
                Put(c, feel[k] / 0.002392578125);
            }
            for (int k = 0; k < 3; k++)
            {
                Put(c, feel[3 + k] / 0.0010652644360316951);
            }
            for (int k = 0; k < 3; k++)
            {
                double m = feel[6 + k] / wearer.Scale[i][k] + wearer.Offset[i][k];
                Put(c, (m - magParam[i][k]) * magParam[i][3 + k] / 0.0014990234375);
            }
        }

        private static void Put(List<byte> c, double v)
        {
            short s = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v)));
            c.Add((byte)(s >> 8));
            c.Add((byte)s);
        }

        private static byte[] Frame(byte cmd, byte[] content)
        {
            int total = content.Length + 11;
            byte[] f = new byte[total];
            f[0] = 0x5B;
            f[1] = packetNo++;
            f[2] = (byte)((total - 6) >> 8);
            f[3] = (byte)(total - 6);
            f[4] = 0xFF;
            f[5] = 0xFF;
            f[6] = cmd;
            f[7] = (byte)(content.Length >> 8);
            f[8] = (byte)content.Length;
            content.CopyTo(f, 9);
            f[total - 2] = 0x5D;
            f[total - 1] = Sum(f, total - 1);
            return f;
        }

        private static byte Sum(byte[] f, int length)
        {
            byte s = 0;
            for (int i = 0; i < length; i++)
            {
                s += f[i];
            }
            return s;
        }

        private static void Write(byte[] data)
        {
            lock (sync)
            {
                output.Write(data, 0, data.Length);
                output.Flush();
            }
        }

        private static string Text(List<byte> buf, int p, int n)
        {
            return p + n > buf.Count ? "" : Encoding.ASCII.GetString(buf.GetRange(p, n).ToArray());
        }

        private static string Join(double[] v)
        {
            return string.Join(" ", Array.ConvertAll(v, x => x.ToString("R", CultureInfo.InvariantCulture)));
        }

        private static void Log(string line)
        {
            if (!string.IsNullOrEmpty(logPath))
            {
                File.AppendAllText(logPath, "S " + line + "\n");
            }
        }
    }
}
