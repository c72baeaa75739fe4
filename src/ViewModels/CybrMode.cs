/*
 * Distinguishes online from offline operation for the Cybr mode.
 */
namespace ValbeRia.ViewModels;

public enum CybrMode
{
    Online,
    Offline
}
