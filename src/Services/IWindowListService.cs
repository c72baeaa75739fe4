/*
 * Declares listing open windows, optionally excluding one handle and, by default, leaving out
 * duplicates. It also declares focusing one window and minimizing all windows except an optional
 * handle.
 */
using System.Collections.Generic;

namespace ValbeRia.Services;

public interface IWindowListService
{
    IReadOnlyList<WindowListItem> GetOpenWindows(nint? excludeHwnd = null, bool includeDuplicates = false);
    void FocusWindow(nint hwnd);
    void MinimizeAllWindows(nint? excludeHwnd = null);
}
