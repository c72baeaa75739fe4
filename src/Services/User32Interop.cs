/*
 * Defines raw input event kinds and P/Invoke bindings to user32 functions. The bindings cover
 * system metrics, window show and placement, window long values, display affinity, cursor position
 * and per-window DPI.
 */
using System;
using System.Runtime.InteropServices;

namespace ValbeRia.Services;

internal enum RawEventKind
{
    Unknown,
    MouseLeft,
    MouseRight,
    MouseMiddle,
    MouseX,
    MouseWheel,
    KeyDown
}

internal static class User32Interop
{
    [DllImport("user32.dll")]
    internal static extern int GetSystemMetrics(int nIndex);
    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);
    /// <summary>
    /// SetLastError = true lets callers read the Win32 error code through Marshal.GetLastWin32Error
    /// after the call. A zero return from GetWindowLongPtr counts as a failure only when that code
    /// is nonzero.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint GetWindowLongPtr(nint hWnd, int nIndex);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);
    /// <summary>
    /// Display affinity controls whether a window's content can appear in screen captures of the
    /// desktop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);
    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out POINT lpPoint);
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint hWnd);
    /// <summary>
    /// Two 32-bit integers in declaration order match the Win32 POINT layout, because C# structs
    /// are laid out sequentially by default.
    /// </summary>
    internal struct POINT { public int X; public int Y; }
}
