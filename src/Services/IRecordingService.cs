/*
 * Declares basic recording start and stop with a stop cutoff. It shares its RecordingService
 * instance with the orchestrator interface.
 */
using System;
using System.Threading.Tasks;
using ValbeRia.States;

namespace ValbeRia.Services;

public interface IRecordingService
{
    bool IsRecording { get; }
    Task StartAsync();
    Task<RecordingResult> StopAsync();
    void PrepareToStop(DateTime stopCutoffUtc);
}
