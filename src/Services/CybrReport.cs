/*
 * The result of one Cybr scan: the address it started from and a summary that the scan fills as it
 * goes, holding the page and request counts and the findings in the order they were found. A
 * finding names its severity, a short title, the evidence and the page it was seen on.
 */
namespace ValbeRia.Services;

public sealed class CybrReport(Uri target)
{
    public Uri Target { get; } = target;

    public CybrScanSummary Summary { get; } = new();
}

public sealed class CybrScanSummary
{
    public int TotalPages { get; set; }

    public int TotalRequests { get; set; }

    public List<CybrFinding> Findings { get; } = [];

    internal void Add(CybrIssueSeverity severity, string title, string detail, Uri page)
    {
        Findings.Add(new CybrFinding(severity, title, detail, page));
    }
}

public sealed record CybrFinding(CybrIssueSeverity Severity, string Title, string Detail, Uri Page);
