/*
 * Declares file-activity collection, which takes Traysr scan options and returns a read-only list
 * of snapshots.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface IFileActivityTraysrService
{
    Task<IReadOnlyList<FileActivitySnapshot>> CollectAsync(TraysrScanOptions options, CancellationToken cancellationToken = default);
}
