using ValbeRia.Modules.Cybr.Traysr.Models;
using ValbeRia.Modules.Cybr.Traysr.Services;

namespace ValbeRia.Tests;

public class TraysrTests
{
    [Fact]
    public async Task FullAssessmentReportShowsItsCountsAndTrustScore()
    {
        var services = ServiceConfigurator.BuildServiceProvider();
        var service = services.GetRequiredService<ITraysrAssessmentService>();

        var report = await service.RunFullAssessmentAsync();
        var html = services.GetRequiredService<ITraysrReportBuilder>().BuildHtml(report);

        Assert.Equal(TraysrAssessmentMode.FullAssessment, report.Mode);
        Assert.NotEmpty(report.Processes);
        // No signature is verified, so a readable executable path claims none.
        Assert.DoesNotContain(report.Processes, p => p.IsSigned);
        Assert.Contains($"Trust score: {report.TrustScore.Score}/100", html);
        Assert.Contains($"Process records scanned: {report.Processes.Count}", html);
        Assert.Contains($"Network records scanned: {report.NetworkActivity.Count}", html);
        Assert.Contains($"Agent records scanned: {report.Agents.Count}", html);
    }

    [Fact]
    public async Task McpConfigKeyedUnderMcpServersIsDiscovered()
    {
        // Cursor's %UserProfile%\.cursor\mcp.json keys its servers under "mcpServers".
        var home = Path.Combine(Path.GetTempPath(), $"traysr-{Guid.NewGuid():N}");
        var previous = Environment.GetEnvironmentVariable("UserProfile");
        Environment.SetEnvironmentVariable("UserProfile", Path.Combine(home, "user"));
        try
        {
            var configPath = Environment.ExpandEnvironmentVariables("%UserProfile%\\.cursor\\mcp.json");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
            File.WriteAllText(configPath, """{ "mcpServers": { "files": { "command": "npx", "args": ["-y", "server-filesystem"] } } }""");

            var servers = await ServiceConfigurator.BuildServiceProvider().GetRequiredService<IMcpDiscoveryService>().DiscoverAsync();

            var server = Assert.Single(servers, s => s.ConfigurationPath == configPath);
            Assert.Equal("files", server.Name);
            Assert.Equal("npx", server.ExecutablePath);
            Assert.Equal(TraysrRiskLevel.Low, server.RiskLevel);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UserProfile", previous);
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public void AgentsWithoutSignatureOrTrustedVendorLowerTheScore()
    {
        var report = new TraysrAssessmentReport();
        report.Agents.Add(new AgentDetectionResult { Name = "Agent" });

        var score = new TrustScoringService().Calculate(report);

        // 70 - 6 (unsigned) - 5 (untrusted vendor)
        Assert.Equal(59, score.Score);
        Assert.Equal(TraysrRiskLevel.High, score.OverallRisk);
        Assert.Equal(2, score.NegativeSignals.Count);
    }

    [Fact]
    public void McpShellAndBroadPermissionsCostOncePerServer()
    {
        var report = new TraysrAssessmentReport();
        var server = new McpServerDetectionResult { Name = "srv", HasShellAccess = true, IsSigned = true };
        server.Permissions.AddRange(["read:all", "write:all"]);
        report.McpServers.Add(server);

        var score = new TrustScoringService().Calculate(report);

        Assert.Equal(70 - 10 - 8 + 2, score.Score);
    }

    [Fact]
    public void ProcessBaselineIsCappedAndHighRiskProcessesCount()
    {
        var report = new TraysrAssessmentReport();
        for (var i = 0; i < 15; i++)
            report.Processes.Add(new ProcessRiskSnapshot { RiskLevel = TraysrRiskLevel.Low });
        for (var i = 0; i < 3; i++)
            report.Processes.Add(new ProcessRiskSnapshot { RiskLevel = TraysrRiskLevel.Critical });

        var score = new TrustScoringService().Calculate(report);

        Assert.Equal(70 + 10 - 6, score.Score);
    }

    [Fact]
    public void ScoreIsClampedAtZero()
    {
        var report = new TraysrAssessmentReport();
        for (var i = 0; i < 10; i++)
            report.Agents.Add(new AgentDetectionResult { Name = $"a{i}" });

        var score = new TrustScoringService().Calculate(report);

        Assert.Equal(0, score.Score);
        Assert.Equal(TraysrRiskLevel.Critical, score.OverallRisk);
    }
}
