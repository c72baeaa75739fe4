/*
 * Holds one timestamped capture event with its position, both normalized and in integer screen
 * coordinates, plus the element's name, control type and automation id; record equality compares
 * all nine values.
 */
using System;

namespace ValbeRia.States
{
    public record CaptureEventEntry(
        DateTime Timestamp,
        string Description,
        double NormalizedX,
        double NormalizedY,
        int ScreenX,
        int ScreenY,
        string ElementName,
        string ControlType,
        string AutomationId
    );
}
