/*
 * Lists the Captr panel's two sub-modes: Captr and Trackr.
 */
namespace ValbeRia.ViewModels;

public enum CaptrPanelMode
{
    Captr,
    Trackr
}
