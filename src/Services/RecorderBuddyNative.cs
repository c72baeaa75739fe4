/*
 * The native window calls behind the recorder toolbar, each a thin layer over a User32Interop
 * binding: topmost placement with or without activation, hiding, the tool-window and no-activate
 * extended styles, exclusion from screen captures, the window's DPI scale and the primary screen
 * size. A zero handle makes the underlying call fail quietly, as Win32 does.
 */
namespace ValbeRia.Services;

internal static class RecorderBuddyNative
{
    private const int _swHide = 0;
    private const int _swpNoactivate = 0x0010;
    private const int _swpShowwindow = 0x0040;
    private const int _gwlExstyle = -20;
    private const long _wsExToolwindow = 0x00000080;
    private const long _wsExNoactivate = 0x08000000;
    private const uint _wdaExcludeFromCapture = 0x00000011;
    private const int _smCxscreen = 0;
    private const int _smCyscreen = 1;
    private static readonly nint _hwndTopmost = -1;

    internal static void ShowTopMostNoActivate(nint hwnd, WindowPlacementRequest placement) =>
        Place(hwnd, placement, _swpNoactivate | _swpShowwindow);

    /// <summary>
    /// Leaves out SWP_NOACTIVATE, so the window may take focus (the observation box needs it).
    /// </summary>
    internal static void ShowTopMost(nint hwnd, WindowPlacementRequest placement) =>
        Place(hwnd, placement, _swpShowwindow);

    internal static void Hide(nint hwnd) => User32Interop.ShowWindow(hwnd, _swHide);

    internal static void SetNoActivate(nint hwnd, bool isNoActivate) =>
        SetExStyle(hwnd, _wsExNoactivate, isNoActivate);

    internal static void ApplyToolWindowNoActivateStyle(nint hwnd) =>
        SetExStyle(hwnd, _wsExToolwindow | _wsExNoactivate, true);

    internal static void ExcludeFromCapture(nint hwnd) =>
        User32Interop.SetWindowDisplayAffinity(hwnd, _wdaExcludeFromCapture);

    /// <summary>
    /// 96 DPI is scale 1; a failed lookup (zero) also gives 1.
    /// </summary>
    internal static double GetWindowScale(nint hwnd)
    {
        var dpi = User32Interop.GetDpiForWindow(hwnd);
        return dpi == 0 ? 1.0 : dpi / 96.0;
    }

    internal static (int Width, int Height) GetPrimaryScreenSize() =>
        (User32Interop.GetSystemMetrics(_smCxscreen), User32Interop.GetSystemMetrics(_smCyscreen));

    private static void Place(nint hwnd, WindowPlacementRequest placement, int flags) =>
        User32Interop.SetWindowPos(hwnd, _hwndTopmost, placement.X, placement.Y, placement.Width, placement.Height, flags);

    private static void SetExStyle(nint hwnd, long styles, bool isOn)
    {
        var current = (long)User32Interop.GetWindowLongPtr(hwnd, _gwlExstyle);
        var updated = isOn ? current | styles : current & ~styles;
        User32Interop.SetWindowLongPtr(hwnd, _gwlExstyle, (nint)updated);
    }
}
