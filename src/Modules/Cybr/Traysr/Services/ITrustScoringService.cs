/*
 * Declares the calculation of a trust score result from a Traysr assessment report.
 */
namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface ITrustScoringService
{
    ValbeRia.Modules.Cybr.Traysr.Models.TrustScoreResult Calculate(ValbeRia.Modules.Cybr.Traysr.Models.TraysrAssessmentReport report);
}
