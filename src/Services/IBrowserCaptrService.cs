/*
 * Declares browser capture handling of one event within a session. A null result means no entry is
 * returned.
 */
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.States;

namespace ValbeRia.Services;

public interface IBrowserCaptrService
{
    Task<CaptureEventEntry?> HandleEventAsync(CaptureEventEntry entry, string sessionId, int captureIndex, CancellationToken cancellationToken = default);
}
