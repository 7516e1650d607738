using System;
using System.IO;

/// <summary>
/// Base of the test classes whose SDK code writes and reads files in the current directory (CQ*.xml): each test runs
/// in a new empty temporary folder, removed after it.
/// </summary>
public abstract class InTempFolder : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes it, so Dispose can restore it.
    /// </summary>
    private readonly string previous = Environment.CurrentDirectory;
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    protected InTempFolder()
    {
        Directory.CreateDirectory(folder);
        // The current directory is process-wide; Devices.cs turns off parallel test runs for the
        // assembly.
        Environment.CurrentDirectory = folder;
    }

    public void Dispose()
    {
        // Restored first, so the process no longer sits in the folder being deleted.
        Environment.CurrentDirectory = previous;
        Directory.Delete(folder, true);
    }
}
