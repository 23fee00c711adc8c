/*
 * Declares native Windows timing calls: the 64-bit tick count, the precise system time as a
 * FILETIME, and the multimedia timer resolution requests.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Obtarel
{
  internal static class WinApi
  {
    [DllImport("Kernel32.dll")]
    internal static extern ulong GetTickCount64();

    [DllImport("Kernel32.dll")]
    internal static extern void GetSystemTimePreciseAsFileTime(out long filetime);

    /// <summary>
    /// Each resolution request must be paired with a TimeEndPeriod call using the same value.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern uint TimeBeginPeriod(uint uMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern uint TimeEndPeriod(uint uMilliseconds);
  }
}
