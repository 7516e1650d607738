using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>
/// The Bluetooth branch: stand-ins acting as Bluetooth receivers (BT=1) answer AT+PLIST and AT+SPPCONN=&lt;id&gt;.
/// </summary>
public class BluetoothTests
{
    /// <summary>Waits until the log holds line count times.</summary>
    private static void WaitFor(Devices d, string line, int count)
    {
        // Polls every 50 ms and fails after 10 s, naming the missing line.
        var clock = Stopwatch.StartNew();
        while (d.Log.Count(l => l == line) < count)
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, "no " + line);
            Thread.Sleep(50);
        }
    }

    /// <summary>The log lines of one device up to its first link command (0x80).</summary>
    private static string[] UntilLink(Devices d, string dev)
    {
        string[] lines = d.Log.Where(l => l.StartsWith(dev + " ")).ToArray();
        // Finds the first link command, compared case-insensitively. The lines [R a, R b, R cmd
        // 80] give [R a, R b].
        int link = Array.FindIndex(lines, l => l.ToLowerInvariant() == dev.ToLowerInvariant() + " cmd 80");
        Assert.True(link >= 0, dev + " was not linked");
        return lines.Take(link).ToArray();
    }

    [Fact]
    public void AGloveAndTheSuitLinkThroughBluetooth()
    {
        using (var d = new Devices("R", "BT=1"))
        {
            var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
            Assert.Equal(0, hands.Connect());
            Assert.True(hands.DisConnect());
            // The glove's pairing command must come before its link command.
            Assert.Contains("R at AT+SPPCONN=05", UntilLink(d, "R"));
        }
        using (var d = new Devices("S", "BT=1"))
        {
            var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
            Assert.True(body.Connect());
            Assert.True(body.DisConnect());
            Assert.Contains(UntilLink(d, "S"), l => l.StartsWith("S at AT+SPPCONN="));
        }
    }

    [Fact]
    public void DeviceConnectPairsANewlyLinkedReceiver()
    {
        object thrown = null;
        // Exceptions thrown on other threads never reach the test, so the AppDomain event records
        // them instead.
        UnhandledExceptionEventHandler seen = (sender, e) => thrown = e.ExceptionObject;
        AppDomain.CurrentDomain.UnhandledException += seen;
        DeviceConnect.DCStart();
        try
        {
            using (var d = new Devices("L", "BT=1"))
            {
                WaitFor(d, "L at AT+SPPCONN=08", 1);
                DeviceConnect.DCClear();
                WaitFor(d, "L at AT+SPPCONN=08", 2);
                // After the quit, the second clear must start no third pairing within 3.5 s and
                // must raise no exception.
                DeviceConnect.DCQuit();   // during the pairing's wait
                DeviceConnect.DCClear();
                Thread.Sleep(3500);
                Assert.Equal(2, d.Log.Count(l => l == "L at AT+SPPCONN=08"));
                Assert.Null(thrown);
            }
        }
        finally
        {
            // Quitting again and removing the handler keep the background loop and the handler out
            // of later tests.
            DeviceConnect.DCQuit();
            AppDomain.CurrentDomain.UnhandledException -= seen;
        }
    }

    [Fact]
    public void AReplyWithoutThePairingIdGivesNoId()
    {
        Assert.Equal("05", myFunc.SearchString("OK\r\n+PLIST=1,05\r\n", "+PLIST=1,", "\r\n"));
        // Without the start marker the result is empty; with it, the result is the text up to the
        // end marker.
        Assert.Equal("", myFunc.SearchString("ERROR: no device\r\n", "+PLIST=1,", "\r\n"));
    }
}
