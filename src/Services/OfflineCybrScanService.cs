/*
 * Unpacks a zip of saved pages into a new temporary folder and reads up to MaxPages .html and .htm
 * files from it. Each page's text and file URI go to VelneroCybrScannerService.AnalysePage,
 * which writes its findings into one shared report summary. Every progress message is also
 * appended to a log file. Once the page loop ends or throws, the folder is deleted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValbeRia.Services;

/// <summary>
/// Offline/forensic Cybr scanner: analyses a saved HTML export of a site
/// without making any network requests. Populates a CybrReport using the
/// pattern-based heuristics of VelneroCybrScannerService.AnalysePage().
/// </summary>
public sealed class OfflineCybrScanService
{
    /// <summary>
    /// Analyses captured content from a local archive (.zip of saved pages).
    /// Emits progress to the supplied IProgress&lt;string&gt; and returns a CybrReport.
    /// </summary>
    public async Task<CybrReport> RunAsync(
        string zipPath,
        SecurityScanOptions? options = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var opts = options ?? new SecurityScanOptions();
        // A new GUID for each call gives every run its own folder, so repeated scans never share
        // extracted files.
        var tempDir = Path.Combine(Path.GetTempPath(), "velnero-cybr", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            // Inside the try, so a corrupt archive's partly extracted folder is deleted too.
            ReportProgress(progress, "Extracting offline package...");
            ZipFile.ExtractToDirectory(zipPath, tempDir, overwriteFiles: true);

            // Take is applied after the concat, so .html files fill the quota first: with MaxPages
            // 2 and three .html files, no .htm file is read.
            var htmlFiles = Directory.EnumerateFiles(tempDir, "*.html", SearchOption.AllDirectories)
                .Concat(Directory.EnumerateFiles(tempDir, "*.htm", SearchOption.AllDirectories))
                .Take(opts.MaxPages)
                .ToList();

            // The report is keyed to the first page's URI, or to the folder itself when the
            // archive holds no pages and the loop does not run.
            var primaryUri = htmlFiles.Count > 0
                ? new Uri(htmlFiles[0])
                : new Uri(tempDir);

            var report = new CybrReport(primaryUri);
            ReportProgress(progress, $"Found {htmlFiles.Count} HTML files to analyse");

            foreach (var file in htmlFiles)
            {
                // Cancellation throws before the next page and still reaches the finally block's
                // cleanup.
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, "Analysing file: " + Path.GetFileName(file));

                var html = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                // Each file adds one page and one request, so both totals grow by the number of
                // files read.
                report.Summary.TotalPages++;
                report.Summary.TotalRequests++;

                var pageUri = new Uri(file);
                VelneroCybrScannerService.AnalysePage(html, pageUri, report.Summary);
            }

            ReportProgress(progress, $"Offline scan complete. Pages analysed: {report.Summary.TotalPages}");
            return report;
        }
        finally
        {
            // Delete errors are swallowed so cleanup cannot replace the scan's result or
            // exception.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    private static readonly string _cybrLogPath = Path.Combine(Path.GetTempPath(), "velnero", "cybr-scan.log");

    private static void ReportProgress(IProgress<string>? progress, string message)
    {
        if (progress != null)
        {
            progress.Report(message);
        }

        LogCybr(message);
    }

    private static void LogCybr(string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(_cybrLogPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Each line starts with a round-trip UTC timestamp. Any error in creating the folder
            // or appending is ignored, so logging cannot stop a scan.
            var line = $"[{DateTime.UtcNow:O}] {message}{Environment.NewLine}";
            File.AppendAllText(_cybrLogPath, line);
        }
        catch
        {
        }
    }
}
