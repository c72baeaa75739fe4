/*
 * Holds the helper overlay's flags and observation count; Reset clears pause, minimized state,
 * manual mode and the count but leaves IsEnabled unchanged.
 */
namespace ValbeRia.States;

public class RecorderBuddyState
{
    public bool IsEnabled { get; set; } = true;
    public bool IsPaused { get; set; }
    public bool IsMinimized { get; set; }
    public bool IsManualCaptureMode { get; set; }
    public int ObservationCount { get; set; }

    public void Reset()
    {
        IsPaused = false;
        IsMinimized = false;
        IsManualCaptureMode = false;
        ObservationCount = 0;
    }
}
