/*
 * Wraps the app's own WinUI window to minimize, maximize, restore and focus it through user32
 * calls. Initialize must run first, because until a window is supplied every action returns
 * without doing anything. It also re-raises the window's Activated event with this service as
 * sender.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace ValbeRia.Services;

public class WindowService : IWindowService
{
    private Window? _window;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    private const int _swMinimize = 6;
    private const int _swRestore = 9;
    private const int _swMaximize = 3;

    public nint Hwnd { get; private set; }

    public event EventHandler<WindowActivatedEventArgs>? Activated;

    public void Initialize(Window window)
    {
        _window = window;
        EnsureHandle();
        window.Activated += (s, e) => Activated?.Invoke(this, e);
    }

    /// <summary>
    /// The handle is fetched from the window only once; after it becomes nonzero, the cached value
    /// is returned.
    /// </summary>
    private nint EnsureHandle()
    {
        if (Hwnd == nint.Zero && _window is not null)
        {
            Hwnd = WindowNative.GetWindowHandle(_window);
        }

        return Hwnd;
    }

    public void Minimize()
    {
        if (EnsureHandle() == nint.Zero)
            return;

        ShowWindow(Hwnd, _swMinimize);
    }

    public void RestoreAndFocus()
    {
        if (EnsureHandle() == nint.Zero)
            return;

        // Restoring first brings a minimized window back before it is made the foreground window.
        ShowWindow(Hwnd, _swRestore);
        SetForegroundWindow(Hwnd);
    }

    public void Maximize()
    {
        if (EnsureHandle() == nint.Zero)
            return;

        ShowWindow(Hwnd, _swMaximize);
    }

    public void MaximizeAndFocus()
    {
        if (EnsureHandle() == nint.Zero)
            return;

        ShowWindow(Hwnd, _swMaximize);
        SetForegroundWindow(Hwnd);
    }
}
