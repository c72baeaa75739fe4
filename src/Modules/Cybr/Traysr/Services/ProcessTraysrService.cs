/*
 * Takes a capped snapshot of running processes and rates each from what can be read about it:
 * name, id, memory, processor time and executable path. Each property is read through Safe, so a
 * process that refuses access still yields a snapshot with fallback values. Risk indicators are
 * built from those details, and their count sets the level on the same 0, 1, 2, 3-or-more scale
 * used for MCP servers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services
{
    /// <summary>
    /// Collects low-impact process snapshots and risk indicators from observable metadata.
    /// </summary>
    public sealed class ProcessTraysrService : IProcessTraysrService
    {
        /// <summary>
        /// Takes the first MaxProcesses entries in the order GetProcessesSafe returns them.
        /// Cancellation is checked before each process and propagates to the caller.
        /// </summary>
        public Task<IReadOnlyList<ProcessRiskSnapshot>> CollectAsync(TraysrScanOptions options, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(options);
            var items = new List<ProcessRiskSnapshot>();
            var processes = TraysrSupport.GetProcessesSafe().ToList();

            foreach (var process in processes.Take(options.MaxProcesses))
            {
                cancellationToken.ThrowIfCancellationRequested();
                items.Add(CreateSnapshot(process));
            }

            // The Process objects belong to this caller (see GetProcessesSafe), those past the cap too.
            processes.ForEach(process => process.Dispose());

            return Task.FromResult<IReadOnlyList<ProcessRiskSnapshot>>(items);
        }

        private static ProcessRiskSnapshot CreateSnapshot(Process process)
        {
            var details = CaptureProcessDetails(process);
            var indicators = BuildRiskIndicators(details);

            // CpuPercent is the total processor time in milliseconds divided by 1000 and rounded
            // to two places, so 12,345.6 ms gives 12.35. IsSigned stays false: no signature is
            // verified here, and a readable path is no proof of one.
            var snapshot = new ProcessRiskSnapshot
            {
                ProcessName = details.ProcessName,
                ProcessId = details.ProcessId,
                Publisher = string.Empty,
                CpuPercent = Math.Round(details.CpuMilliseconds / 1000, 2),
                WorkingSetBytes = details.WorkingSetBytes,
                IsSystemProcess = IsSystemProcess(details.FilePath),
                IsSigned = false,
                RiskLevel = TraysrRiskLevel.Low
            };

            snapshot.RiskIndicators.AddRange(indicators);
            // Up to three indicators exist here. A process named powershell whose path cannot be
            // read gets both the unknown-path and shell indicators, so it is rated High. A working
            // set over the limit on top of that makes it Critical.
            snapshot.RiskLevel = snapshot.RiskIndicators.Count switch
            {
                0 => TraysrRiskLevel.Low,
                1 => TraysrRiskLevel.Medium,
                2 => TraysrRiskLevel.High,
                _ => TraysrRiskLevel.Critical
            };

            return snapshot;
        }

        private static List<string> BuildRiskIndicators(ProcessDetails details)
        {
            var indicators = new List<string>();

            if (!HasExecutablePath(details))
            {
                indicators.Add("Unknown executable path.");
            }

            if (HasShellCapability(details))
            {
                indicators.Add("Process can run shell commands.");
            }

            if (HasHighMemoryFootprint(details))
            {
                indicators.Add("High memory footprint detected.");
            }

            return indicators;
        }

        private static bool HasExecutablePath(ProcessDetails details)
        {
            return !string.IsNullOrWhiteSpace(details.FilePath);
        }

        /// <summary>
        /// Matches when the name contains powershell in any case and the path is outside the
        /// Windows folder; an unreadable path also counts as outside.
        /// </summary>
        private static bool HasShellCapability(ProcessDetails details)
        {
            return !IsSystemProcess(details.FilePath) && details.ProcessName.Contains("powershell", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasHighMemoryFootprint(ProcessDetails details)
        {
            // Strictly above one billion bytes; exactly 1,000,000,000 does not count.
            return details.WorkingSetBytes > 1_000_000_000;
        }

        private static ProcessDetails CaptureProcessDetails(Process process)
        {
            // FilePath falls back to null when reading MainModule throws. That null drives the
            // unknown-path indicator and makes IsSystemProcess false.
            return new ProcessDetails
            {
                ProcessName = Safe(() => process.ProcessName, "unknown"),
                ProcessId = Safe(() => process.Id, -1),
                WorkingSetBytes = Safe(() => process.WorkingSet64, 0L),
                CpuMilliseconds = Safe(() => process.TotalProcessorTime.TotalMilliseconds, 0d),
                FilePath = Safe<string?>(() => process.MainModule?.FileName, null)
            };
        }

        private sealed class ProcessDetails
        {
            public required string ProcessName { get; init; }
            public required int ProcessId { get; init; }
            public required long WorkingSetBytes { get; init; }
            public required double CpuMilliseconds { get; init; }
            public string? FilePath { get; init; }
        }

        /// <summary>
        /// Uses a case-insensitive prefix test against the Windows folder path; null or blank paths
        /// are never system processes.
        /// </summary>
        private static bool IsSystemProcess(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every exception, of any type, becomes the fallback value, so one failing property read
        /// never aborts the snapshot.
        /// </summary>
        private static T Safe<T>(Func<T> getter, T fallback)
        {
            try
            {
                return getter();
            }
            catch
            {
                return fallback;
            }
        }
    }
}
