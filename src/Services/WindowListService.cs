/*
 * Lists the visible, titled top-level windows and lets the caller focus one or minimize every
 * visible window. GetOpenWindows walks the windows through EnumWindows, drops folder and desktop
 * shells, and looks up each window's process name and icon. Each icon is written once as a PNG per
 * process id and name into a temp folder and handed out as a file URI. Unless duplicates are requested,
 * windows with the same title are merged into one entry. Every lookup failure is turned into
 * "Unknown" or a null icon, so one unreadable process never removes a window from the list.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace ValbeRia.Services;

public class WindowListService : IWindowListService
{
    private const uint _wmGeticon = 0x007f;
    private const uint _smtoAbortifhung = 0x0002;
    private const uint _getIconTimeoutMs = 100;
    private const int _iconSmall = 0;
    private const int _iconBig = 1;
    private const int _iconSmall2 = 2;
    private const int _gclpHicon = -14;
    private const int _gclpHiconsm = -34;
    private const int _swMaximize = 3;
    private const int _swRestore = 9;
    private const int _swMinimize = 6;
    private static readonly HashSet<string> _folderWindowClasses = new()
    {
        "CabinetWClass", "ExploreWClass", "Progman", "WorkerW"
    };

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClassLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern IntPtr CopyIcon(IntPtr hIcon);

    public IReadOnlyList<WindowListItem> GetOpenWindows(nint? excludeHwnd = null, bool includeDuplicates = false)
    {
        var candidates = new List<WindowListItem>();

        // The callback always returns true, so enumeration runs over every top-level window; each
        // early return only skips the current one.
        EnumWindows((hwnd, _) =>
        {
            if (excludeHwnd.HasValue && hwnd == excludeHwnd.Value) return true;
            if (!IsWindowVisible(hwnd)) return true;

            var length = GetWindowTextLength(hwnd);
            if (length == 0) return true;

            // One extra slot leaves room for the terminating null, so GetWindowText can copy the
            // whole title.
            var builder = new StringBuilder(length + 1);
            GetWindowText(hwnd, builder, builder.Capacity);
            var title = builder.ToString().Trim();

            // A title made only of spaces has a nonzero length but is empty after Trim, so it is
            // dropped here as well.
            if (string.IsNullOrWhiteSpace(title)) return true;

            uint processId = 0;
            var threadId = GetWindowThreadProcessId(hwnd, out processId);

            // A zero thread id means the owner lookup failed, so processId cannot be relied on.
            if (threadId == 0) return true;

            // Folder windows are matched by class name or by title, so Explorer and the desktop
            // never appear as switch targets.
            var className = GetClassName(hwnd);
            if (IsFolderWindow(className, title))
            {
                return true;
            }

            var info = GetProcessInfo(processId, hwnd);

            candidates.Add(new WindowListItem(hwnd, title, info.ProcessName, info.IconUri, false));
            return true;
        }, IntPtr.Zero);

        // The raw list keeps enumeration order, which is EnumWindows' z-order.
        if (includeDuplicates)
        {
            return candidates;
        }

        return DeduplicateEquivalentWindows(candidates);
    }

    private static IReadOnlyList<WindowListItem> DeduplicateEquivalentWindows(List<WindowListItem> candidates)
    {
        // An empty list or a single window has nothing to merge and is returned unchanged.
        if (candidates.Count <= 1)
        {
            return candidates;
        }

        var deduplicated = new List<WindowListItem>(candidates.Count);

        // Groups keep the order in which each title first appears, and titles that differ only in
        // case fall into one group.
        foreach (var duplicateGroup in candidates.GroupBy(
            static window => window.Title,
            StringComparer.OrdinalIgnoreCase))
        {
            // Within a group, a process that isn't a WebView2 host wins, and ties go to the
            // alphabetically first process name. Example: "Chat" from "msedgewebview2" and from
            // "myapp" keeps the "myapp" entry.
            var preferred = duplicateGroup
                .OrderBy(static window => IsEmbeddedWebViewHost(window.ProcessName) ? 1 : 0)
                .ThenBy(static window => window.ProcessName, StringComparer.OrdinalIgnoreCase)
                .First();

            deduplicated.Add(preferred);
        }

        return deduplicated;
    }

    private static bool IsEmbeddedWebViewHost(string processName)
    {
        // Substring match, so any process name containing this text counts as a host.
        return processName.Contains("msedgewebview2", StringComparison.OrdinalIgnoreCase);
    }

    public void FocusWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return;

        // Restore runs before maximize so the window ends maximized whether it started minimized
        // or not. It is then brought to the front.
        ShowWindow(hwnd, _swRestore);
        ShowWindow(hwnd, _swMaximize);
        SetForegroundWindow(hwnd);
    }

    public void MinimizeAllWindows(nint? excludeHwnd = null)
    {
        // Unlike GetOpenWindows, this applies no title, class or process filter: every visible
        // top-level window except excludeHwnd is minimized.
        EnumWindows((hwnd, _) =>
        {
            if (excludeHwnd.HasValue && hwnd == excludeHwnd.Value) return true;
            if (!IsWindowVisible(hwnd)) return true;

            // Posted, not sent, so a window whose program has stopped responding cannot hang this.
            ShowWindowAsync(hwnd, _swMinimize);
            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// Returning false from this callback would stop EnumWindows early.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// Process.GetProcessById throws when the process has already exited. Any failure here yields
    /// "Unknown" and no icon, so the window is still listed.
    /// </summary>
    private static (string ProcessName, Uri? IconUri) GetProcessInfo(uint processId, nint hwnd)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            var processName = process.ProcessName;
            var processPath = TryGetProcessPath(process);
            var iconUri = TryGetIconUri(hwnd, processPath, $"{processId}-{processName}");
            return (processName, iconUri);
        }
        catch
        {
            return ("Unknown", null);
        }
    }

    /// <summary>
    /// Reading MainModule can throw, for example when access to the process is denied. The path is
    /// then null and only the window's own icon can be used.
    /// </summary>
    private static string? TryGetProcessPath(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch { return null; }
    }

    private static Uri? TryGetIconUri(nint hwnd, string? processPath, string iconKey)
    {
        try
        {
            // The window's own icon is tried first; the executable's associated icon is used only
            // when the window has none. The using disposes whichever one is returned.
            using var icon = TryGetWindowIcon(hwnd) ?? TryGetProcessIcon(processPath);
            if (icon == null)
            {
                return null;
            }

            var iconDir = Path.Combine(Path.GetTempPath(), "velnero", "app-icons");
            Directory.CreateDirectory(iconDir);

            // The file is keyed by process id and name, so every window of one process shares a
            // single PNG, and a reused id of another program gets its own. Once it exists it is
            // reused without rewriting. Example: notepad as process 4242 maps to
            // velnero\app-icons\4242-notepad.png under the temp folder.
            var iconPath = Path.Combine(iconDir, $"{iconKey}.png");
            if (!File.Exists(iconPath))
            {
                using var bitmap = icon.ToBitmap();
                bitmap.Save(iconPath, ImageFormat.Png);
            }

            return new Uri($"file:///{iconPath.Replace("\\", "/")}");
        }
        catch
        {
            return null;
        }
    }

    private static Icon? TryGetProcessIcon(string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            return null;
        }

        try
        {
            return Icon.ExtractAssociatedIcon(processPath);
        }
        catch
        {
            return null;
        }
    }

    private static Icon? TryGetWindowIcon(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }

        // Sources are tried in order until one gives a handle: the ICON_SMALL2 message, then
        // small, then big, then the class's large icon, then the class's small icon. A hung
        // window's thread gets no wait (abort-if-hung), and a busy one at most the timeout.
        SendMessageTimeout(hwnd, _wmGeticon, _iconSmall2, IntPtr.Zero, _smtoAbortifhung, _getIconTimeoutMs, out var iconHandle);
        if (iconHandle == IntPtr.Zero)
        {
            SendMessageTimeout(hwnd, _wmGeticon, _iconSmall, IntPtr.Zero, _smtoAbortifhung, _getIconTimeoutMs, out iconHandle);
        }

        if (iconHandle == IntPtr.Zero)
        {
            SendMessageTimeout(hwnd, _wmGeticon, _iconBig, IntPtr.Zero, _smtoAbortifhung, _getIconTimeoutMs, out iconHandle);
        }

        if (iconHandle == IntPtr.Zero)
        {
            iconHandle = GetClassLongPtr(hwnd, _gclpHicon);
        }

        if (iconHandle == IntPtr.Zero)
        {
            iconHandle = GetClassLongPtr(hwnd, _gclpHiconsm);
        }

        if (iconHandle == IntPtr.Zero)
        {
            return null;
        }

        // CopyIcon gives a handle this method owns. The finally block always destroys it, whether
        // cloning succeeds or throws, and the caller receives only the clone.
        var copiedHandle = CopyIcon(iconHandle);
        if (copiedHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            using var sourceIcon = Icon.FromHandle(copiedHandle);
            return (Icon)sourceIcon.Clone();
        }
        finally
        {
            DestroyIcon(copiedHandle);
        }
    }

    private static string GetClassName(nint hwnd)
    {
        var classNameBuilder = new StringBuilder(256);
        // A zero return means the call failed. The empty string it produces matches no folder
        // class, so only the title checks can apply.
        var classNameLength = GetClassName(hwnd, classNameBuilder, classNameBuilder.Capacity);
        if (classNameLength <= 0)
        {
            return string.Empty;
        }

        return classNameBuilder.ToString();
    }

    private static bool IsFolderWindow(string className, string title)
    {
        if (_folderWindowClasses.Contains(className))
        {
            return true;
        }

        // Windows whose class isn't listed are still treated as folders when the title contains
        // "File Explorer" or is exactly "Desktop", ignoring case.
        return title.Contains("File Explorer", StringComparison.OrdinalIgnoreCase) ||
               title.Equals("Desktop", StringComparison.OrdinalIgnoreCase);
    }
}
