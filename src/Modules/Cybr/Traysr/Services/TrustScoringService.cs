/*
 * Turns an assessment report into a trust score from 0 to 100. Agents, MCP servers and process
 * snapshots each add to a positive or negative weight and record a readable reason. The score is
 * then 70 plus the positives minus the negatives, clamped, and mapped to a risk level. Each
 * Calculate call builds a fresh result, so signals never carry over between reports.
 */
using System;
using System.Linq;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public sealed class TrustScoringService : ITrustScoringService
{
    public TrustScoreResult Calculate(TraysrAssessmentReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The starting Score and OverallRisk are overwritten at the end; only the two weights
        // accumulate.
        var score = new TrustScoreResult
        {
            Score = 70,
            PositiveWeight = 0,
            NegativeWeight = 0,
            OverallRisk = TraysrRiskLevel.Medium
        };

        ApplyAgentSignals(report, score);
        ApplyMcpSignals(report, score);
        ApplyProcessSignals(report, score);

        // Example: one agent that is neither signed nor from a trusted vendor adds 6 + 5 = 11
        // negative, giving 70 − 11 = 59, which ToRisk maps to High. Clamping keeps heavy penalties
        // from going below 0.
        score.Score = Math.Clamp(70 + score.PositiveWeight - score.NegativeWeight, 0, 100);
        score.OverallRisk = TraysrSupport.ToRisk(score.Score);

        return score;
    }

    /// <summary>
    /// Every agent always adds two signals: +2 or −6 for signature evidence, and +2 or −5 for
    /// vendor trust. One agent can therefore cost up to 11 points but gain at most 4.
    /// </summary>
    private static void ApplyAgentSignals(TraysrAssessmentReport report, TrustScoreResult score)
    {
        foreach (var agent in report.Agents)
        {
            if (agent.IsSigned)
            {
                score.PositiveWeight += 2;
                score.PositiveSignals.Add($"{agent.Name} binary evidence is signed or trusted.");
            }
            else
            {
                score.NegativeWeight += 6;
                score.NegativeSignals.Add($"{agent.Name} lacks trusted signature evidence.");
            }

            if (agent.IsTrustedVendor)
            {
                score.PositiveWeight += 2;
                score.PositiveSignals.Add($"{agent.Name} vendor is trusted.");
            }
            else
            {
                score.NegativeWeight += 5;
                score.NegativeSignals.Add($"{agent.Name} vendor is not trusted.");
            }
        }
    }

    private static void ApplyMcpSignals(TraysrAssessmentReport report, TrustScoreResult score)
    {
        foreach (var server in report.McpServers)
        {
            if (server.HasShellAccess)
            {
                score.NegativeWeight += 10;
                score.NegativeSignals.Add($"{server.Name} allows shell access.");
            }

            // Any permission containing "all" anywhere, in any case, counts as broad. The 8-point
            // penalty applies once per server however many permissions match.
            if (server.Permissions.Any(p => p.Contains("all", StringComparison.OrdinalIgnoreCase)))
            {
                score.NegativeWeight += 8;
                score.NegativeSignals.Add($"{server.Name} requests broad permissions.");
            }

            if (server.IsSigned)
            {
                score.PositiveWeight += 2;
                score.PositiveSignals.Add($"{server.Name} command path is present.");
            }
        }
    }

    /// <summary>
    /// High and Critical processes cost 2 points each with no cap, while Low processes add 1 each,
    /// capped at 10; Medium processes have no effect. Example: 3 high-risk and 15 low-risk
    /// processes give −6 and +10.
    /// </summary>
    private static void ApplyProcessSignals(TraysrAssessmentReport report, TrustScoreResult score)
    {
        var highRiskCount = report.Processes.Count(p => p.RiskLevel is TraysrRiskLevel.High or TraysrRiskLevel.Critical);
        if (highRiskCount > 0)
        {
            score.NegativeWeight += highRiskCount * 2;
            score.NegativeSignals.Add($"{highRiskCount} high risk processes detected.");
        }

        var lowRiskCount = report.Processes.Count(p => p.RiskLevel == TraysrRiskLevel.Low);
        if (lowRiskCount > 0)
        {
            score.PositiveWeight += Math.Min(10, lowRiskCount);
            score.PositiveSignals.Add("Low risk process baseline observed.");
        }
    }
}
