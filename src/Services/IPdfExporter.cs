/*
 * Declares PDF export for captures, charters and Cybr HTML reports, and a combined export that
 * takes both captures and charters under one request. Each export is asynchronous and accepts a
 * cancellation token that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Services;

public interface IPdfExporter
{
    Task ExportAsync(IEnumerable<CaptureEntry> captures, CaptureExportRequest request, CancellationToken cancellationToken = default);
    Task ExportChartersAsync(IEnumerable<CharterEntry> charters, CharterExportRequest request, CancellationToken cancellationToken = default);
    Task ExportCybrAsync(string reportTitle, string reportHtml, string outputPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The combined variant takes capture and charter sequences together, so a single call can
    /// cover both kinds of content.
    /// </summary>
    Task ExportCombinedAsync(
        IEnumerable<CaptureEntry> captures,
        IEnumerable<CharterEntry> charters,
        CombinedExportRequest request,
        CancellationToken cancellationToken = default);
}
