/*
 * Data shapes for an assessment. A report gathers detected agents, MCP servers, process, network
 * and file snapshots, a dashboard summary, a trust score, notes and errors; scan options hold the
 * toggles and limits for a scan. Every collection is a get-only list created empty, so it is never
 * null and callers fill it by adding items. String properties start empty rather than null unless
 * they are declared nullable.
 */
using System;
using System.Collections.Generic;

namespace ValbeRia.Modules.Cybr.Traysr.Models;

public sealed class TraysrDashboardSummary
{
    public int AiAgentsDetected { get; set; }

    public int McpServersFound { get; set; }

    public int HighRiskItems { get; set; }

    public int ProcessesMonitored { get; set; }

    public int TrustScore { get; set; }

    /// <summary>
    /// Nullable, so it stays null until a scan time is assigned.
    /// </summary>
    public DateTimeOffset? LastScanTimeUtc { get; set; }
}

public sealed class AgentDetectionResult
{
    public string Name { get; set; } = string.Empty;

    public string Vendor { get; set; } = string.Empty;

    public string? ExecutablePath { get; set; }

    public string? Version { get; set; }

    public string DetectionSource { get; set; } = string.Empty;

    public bool IsRunning { get; set; }

    public bool IsSigned { get; set; }

    public bool IsTrustedVendor { get; set; }

    /// <summary>
    /// Holds the enum's default value until it is assigned.
    /// </summary>
    public TraysrRiskLevel RiskLevel { get; set; }

    public string Evidence { get; set; } = string.Empty;

    public List<string> RiskIndicators { get; } = [];
}

public sealed class McpServerDetectionResult
{
    public string Name { get; set; } = string.Empty;

    public string ConfigurationPath { get; set; } = string.Empty;

    public string TransportType { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public bool IsEnabled { get; set; }

    /// <summary>
    /// TrustScoringService adds 2 points for this flag; HasShellAccess costs 10, and any permission
    /// containing "all" costs 8.
    /// </summary>
    public bool IsSigned { get; set; }

    public TraysrRiskLevel RiskLevel { get; set; }

    public bool HasShellAccess { get; set; }

    public List<string> Permissions { get; } = [];

    public List<string> RiskIndicators { get; } = [];
}

public sealed class ProcessRiskSnapshot
{
    public int ProcessId { get; set; }

    public string ProcessName { get; set; } = string.Empty;

    public string? Publisher { get; set; }

    public double CpuPercent { get; set; }

    public long WorkingSetBytes { get; set; }

    public TraysrRiskLevel RiskLevel { get; set; }

    public bool IsSigned { get; set; }

    public bool IsSystemProcess { get; set; }

    public List<string> RiskIndicators { get; } = [];
}

public sealed class NetworkActivitySnapshot
{
    public int ProcessId { get; set; }

    public string ProcessName { get; set; } = string.Empty;

    public string LocalAddress { get; set; } = string.Empty;

    public int LocalPort { get; set; }

    public string RemoteAddress { get; set; } = string.Empty;

    public int RemotePort { get; set; }

    public string Protocol { get; set; } = string.Empty;

    public string State { get; set; } = string.Empty;

    public bool IsRemoteEndpointPublic { get; set; }
}

public sealed class FileActivitySnapshot
{
    public DateTimeOffset ObservedAtUtc { get; set; }

    public string ToolName { get; set; } = string.Empty;

    public string ActivityType { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// TrustScoringService derives Score as 70 plus PositiveWeight minus NegativeWeight, clamped to
/// 0–100. The signal lists hold one readable reason for each rule that fired.
/// </summary>
public sealed class TrustScoreResult
{
    public int Score { get; set; }

    public int PositiveWeight { get; set; }

    public int NegativeWeight { get; set; }

    public TraysrRiskLevel OverallRisk { get; set; }

    public List<string> PositiveSignals { get; } = [];

    public List<string> NegativeSignals { get; } = [];
}

public sealed class TraysrAssessmentReport
{
    public TraysrAssessmentMode Mode { get; set; }

    public DateTimeOffset ScannedAtUtc { get; set; }

    public TraysrDashboardSummary Summary { get; set; } = new();

    /// <summary>
    /// A new report starts with an empty TrustScoreResult whose Score is 0 until it is replaced.
    /// </summary>
    public TrustScoreResult TrustScore { get; set; } = new();

    public List<AgentDetectionResult> Agents { get; } = [];

    public List<McpServerDetectionResult> McpServers { get; } = [];

    public List<ProcessRiskSnapshot> Processes { get; } = [];

    public List<NetworkActivitySnapshot> NetworkActivity { get; } = [];

    public List<FileActivitySnapshot> FileActivity { get; } = [];

    public List<string> Notes { get; } = [];

    public List<string> Errors { get; } = [];
}

/// <summary>
/// Mutable settings whose telemetry toggles all start enabled.
/// </summary>
public sealed class TraysrScanOptions
{
    public bool IncludeProcessTelemetry { get; set; } = true;

    public bool IncludeNetworkTelemetry { get; set; } = true;

    public bool IncludeFileActivity { get; set; } = true;

    public int MaxProcesses { get; set; } = 250;

    public int MaxNetworkRows { get; set; } = 500;

    public TimeSpan QuickScanBudget { get; set; } = TimeSpan.FromSeconds(5);
}
