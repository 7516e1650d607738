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
        // -displayfd 1 makes Xvfb pick a free display number and write it to standard output, so
        // parallel X servers don't collide.
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        string number = xvfb.StandardOutput.ReadLine();
        Assert.True(number != null, "Xvfb did not start");
        display = ":" + number;
        // For the dialogs opened in this process; Bash passes the same display to xdotool.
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
        // Polls up to 100 times, 0.1 s apart, for a visible window whose name is exactly title,
        // then gives it 0.2 s before the keys. title sits in single quotes, so it must not contain
        // one.
        using (Bash("for i in $(seq 100); do xdotool search --onlyvisible --name '^" + title
            + "$' >/dev/null 2>&1 && break; sleep 0.1; done; sleep 0.2; " + keys))
        {
            // The dialog blocks call, so it runs on the pool while xdotool answers from outside.
            Task<T> task = Task.Run(call);
            // Recorded before the clean-up Escapes, so a dialog they close still fails the test.
            bool closed = task.Wait(20000);
            // Escape closes the dialog and a message box over it: mono exits if Dispose takes the display from them
            for (int i = 0; i < 5 && !task.Wait(1000); i++)
            {
                Bash("xdotool key Escape search --onlyvisible --name '^" + title + "$' windowfocus key Escape").WaitForExit();
            }
            // Asserted only after the loop, so a stuck dialog is closed before the test fails.
            Assert.True(closed, title + " dialog did not close");
            return task.Result;
        }
    }

    /// <summary>Starts bash -c script on the test's display.</summary>
    private Process Bash(string script)
    {
        // The script is wrapped in double quotes, so it must not contain any itself.
        var info = new ProcessStartInfo("bash", "-c \"" + script + "\"") { UseShellExecute = false };
        info.EnvironmentVariables["DISPLAY"] = display;
        return Process.Start(info);
    }

    [Fact]
    public void DialogsGiveTheChosenPathOnOkAndFalseOnCancel()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dialog" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "take.mt"), "");
        try
        {
            // mono opens the file dialog in its saved LastFolder; if that is gone, at a virtual Desktop that takes
            // no typed path without a ~/Desktop folder. So it starts here, whatever earlier runs saved.
            Type.GetType("System.Windows.Forms.MWFConfig, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, "
                + "PublicKeyToken=b77a5c561934e089").GetMethod("SetValue")
                .Invoke(null, new object[] { "FileDialog", "LastFolder", dir });
            // path starts as "x" so the next Cancel is seen to overwrite it with "".
            string folder = "", name = "", path = "x";
            Assert.True(Answer("Open", "xdotool type --delay 10 " + dir + "/take.mt; xdotool key Return",
                () => ExportBodyBvh.SelectRecordFilePath(ref folder, ref name)));
            Assert.Equal(dir, folder);
            // The name comes back without its .mt extension and the folder without a trailing
            // separator.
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
            // Cancel leaves the default record folder, not the previous value.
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
            // In finally, so the folder goes even when an assertion fails.
            Directory.Delete(dir, true);
        }
    }
}
