/*
 * Scans the machine's serial ports on a background thread and sends each newly seen port the text
 * commands that ask a Bluetooth dongle to connect. On each pass, every port not seen in the
 * previous pass is opened, sent "AT+PLIST", and read once. If the reply contains "+PLIST=1,", the
 * text after that marker is sent back in "AT+SPPCONN=", and the port is closed. DCStart must run
 * first, since it builds the shared SerialPort the thread uses; DCQuit stops the thread and closes
 * the port, and DCClear makes the next pass probe every port again.
 */
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;

namespace GarreVik
{
    internal class DeviceConnect
    {
        /// <summary>
        /// Background scanner started by DCStart and joined by DCQuit; it keeps looping only while
        /// isNewPortBTConnectThreadOk is true.
        /// </summary>
        private static System.Threading.Thread newPortBTConnectThread = null;

        /// <summary>
        /// Port names from the previous pass; a name found here is skipped, so each port is probed
        /// once after it appears. DCStart empties it, and DCClear asks the worker to.
        /// </summary>
        private static System.Collections.Generic.List<string> _portNames = new System.Collections.Generic.List<string>();
        private static bool isNewPortBTConnectThreadOk = false;


        /// <summary>
        /// One SerialPort reused for every probe; only PortName changes between ports, the other
        /// settings come from DCStart.
        /// </summary>
        private static System.IO.Ports.SerialPort sp = null;

        /// <summary>
        /// Set at the start of each pass so that only the first unknown port in that pass triggers
        /// the 2 s wait.
        /// </summary>
        private static bool isTheFirst = false;

        /// <summary>
        /// Set by DCClear on the caller's thread and consumed by the worker at the start of its
        /// next pass, so the list is emptied only between passes.
        /// </summary>
        static bool isSavePortClear = false;

        public static void DCStart()
        {
            // Stops any earlier scanner and closes its port before sp is replaced.
            DCQuit();
            // With the list empty, every port present on the first pass counts as new and is
            // probed.
            _portNames.Clear();
            sp = new SerialPort();
            sp.BaudRate = par.BaudRate;
            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            sp.Parity = Parity.None;
            // Bounds how long the single reply Read waits, so a silent port does not stall the
            // pass.
            sp.ReadTimeout = 100;

            // 对工作线程设置中止标志，让其自行终止，并等待结束 
            isNewPortBTConnectThreadOk = false;
            if (newPortBTConnectThread != null)
            {
                newPortBTConnectThread.Abort();
                newPortBTConnectThread = null;
            }
            newPortBTConnectThread = new Thread(newPortBTConnect);
            newPortBTConnectThread.IsBackground = true;
            isNewPortBTConnectThreadOk = true;
            newPortBTConnectThread.Start();
        }

        public static void DCClear()
        {
            // Only raises the flag; the clear happens when the worker starts its next pass, after
            // which all current ports are probed again.
            isSavePortClear = true;
        }

        public static void DCQuit()
        {
            // 对工作线程设置中止标志，让其自行终止，并等待结束 
            isNewPortBTConnectThreadOk = false;
            if (newPortBTConnectThread != null)
            {
                // Join returns once the worker sees the flag, which it checks between ports and
                // between passes, so this can wait through one probe's sleeps (2 s before the
                // first port plus 150 ms and 1 s per port).
                newPortBTConnectThread.Join();
            }

            try
            {
                if (sp != null)
                {
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    sp.Close();
                    sp = null;
                }
            }
            catch
            {
                // Any error while flushing or closing still drops the reference, so DCStart always
                // builds a new port.
                sp = null;
            }
        }

        private static void newPortBTConnect()
        {
            while (isNewPortBTConnectThreadOk)
            {
                // A probe that left the port open is closed before the next pass changes PortName.
                if (sp.IsOpen)
                {
                    sp.Close();
                }
                if (isSavePortClear)
                {
                    isSavePortClear = false;
                    _portNames.Clear();
                }
                isTheFirst = true;
                string[] _ports = null;
                try
                {
                    _ports = SerialPort.GetPortNames();
                }
                catch
                {
                    // If the names cannot be listed, the pass restarts at once with no delay and
                    // _portNames unchanged.
                    continue;
                }


                // Checking the run flag here lets DCQuit stop the scan between ports instead of
                // after the whole pass.
                for (int i = 0; i < _ports.Length && isNewPortBTConnectThreadOk; i++)
                {
                    bool isKnown = false;
                    for (int j = 0; j < _portNames.Count; j++)
                    {
                        if (_ports[i] == _portNames[j])
                        {
                            isKnown = true;
                            break;
                        }
                    }
                    if (!isKnown)
                    {
                        if (isTheFirst)
                        {
                            isTheFirst = false;
                            // Waits 2 s once per pass, before the first unknown port; further
                            // unknown ports in the same pass are probed without waiting.
                            System.Threading.Thread.Sleep(2000);
                        }
                        // Names longer than four characters get the device-path prefix, e.g.
                        // "COM10" becomes "//./COM10", while "COM3" is used as is.
                        if (_ports[i].Length > 4)
                        {
                            sp.PortName = "//./" + _ports[i];
                        }
                        else
                        {
                            sp.PortName = _ports[i];
                        }
                        try
                        {
                            sp.Open();
                        }
                        catch
                        {
                            // A port that fails to open is skipped, but it still lands in
                            // _portNames at the end of the pass, so it is not retried until it
                            // disappears or DCClear runs.
                            continue;
                        }

                        if (sp.IsOpen)
                        {
                            try
                            {
                                sp.Write("AT+PLIST\r\n");
                            }
                            catch
                            {
                                sp.Close();
                                continue;
                            }
                            // Gives the device 150 ms to answer, then one Read takes up to 100
                            // bytes; anything arriving later is not examined.
                            System.Threading.Thread.Sleep(150);
                            byte[] byteDataPortRead = new byte[100];
                            int readLength = 0;
                            try
                            {
                                readLength = sp.Read(byteDataPortRead, 0, 100);
                            }
                            catch
                            {
                                readLength = 0;
                            }
                            if (readLength > 0)
                            {
                                string str = myFunc.byte2ascii(byteDataPortRead, readLength);

                                if (myFunc.IsContains(str, "+PLIST=1,"))
                                {
                                    // The text between "+PLIST=1," and the next CR LF is sent back
                                    // in AT+SPPCONN, followed by a 1 s pause before the port
                                    // closes.
                                    string id = myFunc.SearchString(str, "+PLIST=1,", "\r\n");
                                    try
                                    {
                                        sp.Write("AT+SPPCONN=" + id + "\r\n");
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            sp.Close();
                        }
                    }
                }
                // Replaces the remembered list with this pass's names, so a port that vanishes is
                // forgotten and is probed again if it returns.
                _portNames.Clear();
                foreach (var pn in _ports)
                {
                    _portNames.Add(pn);
                }
            }
        }
    }
}
