/*
 * Declares the recorder buddy window contract. It exposes a native handle and visibility, show and
 * hide calls, and a pause visual update, and it raises events for manual capture, stop, pause
 * toggle and observation text.
 */
using System;

namespace ValbeRia.Services;

public interface IRecorderBuddyService
{
    nint WindowHandle { get; }
    bool IsVisible { get; }
    void EnsureReady();
    void Show();
    void Hide();
    void UpdatePauseVisual(bool isPaused);

    event Action ManualCaptureRequested;
    event Action StopRequested;
    event Action PauseToggleRequested;
    event Action<string>? ObservationRequested;
}
