/*
 * Holds which panel is shown and whether the collapsed layout is on.
 */
namespace ValbeRia.States;

public class UIState
{
    public PanelMode CurrentPanel { get; set; }
    public bool IsCollapsedLayout { get; set; } = false;
}
