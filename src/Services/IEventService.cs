/*
 * Declares the capture-event contract: starting and stopping hooks, recording a request, flushing
 * collected entries asynchronously, clearing them, and an EventRecorded notification that carries
 * one entry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValbeRia.States;

namespace ValbeRia.Services;

public interface IEventService
{
    Task<IReadOnlyList<CaptureEventEntry>> FlushEventsAsync();
    void RecordEvent(EventRecordRequest request);
    void Clear();
    void StartHooks();
    void StopHooks();
    event Action<CaptureEventEntry>? EventRecorded;
}
