/*
 * Bundles the services, managers and state objects that MainPage uses into one object. Every
 * property is required and init-only, so the compiler makes a caller set all fourteen in the
 * object initializer, and none can be replaced afterwards.
 */
using ValbeRia.Managers;
using ValbeRia.Modules.Cybr.Traysr.Services;
using ValbeRia.Services;
using ValbeRia.States;

namespace ValbeRia.Views;

public sealed class MainPageDependencies
{
    public required IBillingService BillingService { get; init; }
    public required IRecordingOrchestratorService RecordingService { get; init; }
    public required IEventService EventService { get; init; }
    public required ITaskbarService TaskbarService { get; init; }
    public required IWindowService WindowService { get; init; }
    public required IWindowListService WindowListService { get; init; }
    public required IOverlayService OverlayService { get; init; }
    public required ExportManager ExportManager { get; init; }
    public required CaptureState CaptureState { get; init; }
    public required CybrAnalysisManager CybrAnalysisManager { get; init; }
    public required ITraysrAssessmentService TraysrAssessmentService { get; init; }
    public required ITraysrReportBuilder TraysrReportBuilder { get; init; }
    public required IRecorderBuddyService RecorderBuddyService { get; init; }
    public required RecorderBuddyState RecorderBuddyState { get; init; }
}
