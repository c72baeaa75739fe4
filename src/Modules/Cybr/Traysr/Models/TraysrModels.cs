/*
 * Defines the Traysr assessment modes and the four ordered risk levels.
 */
namespace ValbeRia.Modules.Cybr.Traysr.Models;

public enum TraysrAssessmentMode
{
    QuickScan,
    FullAssessment
}

public enum TraysrRiskLevel
{
    Low,
    Medium,
    High,
    Critical
}
