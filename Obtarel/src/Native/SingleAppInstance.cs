/*
 * Tells whether another instance of the program runs. The instance holds a named mutex; under
 * Mono on Unix, where named mutexes are not shared between processes, it also holds an exclusive
 * flock on a file of that name in the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obtarel.Native
{
  public sealed class SingleAppInstance : IDisposable
  {
    private const int LOCK_EX = 2;
    private const int LOCK_NB = 4;
    private const int SW_RESTORE = 9;

    private readonly Mutex _mutex;
    private readonly FileStream _lockFile;

    public SingleAppInstance(string name)
    {
      _mutex = new Mutex(true, name, out bool createdNew);
      NoOtherInstanceRunning = createdNew;
      if (Environment.OSVersion.Platform == PlatformID.Unix)
      {
        _lockFile = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        NoOtherInstanceRunning &= flock(_lockFile.SafeFileHandle.DangerousGetHandle().ToInt32(), LOCK_EX | LOCK_NB) == 0;
      }
    }

    public bool NoOtherInstanceRunning { get; }

    /// <summary>
    /// Brings the main window of the other instance to the front (on Windows).
    /// </summary>
    public void ActivateOtherInstance()
    {
      if (Environment.OSVersion.Platform == PlatformID.Unix) return;
      var current = Process.GetCurrentProcess();
      foreach (var process in Process.GetProcessesByName(current.ProcessName))
      {
        if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero) continue;
        ShowWindow(process.MainWindowHandle, SW_RESTORE);
        SetForegroundWindow(process.MainWindowHandle);
      }
    }

    public void Dispose()
    {
      if (NoOtherInstanceRunning) _mutex.ReleaseMutex();
      _mutex.Dispose();
      _lockFile?.Dispose();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
  }
}
