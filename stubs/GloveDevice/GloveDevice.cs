// Stands in for one GarreVik data glove (right: Id 0x05, left: Id 0x08) at the far end of its serial link.
// Run as "mono GloveDevice.exe R|L" (stubs/with-devices.sh): it speaks the glove protocol over its standard input and
// output as SerialPortClass_Hand and BytesAnalysis_Hand read it, and computes every frame from a simulated hand seen
// by six sensors (palm, thumb, index, middle, ring, little).
// Env: BT=1 answers the Bluetooth AT lines (default: a wired link, silent to them); MOUNTING=1 picks the second
// sensor mounting; OFF_AFTER=<s> switches the glove off (silent for good: no frames, no replies) s seconds after its
// first motion stream started; DEVICE_LOG=<file> gets a line per command received, the magnetometer distortion and
// parameters.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

static class GloveDevice
{
    const double AccUnit = 0.002392578125, GyrUnit = 0.0010652644360316951, MagUnit = 0.0014990234375;

    /// <summary>Earth field in geography (x right, y forward, z up), in the decoded magnetometer unit.</summary>
    static readonly double[] Field = { 0, 0.25, -0.43 };

    static readonly object sync = new object();
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static Stream output;
    static string dev;
    static byte id;
    static bool right;
    static int rate = 60;
    static volatile byte stream;          // 0x84 motion frames, 0x86 raw frames, 0 silent
    static byte rawMask = 1;              // sensors whose raw block goes into motion frames (content of 0x84)
    static byte lastCmd;
    static string pose = "free";          // free, flat (calibration raw), calib (after it), fast, turn (mag. correction)
    static double poseStart, reinitTime;
    static double offAt = double.MaxValue;
    static readonly double[][] mount = new double[6][];     // sensor orientation on its bone (bone = sensor * mount^-1)
    static readonly double[][] magTrue = new double[6][];   // offset and scale that distort the field: m = B / s + o
    static readonly double[][] magParam = new double[6][];  // parameters received (0x90), applied as (m - o) * s

    static void Main(string[] args)
    {
        dev = args[0];
        right = dev == "R";
        id = right ? (byte)0x05 : (byte)0x08;
        bool second = Environment.GetEnvironmentVariable("MOUNTING") == "1";
        double[] along = Axis(2, right ? 0 : 180);   // sensor x along the fingers, z out of the back of the hand
        for (int i = 0; i < 6; i++)
        {
            if (i == 0)
            {
                mount[i] = Mul(along, second ? Mul(Axis(1, -12), Axis(0, -6)) : Mul(Axis(1, 5), Axis(0, 8)));
            }
            else
            {
                mount[i] = second ? Mul(Axis(2, 90 + 15 * i), Axis(0, 10)) : Mul(along, Axis(0, -6));
            }
            double k = right ? 0 : 0.05;
            magTrue[i] = new[]
            {
                0.12 + 0.03 * i + k, -0.08 + 0.02 * i, 0.2 - 0.025 * i - k,
                1.1 - 0.04 * i, 0.9 + 0.03 * i + k, 1 + 0.05 * (i % 3 - 1),
            };
            magParam[i] = new double[] { 0, 0, 0, 1, 1, 1 };
            Log("magtrue " + i + " " + Join(magTrue[i]));
        }
        output = Console.OpenStandardOutput();
        new Thread(Read) { IsBackground = true }.Start();

        double next = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            bool idle = stream == 0 || now > offAt;
            if (idle || now < next)
            {
                Thread.Sleep(idle ? 2 : Math.Max(0, (int)((next - now) * 1000)));
                next = idle ? now : next;
                continue;
            }
            next = Math.Max(next + 1.0 / rate, now - 0.05);
            lock (sync)
            {
                if (stream != 0)
                {
                    Write(stream, stream == 0x84 ? Motion(now) : Raw(now));
                }
            }
        }
    }

    /// <summary>Reads AT lines and frames from the host; acts on the glove frames sent to this glove's Id.</summary>
    static void Read()
    {
        Stream input = Console.OpenStandardInput();
        var frame = new byte[1024];
        while (true)
        {
            int b = input.ReadByte();
            if (b < 0)
            {
                Environment.Exit(0);
            }
            if (b == 'A')
            {
                var line = new StringBuilder("A");
                while ((b = input.ReadByte()) >= 0 && b != '\n')
                {
                    line.Append((char)b);
                }
                At(line.ToString().TrimEnd('\r'));
            }
            else if (b == 0x7B || b == 0x5B)
            {
                frame[0] = (byte)b;
                ReadFully(input, frame, 1, 3);
                int length = (frame[2] << 8 | frame[3]) + 6;
                if (length < 11 || length > frame.Length)
                {
                    continue;
                }
                ReadFully(input, frame, 4, length - 4);
                bool ours = b == 0x7B && frame[5] == id && clock.Elapsed.TotalSeconds < offAt;
                if (ours && frame[length - 2] == 0x7D && frame[length - 1] == Sum(frame, length - 1))
                {
                    Command(frame);
                }
            }
        }
    }

    static void ReadFully(Stream input, byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            int n = input.Read(buffer, offset, count);
            if (n <= 0)
            {
                Environment.Exit(0);
            }
            offset += n;
            count -= n;
        }
    }

    /// <summary>Bluetooth receiver (BT=1): AT+PLIST lists this glove, AT+SPPCONN=&lt;id&gt; links it.</summary>
    static void At(string line)
    {
        Log("at " + line);
        if (Environment.GetEnvironmentVariable("BT") != "1" || clock.Elapsed.TotalSeconds > offAt)
        {
            return;
        }
        string name = id.ToString("X2");
        string reply = line == "AT+PLIST" ? "+PLIST=1," + name + "\r\n"
            : line == "AT+SPPCONN=" + name ? "\r\nOK\r\n" : null;
        if (reply != null)
        {
            lock (sync)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }
    }

    static void Command(byte[] frame)
    {
        byte cmd = frame[6];
        int n = frame[7] << 8 | frame[8];
        Log("cmd " + cmd.ToString("x2"));
        lock (sync)
        {
            double now = clock.Elapsed.TotalSeconds;
            switch (cmd)
            {
                case 0x7E:      // stop streaming, no reply
                    stream = 0;
                    return;
                case 0x80:      // link: ack, frame rate, glove name
                    byte[] link = new byte[12];
                    link[0] = 1;
                    link[1] = (byte)rate;
                    Encoding.ASCII.GetBytes("VDGlove-" + dev + "-").CopyTo(link, 2);
                    Write(cmd, link);
                    break;
                case 0x81:      // frame rate
                    bool valid = n == 1 && Array.IndexOf(new[] { 60, 72, 80, 96, 120 }, (int)frame[9]) >= 0;
                    rate = valid ? frame[9] : rate;
                    Write(cmd, new byte[] { (byte)(valid ? 1 : 0) });
                    break;
                case 0x84:      // motion stream; ends a calibration's raw frames or a magnetic correction
                    rawMask = n > 0 ? frame[9] : (byte)1;
                    if (pose == "flat" || pose == "turn")
                    {
                        pose = pose == "flat" ? "calib" : "free";
                        poseStart = now;
                    }
                    Write(cmd, new byte[] { 1 });
                    stream = cmd;
                    string offAfter = Environment.GetEnvironmentVariable("OFF_AFTER");
                    if (offAfter != null && offAt == double.MaxValue)
                    {
                        offAt = now + double.Parse(offAfter, CultureInfo.InvariantCulture);
                    }
                    break;
                case 0x86:      // raw stream: magnetic correction right after parameters (0x90), else calibration
                    pose = lastCmd == 0x90 ? "turn" : "flat";
                    poseStart = now;
                    Write(cmd, new byte[] { 1 });
                    stream = cmd;
                    break;
                case 0x90:      // magnetometer parameters: 6 sensors x 9 int16 x 1e-4 (offset, scale, 3 unused)
                    for (int i = 0; i < 6 && i * 18 + 12 <= n; i++)
                    {
                        for (int j = 0; j < 6; j++)
                        {
                            int at = 9 + i * 18 + j * 2;
                            magParam[i][j] = (short)(frame[at] << 8 | frame[at + 1]) * 1e-4;
                        }
                        Log("magparam " + i + " " + Join(magParam[i]));
                    }
                    Write(cmd, new byte[] { 1 });
                    break;
                case 0x96:      // re-initialise orientation: the heading drift starts again from zero, no reply
                    reinitTime = now;
                    if (pose == "free")
                    {
                        pose = "fast";      // a fast calibration: the wearer holds the hand flat for a second
                        poseStart = now;
                    }
                    break;
                case 0x7F:      // disconnect
                    stream = 0;
                    pose = "free";
                    Write(cmd, new byte[] { 1 });
                    break;
                default:
                    Write(cmd, new byte[] { 1 });
                    break;
            }
            lastCmd = cmd;
        }
    }

    /// <summary>Motion frame content: quaternion mask, raw mask, 6 quaternions, raw blocks, battery (mV).</summary>
    static byte[] Motion(double t)
    {
        double[][] q = Sensors(t);
        var c = new MemoryStream();
        c.WriteByte(0);
        c.WriteByte(0x3F);
        c.WriteByte(rawMask);
        for (int i = 0; i < 6; i++)
        {
            double[] d = Mul(Axis(2, 0.05 * (t - reinitTime)), q[i]);   // the fusion's heading drifts 0.05 deg/s
            Put(c, d, 1e-4);
        }
        for (int i = 0; i < 6; i++)
        {
            if ((rawMask >> i & 1) == 1)
            {
                RawBlock(c, t, q, i);
            }
        }
        Put(c, new double[] { 4000 }, 1);
        return c.ToArray();
    }

    /// <summary>Raw frame content: sensor mask, then per sensor acc, gyro, mag and temperature.</summary>
    static byte[] Raw(double t)
    {
        double[][] q = Sensors(t);
        var c = new MemoryStream();
        c.WriteByte(0);
        c.WriteByte(0x3F);
        for (int i = 0; i < 6; i++)
        {
            RawBlock(c, t, q, i);
            Put(c, new double[] { 30 }, 0.001);
        }
        return c.ToArray();
    }

    /// <summary>Gravity, angular rate and the distorted earth field seen in sensor i's frame.</summary>
    static void RawBlock(MemoryStream c, double t, double[][] q, int i)
    {
        double[] dq = Mul(Conj(q[i]), Sensors(t + 1e-3)[i]);
        double sign = dq[0] < 0 ? -2e3 : 2e3;
        double[] b = Rotate(Conj(q[i]), Field);
        double[] m = new double[3];
        for (int j = 0; j < 3; j++)
        {
            m[j] = (b[j] / magTrue[i][j + 3] + magTrue[i][j] - magParam[i][j]) * magParam[i][j + 3];
        }
        Put(c, Rotate(Conj(q[i]), new double[] { 0, 0, 9.8 }), AccUnit);
        Put(c, new[] { dq[1] * sign, dq[2] * sign, dq[3] * sign }, GyrUnit);
        Put(c, m, MagUnit);
    }

    /// <summary>The six sensors' orientations in geography: bone orientation times mounting.</summary>
    static double[][] Sensors(double t)
    {
        double[][] bones = Bones(t);
        for (int i = 0; i < 6; i++)
        {
            bones[i] = Mul(bones[i], mount[i]);
        }
        return bones;
    }

    /// <summary>
    /// The simulated hand: palm, thumb and the four fingers' orientations in geography, identity = the model's
    /// T-pose (fingers along +x for the right hand, -x for the left, palm down). Flexion turns a finger about y,
    /// the thumb turns about x.
    /// </summary>
    static double[][] Bones(double t)
    {
        double s = t - poseStart;
        double[] palm = Axis(0, 0);
        double[] flex = new double[5];
        if (pose == "flat" || pose == "calib" && s < 2 || pose == "fast" && s < 1)
        {
            // hand flat and still
        }
        else if (pose == "calib" && s < 5)
        {
            flex[0] = -60;      // OK pose: thumb turned in, index bent
            flex[1] = 100;
        }
        else if (pose == "turn")
        {
            palm = Mul(Axis(2, 180 * s), Mul(Axis(1, 70 * Math.Sin(2.2 * s)), Axis(0, 80 * Math.Sin(2.8 * s))));
        }
        else
        {
            // the wrist turns
            palm = Mul(Axis(2, 15 * Math.Sin(0.6 * t)), Mul(Axis(0, 40 * Math.Sin(1.9 * t)), Axis(1, 20 * Math.Sin(1.3 * t))));
            flex[0] = -25 * (1 - Math.Cos(2.5 * t));
            for (int k = 1; k < 5; k++)
            {
                flex[k] = 35 * (1 - Math.Cos(3.1 * t + 0.4 * k));
            }
        }
        var bones = new double[6][];
        bones[0] = palm;
        bones[1] = Mul(palm, Axis(0, flex[0]));
        for (int k = 1; k < 5; k++)
        {
            bones[k + 1] = Mul(palm, Axis(1, right ? flex[k] : -flex[k]));
        }
        return bones;
    }

    /// <summary>Sends one frame: 7B 00 len FF Id cmd n content 7D sum.</summary>
    static void Write(byte cmd, byte[] content)
    {
        int length = content.Length + 11;
        byte[] f = new byte[length];
        f[0] = 0x7B;
        f[2] = (byte)((length - 6) >> 8);
        f[3] = (byte)(length - 6);
        f[4] = 0xFF;
        f[5] = id;
        f[6] = cmd;
        f[7] = (byte)(content.Length >> 8);
        f[8] = (byte)content.Length;
        content.CopyTo(f, 9);
        f[length - 2] = 0x7D;
        f[length - 1] = Sum(f, length - 1);
        output.Write(f, 0, length);
        output.Flush();
    }

    static byte Sum(byte[] data, int length)
    {
        byte sum = 0;
        for (int i = 0; i < length; i++)
        {
            sum += data[i];
        }
        return sum;
    }

    /// <summary>Writes values / unit as big-endian int16.</summary>
    static void Put(MemoryStream c, double[] values, double unit)
    {
        foreach (double v in values)
        {
            int x = (int)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v / unit)));
            c.WriteByte((byte)(x >> 8));
            c.WriteByte((byte)x);
        }
    }

    static void Log(string text)
    {
        string path = Environment.GetEnvironmentVariable("DEVICE_LOG");
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        byte[] line = Encoding.ASCII.GetBytes(dev + " " + text + "\n");
        lock (magTrue)
        {
            using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                f.Write(line, 0, line.Length);
            }
        }
    }

    static string Join(double[] values)
    {
        var parts = new string[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            parts[i] = values[i].ToString("0.####", CultureInfo.InvariantCulture);
        }
        return string.Join(" ", parts);
    }

    // quaternions (w, x, y, z)

    static double[] Axis(int axis, double degrees)
    {
        double[] q = { Math.Cos(degrees * Math.PI / 360), 0, 0, 0 };
        q[axis + 1] = Math.Sin(degrees * Math.PI / 360);
        return q;
    }

    static double[] Mul(double[] a, double[] b)
    {
        return new[]
        {
            a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3],
            a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2],
            a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1],
            a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0],
        };
    }

    static double[] Conj(double[] q)
    {
        return new[] { q[0], -q[1], -q[2], -q[3] };
    }

    /// <summary>q v q*: with q = Conj(sensor) a geography vector seen in the sensor's frame.</summary>
    static double[] Rotate(double[] q, double[] v)
    {
        double[] r = Mul(Mul(q, new[] { 0, v[0], v[1], v[2] }), Conj(q));
        return new[] { r[1], r[2], r[3] };
    }
}
