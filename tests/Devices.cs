using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Links the device stand-ins for one test through stubs/with-devices.sh (R = right glove, L = left glove, S = suit);
/// disposing ends the script, which stops them. The tests themselves run under "DEVICES= stubs/with-devices.sh".
/// </summary>
sealed class Devices : IDisposable
{
    private readonly Process script;

    /// <summary>The stand-ins' log (DEVICE_LOG): the commands they received, a line each.</summary>
    public readonly string LogPath = Path.GetTempFileName();

    /// <summary>Links the devices named in which ("R L S"); env: extra KEY=VALUE settings for the stand-ins.</summary>
    public Devices(string which, params string[] env)
    {
        // "cat" is the command the script runs. It reads standard input, so closing that in
        // Dispose ends it and, with it, the script.
        var info = new ProcessStartInfo("bash", Path.Combine(Root, "stubs/with-devices.sh") + " cat")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["DEVICES"] = which;
        info.EnvironmentVariables["DEVICE_LOG"] = LogPath;
        foreach (string setting in env)
        {
            // Splits only at the first '=', so values may contain '='. A setting without '='
            // throws at kv[1].
            string[] kv = setting.Split(new[] { '=' }, 2);
            info.EnvironmentVariables[kv[0]] = kv[1];
        }
        script = Process.Start(info);
        string line;
        // Blocks until the script reports readiness on standard error. Other lines are skipped;
        // null means standard error closed first.
        while ((line = script.StandardError.ReadLine()) != "devices ready")
        {
            if (line == null)
            {
                throw new InvalidOperationException("stubs/with-devices.sh failed");
            }
        }
    }

    /// <summary>The repository's root folder.</summary>
    public static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding MocapSdk.csproj.
            while (!File.Exists(Path.Combine(dir, "MocapSdk.csproj")))
            {
                // BaseDirectory ends in '/', and without the trim GetDirectoryName would return
                // the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    /// <summary>Waits until condition holds (true) or milliseconds have passed (false).</summary>
    public static bool WaitFor(Func<bool> condition, int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is tested before the time, and polls are 20 ms apart, so the wait can
            // run a poll past milliseconds.
            if (watch.ElapsedMilliseconds > milliseconds)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>The stand-ins' log lines so far.</summary>
    public string[] Log
    {
        get { return File.ReadAllLines(LogPath); }
    }

    public void Dispose()
    {
        script.StandardInput.Close();
        script.WaitForExit();
    }
}
