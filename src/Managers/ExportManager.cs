/*
 * Runs the page's PDF exports over IPdfExporter. Each export fills in what the page does not
 * give: a title and this machine's system information, taken from the runtime. The page swallows
 * export errors, so a failure is written to CrashLogger here before it is rethrown. Also holds the
 * two request shapes the page builds for the combined and the charter export.
 */
using System.Runtime.InteropServices;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Managers;

public sealed class ExportManager
{
    private readonly IPdfExporter _pdfExporter;

    public ExportManager(IPdfExporter pdfExporter)
    {
        _pdfExporter = pdfExporter;
    }

    public Task ExportCombinedAsync(ManagerCombinedExportRequest request) =>
        RunAsync(nameof(ExportCombinedAsync), () => _pdfExporter.ExportCombinedAsync(
            request.Captures,
            request.Charters,
            new CombinedExportRequest
            {
                OutputPath = request.OutputPath,
                CybrTitle = request.CybrTitle,
                CybrHtml = request.CybrHtml,
                SystemInfo = GetSystemInfo(),
                UseOptimizedImages = request.UseOptimizedImages,
                TrackrLinkLabel = request.TrackrLinkLabel,
                TrackrLinkTarget = request.TrackrLinkTarget
            }));

    public Task ExportAllAsync(RecordingResult recording, string outputPath, bool useOptimizedImages) =>
        RunAsync(nameof(ExportAllAsync), () => _pdfExporter.ExportAsync(recording.Captures, new CaptureExportRequest
        {
            OutputPath = outputPath,
            Title = "Test session",
            SystemInfo = GetSystemInfo(),
            UseOptimizedImages = useOptimizedImages
        }));

    public Task ExportSingleAsync(CaptureEntry capture, string outputPath, bool useOptimizedImages) =>
        RunAsync(nameof(ExportSingleAsync), () => _pdfExporter.ExportAsync([capture], new CaptureExportRequest
        {
            OutputPath = outputPath,
            Title = "Capture",
            SystemInfo = GetSystemInfo(),
            UseOptimizedImages = useOptimizedImages
        }));

    public Task ExportChartersAsync(List<CharterEntry> charters, ManagerCharterExportRequest request) =>
        RunAsync(nameof(ExportChartersAsync), () => _pdfExporter.ExportChartersAsync(charters, new CharterExportRequest
        {
            OutputPath = request.OutputPath,
            Title = "Charters",
            TrackrLinkLabel = request.TrackrLinkLabel,
            TrackrLinkTarget = request.TrackrLinkTarget
        }));

    public Task ExportCybrAsync(string title, string html, string outputPath) =>
        RunAsync(nameof(ExportCybrAsync), () => _pdfExporter.ExportCybrAsync(title, html, outputPath));

    private static async Task RunAsync(string action, Func<Task> export)
    {
        try
        {
            await export();
        }
        catch (Exception ex)
        {
            CrashLogger.Write($"{nameof(ExportManager)}.{action}", ex);
            throw;
        }
    }

    /// <summary>Plain facts from the runtime, one line each, read at export time.</summary>
    private static List<string> GetSystemInfo() =>
    [
        $"Machine: {Environment.MachineName}",
        $"Operating system: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
        $"Processors: {Environment.ProcessorCount}",
        $"Runtime: {RuntimeInformation.FrameworkDescription}",
        $"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
    ];
}

/// <summary>
/// The combined export as the page builds it: captures, charters and a Cybr page into one PDF.
/// </summary>
public sealed class ManagerCombinedExportRequest
{
    public List<CaptureEntry> Captures = [];
    public List<CharterEntry> Charters = [];
    public string OutputPath = string.Empty;
    public string? CybrTitle;
    public string? CybrHtml;
    public bool UseOptimizedImages;
    public string? TrackrLinkLabel;
    public string? TrackrLinkTarget;
}

/// <summary>
/// The charter export as the page builds it; the manager gives it its title.
/// </summary>
public sealed class ManagerCharterExportRequest
{
    public string OutputPath = string.Empty;
    public string? TrackrLinkLabel;
    public string? TrackrLinkTarget;
}
