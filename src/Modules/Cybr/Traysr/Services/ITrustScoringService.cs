/*
 * Declares the calculation of a trust score result from a Traysr assessment report.
 */
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface ITrustScoringService
{
    TrustScoreResult Calculate(TraysrAssessmentReport report);
}
