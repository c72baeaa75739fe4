/*
 * Declares conversion of a Traysr assessment report into an HTML string.
 */
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public interface ITraysrReportBuilder
{
    string BuildHtml(TraysrAssessmentReport report);
}
