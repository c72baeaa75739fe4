/*
 * Request shapes for recording one input event and for writing PDF exports of a capture, a
 * combined report and a charter, plus a CPU, RAM and GPU usage record. They hold data only and
 * validate nothing, so callers must fill OutputPath, which starts empty rather than null.
 */
namespace ValbeRia.Services;

/// <summary>
/// Request to record an input event without performing it.
/// </summary>
public sealed class EventRecordRequest
{
    /// <summary>
    /// Being required, Description must be set in the object initializer or the code does not
    /// compile.
    /// </summary>
    public required string Description { get; init; }
    public string? ElementName { get; init; }
    public string? ControlType { get; init; }
    public string? AutomationId { get; init; }
    /// <summary>
    /// Both coordinates default to -1 when no screen point is given.
    /// </summary>
    public int ScreenX { get; init; } = -1;
    public int ScreenY { get; init; } = -1;
}

/// <summary>
/// Request to export a captured session as a PDF written at OutputPath.
/// </summary>
public sealed class CaptureExportRequest
{
    /// <summary>Path to write the PDF to.</summary>
    public string OutputPath = string.Empty;

    public string? Title;
    public IEnumerable<string>? SystemInfo;
    public string? LogoPath;
    public bool UseOptimizedImages;
}

public sealed class CombinedExportRequest
{
    public string? CybrTitle;
    public string? CybrHtml;
    public IEnumerable<string>? SystemInfo;
    public bool UseOptimizedImages;
    /// <summary>Path to write the final PDF to.</summary>
    public string OutputPath = string.Empty;
    /// <summary>
    /// Label and target are separate nullable fields, and nothing here makes them be set together.
    /// </summary>
    public string? TrackrLinkLabel;
    public string? TrackrLinkTarget;
}

/// <summary>
/// Like CaptureExportRequest but for a charter export.
/// </summary>
public sealed class CharterExportRequest
{
    public string OutputPath = string.Empty;
    public string? Title;
    public string? TrackrLinkLabel;
    /// <summary>See CombinedExportRequest.TrackrLinkTarget.</summary>
    public string? TrackrLinkTarget;
}

/// <summary>
/// A positional record gives value equality, and no range is enforced on the three percentages.
/// </summary>
public record SystemMetrics(double CpuPercent, double RamPercent, double GpuPercent);
