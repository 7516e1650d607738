using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>
/// The path dialogs (GetPath_win32, WinForms under mono) on a private Xvfb display, answered by xdotool.
/// </summary>
public class DialogTests : IDisposable
{
    private readonly Process xvfb;
    private readonly string display;

    public DialogTests()
    {
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        string number = xvfb.StandardOutput.ReadLine();
        Assert.True(number != null, "Xvfb did not start");
        display = ":" + number;
        Environment.SetEnvironmentVariable("DISPLAY", display);
    }

    public void Dispose()
    {
        // SIGTERM, so that Xvfb removes its lock file and socket
        Process.Start("kill", xvfb.Id.ToString()).WaitForExit();
        xvfb.WaitForExit();
    }

    /// <summary>Runs call while xdotool waits for the dialog named title and then runs keys (xdotool commands).</summary>
    private T Answer<T>(string title, string keys, Func<T> call)
    {
        var info = new ProcessStartInfo("bash", "-c \"for i in $(seq 100); do xdotool search --onlyvisible --name '^"
            + title + "$' >/dev/null 2>&1 && break; sleep 0.1; done; sleep 0.2; " + keys + "\"")
        {
            UseShellExecute = false,
        };
        info.EnvironmentVariables["DISPLAY"] = display;
        using (Process.Start(info))
        {
            Task<T> task = Task.Run(call);
            Assert.True(task.Wait(20000), title + " dialog did not close");
            return task.Result;
        }
    }

    [Fact]
    public void DialogsGiveTheChosenPathOnOkAndFalseOnCancel()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dialog" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "take.mt"), "");
        try
        {
            string folder = "", name = "", path = "x";
            Assert.True(Answer("Open", "xdotool type --delay 10 " + dir + "/take.mt; xdotool key Return",
                () => ExportBodyBvh.SelectRecordFilePath(ref folder, ref name)));
            Assert.Equal(dir, folder);
            Assert.Equal("take", name);
            Assert.False(Answer("Open", "xdotool key Escape", () => ExportHandBvh.SelectRecordFilePath(ref path)));
            Assert.Equal("", path);

            // Folder dialog: the third Down selects "Personal" in the tree.
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var hands = new HandsMocapForUnity(HandModel.Right, HandModel.Left);
            Assert.True(Answer("Browse For Folder", "xdotool key Down Down Down Return",
                () => hands.SelectRecordFolderPath(ref path)));
            Assert.Equal(personal, path);
            var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
            Assert.False(Answer("Browse For Folder", "xdotool key Escape", () => body.SelectRecordFolderPath(ref path)));
            Assert.Equal(body.GetDefaultRecordFolderPath(), path);
            Assert.True(Answer("Browse For Folder", "xdotool key Down Down Down Return",
                () => ExportBodyBvh.SelectExportFolderPath(ref path)));
            Assert.Equal(personal, path);
            Assert.False(Answer("Browse For Folder", "xdotool key Escape",
                () => ExportHandBvh.SelectExportFolderPath(ref path)));
            Assert.Equal(ExportHandBvh.SelectDefaultExportFolderPath(), path);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
