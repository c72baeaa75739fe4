/*
 * Builds the application's dependency-injection container in one pass. BuildServiceProvider fills
 * a fresh ServiceCollection through six private registration groups and then builds it. Nearly
 * every service, state and manager is a singleton, and so is the main view model, so the whole app
 * shares one instance of each for the provider's lifetime. The subscription view model, the
 * MainPageDependencies bundle and the pages are transient. Registration only records descriptors,
 * and instances are created the first time something resolves them.
 */
using Microsoft.Extensions.DependencyInjection;
using ValbeRia.Modules.Cybr.Traysr.Services;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using ValbeRia.Views;

namespace ValbeRia.Bootstrap;

public static class ServiceConfigurator
{
    /// <summary>
    /// The caller owns the returned provider, and disposing it also disposes any IDisposable
    /// singletons it has created. No validation option is passed, so a missing registration
    /// surfaces as an InvalidOperationException when that type is first resolved, not when the
    /// provider is built.
    /// </summary>
    public static ServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        // Group order does not affect resolution, since dependencies are looked up lazily. It only
        // matters if a later group registers the same service type again, because the later
        // registration then wins for single resolves.
        RegisterStates(services);
        RegisterServices(services);
        RegisterPlatformServices(services);
        RegisterManagers(services);
        RegisterViewModels(services);
        RegisterViews(services);

        return services.BuildServiceProvider();
    }

    private static void RegisterStates(ServiceCollection services)
    {
        // States are singletons, so every consumer that asks for, say, CaptureState reads and
        // changes the same instance.
        services.AddSingleton<CaptureState>();
        services.AddSingleton<UIState>();
        services.AddSingleton<AnnotationState>();
        services.AddSingleton<ExportState>();
        services.AddSingleton<CybrAnalysisState>();
        services.AddSingleton<RecorderBuddyState>();
    }

    private static void RegisterServices(ServiceCollection services)
    {
        services.AddSingleton<IEventService, EventService>();
        services.AddSingleton<ISystemMetricsService, SystemMetricsService>();
        services.AddSingleton<IWebAppCaptrService, WebAppCaptrService>();
        services.AddSingleton<IBrowserCaptrService, BrowserCaptrService>();
        services.AddSingleton<IDesktopAppCaptrService, DesktopAppCaptrService>();
        services.AddSingleton<IOcrEnrichmentService, OcrEnrichmentService>();
        // RecordingService is registered once as a concrete singleton, and both interfaces forward
        // to it through factories. IRecordingService and IRecordingOrchestratorService therefore
        // share one instance and its IsRecording state. Mapping each interface straight to
        // RecordingService would create two separate objects.
        services.AddSingleton<RecordingService>();
        services.AddSingleton<IRecordingService>(sp => sp.GetRequiredService<RecordingService>());
        services.AddSingleton<IRecordingOrchestratorService>(sp => sp.GetRequiredService<RecordingService>());
        services.AddSingleton<VelneroCybrScannerService>();
        services.AddSingleton<OfflineCybrScanService>();
        services.AddSingleton<IAgentDiscoveryService, AgentDiscoveryService>();
        services.AddSingleton<IMcpDiscoveryService, McpDiscoveryService>();
        services.AddSingleton<IProcessTraysrService, ProcessTraysrService>();
        services.AddSingleton<INetworkTraysrService, NetworkTraysrService>();
        services.AddSingleton<IFileActivityTraysrService, FileActivityTraysrService>();
        services.AddSingleton<ITrustScoringService, TrustScoringService>();
        // The factory gathers the six Traysr services into one TraysrAssessmentDependencies
        // object, which is created on first request and then reused. Because each member is itself
        // a singleton, the bundle holds the same instances that other consumers receive.
        services.AddSingleton(sp => new TraysrAssessmentService.TraysrAssessmentDependencies
        {
            AgentDiscoveryService = sp.GetRequiredService<IAgentDiscoveryService>(),
            McpDiscoveryService = sp.GetRequiredService<IMcpDiscoveryService>(),
            ProcessTraysrService = sp.GetRequiredService<IProcessTraysrService>(),
            NetworkTraysrService = sp.GetRequiredService<INetworkTraysrService>(),
            FileActivityTraysrService = sp.GetRequiredService<IFileActivityTraysrService>(),
            TrustScoringService = sp.GetRequiredService<ITrustScoringService>()
        });
        services.AddSingleton<ITraysrAssessmentService, TraysrAssessmentService>();
        services.AddSingleton<ITraysrReportBuilder, TraysrReportBuilder>();
        services.AddSingleton<IPdfExporter, PdfExporter>();
    }

    private static void RegisterPlatformServices(ServiceCollection services)
    {
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<ITaskbarService, TaskbarService>();
        services.AddSingleton<IScreenCaptureService, ScreenCaptureService>();
        services.AddSingleton<IWindowListService, WindowListService>();
        services.AddSingleton<IOverlayService, OverlayService>();
        services.AddSingleton<IRecorderBuddyService, RecorderBuddyService>();
        services.AddSingleton<IBillingService, BillingService>();
    }

    private static void RegisterManagers(ServiceCollection services)
    {
        services.AddSingleton<Managers.CaptureOrchestrator>();
        services.AddSingleton<Managers.AnnotationManager>();
        services.AddSingleton<Managers.ExportManager>();
        services.AddSingleton<Managers.CybrAnalysisManager>();
    }

    private static void RegisterViewModels(ServiceCollection services)
    {
        services.AddSingleton<MainPageViewModel>();
        services.AddTransient<SubscriptionViewModel>();

        // Transient, so every resolve builds a new bundle. All fourteen members are singletons,
        // though, so each bundle points at the same shared services and states.
        services.AddTransient<MainPageDependencies>(sp => new MainPageDependencies
        {
            BillingService = sp.GetRequiredService<IBillingService>(),
            RecordingService = sp.GetRequiredService<IRecordingOrchestratorService>(),
            EventService = sp.GetRequiredService<IEventService>(),
            TaskbarService = sp.GetRequiredService<ITaskbarService>(),
            WindowService = sp.GetRequiredService<IWindowService>(),
            WindowListService = sp.GetRequiredService<IWindowListService>(),
            OverlayService = sp.GetRequiredService<IOverlayService>(),
            ExportManager = sp.GetRequiredService<Managers.ExportManager>(),
            CaptureState = sp.GetRequiredService<CaptureState>(),
            CybrAnalysisManager = sp.GetRequiredService<Managers.CybrAnalysisManager>(),
            TraysrAssessmentService = sp.GetRequiredService<ITraysrAssessmentService>(),
            TraysrReportBuilder = sp.GetRequiredService<ITraysrReportBuilder>(),
            RecorderBuddyService = sp.GetRequiredService<IRecorderBuddyService>(),
            RecorderBuddyState = sp.GetRequiredService<RecorderBuddyState>()
        });
    }

    private static void RegisterViews(ServiceCollection services)
    {
        // Pages are transient, so each resolve returns a new page instance.
        services.AddTransient<MainPage>();
        services.AddTransient<SubscriptionPage>();
        services.AddTransient<TrialExpiredPage>();
    }
}
