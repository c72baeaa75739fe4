/*
 * Runs an online check on a web address or an offline check on a package through
 * CybrAnalysisManager and writes the HTML it returns into the view model. Invalid input and errors
 * become small HTML pages. Either scan clears both result flags first, so only the most recent
 * successful scan reports results.
 */
using System.Net;
using ValbeRia.Managers;

namespace ValbeRia.Views;

internal sealed class CybrFeatureController(
    ViewModels.MainPageViewModel viewModel,
    CybrAnalysisManager analysisManager)
{
    private const string _cybrHtmlFontFamily = "Roboto";

    private readonly ViewModels.MainPageViewModel _viewModel = viewModel;
    private readonly CybrAnalysisManager _analysisManager = analysisManager;

    public bool HasOnlineResults { get; private set; }
    public bool HasOfflineResults { get; private set; }

    public async Task RunOnlineScanAsync(string inputUrl)
    {
        _viewModel.CybrUrl = inputUrl ?? string.Empty;

        // A blank or unparsable address shows a prompt instead of starting a scan.
        if (!TryNormalizeUri(_viewModel.CybrUrl, out var uri))
        {
            HasOnlineResults = false;
            HasOfflineResults = false;
            _viewModel.CybrResultsHtml = $"<html><body style='font-family:{_cybrHtmlFontFamily}; background:#ffffff; color:#111; padding:16px'><h2>Online scan</h2><p>Enter a valid URL.</p></body></html>";
            return;
        }

        HasOnlineResults = false;
        HasOfflineResults = false;
        try
        {
            var onlineResult = await _analysisManager.RunOnlineAsync(uri);
            _viewModel.CybrResultsHtml = onlineResult.SummaryHtml;
            HasOnlineResults = true;
        }
        catch (Exception ex)
        {
            if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                var fallback = new UriBuilder(uri)
                {
                    Scheme = Uri.UriSchemeHttp,
                    Port = -1
                };

                try
                {
                    var fallbackResult = await _analysisManager.RunOnlineAsync(fallback.Uri);
                    _viewModel.CybrResultsHtml = fallbackResult.SummaryHtml;
                    HasOnlineResults = true;
                }
                catch (Exception fallbackEx)
                {
                    // Exception messages are HTML-encoded before they go into the results page, so
                    // markup inside a message shows as text.
                    _viewModel.CybrResultsHtml = $"<html><body style='font-family:{_cybrHtmlFontFamily}; background:#ffffff; color:#111; padding:16px'><h2>Online scan</h2><p>Scan failed: {WebUtility.HtmlEncode(fallbackEx.Message)}</p></body></html>";
                }
            }
            else
            {
                _viewModel.CybrResultsHtml = $"<html><body style='font-family:{_cybrHtmlFontFamily}; background:#ffffff; color:#111; padding:16px'><h2>Online scan</h2><p>Scan failed: {WebUtility.HtmlEncode(ex.Message)}</p></body></html>";
            }
        }
    }

    public async Task RunOfflineScanAsync(string packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            HasOnlineResults = false;
            HasOfflineResults = false;
            _viewModel.CybrOfflineResultsHtml = $"<html><body style='font-family:{_cybrHtmlFontFamily}; background:#ffffff; color:#111; padding:16px'><h2>Offline scan</h2><p>Select a package first.</p></body></html>";
            return;
        }

        HasOnlineResults = false;
        HasOfflineResults = false;
        try
        {
            var offlineResult = await _analysisManager.RunOfflineAsync(packagePath);
            // Offline results go into CybrOfflineResultsHtml, a separate property, so they don't
            // overwrite the online results HTML.
            _viewModel.CybrOfflineResultsHtml = offlineResult.SummaryHtml;
            HasOfflineResults = true;
        }
        catch (Exception ex)
        {
            _viewModel.CybrOfflineResultsHtml = $"<html><body style='font-family:{_cybrHtmlFontFamily}; background:#ffffff; color:#111; padding:16px'><h2>Offline scan</h2><p>Scan failed: {WebUtility.HtmlEncode(ex.Message)}</p></body></html>";
        }
    }

    private static bool TryNormalizeUri(string input, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = $"https://{trimmed}";
        }

        return Uri.TryCreate(trimmed, UriKind.Absolute, out uri);
    }
}
