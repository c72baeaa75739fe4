/*
 * Renders a CybrReport as one complete HTML page in the style of the other Cybr pages: the target,
 * the page, request and finding counts, a count per severity, then a table of the findings, most
 * severe first and otherwise in the order they were found. Every value taken from the report is
 * HTML-encoded. Pages on the web are links, so the report view can open them; saved pages are
 * named by their file name.
 */
using System.Net;
using System.Text;

namespace ValbeRia.Services;

public static class CybrHtmlBuilder
{
    public static string Build(CybrReport report)
    {
        var summary = report.Summary;
        var sb = new StringBuilder();
        sb.Append("<html><body style='font-family:Roboto; background:#ffffff; color:#111; padding:16px'>");
        sb.Append("<h2>CYBR scan report</h2>");
        sb.Append($"<p><strong>Target:</strong> {WebUtility.HtmlEncode(DisplayName(report.Target))}</p>");
        sb.Append("<ul>");
        sb.Append($"<li>Pages analysed: {summary.TotalPages}</li>");
        sb.Append($"<li>Requests: {summary.TotalRequests}</li>");
        sb.Append($"<li>Findings: {summary.Findings.Count}</li>");
        foreach (var severity in Enum.GetValues<CybrIssueSeverity>().Reverse())
        {
            sb.Append($"<li>{severity}: {summary.Findings.Count(f => f.Severity == severity)}</li>");
        }

        sb.Append("</ul><h3>Findings</h3>");
        if (summary.Findings.Count == 0)
        {
            sb.Append("<p>No issues found.</p></body></html>");
            return sb.ToString();
        }

        sb.Append("<table style='border-collapse:collapse; width:100%' cellpadding='6'>");
        sb.Append("<tr style='text-align:left; background:#f6f6f6'><th>Severity</th><th>Finding</th><th>Page</th><th>Detail</th></tr>");
        foreach (var finding in summary.Findings.OrderByDescending(f => f.Severity))
        {
            var page = WebUtility.HtmlEncode(DisplayName(finding.Page));
            if (finding.Page.Scheme == Uri.UriSchemeHttp || finding.Page.Scheme == Uri.UriSchemeHttps)
            {
                page = $"<a href='{WebUtility.HtmlEncode(finding.Page.AbsoluteUri)}'>{page}</a>";
            }

            sb.Append($"<tr style='border-top:1px solid #ddd'><td>{finding.Severity}</td><td>{WebUtility.HtmlEncode(finding.Title)}</td><td>{page}</td><td>{WebUtility.HtmlEncode(finding.Detail)}</td></tr>");
        }

        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// An offline scan's pages sit in a temporary folder that is gone once the scan ends, so only
    /// the file name says which page it was.
    /// </summary>
    private static string DisplayName(Uri uri)
    {
        return uri.IsFile ? Path.GetFileName(uri.LocalPath) : uri.AbsoluteUri;
    }
}
