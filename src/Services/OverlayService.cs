/*
 * Shows a 3-pixel red frame in one borderless WinUI window that is created once and reused. The
 * frame is placed over a chosen window's screen rectangle or over the whole virtual desktop.
 * Extended styles let clicks pass through the window and stop it from taking focus. A window
 * region cut to a ring leaves only the frame visible. Each show call moves the window to the top
 * and rebuilds the ring for the new size.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace ValbeRia.Services;

public sealed class OverlayService : IOverlayService
{
    /// <summary>
    /// Created lazily by EnsureWindow. _overlayHwnd stays zero until then, which Hide checks.
    /// </summary>
    private Window? _overlayWindow;
    private IntPtr _overlayHwnd;

    private const int _gwlExstyle = -20;
    private const int _wsExTransparent = 0x00000020;
    private const int _wsExToolwindow = 0x00000080;
    private const int _wsExNoactivate = 0x08000000;

    private const int _swHide = 0;

    private const uint _swpNoactivate = 0x0010;
    private const uint _swpShowwindow = 0x0040;

    private static readonly IntPtr _hwndTopmost = new IntPtr(-1);

    private const int _smXvirtualscreen = 76;
    private const int _smYvirtualscreen = 77;
    private const int _smCxvirtualscreen = 78;
    private const int _smCyvirtualscreen = 79;

    private const int _rgnDiff = 4;

    public void ShowForWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return;

        EnsureWindow();

        // If the handle is zero or the rectangle lookup fails, the method returns without moving
        // the overlay.
        if (!GetWindowRect(hwnd, out var rect))
            return;

        UpdateOverlay(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    public void ShowForDesktop()
    {
        EnsureWindow();

        // The virtual screen covers all monitors. Its left and top can be negative when a monitor
        // sits left of or above the primary one.
        var virtualLeft = GetSystemMetrics(_smXvirtualscreen);
        var virtualTop = GetSystemMetrics(_smYvirtualscreen);
        var virtualWidth = GetSystemMetrics(_smCxvirtualscreen);
        var virtualHeight = GetSystemMetrics(_smCyvirtualscreen);

        UpdateOverlay(virtualLeft, virtualTop, virtualWidth, virtualHeight);
    }

    public void Hide()
    {
        if (_overlayHwnd != IntPtr.Zero)
            ShowWindow(_overlayHwnd, _swHide);
    }

    private void EnsureWindow()
    {
        if (_overlayWindow != null)
            return;

        // The border's 3-pixel thickness matches the 3-pixel inset in UpdateRegion.
        var grid = new Grid { Background = new SolidColorBrush(Colors.Transparent) };
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Colors.Red),
            BorderThickness = new Thickness(3),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        grid.Children.Add(border);

        _overlayWindow = new Window
        {
            ExtendsContentIntoTitleBar = true,
            Content = grid
        };

        _overlayWindow.SetTitleBar(new Grid { Height = 0, Width = 0 });
        _overlayHwnd = WindowNative.GetWindowHandle(_overlayWindow);

        var exStyle = GetWindowLongPtr(_overlayHwnd, _gwlExstyle);
        // Existing styles are kept and three flags are ORed in: transparent passes mouse input
        // through, toolwindow keeps the window off the taskbar, and noactivate stops it taking
        // focus.
        var newStyle = new IntPtr(exStyle.ToInt64() | _wsExTransparent | _wsExToolwindow | _wsExNoactivate);
        SetWindowLongPtr(_overlayHwnd, _gwlExstyle, newStyle);
    }

    private void UpdateOverlay(int x, int y, int width, int height)
    {
        // Topmost with no-activate shows the frame above other windows without taking focus from
        // the framed window.
        SetWindowPos(_overlayHwnd, _hwndTopmost, x, y, width, height, _swpNoactivate | _swpShowwindow);
        UpdateRegion(width, height);
    }

    private void UpdateRegion(int width, int height)
    {
        var outerRegion = CreateRectRgn(0, 0, width, height);
        // Math.Max stops the inner corners from going below 3. For example, width 4 gives an inner
        // right of 3, so the hole is empty and the whole area stays visible.
        var innerRegion = CreateRectRgn(3, 3, Math.Max(3, width - 3), Math.Max(3, height - 3));
        // Subtracting the inner rectangle leaves a ring. At 800x600 this is everything outside
        // (3,3)-(797,597).
        CombineRgn(outerRegion, outerRegion, innerRegion, _rgnDiff);
        // After SetWindowRgn the system owns outerRegion, so only innerRegion is deleted.
        SetWindowRgn(_overlayHwnd, outerRegion, true);
        DeleteObject(innerRegion);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

    [DllImport("gdi32.dll")]
    private static extern int CombineRgn(IntPtr hrgnDest, IntPtr hrgnSrc1, IntPtr hrgnSrc2, int fnCombineMode);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
