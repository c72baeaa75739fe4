/*
 * Checks each known AI tool for three signals: a running process, an existing install path and a
 * registry uninstall entry whose name contains the tool's name. A tool with any of these signals
 * becomes a detection. Each detection records which signal was found first and the matching
 * evidence text, and its risk level comes from the number of risk indicators. The process list is
 * taken once per call and shared by every tool. The work runs synchronously and returns a
 * completed task, and cancellation is checked before each tool.
 */
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public sealed class AgentDiscoveryService : IAgentDiscoveryService
{
    private static readonly HashSet<string> TrustedVendors = new(StringComparer.OrdinalIgnoreCase)
    {
        "GitHub",
        "Anthropic",
        "OpenAI",
        "Anysphere",
        "Codeium",
        "Ollama",
        "Continue"
    };

    public Task<IReadOnlyList<AgentDetectionResult>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var detections = new List<AgentDetectionResult>();

        var processes = TraysrSupport.GetProcessesSafe().ToList();

        foreach (var tool in TraysrSupport.KnownAiTools)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var detection = BuildDetection(tool, processes);
            if (detection is not null)
            {
                detections.Add(detection);
            }
        }

        // The Process objects belong to this caller (see GetProcessesSafe).
        processes.ForEach(process => process.Dispose());
        return Task.FromResult<IReadOnlyList<AgentDetectionResult>>(detections);
    }

    private static AgentDetectionResult? BuildDetection(
        TraysrSupport.AiToolDefinition tool,
        IReadOnlyList<System.Diagnostics.Process> processes)
    {
        // The first process whose name contains the hint wins. Example: the hint "abc" also
        // matches "abc-helper".
        var running = FindRunningProcess(processes, tool.ProcessHint);
        if (!TryResolveDetectionContext(tool, running, out var context))
        {
            return null;
        }

        // Vendor names are compared to TrustedVendors ignoring case.
        var isTrustedVendor = IsTrustedVendor(new VendorTrustRequest { Vendor = tool.Vendor });
        var riskIndicators = BuildRiskIndicators(new DetectionRiskRequest
        {
            IsSigned = context.IsSigned,
            IsTrustedVendor = isTrustedVendor
        });

        var detection = new AgentDetectionResult
        {
            Name = tool.Name,
            Vendor = tool.Vendor,
            IsRunning = context.IsRunning,
            IsSigned = context.IsSigned,
            IsTrustedVendor = isTrustedVendor,
            DetectionSource = ResolveSource(context),
            Evidence = BuildEvidence(new DetectionEvidenceRequest
            {
                Running = running,
                InstallPath = context.InstallPath,
                RegistryName = context.RegistryName
            }),
            ExecutablePath = TryGetExecutablePath(running),
            Version = string.Empty
        };

        detection.RiskIndicators.AddRange(riskIndicators);

        // The risk level is the count of indicators. Example: install evidence found for a vendor
        // missing from TrustedVendors gives one indicator, so Medium.
        detection.RiskLevel = detection.RiskIndicators.Count switch
        {
            0 => TraysrRiskLevel.Low,
            1 => TraysrRiskLevel.Medium,
            2 => TraysrRiskLevel.High,
            _ => TraysrRiskLevel.Critical
        };

        return detection;
    }

    private static bool TryResolveDetectionContext(
        TraysrSupport.AiToolDefinition tool,
        System.Diagnostics.Process? running,
        out DetectionContext context)
    {
        // The install and registry checks both run even when a process was already found, so the
        // context records every signal.
        var hasInstall = TraysrSupport.ExistsAnyPath(
            new TraysrSupport.PathCandidatesRequest { Candidates = tool.InstallCandidates },
            out var installPath);
        var hasRegistry = TraysrSupport.TryReadRegistryDisplayName(
            new TraysrSupport.RegistryDisplayNameQuery { ContainsText = tool.Name },
            out var registryName);

        // With no process, install path or registry entry, the tool yields no detection and
        // DiscoverAsync skips it.
        if (!HasDetectionSignal(running, hasInstall, hasRegistry))
        {
            // context is null only when false is returned, so callers must read it only after a
            // true result.
            context = null!;
            return false;
        }

        context = new DetectionContext
        {
            IsRunning = running is not null,
            HasInstall = hasInstall,
            HasRegistry = hasRegistry,
            InstallPath = installPath,
            RegistryName = registryName,
            IsSigned = hasInstall || hasRegistry // evidence of install/vendor presence (not real authenticode)
        };

        return true;
    }

    private static string ResolveSource(DetectionContext context)
    {
        // Priority runs Process, then InstallPath, then Registry, so a running tool is reported as
        // "Process" even when it is installed too.
        return context.IsRunning
            ? "Process"
            : context.HasInstall
                ? "InstallPath"
                : context.HasRegistry
                    ? "Registry"
                    : "Unknown";
    }

    /// <summary>
    /// Uses the same priority as ResolveSource, so the evidence text always describes the reported
    /// source.
    /// </summary>
    private static string BuildEvidence(DetectionEvidenceRequest request)
    {
        if (request.Running is not null)
        {
            return $"Running process detected: {request.Running.ProcessName}";
        }

        if (!string.IsNullOrWhiteSpace(request.InstallPath))
        {
            return $"Install location found: {request.InstallPath}";
        }

        if (!string.IsNullOrWhiteSpace(request.RegistryName))
        {
            return $"Registry uninstall entry found: {request.RegistryName}";
        }

        return "Detection evidence not available.";
    }

    private static string? TryGetExecutablePath(System.Diagnostics.Process? process)
    {
        // An executable path is recorded only for a running process; install and registry
        // detections get null.
        if (process is null)
        {
            return null;
        }

        try
        {
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsTrustedVendor(VendorTrustRequest request)
    {
        return TrustedVendors.Contains(request.Vendor);
    }

    private static System.Diagnostics.Process? FindRunningProcess(
        IReadOnlyList<System.Diagnostics.Process> processes,
        string processHint)
    {
        return processes.FirstOrDefault(p => p.ProcessName.Contains(processHint, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasDetectionSignal(System.Diagnostics.Process? running, bool hasInstall, bool hasRegistry)
    {
        return running is not null || hasInstall || hasRegistry;
    }

    private sealed class DetectionContext
    {
        public required bool IsRunning { get; init; }
        public required bool HasInstall { get; init; }
        public required bool HasRegistry { get; init; }
        public string? InstallPath { get; init; }
        public string? RegistryName { get; init; }
        public required bool IsSigned { get; init; }
    }

    private sealed class DetectionRiskRequest
    {
        public required bool IsSigned { get; init; }
        public required bool IsTrustedVendor { get; init; }
    }

    private sealed class DetectionEvidenceRequest
    {
        public System.Diagnostics.Process? Running { get; init; }
        public string? InstallPath { get; init; }
        public string? RegistryName { get; init; }
    }

    private sealed class VendorTrustRequest
    {
        public required string Vendor { get; init; }
    }

    /// <summary>
    /// Adds at most two indicators: one when no install or registry signal exists, and one when the
    /// vendor is not in TrustedVendors.
    /// </summary>
    private static List<string> BuildRiskIndicators(DetectionRiskRequest request)
    {
        var indicators = new List<string>();

        AddRiskIndicator(indicators, !request.IsSigned, "Unsigned agent binary or unknown install evidence.");
        AddRiskIndicator(indicators, !request.IsTrustedVendor, "Unknown or untrusted vendor.");

        return indicators;
    }

    private static void AddRiskIndicator(List<string> indicators, bool shouldAdd, string message)
    {
        if (shouldAdd)
        {
            indicators.Add(message);
        }
    }
}
