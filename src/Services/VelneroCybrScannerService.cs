/*
 * Cybr's site scanner. RunAsync sweeps a live site breadth first: it fetches the target, then the
 * pages on the same host that each fetched page links to, until MaxPages addresses have been
 * fetched or no new link is left. Every fetch counts as a request and every HTML page read as a
 * page. Each page's response has its security headers and cookies checked, and its markup goes
 * through AnalysePage, the pattern-based heuristics that the offline scan uses for saved
 * pages. A target that cannot be fetched throws, so callers can retry over http; a later address
 * that fails is reported in the progress and skipped.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ValbeRia.Services;

public sealed class VelneroCybrScannerService
{
    private const RegexOptions _patternOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled;

    private static readonly Regex _linkRegex = new(@"<a\b[^>]*?\bhref\s*=\s*[""']?([^""'\s>]+)", _patternOptions);
    private static readonly Regex _formRegex = new(@"<form\b([^>]*)>(.*?)</form>", _patternOptions);
    private static readonly Regex _actionRegex = new(@"\baction\s*=\s*[""']?([^""'\s>]*)", _patternOptions);
    private static readonly Regex _passwordInputRegex = new(@"<input\b[^>]*\btype\s*=\s*[""']?password\b", _patternOptions);
    private static readonly Regex _insecureResourceRegex = new(@"<(script|iframe|img|audio|video|source|embed)\b[^>]*?\bsrc\s*=\s*[""']?(http://[^""'\s>]+)", _patternOptions);
    private static readonly Regex _inlineScriptRegex = new(@"<script\b(?![^>]*\bsrc\s*=)[^>]*>\s*[^<\s]", _patternOptions);

    /// <summary>
    /// Group 1, where a pattern has one, is the secret itself and is masked in the finding.
    /// </summary>
    private static readonly (Regex Pattern, CybrIssueSeverity Severity, string Title)[] _secretPatterns =
    [
        (new(@"-----BEGIN (?:[A-Z]+ )?PRIVATE KEY-----", _patternOptions), CybrIssueSeverity.Critical, "Private key exposed in page"),
        (new(@"\b(AKIA[0-9A-Z]{16})\b", RegexOptions.Compiled), CybrIssueSeverity.Critical, "AWS access key exposed in page"),
        (new(@"(?:api[_-]?key|secret|password|passwd|access[_-]?token)[""']?\s*[:=]\s*[""']([^""'\s]{8,})[""']", _patternOptions), CybrIssueSeverity.High, "Possible secret in page source")
    ];

    /// <summary>
    /// Headers every page should send. Strict-Transport-Security is only asked of https pages, and
    /// X-Frame-Options not when the Content-Security-Policy sets frame-ancestors.
    /// </summary>
    private static readonly (string Header, CybrIssueSeverity Severity, string Detail)[] _securityHeaders =
    [
        ("Content-Security-Policy", CybrIssueSeverity.Medium, "Nothing limits where scripts and other content may load from."),
        ("Strict-Transport-Security", CybrIssueSeverity.Medium, "Browsers are not told to use HTTPS only."),
        ("X-Frame-Options", CybrIssueSeverity.Medium, "Other sites may frame the page (clickjacking)."),
        ("X-Content-Type-Options", CybrIssueSeverity.Low, "Browsers may guess the content type (MIME sniffing)."),
        ("Referrer-Policy", CybrIssueSeverity.Low, "Full addresses may leak to other sites in the Referer header.")
    ];

    private readonly HttpClient _httpClient = CreateHttpClient();

    /// <summary>
    /// Returns the report once the sweep ends. Cancellation throws between and during fetches.
    /// </summary>
    public async Task<CybrReport> RunAsync(Uri target, SecurityScanOptions? options, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var opts = options ?? new SecurityScanOptions();
        var report = new CybrReport(target);
        var queue = new Queue<Uri>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        queue.Enqueue(target);
        seen.Add(target.GetLeftPart(UriPartial.Query));
        // The host of the target after any redirect decides which links are followed.
        string? host = null;

        while (queue.Count > 0 && report.Summary.TotalRequests < opts.MaxPages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var uri = queue.Dequeue();
            var isTarget = host is null;
            progress?.Report("Fetching " + uri.AbsoluteUri);
            report.Summary.TotalRequests++;

            (Uri Page, string Html)? fetched;
            try
            {
                fetched = await FetchPageAsync(uri, isTarget, report.Summary, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!isTarget && !cancellationToken.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException)
            {
                progress?.Report($"Skipped {uri.AbsoluteUri}: {ex.Message}");
                continue;
            }

            if (fetched is not { } page)
            {
                continue;
            }

            host ??= page.Page.Host;
            seen.Add(page.Page.GetLeftPart(UriPartial.Query));
            report.Summary.TotalPages++;
            AnalysePage(page.Html, page.Page, report.Summary);

            foreach (Match link in _linkRegex.Matches(page.Html))
            {
                if (Uri.TryCreate(page.Page, WebUtility.HtmlDecode(link.Groups[1].Value), out var linked)
                    && (linked.Scheme == Uri.UriSchemeHttp || linked.Scheme == Uri.UriSchemeHttps)
                    && string.Equals(linked.Host, host, StringComparison.OrdinalIgnoreCase)
                    && seen.Add(linked.GetLeftPart(UriPartial.Query)))
                {
                    queue.Enqueue(new Uri(linked.GetLeftPart(UriPartial.Query)));
                }
            }
        }

        progress?.Report($"Scan complete. Pages: {report.Summary.TotalPages}, requests: {report.Summary.TotalRequests}, findings: {report.Summary.Findings.Count}");
        return report;
    }

    /// <summary>
    /// Runs the page heuristics on one page's markup and adds what they find to the summary:
    /// forms that submit over plain HTTP, scripts and media loaded over plain HTTP, inline scripts
    /// and secrets written into the page.
    /// </summary>
    public static void AnalysePage(string html, Uri pageUri, CybrScanSummary summary)
    {
        foreach (Match form in _formRegex.Matches(html))
        {
            var action = _actionRegex.Match(form.Groups[1].Value);
            // A form without an action submits to the page's own address.
            var actionText = action.Success ? WebUtility.HtmlDecode(action.Groups[1].Value) : string.Empty;
            if (!Uri.TryCreate(pageUri, actionText, out var submitUri) || submitUri.Scheme != Uri.UriSchemeHttp)
            {
                continue;
            }

            if (_passwordInputRegex.IsMatch(form.Groups[2].Value))
            {
                summary.Add(CybrIssueSeverity.High, "Password form submits over plain HTTP", submitUri.AbsoluteUri, pageUri);
            }
            else
            {
                summary.Add(CybrIssueSeverity.Medium, "Form submits over plain HTTP", submitUri.AbsoluteUri, pageUri);
            }
        }

        foreach (var resource in _insecureResourceRegex.Matches(html).DistinctBy(m => m.Groups[2].Value))
        {
            var element = resource.Groups[1].Value.ToLowerInvariant();
            var severity = element is "script" or "iframe" ? CybrIssueSeverity.High : CybrIssueSeverity.Medium;
            summary.Add(severity, $"Insecure {element} loaded over plain HTTP", WebUtility.HtmlDecode(resource.Groups[2].Value), pageUri);
        }

        var inlineScripts = _inlineScriptRegex.Matches(html).Count;
        if (inlineScripts > 0)
        {
            summary.Add(CybrIssueSeverity.Low, "Inline script", $"{inlineScripts} inline script block(s); a strict Content-Security-Policy cannot allow them without nonces or hashes.", pageUri);
        }

        foreach (var (pattern, severity, title) in _secretPatterns)
        {
            foreach (Match match in pattern.Matches(html))
            {
                summary.Add(severity, title, MaskSecret(match), pageUri);
            }
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Cookies are not kept, so every Set-Cookie header reaches the cookie checks.
        var client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValbeRia-Cybr/1.0");
        return client;
    }

    /// <summary>
    /// Returns null for a response that is not a successful HTML page, or for a link that redirects
    /// off the host; for the target a failed status throws, so callers can retry over http.
    /// </summary>
    private async Task<(Uri Page, string Html)?> FetchPageAsync(Uri uri, bool isTarget, CybrScanSummary summary, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (isTarget)
        {
            response.EnsureSuccessStatusCode();
        }

        var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        if (!response.IsSuccessStatusCode || !mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var page = response.RequestMessage?.RequestUri ?? uri;
        if (!isTarget && !string.Equals(page.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        CheckHeaders(response, page, summary);
        var html = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (page, html);
    }

    private static void CheckHeaders(HttpResponseMessage response, Uri page, CybrScanSummary summary)
    {
        var isHttps = page.Scheme == Uri.UriSchemeHttps;
        if (!isHttps)
        {
            summary.Add(CybrIssueSeverity.High, "Page served over plain HTTP", "Traffic to this page can be read and changed in transit.", page);
        }

        var csp = response.Headers.TryGetValues("Content-Security-Policy", out var cspValues) ? string.Join(";", cspValues) : string.Empty;
        foreach (var (header, severity, detail) in _securityHeaders)
        {
            if ((header == "Strict-Transport-Security" && !isHttps)
                || (header == "X-Frame-Options" && csp.Contains("frame-ancestors", StringComparison.OrdinalIgnoreCase))
                || response.Headers.Contains(header))
            {
                continue;
            }

            summary.Add(severity, $"Missing {header} header", detail, page);
        }

        foreach (var header in new[] { "Server", "X-Powered-By" })
        {
            if (response.Headers.TryGetValues(header, out var values) && values.Any(v => v.Any(char.IsDigit)))
            {
                summary.Add(CybrIssueSeverity.Low, "Server software version disclosed", $"{header}: {string.Join(", ", values)}", page);
            }
        }

        if (!response.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            return;
        }

        foreach (var cookie in cookies)
        {
            var name = cookie.Split('=', 2)[0].Trim();
            if (isHttps && !HasCookieAttribute(cookie, "Secure"))
            {
                summary.Add(CybrIssueSeverity.Medium, "Cookie without Secure flag", name, page);
            }

            if (!HasCookieAttribute(cookie, "HttpOnly"))
            {
                summary.Add(CybrIssueSeverity.Medium, "Cookie without HttpOnly flag", name, page);
            }

            if (!HasCookieAttribute(cookie, "SameSite"))
            {
                summary.Add(CybrIssueSeverity.Low, "Cookie without SameSite attribute", name, page);
            }
        }
    }

    private static bool HasCookieAttribute(string cookie, string attribute)
    {
        return cookie.Split(';').Skip(1).Any(part => part.Split('=', 2)[0].Trim().Equals(attribute, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps the first four characters of the secret, so the report does not repeat it.
    /// </summary>
    private static string MaskSecret(Match match)
    {
        var secret = match.Groups[1];
        return secret.Success
            ? match.Value.Replace(secret.Value, secret.Value[..4] + new string('*', secret.Length - 4))
            : match.Value;
    }
}
