/*
 * Declares capturing one screenshot file for a session and capture index.
 */
using System.Threading.Tasks;
using ValbeRia.States;

namespace ValbeRia.Services;

public interface IScreenCaptureService
{
    Task<CaptureFile> CaptureAsync(string sessionId, int index);
}
