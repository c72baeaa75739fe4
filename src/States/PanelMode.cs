/*
 * Lists the three top-level panel modes: Captr, Chartr and Cybr.
 */
namespace ValbeRia.States;

public enum PanelMode
{
    Captr,
    Chartr,
    Cybr
}
