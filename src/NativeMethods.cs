/*
 * Declares Win32 functions from kernel32, user32 and psapi as bare externs with no wrappers.
 * Callers check the returned bool or handle themselves, and read Marshal.GetLastWin32Error only
 * after the ones marked SetLastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Windows functions the launcher and the window call: process lookup for --stop, window
/// activation and dragging, keep-awake and DPI awareness.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Returns the previous execution-state flags, or zero when the call fails.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern uint SetThreadExecutionState(uint esFlags);

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// size and bytesReturned count bytes, not entries. A 1024-entry array is passed as 4096, and
    /// 40 bytes back means 10 process ids. A full buffer may mean more processes exist than fit.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    internal static extern bool EnumProcesses([Out] int[] processIds, int size, out int bytesReturned);

    /// <summary>
    /// Gives IntPtr.Zero on failure. Any other handle it returns must be passed to CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    /// <summary>
    /// size goes in as the StringBuilder's capacity in characters and comes back as the length of
    /// the path, without the terminating null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// On Windows versions that lack this export, the call throws EntryPointNotFoundException.
    /// SetProcessDPIAware below is the older, system-wide form.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDPIAware();
}
