/*
 * Turns a finished assessment report into one self-contained HTML string, with sections built in a
 * fixed order by appending to a single StringBuilder. BuildHtml is the only entry point: it writes
 * the header, then calls the section helpers one after another, each writing its own heading and
 * body. Generic helpers take small request objects holding the builder and selector delegates, so
 * agents, tool servers and processes share the same list logic. Text taken from the report is
 * HTML-encoded before insertion, while fixed headings, counts and enum values are written as they
 * are. Indicator strings are matched against a keyword rule table to produce plain explanations.
 */
using System.Net;
using System.Text;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public sealed class TraysrReportBuilder : ITraysrReportBuilder
{
    /// <summary>
    /// Ordered keyword rules for the risk explanation section. ExplainRiskIndicator returns the
    /// first rule whose keyword appears in the indicator, so the order here decides ties. For
    /// example, "Unsigned shell binary" gets the shell text because that rule comes first. Keywords
    /// match as case-insensitive substrings, so "trust" also matches "untrusted" or "trusted vendor
    /// missing".
    /// </summary>
    private static readonly RiskExplanationRule[] RiskExplanationRules =
    [
        new(["shell"], "This server can run shell commands. Shell access can run local commands and scripts."),
        new(["unsigned", "not signed"], "TRAYSR cannot verify the binary publisher. Unsigned binaries increase tamper risk."),
        new(["public", "remote endpoint"], "The process connects to a public endpoint. Public endpoints can increase data exposure risk."),
        new(["permission"], "The server requests broad permissions. Broad permissions can increase unintended access risk."),
        new(["memory", "working set"], "The process has high memory use. High memory use can indicate heavy or unstable runtime behavior."),
        new(["vendor", "trust"], "TRAYSR could not verify trusted vendor evidence. Missing trust evidence can increase supply chain risk.")
    ];

    /// <summary>
    /// The report is read only and never changed. Sections appear in the order of the calls below,
    /// and moving a call moves its section in the output. Nothing is cached, so each call rebuilds
    /// the whole document.
    /// </summary>
    public string BuildHtml(TraysrAssessmentReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        StringBuilder sb = new();

        // Inline styles keep the output readable when it is shown or saved without any external
        // stylesheet.
        sb.Append("<html><body style='font-family:Roboto; background:#ffffff; color:#111; padding:16px'>");
        sb.Append("<h2>TRAYSR assessment report</h2>");
        sb.Append($"<p><strong>Mode:</strong> {WebUtility.HtmlEncode(FormatMode(report.Mode))}</p>");
        // The timestamp is formatted as written with a "UTC" suffix and is not converted, so
        // ScannedAtUtc is expected to already hold UTC.
        sb.Append($"<p><strong>Scanned:</strong> {report.ScannedAtUtc:yyyy-MM-dd HH:mm:ss} UTC</p>");

        AppendDashboard(sb, report);
        AppendScanCoverage(sb, report);
        AppendScanInventory(sb, report);
        AppendDetectionSection(new DetectionSectionRequest<AgentDetectionResult>
        {
            Builder = sb,
            Heading = "Agent discovery",
            EmptyText = "No AI agents detected.",
            Items = report.Agents,
            NameSelector = static agent => agent.Name,
            DetailSelector = static agent => agent.DetectionSource,
            RiskSelector = static agent => agent.RiskLevel
        });
        AppendDetectionSection(new DetectionSectionRequest<McpServerDetectionResult>
        {
            Builder = sb,
            Heading = "MCP discovery",
            EmptyText = "No MCP servers found.",
            Items = report.McpServers,
            NameSelector = static server => server.Name,
            DetailSelector = static server => server.TransportType,
            RiskSelector = static server => server.RiskLevel
        });
        AppendAgentDetails(sb, report);
        AppendMcpDetails(sb, report);
        AppendProcesses(sb, report);
        AppendProcessDetails(sb, report);
        AppendNetwork(sb, report);
        AppendNetworkDetails(sb, report);
        AppendFileActivity(sb, report);
        AppendFileActivityDetails(sb, report);
        AppendRiskFindings(sb, report);
        AppendRiskExplanations(sb, report);
        AppendSignals(sb, report.TrustScore);
        AppendErrors(sb, report.Errors);

        sb.Append("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Shows the trust score and the precomputed Summary counts. These come from the report and are
    /// not recalculated from the lists, so they can differ from the counts in later sections if the
    /// producer filled them differently.
    /// </summary>
    private static void AppendDashboard(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<div style='margin-top:12px; background:#f6f6f6; border-radius:8px; padding:12px'>");
        // The score is printed over 100 without clamping, so an out-of-range value appears as it
        // is.
        sb.Append($"<div style='font-weight:700; margin-bottom:8px'>Trust score: {report.TrustScore.Score}/100</div>");
        sb.Append("<ul style='margin:0; padding-left:18px'>");
        sb.Append($"<li>AI Agents Detected: {report.Summary.AiAgentsDetected}</li>");
        sb.Append($"<li>MCP Servers Found: {report.Summary.McpServersFound}</li>");
        sb.Append($"<li>High Risk Items: {report.Summary.HighRiskItems}</li>");
        sb.Append($"<li>Processes Monitored: {report.Summary.ProcessesMonitored}</li>");
        sb.Append($"<li>Last Scan Time: {report.Summary.LastScanTimeUtc:yyyy-MM-dd HH:mm:ss} UTC</li>");
        sb.Append("</ul></div>");
    }

    /// <summary>
    /// Writes a heading, then either the empty text or one bullet per item in input order. Heading
    /// and EmptyText are inserted without encoding, so they are treated as markup, and both shown
    /// callers pass fixed literals. Name and detail are encoded, and the risk level is written
    /// through its enum name.
    /// </summary>
    private static void AppendDetectionSection<T>(DetectionSectionRequest<T> request)
    {
        request.Builder.Append($"<h3 style='margin-top:16px'>{request.Heading}</h3>");

        if (request.Items.Count == 0)
        {
            request.Builder.Append($"<p>{request.EmptyText}</p>");
            return;
        }

        request.Builder.Append("<ul>");
        foreach (T item in request.Items)
        {
            request.Builder.Append(
                $"<li><strong>{WebUtility.HtmlEncode(request.NameSelector(item))}</strong> - {WebUtility.HtmlEncode(request.DetailSelector(item))} - Risk: {request.RiskSelector(item)}</li>");
        }

        request.Builder.Append("</ul>");
    }

    /// <summary>
    /// Writes the process count, then a preview of at most three High or Critical processes through
    /// AppendRiskPreview.
    /// </summary>
    private static void AppendProcesses(StringBuilder sb, TraysrAssessmentReport report)
    {
        AppendSimpleCountSection(sb, "Process scan", "Processes monitored", report.Processes.Count);

        AppendRiskPreview(new RiskPreviewRequest<ProcessRiskSnapshot>
        {
            Builder = sb,
            Items = report.Processes,
            NameSelector = static process => process.ProcessName,
            RiskSelector = static process => process.RiskLevel,
            IndicatorsSelector = static process => process.RiskIndicators,
            EmptyText = "No risky process activity found."
        });
    }

    /// <summary>
    /// The network section shows only the total row count and the number of public endpoints.
    /// Per-row output comes later from AppendNetworkDetails.
    /// </summary>
    private static void AppendNetwork(StringBuilder sb, TraysrAssessmentReport report)
    {
        AppendSimpleCountSection(sb, "Network scan", "Network activity rows", report.NetworkActivity.Count);

        AppendPublicNetworkSummary(sb, report);
    }

    private static void AppendFileActivity(StringBuilder sb, TraysrAssessmentReport report)
    {
        AppendSimpleCountSection(sb, "File activity", "Observed activity rows", report.FileActivity.Count);

        AppendFileActivitySummary(sb, report);
    }

    /// <summary>
    /// Only the counts in these lines come from the report. The descriptions of what each scan
    /// inspected are fixed text and do not depend on what the scanner actually did.
    /// </summary>
    private static void AppendScanCoverage(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Scan coverage</h3>");
        sb.Append("<ul>");
        sb.Append("<li>Agent discovery: inspected known AI tool process and install signals.</li>");
        sb.Append($"<li>MCP discovery: parsed {report.McpServers.Count} server definitions from detected config files.</li>");
        sb.Append($"<li>Process scan: reviewed {report.Processes.Count} running processes for shell access, signing evidence, and memory pressure.</li>");
        sb.Append($"<li>Network scan: reviewed {report.NetworkActivity.Count} active TCP rows for public endpoint exposure.</li>");
        sb.Append($"<li>File activity: reviewed {report.FileActivity.Count} install-path activity rows across known AI tools.</li>");
        sb.Append("</ul>");
    }

    private static void AppendScanInventory(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Scanned inventory</h3>");
        sb.Append("<ul>");
        sb.Append($"<li>Agent records scanned: {report.Agents.Count}</li>");
        sb.Append($"<li>MCP server records scanned: {report.McpServers.Count}</li>");
        sb.Append($"<li>Process records scanned: {report.Processes.Count}</li>");
        sb.Append($"<li>Network records scanned: {report.NetworkActivity.Count}</li>");
        sb.Append($"<li>File activity records scanned: {report.FileActivity.Count}</li>");
        sb.Append("</ul>");
    }

    /// <summary>
    /// Covers only agent and tool-server indicators. Process indicators appear in the process
    /// preview and in the explanation section, not here.
    /// </summary>
    private static void AppendRiskFindings(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Risk findings</h3>");

        bool hasFindings = false;
        // The compound |= always evaluates its right side, so both subsections are written even
        // when the first one already found items. The flag only decides whether the fallback
        // sentence is added.
        hasFindings |= AppendDetectionRiskFindings(new DetectionRiskFindingsRequest<AgentDetectionResult>
        {
            Builder = sb,
            Heading = "Agent risks",
            Items = report.Agents,
            NameSelector = static agent => agent.Name,
            IndicatorsSelector = static agent => agent.RiskIndicators
        });
        hasFindings |= AppendDetectionRiskFindings(new DetectionRiskFindingsRequest<McpServerDetectionResult>
        {
            Builder = sb,
            Heading = "MCP risks",
            Items = report.McpServers,
            NameSelector = static server => server.Name,
            IndicatorsSelector = static server => server.RiskIndicators
        });

        if (!hasFindings)
        {
            sb.Append("<p>No explicit risk indicators were detected in this assessment.</p>");
        }
    }

    /// <summary>
    /// Returns true only when at least one item has a non-empty indicator list and a subsection was
    /// written. With no such items it writes nothing, not even the heading, so the caller can show
    /// one shared empty message instead.
    /// </summary>
    private static bool AppendDetectionRiskFindings<T>(DetectionRiskFindingsRequest<T> request)
    {
        // Projects each item once into its name and indicators, so the selectors are not called
        // again while writing. Items with zero indicators are dropped here.
        List<(string Name, IReadOnlyList<string> Indicators)> riskyItems = request.Items
            .Select(item => (Name: request.NameSelector(item), Indicators: request.IndicatorsSelector(item)))
            .Where(static item => item.Indicators.Count > 0)
            .ToList();

        if (riskyItems.Count == 0)
        {
            return false;
        }

        request.Builder.Append($"<div style='margin-top:8px'><strong>{request.Heading}</strong><ul>");
        foreach ((string name, IReadOnlyList<string> indicators) in riskyItems)
        {
            // Each indicator is encoded on its own and then joined with "; ". The separator is
            // plain text, so it never needs encoding.
            string joined = string.Join("; ", indicators.Select(WebUtility.HtmlEncode));
            request.Builder.Append($"<li><strong>{WebUtility.HtmlEncode(name)}</strong>: {joined}</li>");
        }

        request.Builder.Append("</ul></div>");
        return true;
    }

    private static void AppendPublicNetworkSummary(StringBuilder sb, TraysrAssessmentReport report)
    {
        // Counts every row flagged public, not only the ten shown in the detail section. For
        // example, 25 public rows gives 25 here while the detail list stops at ten.
        int publicCount = report.NetworkActivity.Count(static row => row.IsRemoteEndpointPublic);
        sb.Append($"<p>Public remote endpoints: {publicCount}</p>");
    }

    /// <summary>
    /// Missing version or path becomes "Unknown", and missing evidence becomes a fixed sentence.
    /// Whitespace-only values count as missing, so the labels never show a blank value. Name,
    /// vendor and source are encoded without that fallback.
    /// </summary>
    private static void AppendAgentDetails(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Agent detail</h3>");

        if (report.Agents.Count == 0)
        {
            sb.Append("<p>No agent records found.</p>");
            return;
        }

        sb.Append("<ul>");
        foreach (AgentDetectionResult agent in report.Agents)
        {
            string version = string.IsNullOrWhiteSpace(agent.Version) ? "Unknown" : WebUtility.HtmlEncode(agent.Version);
            string path = string.IsNullOrWhiteSpace(agent.ExecutablePath) ? "Unknown" : WebUtility.HtmlEncode(agent.ExecutablePath);
            string evidence = string.IsNullOrWhiteSpace(agent.Evidence) ? "No evidence text." : WebUtility.HtmlEncode(agent.Evidence);

            sb.Append($"<li><strong>{WebUtility.HtmlEncode(agent.Name)}</strong> ({WebUtility.HtmlEncode(agent.Vendor)}) - Risk: {agent.RiskLevel}<ul>");
            sb.Append($"<li>Source: {WebUtility.HtmlEncode(agent.DetectionSource)}</li>");
            sb.Append($"<li>Version: {version}</li>");
            sb.Append($"<li>Path: {path}</li>");
            sb.Append($"<li>Running: {(agent.IsRunning ? "Yes" : "No")}</li>");
            sb.Append($"<li>Signed binary: {(agent.IsSigned ? "Yes" : "No")}</li>");
            sb.Append($"<li>Trusted vendor: {(agent.IsTrustedVendor ? "Yes" : "No")}</li>");
            sb.Append($"<li>Evidence: {evidence}</li>");
            sb.Append("</ul></li>");
        }

        sb.Append("</ul>");
    }

    /// <summary>
    /// Each server is printed in full, with no cap. Permissions are joined with ", " and then
    /// encoded as one string, and an empty list prints "None".
    /// </summary>
    private static void AppendMcpDetails(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>MCP detail</h3>");

        if (report.McpServers.Count == 0)
        {
            sb.Append("<p>No MCP server records found.</p>");
            return;
        }

        sb.Append("<ul>");
        foreach (McpServerDetectionResult server in report.McpServers)
        {
            string permissions = server.Permissions.Count == 0
                ? "None"
                : WebUtility.HtmlEncode(string.Join(", ", server.Permissions));

            sb.Append($"<li><strong>{WebUtility.HtmlEncode(server.Name)}</strong> - Risk: {server.RiskLevel}<ul>");
            sb.Append($"<li>Configuration path: {WebUtility.HtmlEncode(server.ConfigurationPath)}</li>");
            sb.Append($"<li>Transport: {WebUtility.HtmlEncode(server.TransportType)}</li>");
            sb.Append($"<li>Executable path: {WebUtility.HtmlEncode(server.ExecutablePath)}</li>");
            sb.Append($"<li>Enabled: {(server.IsEnabled ? "Yes" : "No")}</li>");
            sb.Append($"<li>Shell access: {(server.HasShellAccess ? "Yes" : "No")}</li>");
            sb.Append($"<li>Signed binary: {(server.IsSigned ? "Yes" : "No")}</li>");
            sb.Append($"<li>Permissions: {permissions}</li>");
            sb.Append("</ul></li>");
        }

        sb.Append("</ul>");
    }

    /// <summary>
    /// Shows at most eight processes. They are sorted first by RiskLevel, using the enum's
    /// underlying order with the highest value first, then by working set, largest first. Two
    /// processes at the same level appear with the larger memory user first.
    /// </summary>
    private static void AppendProcessDetails(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Process detail</h3>");

        if (report.Processes.Count == 0)
        {
            sb.Append("<p>No process records found.</p>");
            return;
        }

        List<ProcessRiskSnapshot> processes = report.Processes
            .OrderByDescending(static process => process.RiskLevel)
            .ThenByDescending(static process => process.WorkingSetBytes)
            .Take(8)
            .ToList();

        sb.Append("<ul>");
        foreach (ProcessRiskSnapshot process in processes)
        {
            string publisher = string.IsNullOrWhiteSpace(process.Publisher)
                ? "Unknown"
                : WebUtility.HtmlEncode(process.Publisher);

            sb.Append($"<li><strong>{WebUtility.HtmlEncode(process.ProcessName)}</strong> (PID {process.ProcessId}) - Risk: {process.RiskLevel}<ul>");
            sb.Append($"<li>Publisher: {publisher}</li>");
            // The "0.##" format drops trailing zeros, so 12.5 prints as "12.5" and 3 as "3". The
            // decimal separator follows the current culture.
            sb.Append($"<li>CPU usage: {process.CpuPercent:0.##}%</li>");
            sb.Append($"<li>Working set: {FormatBytes(process.WorkingSetBytes)}</li>");
            sb.Append($"<li>Signed binary: {(process.IsSigned ? "Yes" : "No")}</li>");
            sb.Append($"<li>System process: {(process.IsSystemProcess ? "Yes" : "No")}</li>");
            sb.Append("</ul></li>");
        }

        sb.Append("</ul>");
    }

    /// <summary>
    /// Lists only public-endpoint rows, taking the first ten in input order without sorting. This
    /// is why the empty message speaks of sampled rows. When rows exist but none are public, a
    /// second message appears instead of an empty list.
    /// </summary>
    private static void AppendNetworkDetails(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Network detail</h3>");

        if (report.NetworkActivity.Count == 0)
        {
            sb.Append("<p>No network records found.</p>");
            return;
        }

        List<NetworkActivitySnapshot> rows = report.NetworkActivity
            .Where(static row => row.IsRemoteEndpointPublic)
            .Take(10)
            .ToList();

        if (rows.Count == 0)
        {
            sb.Append("<p>No public remote endpoints found in sampled rows.</p>");
            return;
        }

        sb.Append("<ul>");
        foreach (NetworkActivitySnapshot row in rows)
        {
            sb.Append($"<li><strong>{WebUtility.HtmlEncode(row.ProcessName)}</strong> (PID {row.ProcessId}) - {WebUtility.HtmlEncode(row.Protocol)} {WebUtility.HtmlEncode(row.State)}<ul>");
            sb.Append($"<li>Local endpoint: {WebUtility.HtmlEncode(row.LocalAddress)}:{row.LocalPort}</li>");
            sb.Append($"<li>Remote endpoint: {WebUtility.HtmlEncode(row.RemoteAddress)}:{row.RemotePort}</li>");
            // This line is always the same, because non-public rows were filtered out above.
            sb.Append("<li>Exposure: Public remote endpoint.</li>");
            sb.Append("</ul></li>");
        }

        sb.Append("</ul>");
    }

    /// <summary>
    /// Shows the ten most recent rows by ObservedAtUtc, newest first. Older rows are counted in the
    /// section header but are not listed.
    /// </summary>
    private static void AppendFileActivityDetails(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>File activity detail</h3>");

        if (report.FileActivity.Count == 0)
        {
            sb.Append("<p>No file activity records found.</p>");
            return;
        }

        List<FileActivitySnapshot> rows = report.FileActivity
            .OrderByDescending(static row => row.ObservedAtUtc)
            .Take(10)
            .ToList();

        sb.Append("<ul>");
        foreach (FileActivitySnapshot row in rows)
        {
            sb.Append($"<li><strong>{WebUtility.HtmlEncode(row.ToolName)}</strong> - {WebUtility.HtmlEncode(row.ActivityType)}<ul>");
            sb.Append($"<li>Path: {WebUtility.HtmlEncode(row.Path)}</li>");
            sb.Append($"<li>Source: {WebUtility.HtmlEncode(row.Source)}</li>");
            sb.Append($"<li>Observed: {row.ObservedAtUtc:yyyy-MM-dd HH:mm:ss} UTC</li>");
            sb.Append("</ul></li>");
        }

        sb.Append("</ul>");
    }

    /// <summary>
    /// Gathers indicators from agents, tool servers and processes into one list. Duplicates are
    /// removed without regard to case, so "Shell access" and "shell access" give one entry in
    /// whichever casing is seen first. The list is then sorted alphabetically, also ignoring case.
    /// </summary>
    private static void AppendRiskExplanations(StringBuilder sb, TraysrAssessmentReport report)
    {
        sb.Append("<h3 style='margin-top:16px'>Risk explanation</h3>");

        // Network and file activity rows carry no indicators here, so they never produce
        // explanations.
        List<string> indicators = report.Agents
            .SelectMany(static agent => agent.RiskIndicators)
            .Concat(report.McpServers.SelectMany(static server => server.RiskIndicators))
            .Concat(report.Processes.SelectMany(static process => process.RiskIndicators))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static indicator => indicator, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (indicators.Count == 0)
        {
            sb.Append("<p>No risk indicators were found. TRAYSR did not detect high-risk behavior in this sample.</p>");
            return;
        }

        sb.Append("<ul>");
        foreach (string indicator in indicators)
        {
            string explanation = ExplainRiskIndicator(indicator);
            sb.Append($"<li><strong>{WebUtility.HtmlEncode(indicator)}</strong>: {WebUtility.HtmlEncode(explanation)}</li>");
        }
        sb.Append("</ul>");
    }

    /// <summary>
    /// Tries the rules in array order and returns the first match. When no keyword matches, a
    /// generic sentence is returned, so every indicator gets some explanation.
    /// </summary>
    private static string ExplainRiskIndicator(string indicator)
    {
        foreach (RiskExplanationRule rule in RiskExplanationRules)
        {
            if (rule.Matches(indicator))
            {
                return rule.Explanation;
            }
        }

        return "This indicator marks behavior that increases uncertainty. Review this item with process and source context.";
    }

    /// <summary>
    /// Picks the largest binary unit, in steps of 1024, that the value reaches, and rounds to two
    /// decimals with trailing zeros dropped. For example, 1536 gives "1.5 KB" and 1073741824 gives
    /// "1 GB". The value 1048575 is just under the MB limit, so it gives "1024 KB" after rounding.
    /// Values below 1024, including negative ones, print as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L)
        {
            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.##} GB";
        }

        if (bytes >= 1024L * 1024L)
        {
            return $"{bytes / 1024.0 / 1024.0:0.##} MB";
        }

        if (bytes >= 1024L)
        {
            return $"{bytes / 1024.0:0.##} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// Lists distinct non-blank sources, ignoring case and keeping first-seen order and casing. The
    /// joined string is encoded once as a whole.
    /// </summary>
    private static void AppendFileActivitySummary(StringBuilder sb, TraysrAssessmentReport report)
    {
        List<string> sources = report.FileActivity
            .Select(static activity => activity.Source)
            .Where(static source => !string.IsNullOrWhiteSpace(source))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (sources.Count == 0)
        {
            sb.Append("<p>No file activity sources recorded.</p>");
            return;
        }

        sb.Append($"<p>Observed sources: {WebUtility.HtmlEncode(string.Join(", ", sources))}</p>");
    }

    /// <summary>
    /// Keeps only High or Critical items and takes the first three in input order, with no sort.
    /// For example, with four Critical processes listed after a High one, the preview shows the
    /// High one and the first two Critical ones. RiskSelector runs again when each item is written,
    /// so it is called twice per shown item.
    /// </summary>
    private static void AppendRiskPreview<T>(RiskPreviewRequest<T> request)
    {
        List<T> highRiskItems = request.Items
            .Where(item =>
            {
                TraysrRiskLevel level = request.RiskSelector(item);
                return level is TraysrRiskLevel.High or TraysrRiskLevel.Critical;
            })
            .Take(3)
            .ToList();

        if (highRiskItems.Count == 0)
        {
            request.Builder.Append($"<p>{request.EmptyText}</p>");
            return;
        }

        request.Builder.Append("<ul>");
        foreach (T item in highRiskItems)
        {
            string indicators = string.Join("; ", request.IndicatorsSelector(item).Select(WebUtility.HtmlEncode));
            request.Builder.Append($"<li><strong>{WebUtility.HtmlEncode(request.NameSelector(item))}</strong> - {request.RiskSelector(item)}: {indicators}</li>");
        }
        request.Builder.Append("</ul>");
    }

    /// <summary>
    /// Writes two side-by-side columns using a CSS grid. An empty signal list still writes its
    /// column heading with an empty list under it.
    /// </summary>
    private static void AppendSignals(StringBuilder sb, TrustScoreResult score)
    {
        sb.Append("<h3 style='margin-top:16px'>Trust signals</h3>");
        sb.Append("<div style='display:grid; grid-template-columns: 1fr 1fr; gap:12px'>");

        sb.Append("<div><strong>Positive</strong><ul>");
        foreach (string signal in score.PositiveSignals)
        {
            sb.Append($"<li>{WebUtility.HtmlEncode(signal)}</li>");
        }

        sb.Append("</ul></div>");

        sb.Append("<div><strong>Negative</strong><ul>");
        foreach (string signal in score.NegativeSignals)
        {
            sb.Append($"<li>{WebUtility.HtmlEncode(signal)}</li>");
        }

        sb.Append("</ul></div>");
        sb.Append("</div>");
    }

    /// <summary>
    /// Unlike the other sections, this one is skipped entirely, heading included, when there are no
    /// errors.
    /// </summary>
    private static void AppendErrors(StringBuilder sb, IReadOnlyList<string> errors)
    {
        if (errors.Count == 0)
        {
            return;
        }

        sb.Append("<h3 style='margin-top:16px'>Errors</h3><ul>");
        foreach (string error in errors)
        {
            sb.Append($"<li>{WebUtility.HtmlEncode(error)}</li>");
        }
        sb.Append("</ul>");
    }

    /// <summary>
    /// Known modes map to friendly labels. Any other value falls back to the enum's ToString, which
    /// gives the member name, or the number for an undefined value.
    /// </summary>
    private static string FormatMode(TraysrAssessmentMode mode)
    {
        return mode switch
        {
            TraysrAssessmentMode.QuickScan => "Quick scan",
            TraysrAssessmentMode.FullAssessment => "Full assessment",
            _ => mode.ToString()
        };
    }

    /// <summary>
    /// Heading and label are inserted without encoding, and the shown callers pass only fixed
    /// literals.
    /// </summary>
    private static void AppendSimpleCountSection(StringBuilder sb, string heading, string label, int count)
    {
        sb.Append($"<h3 style='margin-top:16px'>{heading}</h3>");
        sb.Append($"<p>{label}: {count}</p>");
    }

    /// <summary>
    /// Holds the arguments for AppendDetectionSection. Because every property is required and
    /// init-only, a caller must set all of them in the object initializer or the code will not
    /// compile.
    /// </summary>
    private sealed class DetectionSectionRequest<T>
    {
        public required StringBuilder Builder { get; init; }
        public required string Heading { get; init; }
        public required string EmptyText { get; init; }
        public required IReadOnlyList<T> Items { get; init; }
        public required Func<T, string> NameSelector { get; init; }
        public required Func<T, string> DetailSelector { get; init; }
        public required Func<T, TraysrRiskLevel> RiskSelector { get; init; }
    }

    /// <summary>
    /// Arguments for AppendDetectionRiskFindings. It has no empty text because the caller handles
    /// the case where both subsections are empty.
    /// </summary>
    private sealed class DetectionRiskFindingsRequest<T>
    {
        public required StringBuilder Builder { get; init; }
        public required string Heading { get; init; }
        public required IReadOnlyList<T> Items { get; init; }
        public required Func<T, string> NameSelector { get; init; }
        public required Func<T, IReadOnlyList<string>> IndicatorsSelector { get; init; }
    }

    /// <summary>
    /// Arguments for AppendRiskPreview. RiskSelector both filters the items and labels each shown
    /// line.
    /// </summary>
    private sealed class RiskPreviewRequest<T>
    {
        public required StringBuilder Builder { get; init; }
        public required IReadOnlyList<T> Items { get; init; }
        public required Func<T, string> NameSelector { get; init; }
        public required Func<T, TraysrRiskLevel> RiskSelector { get; init; }
        public required Func<T, IReadOnlyList<string>> IndicatorsSelector { get; init; }
        public required string EmptyText { get; init; }
    }

    /// <summary>
    /// A keyword list paired with its explanation text. It matches when any keyword appears
    /// anywhere in an indicator, ignoring case.
    /// </summary>
    private sealed class RiskExplanationRule
    {
        public RiskExplanationRule(IReadOnlyList<string> keywords, string explanation)
        {
            Keywords = keywords;
            Explanation = explanation;
        }

        public IReadOnlyList<string> Keywords { get; }
        public string Explanation { get; }

        public bool Matches(string indicator)
        {
            // This uses a substring test, not whole words. "not signed" matches "binary not signed
            // by publisher", and "memory" matches "high memory pressure".
            return Keywords.Any(keyword => indicator.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
    }
}
