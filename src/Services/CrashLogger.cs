/*
 * Appends crash reports to several log files so that at least one copy survives when a location
 * cannot be written. Write builds one text entry and tries each path independently, swallowing any
 * failure so logging never throws back into the caller.
 */
namespace ValbeRia.Services;

internal static class CrashLogger
{
    /// <summary>
    /// Evaluated once; the packaged app-data lookup throws when the process has no package
    /// identity, which yields null and skips that path. Off Windows there is no WinRT to ask: a
    /// failed WinRT start leaves an object whose finalizer ends the process.
    /// </summary>
    private static readonly Lazy<string?> _packagedLocalStatePath = new(() =>
    {
        try
        {
            return OperatingSystem.IsWindows() ? Windows.Storage.ApplicationData.Current.LocalFolder.Path : null;
        }
        catch
        {
            return null;
        }
    });

    private static readonly string[] _logPaths =
    [
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "velnero",
            "crash.log"),
        Path.Combine(Path.GetTempPath(), "velnero", "crash.log")
    ];

    internal static void Write(string source, Exception ex)
    {
        var entry = BuildEntry(source, ex);

        // The packaged folder is added last, after the local app data and temp copies.
        var pathsToWrite = _packagedLocalStatePath.Value is { } packagedLocalStatePath &&
                           !string.IsNullOrWhiteSpace(packagedLocalStatePath)
            ? _logPaths.Concat([Path.Combine(packagedLocalStatePath, "velnero", "crash.log")])
            : _logPaths;

        foreach (var path in pathsToWrite)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(path, entry);
            }
            catch { /* ignore — we cannot log to disk ourselves */ }
        }
    }

    internal static void Write(string source, string message)
    {
        // The wrapped exception is never thrown, so its stack trace is empty and the entry shows
        // only the type and message.
        Write(source, new Exception(message));
    }

    private static string BuildEntry(string source, Exception ex)
    {
        var separator = new string('-', 60);
        // Round-trip ISO 8601 form in UTC, independent of the machine's time zone.
        var timestamp = DateTime.UtcNow.ToString("O");
        var body = ex is null ? "(no exception)" : FormatException(ex);
        return $"{separator}{Environment.NewLine}[{timestamp}] {source}{Environment.NewLine}{body}{Environment.NewLine}";
    }

    private static string FormatException(Exception ex)
    {
        // Inner exceptions are formatted recursively, each level of the chain starting a new line
        // with "  Inner:".
        var inner = ex.InnerException is { } ie
            ? Environment.NewLine + "  Inner: " + FormatException(ie)
            : string.Empty;
        return $"{ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex.StackTrace}{inner}";
    }
}
