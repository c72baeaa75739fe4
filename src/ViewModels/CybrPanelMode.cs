/*
 * Lists the Cybr panel's three sub-modes: Cybr, Injectr and Traysr.
 */
namespace ValbeRia.ViewModels;

public enum CybrPanelMode
{
    Cybr,
    Injectr,
    Traysr
}
