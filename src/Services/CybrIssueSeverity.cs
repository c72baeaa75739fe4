/*
 * Defines the four ordered severity levels for Cybr issues.
 */
namespace ValbeRia.Services;

public enum CybrIssueSeverity
{
    Low,
    Medium,
    High,
    Critical
}
