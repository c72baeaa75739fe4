/*
 * Holds each screenshot record and the flags that decide which events and screenshots a session
 * keeps. CaptureEntry stores one screenshot's time, file paths, screen placement, load readings
 * and events. Its labels and brushes are computed only for display and are left out of JSON. In
 * CaptureState, ShouldIgnoreEvent and CanCapture both reject input while not recording or while
 * paused, and at or after StopCutoffUtc. Only capture is also blocked while IsStopping, so events
 * before the cutoff still count during a stop.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Serialization;

namespace ValbeRia.States;


public record CaptureEntry(
    string Id,
    DateTime Timestamp,
    string ImagePath,
    string ThumbPath,
    int ScreenWidth,
    int ScreenHeight,
    int ScreenLeft,
    int ScreenTop,
    double CpuPercent,
    double RamPercent,
    double GpuPercent,
    IReadOnlyList<CaptureEventEntry> Events)
{
    public IReadOnlyList<CaptureAnnotationEntry> Annotations { get; init; } = [];

    [JsonIgnore]
    public string GpuLabel => $"{GpuPercent:F0}% GPU";
    [JsonIgnore]
    public string CpuLabel => $"{CpuPercent:F0}% CPU";
    [JsonIgnore]
    public string RamLabel => $"{RamPercent:F0}% RAM";

    [JsonIgnore]
    public SolidColorBrush GpuBrush => BrushFor(GpuPercent);
    [JsonIgnore]
    public SolidColorBrush CpuBrush => BrushFor(CpuPercent);
    [JsonIgnore]
    public SolidColorBrush RamBrush => BrushFor(RamPercent);

    /// <summary>
    /// Up to 40 gives green, above 40 up to 70 gives goldenrod, and anything higher gives red. The
    /// brush uses the raw value while the label rounds it, so 70.4 shows "70% CPU" in red. Each
    /// read builds a new brush.
    /// </summary>
    static SolidColorBrush BrushFor(double value) => value switch
    {
        <= 40 => new SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
        <= 70 => new SolidColorBrush(Microsoft.UI.Colors.Goldenrod),
        _     => new SolidColorBrush(Microsoft.UI.Colors.Red),
    };
}

public record RecordingResult(string SessionId, IReadOnlyList<CaptureEntry> Captures);

public class CaptureState
{
    public RecordingResult? LastRecording { get; set; }
    public string? ActiveSessionId { get; set; }
    public DateTime? SessionStartedUtc { get; set; }
    public DateTime? SessionStoppedUtc { get; set; }
    public DateTime? StopCutoffUtc { get; set; }
    public bool IsRecording { get; set; }
    public bool IsStopping { get; set; }
    public bool IsPaused { get; set; }

    public bool ShouldIgnoreEvent(DateTime eventTimestampUtc)
    {
        if (!IsRecording || IsPaused)
        {
            return true;
        }

        // The cutoff is inclusive, so an event stamped exactly at StopCutoffUtc is ignored.
        return StopCutoffUtc.HasValue && eventTimestampUtc >= StopCutoffUtc.Value;
    }

    public bool CanCapture(DateTime timestampUtc)
    {
        if (IsCaptureBlocked())
        {
            return false;
        }

        // With no cutoff set, any timestamp passes; a timestamp equal to the cutoff is refused.
        return !StopCutoffUtc.HasValue || timestampUtc < StopCutoffUtc.Value;
    }

    bool IsCaptureBlocked() => !IsRecording || IsStopping || IsPaused;
}
