/*
 * Declares recording control that starts with a chosen capture service kind and supports manual
 * frames. In this program it resolves to the same RecordingService instance as IRecordingService.
 */
using System;
using System.Threading.Tasks;
using ValbeRia.States;

namespace ValbeRia.Services;

public interface IRecordingOrchestratorService
{
    bool IsRecording { get; }
    Task StartAsync(CaptrServiceKind serviceKind);
    Task<RecordingResult> StopAsync();
    void PrepareToStop(DateTime stopCutoffUtc);
    Task CaptureManualFrameAsync();
}
