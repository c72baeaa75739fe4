/*
 * Declares agent discovery, which returns a read-only list of detection results asynchronously and
 * can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface IAgentDiscoveryService
{
    Task<IReadOnlyList<AgentDetectionResult>> DiscoverAsync(CancellationToken cancellationToken = default);
}
