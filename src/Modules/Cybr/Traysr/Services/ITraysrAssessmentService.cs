/*
 * Declares the two Traysr entry points, quick scan and full assessment. Each returns a
 * TraysrAssessmentReport and accepts an optional text-progress reporter and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface ITraysrAssessmentService
{
    Task<TraysrAssessmentReport> RunQuickScanAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default);
    Task<TraysrAssessmentReport> RunFullAssessmentAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
