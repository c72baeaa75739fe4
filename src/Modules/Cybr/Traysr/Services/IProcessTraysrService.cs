/*
 * Declares process risk collection, which takes Traysr scan options and returns a read-only list
 * of process snapshots.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface IProcessTraysrService
{
    Task<IReadOnlyList<ProcessRiskSnapshot>> CollectAsync(TraysrScanOptions options, CancellationToken cancellationToken = default);
}
