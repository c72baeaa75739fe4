/*
 * Limits for one Cybr scan. MaxPages caps the pages a scan reads: the saved pages an offline scan
 * takes from its package, and the addresses an online sweep fetches.
 */
namespace ValbeRia.Services;

public sealed class SecurityScanOptions
{
    /// <summary>
    /// Positive by default, since a limit of 0 would analyse nothing.
    /// </summary>
    public int MaxPages { get; set; } = 50;
}
