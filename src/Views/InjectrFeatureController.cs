/*
 * Drives the manual request panel: it reads inputs from the shared view model, builds an
 * HttpRequestMessage for REST or SOAP, sends it through the injected HttpClient, and writes a raw
 * and a formatted response back into the view model. LoadWsdlAsync parses a service description,
 * fills the service and operation lists, and fills a private map from operation name to SOAP
 * action. TryApplySoapActionFromOperation and SendSoapAsync read that map, so an action can only
 * be resolved from the picker after a description has loaded. Invalid URLs and failed sends or
 * loads show a message through SetResponses instead of throwing. Formatting chooses JSON or XML by
 * media type first and by body shape second, and returns the body unchanged when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ValbeRia.ViewModels;

namespace ValbeRia.Views;

internal sealed class InjectrFeatureController
{
    private readonly HttpClient _httpClient;
    private readonly MainPageViewModel _viewModel;
    /// <summary>
    /// Case-insensitive map from operation name to SOAP action. Only LoadWsdlAsync writes it, and
    /// it is replaced only after a description parses.
    /// </summary>
    private readonly Dictionary<string, string> _soapActionByOperation = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The declared media type wins over body shape, and a null media type falls through to
    /// sniffing. For example, a body "{...}" served as text/plain still reaches FormatJson through
    /// LooksLikeJson. An empty or whitespace body yields an empty string.
    /// </summary>
    private static string FormatBody(string body, string mediaType)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        if (IsJsonMediaType(mediaType))
        {
            return FormatJson(body);
        }

        if (IsXmlMediaType(mediaType))
        {
            return FormatXml(body);
        }

        // Leading whitespace is trimmed only for the sniff; the formatters receive the untrimmed
        // body.
        var trimmed = body.TrimStart();
        if (LooksLikeJson(trimmed))
        {
            return FormatJson(body);
        }

        if (LooksLikeXml(trimmed))
        {
            return FormatXml(body);
        }

        return body;
    }

    private static bool IsJsonMediaType(string mediaType)
    {
        // This is a substring match, so "application/problem+json" and "text/json" both count as
        // JSON.
        return !string.IsNullOrWhiteSpace(mediaType) && mediaType.Contains("json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsXmlMediaType(string mediaType)
    {
        return !string.IsNullOrWhiteSpace(mediaType) &&
               (mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase) ||
                mediaType.Contains("soap", StringComparison.OrdinalIgnoreCase));
    }

    private static bool LooksLikeJson(string body)
    {
        // The caller must pass text that is already trimmed. Only the first character is checked,
        // so the parse in FormatJson makes the real decision.
        return body.StartsWith("{") || body.StartsWith("[");
    }

    private static bool LooksLikeXml(string body)
    {
        return body.StartsWith("<");
    }

    public InjectrFeatureController(HttpClient httpClient, MainPageViewModel viewModel)
    {
        _httpClient = httpClient;
        _viewModel = viewModel;
    }

    /// <summary>
    /// Returns every REST and SOAP input and both response panes to their empty state, and sets the
    /// method back to GET.
    /// </summary>
    public void ResetInputs()
    {
        _viewModel.InjectrRestMethod = "GET";
        _viewModel.InjectrRestUrl = string.Empty;
        _viewModel.InjectrRestHeaders = string.Empty;
        _viewModel.InjectrRestAuth = string.Empty;
        _viewModel.InjectrRestBody = string.Empty;
        _viewModel.InjectrSoapEndpointUrl = string.Empty;
        _viewModel.InjectrSoapAction = string.Empty;
        _viewModel.InjectrSoapRawXml = string.Empty;
        _viewModel.InjectrWsdlUrl = string.Empty;
        _viewModel.InjectrSoapServices.Clear();
        _viewModel.InjectrSoapOperations.Clear();
        _viewModel.SelectedInjectrSoapService = null;
        _viewModel.SelectedInjectrSoapOperation = null;
        _viewModel.InjectrRawResponse = string.Empty;
        _viewModel.InjectrFormattedResponse = string.Empty;
    }

    /// <summary>
    /// Chooses the first operation only when a service is selected and no operation is chosen yet;
    /// an existing choice is kept.
    /// </summary>
    public void EnsureSelectedSoapOperation()
    {
        if (_viewModel.SelectedInjectrSoapService == null)
        {
            return;
        }

        if (_viewModel.SelectedInjectrSoapOperation == null && _viewModel.InjectrSoapOperations.Count > 0)
        {
            _viewModel.SelectedInjectrSoapOperation = _viewModel.InjectrSoapOperations[0];
        }
    }

    /// <summary>
    /// Fills the action field only while it is blank, so an action the user typed is never
    /// overwritten. The lookup ignores case.
    /// </summary>
    public void TryApplySoapActionFromOperation()
    {
        if (string.IsNullOrWhiteSpace(_viewModel.SelectedInjectrSoapOperation))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_viewModel.InjectrSoapAction) &&
            _soapActionByOperation.TryGetValue(_viewModel.SelectedInjectrSoapOperation, out var soapAction))
        {
            _viewModel.InjectrSoapAction = soapAction;
        }
    }

    /// <summary>
    /// With usePicker true, a blank action field and a selected operation, the action comes from
    /// the map for this send only; it is not written back to the view model. The request is always
    /// a POST with text/xml content, and the endpoint is normalised like the other URLs.
    /// </summary>
    public async Task SendSoapAsync(bool usePicker)
    {
        if (!TryNormalizeUri(_viewModel.InjectrSoapEndpointUrl, out var endpointUri))
        {
            SetResponses("Invalid SOAP endpoint URL.", string.Empty);
            return;
        }

        var soapAction = _viewModel.InjectrSoapAction;
        var shouldResolveFromPicker = ShouldResolveSoapActionFromPicker(
            new ResolveSoapActionRequest
            {
                UsePicker = usePicker,
                CurrentSoapAction = soapAction,
                SelectedOperation = _viewModel.SelectedInjectrSoapOperation
            });

        // TryGetValue runs only when shouldResolveFromPicker is true, which guarantees the
        // selected operation is non-blank, so the key is never null.
        if (shouldResolveFromPicker &&
            _soapActionByOperation.TryGetValue(_viewModel.SelectedInjectrSoapOperation, out var resolvedAction))
        {
            soapAction = resolvedAction;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpointUri);
        var xml = _viewModel.InjectrSoapRawXml ?? string.Empty;
        request.Content = new StringContent(xml, Encoding.UTF8, MediaTypeHeaderValue.Parse("text/xml"));

        // A blank action omits the SOAPAction header entirely; any other value is added as given,
        // without quoting or validation.
        if (!string.IsNullOrWhiteSpace(soapAction))
        {
            request.Headers.TryAddWithoutValidation("SOAPAction", soapAction);
        }

        await SendRequestAsync(request);
    }

    /// <summary>
    /// Returns true only when all three hold: the picker was used, the current action is blank, and
    /// an operation is selected.
    /// </summary>
    private static bool ShouldResolveSoapActionFromPicker(ResolveSoapActionRequest request)
    {
        if (!request.UsePicker)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(request.CurrentSoapAction))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(request.SelectedOperation);
    }

    /// <summary>
    /// Reads the whole body as a string, builds the raw text, then formats the body using the
    /// response's declared media type. Any exception during sending or reading replaces both panes
    /// with the message.
    /// </summary>
    private async Task SendRequestAsync(HttpRequestMessage request)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            var raw = BuildRawResponse(response, body);
            var formatted = FormatBody(body, response.Content.Headers.ContentType?.MediaType);
            SetResponses(raw, formatted);
        }
        catch (Exception ex)
        {
            // The formatted pane is cleared so that no text from an earlier response stays beside
            // the error.
            SetResponses($"Request failed: {ex.Message}", string.Empty);
        }
    }

    private void SetResponses(string raw, string formatted)
    {
        _viewModel.InjectrRawResponse = raw ?? string.Empty;
        _viewModel.InjectrFormattedResponse = formatted ?? string.Empty;
    }

    private static bool TryNormalizeUri(string input, out Uri uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = $"https://{trimmed}";
        }

        return Uri.TryCreate(trimmed, UriKind.Absolute, out uri);
    }

    /// <summary>
    /// Expects one "Name: Value" per line. Splitting on both CR and LF with empty entries removed
    /// handles CRLF. The split is at the first colon, so "X-Time: 10:30" gives the value "10:30".
    /// Lines with no colon, a leading colon, or a blank name or value are skipped. For duplicate
    /// names, compared without case, the last one wins.
    /// </summary>
    private static Dictionary<string, string> ParseHeaders(string headers)
    {
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(headers))
        {
            return entries;
        }

        var lines = headers.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var name = line.Substring(0, separatorIndex).Trim();
            var value = line.Substring(separatorIndex + 1).Trim();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            entries[name] = value;
        }

        return entries;
    }

    private static string GetHeaderValue(
        Dictionary<string, string> headers,
        string name)
    {
        return headers.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Copies only the Content-* entries onto the content's headers, and does nothing when the
    /// request has no body.
    /// </summary>
    private static void ApplyContentHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
    {
        if (request.Content == null)
        {
            return;
        }

        foreach (var (name, value) in headers)
        {
            if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
            {
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }

    /// <summary>
    /// Kept only when no Content-Type header was supplied. A body starting with "&lt;" maps to
    /// application/xml, "{" or "[" to application/json, and anything else to text/plain.
    /// </summary>
    private static string GuessContentType(string body)
    {
        var trimmed = body.TrimStart();
        if (trimmed.StartsWith("<"))
        {
            return "application/xml";
        }

        if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
        {
            return "application/json";
        }

        return "text/plain";
    }

    /// <summary>
    /// Produces a status line such as "HTTP/1.1 200 OK", then response headers, then content
    /// headers, one line per value, so a header with two values gives two lines. A blank line and
    /// the body follow.
    /// </summary>
    private static string BuildRawResponse(HttpResponseMessage response, string body)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"HTTP/{response.Version.Major}.{response.Version.Minor} {(int)response.StatusCode} {response.ReasonPhrase}");

        foreach (var header in response.Headers)
        {
            foreach (var value in header.Value)
            {
                builder.AppendLine($"{header.Key}: {value}");
            }
        }

        foreach (var header in response.Content.Headers)
        {
            foreach (var value in header.Value)
            {
                builder.AppendLine($"{header.Key}: {value}");
            }
        }

        builder.AppendLine();
        builder.Append(body ?? string.Empty);
        return builder.ToString();
    }

    /// <summary>
    /// Parses the body and writes it back indented. Any parse error returns the input unchanged.
    /// </summary>
    private static string FormatJson(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return JsonSerializer.Serialize(
                doc.RootElement,
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return body;
        }
    }

    /// <summary>
    /// Parses the body with LINQ to XML and saves it with indentation and an XML declaration. Any
    /// parse error returns the input unchanged.
    /// </summary>
    private static string FormatXml(string body)
    {
        try
        {
            var doc = XDocument.Parse(body);
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false };
            using var stringWriter = new StringWriter();
            using var writer = XmlWriter.Create(stringWriter, settings);
            doc.Save(writer);
            // Flushed before the text is read; the writer is disposed only when the method returns.
            writer.Flush();
            return stringWriter.ToString();
        }
        catch
        {
            return body;
        }
    }

    /// <summary>
    /// The method comes from the view model and defaults to GET when null. The authorization field
    /// is sent as the trimmed Authorization value, for example "Bearer abc". Content-* headers
    /// reach the request only when a body is present.
    /// </summary>
    public async Task SendRestAsync()
    {
        if (!TryNormalizeUri(_viewModel.InjectrRestUrl, out var uri))
        {
            SetResponses("Invalid REST URL.", string.Empty);
            return;
        }

        using var request = new HttpRequestMessage(new HttpMethod(_viewModel.InjectrRestMethod ?? "GET"), uri);
        var headers = ParseHeaders(_viewModel.InjectrRestHeaders);
        var contentType = GetHeaderValue(headers, "Content-Type");

        if (!string.IsNullOrWhiteSpace(_viewModel.InjectrRestAuth))
        {
            request.Headers.TryAddWithoutValidation("Authorization", _viewModel.InjectrRestAuth.Trim());
        }

        // Content-* headers are skipped here because request headers do not accept content
        // headers; ApplyContentHeaders puts them on the body.
        foreach (var (name, value) in headers)
        {
            if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            request.Headers.TryAddWithoutValidation(name, value);
        }

        if (!string.IsNullOrWhiteSpace(_viewModel.InjectrRestBody))
        {
            // A supplied Content-Type takes priority, sent as typed by ApplyContentHeaders. For
            // example, with no such header and the body "[1,2]", the type becomes application/json.
            request.Content = new StringContent(_viewModel.InjectrRestBody, Encoding.UTF8, MediaTypeHeaderValue.Parse(GuessContentType(_viewModel.InjectrRestBody)));
            if (contentType != null)
            {
                request.Content.Headers.ContentType = null;
            }

            ApplyContentHeaders(request, headers);
        }

        await SendRequestAsync(request);
    }

    /// <summary>
    /// Reads WSDL 1.1 namespaces. Service names come from service elements and operation names from
    /// portType operations, each de-duplicated without case. SOAP actions come from binding
    /// operations that have a SOAP 1.1 soap:operation with a soapAction.
    /// </summary>
    public async Task LoadWsdlAsync()
    {
        if (!TryNormalizeUri(_viewModel.InjectrWsdlUrl, out var uri))
        {
            SetResponses("Invalid WSDL URL.", string.Empty);
            return;
        }

        try
        {
            var wsdl = await _httpClient.GetStringAsync(uri);
            var doc = XDocument.Parse(wsdl);
            XNamespace wsdlNs = "http://schemas.xmlsoap.org/wsdl/";
            XNamespace soapNs = "http://schemas.xmlsoap.org/wsdl/soap/";

            var services = doc.Descendants(wsdlNs + "service")
                .Select(element => element.Attribute("name")?.Value)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var operations = doc.Descendants(wsdlNs + "portType").Descendants(wsdlNs + "operation")
                .Select(element => element.Attribute("name")?.Value)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Cleared only after the download and parse succeed, so a failed load keeps the
            // previous map and lists.
            _soapActionByOperation.Clear();
            foreach (var binding in doc.Descendants(wsdlNs + "binding").Elements(wsdlNs + "operation"))
            {
                var operationName = binding.Attribute("name")?.Value;
                var soapOperation = binding.Elements(soapNs + "operation").FirstOrDefault();
                var soapAction = soapOperation?.Attribute("soapAction")?.Value;

                if (!string.IsNullOrWhiteSpace(operationName) && !string.IsNullOrWhiteSpace(soapAction))
                {
                    _soapActionByOperation[operationName] = soapAction;
                }
            }

            _viewModel.InjectrSoapServices.Clear();
            foreach (var service in services)
            {
                _viewModel.InjectrSoapServices.Add(service);
            }

            _viewModel.InjectrSoapOperations.Clear();
            foreach (var operation in operations)
            {
                _viewModel.InjectrSoapOperations.Add(operation);
            }

            // FirstOrDefault leaves the selection null when a list is empty.
            _viewModel.SelectedInjectrSoapService = _viewModel.InjectrSoapServices.FirstOrDefault();
            _viewModel.SelectedInjectrSoapOperation = _viewModel.InjectrSoapOperations.FirstOrDefault();

            SetResponses("WSDL loaded.", string.Empty);
        }
        catch (Exception ex)
        {
            SetResponses($"WSDL load failed: {ex.Message}", string.Empty);
        }
    }

    /// <summary>
    /// Bundles the three inputs that ShouldResolveSoapActionFromPicker weighs; each one must be set
    /// at construction.
    /// </summary>
    private sealed class ResolveSoapActionRequest
    {
        public required bool UsePicker { get; init; }
        public required string CurrentSoapAction { get; init; }
        public required string? SelectedOperation { get; init; }
    }
}
