/*
 * Pairs each scan with its HTML rendering. An online scan of a target URI or an offline scan of a
 * zip file produces a CybrReport, which CybrHtmlBuilder turns into HTML, and both are returned
 * together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Services;

namespace ValbeRia.Managers;

public sealed class CybrAnalysisManager
{
    private readonly VelneroCybrScannerService _scannerService;
    private readonly OfflineCybrScanService _offlineScanner;

    public CybrAnalysisManager(VelneroCybrScannerService scannerService, OfflineCybrScanService offlineScanner)
    {
        _scannerService = scannerService;
        _offlineScanner = offlineScanner;
    }

    public async Task<(CybrReport Report, string SummaryHtml)> RunOnlineAsync(Uri target, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Because of ConfigureAwait(false), the HTML build may run on a pool thread rather than
        // the caller's context; the caller's own await still resumes on its context.
        var report = await _scannerService.RunAsync(target, null, progress, cancellationToken).ConfigureAwait(false);
        var html = CybrHtmlBuilder.Build(report);
        return (report, html);
    }

    public async Task<(CybrReport Report, string SummaryHtml)> RunOfflineAsync(string zipPath, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var report = await _offlineScanner.RunAsync(zipPath, null, progress, cancellationToken).ConfigureAwait(false);
        var html = CybrHtmlBuilder.Build(report);
        return (report, html);
    }
}
