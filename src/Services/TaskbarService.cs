/*
 * Flashes a window's taskbar button through FlashWindowEx. StartFlashing keeps it flashing on a
 * timer until StopFlashing sends FLASHW_STOP. A zero handle (no main window yet) does nothing.
 */
using System.Runtime.InteropServices;

namespace ValbeRia.Services;

public sealed class TaskbarService : ITaskbarService
{
    private const uint _flashwStop = 0x0;
    private const uint _flashwTray = 0x2;
    private const uint _flashwTimer = 0x4;

    public void StartFlashing(nint hwnd) => Flash(hwnd, _flashwTray | _flashwTimer);

    public void StopFlashing(nint hwnd) => Flash(hwnd, _flashwStop);

    /// <summary>
    /// A count of zero with the timer flag flashes until stopped; a timeout of zero uses the
    /// system's cursor blink rate.
    /// </summary>
    private static void Flash(nint hwnd, uint flags)
    {
        if (hwnd == 0)
        {
            return;
        }

        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Hwnd = hwnd,
            Flags = flags
        };
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
