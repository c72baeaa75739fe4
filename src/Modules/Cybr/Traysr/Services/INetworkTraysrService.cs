/*
 * Declares network-activity collection for Traysr, which takes scan options and asynchronously
 * returns a read-only list of network activity snapshots.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface INetworkTraysrService
{
    Task<IReadOnlyList<NetworkActivitySnapshot>> CollectAsync(TraysrScanOptions options, CancellationToken cancellationToken = default);
}
