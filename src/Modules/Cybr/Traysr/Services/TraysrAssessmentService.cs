/*
 * Runs an assessment by calling each collector in a fixed order, gathering their output into one
 * report, then scoring it and building a dashboard summary. Quick scan and full assessment differ
 * only in the options they pass. The quick scan skips network and file activity and caps processes
 * at 80, while the full run includes everything with higher caps. The collector services arrive
 * together in TraysrAssessmentDependencies. A failure or cancellation is caught in RunAsync and
 * becomes an entry in report.Errors, alongside whatever was collected before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services
{
    /// <summary>
    /// Orchestrates TRAYSR scans and combines all collector output into one report.
    /// </summary>
    public sealed class TraysrAssessmentService : ITraysrAssessmentService
    {
        private readonly TraysrAssessmentDependencies _dependencies;

        public TraysrAssessmentService(TraysrAssessmentDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        /// <summary>
        /// MaxNetworkRows is 0 here, but network collection is switched off, so the network
        /// collector is not called on this path.
        /// </summary>
        public async Task<TraysrAssessmentReport> RunQuickScanAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        {
            return await RunAsync(
                mode: TraysrAssessmentMode.QuickScan,
                options: new TraysrScanOptions
                {
                    IncludeProcessTelemetry = true,
                    IncludeNetworkTelemetry = false,
                    IncludeFileActivity = false,
                    MaxProcesses = 80,
                    MaxNetworkRows = 0,
                    QuickScanBudget = TimeSpan.FromSeconds(5)
                },
                progress: progress,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pipeline with every collector on, and at most 250 processes and 500 connection
        /// rows.
        /// </summary>
        public async Task<TraysrAssessmentReport> RunFullAssessmentAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        {
            return await RunAsync(
                mode: TraysrAssessmentMode.FullAssessment,
                options: new TraysrScanOptions
                {
                    IncludeProcessTelemetry = true,
                    IncludeNetworkTelemetry = true,
                    IncludeFileActivity = true,
                    MaxProcesses = 250,
                    MaxNetworkRows = 500,
                    QuickScanBudget = TimeSpan.FromSeconds(15)
                },
                progress: progress,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Every collector must be supplied when this holder is created; RunAsync reaches them only
        /// through it.
        /// </summary>
        public sealed class TraysrAssessmentDependencies
        {
            public required IAgentDiscoveryService AgentDiscoveryService { get; init; }
            public required IMcpDiscoveryService McpDiscoveryService { get; init; }
            public required IProcessTraysrService ProcessTraysrService { get; init; }
            public required INetworkTraysrService NetworkTraysrService { get; init; }
            public required IFileActivityTraysrService FileActivityTraysrService { get; init; }
            public required ITrustScoringService TrustScoringService { get; init; }
        }

        /// <summary>
        /// Steps run strictly one after another, each awaited before the next. Agents and MCP
        /// servers are always discovered; the three telemetry steps depend on the option flags.
        /// ConfigureAwait(false) lets continuations run off the caller's context, but a
        /// Progress&lt;string&gt; created on the UI thread still posts its reports back there.
        /// </summary>
        private async Task<TraysrAssessmentReport> RunAsync(
            TraysrAssessmentMode mode,
            TraysrScanOptions options,
            IProgress<string>? progress,
            CancellationToken cancellationToken)
        {
            // ScannedAtUtc is taken before any collection, so it marks the start of the scan, not
            // its end.
            var report = new TraysrAssessmentReport
            {
                Mode = mode,
                ScannedAtUtc = DateTimeOffset.UtcNow
            };

            try
            {
                progress?.Report("Discovering AI agents...");
                report.Agents.AddRange(await _dependencies.AgentDiscoveryService.DiscoverAsync(cancellationToken).ConfigureAwait(false));

                progress?.Report("Discovering MCP servers...");
                report.McpServers.AddRange(await _dependencies.McpDiscoveryService.DiscoverAsync(cancellationToken).ConfigureAwait(false));

                if (options.IncludeProcessTelemetry)
                {
                    progress?.Report("Collecting process telemetry...");
                    report.Processes.AddRange(await _dependencies.ProcessTraysrService.CollectAsync(options, cancellationToken).ConfigureAwait(false));
                }

                if (options.IncludeNetworkTelemetry)
                {
                    progress?.Report("Collecting network telemetry...");
                    report.NetworkActivity.AddRange(await _dependencies.NetworkTraysrService.CollectAsync(options, cancellationToken).ConfigureAwait(false));
                }

                if (options.IncludeFileActivity)
                {
                    progress?.Report("Collecting file activity...");
                    report.FileActivity.AddRange(await _dependencies.FileActivityTraysrService.CollectAsync(options, cancellationToken).ConfigureAwait(false));
                }

                // Scoring must follow every collector, since Calculate receives the filled report.
                // The summary comes after it so it can copy the score.
                report.TrustScore = _dependencies.TrustScoringService.Calculate(report);
                report.Summary = BuildSummary(report);
                progress?.Report("TRAYSR assessment complete.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips trust scoring. The summary is still rebuilt from the lists
                // filled before the stop, and the report is returned normally rather than
                // rethrown.
                report.Errors.Add("Assessment stopped by user.");
                report.Summary = BuildSummary(report);
            }
            catch (Exception ex)
            {
                // Any other exception is recorded by its message only; partial results stay in the
                // report.
                report.Errors.Add($"Assessment failed: {ex.Message}");
                report.Summary = BuildSummary(report);
            }

            return report;
        }

        private static TraysrDashboardSummary BuildSummary(TraysrAssessmentReport report)
        {
            // Counts High and Critical items across agents, MCP servers and processes only;
            // network and file activity never add to it. One High agent plus two Critical servers,
            // for example, gives 3.
            var high = report.Agents.Count(a => a.RiskLevel is TraysrRiskLevel.Critical or TraysrRiskLevel.High)
                + report.McpServers.Count(m => m.RiskLevel is TraysrRiskLevel.Critical or TraysrRiskLevel.High)
                + report.Processes.Count(p => p.RiskLevel is TraysrRiskLevel.Critical or TraysrRiskLevel.High);

            return new TraysrDashboardSummary
            {
                AiAgentsDetected = report.Agents.Count,
                McpServersFound = report.McpServers.Count,
                HighRiskItems = high,
                ProcessesMonitored = report.Processes.Count,
                TrustScore = report.TrustScore.Score,
                LastScanTimeUtc = report.ScannedAtUtc,
            };
        }
    }
}
