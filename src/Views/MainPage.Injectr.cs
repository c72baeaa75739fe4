/*
 * Drives the API-testing part of the page. It creates and deletes REST or SOAP test entries,
 * switches the request panels to match the selected test type, builds HttpRequestMessage objects
 * from view-model text fields, sends them, and writes raw and formatted response text back to the
 * view model. REST and SOAP sends both go through SendInjectrRequestAsync, which uses either
 * the shared _injectrHttpClient or a one-off client that carries a client certificate. Loading a
 * WSDL fills the service and operation lists and rebuilds _injectrSoapActionByOperation, which
 * later supplies a SOAPAction when the user picks an operation. Network, certificate and parse
 * failures end in SetInjectrResponses, with a message in the raw pane and an empty formatted pane.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using ValbeRia.ViewModels;
using ValbeRia.Services;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    // ── Injectr ──
    private void OnInjectrNewClicked(object sender, RoutedEventArgs e)
    {
        // When the creation dialog exists, it is shown, and its primary (REST) and secondary
        // (SOAP) buttons decide the test type. XamlRoot is assigned before each ShowAsync because
        // a ContentDialog must be attached to the page's visual tree. The returned task is
        // discarded so the click handler returns at once.
        if (_injectrNewTestDialog is not null)
        {
            _injectrNewTestDialog.XamlRoot = XamlRoot;
            _ = _injectrNewTestDialog.ShowAsync();
            return;
        }
        // Without a dialog, a REST test is added directly and every input is cleared to the same
        // defaults that ResetInjectrInputs applies.
        ViewModel.AddInjectrTest(InjectrTestType.Rest);
        ViewModel.InjectrRestMethod = "GET";
        ViewModel.InjectrRestUrl = string.Empty;
        ViewModel.InjectrRestHeaders = string.Empty;
        ViewModel.InjectrRestAuth = string.Empty;
        ViewModel.InjectrSoapAuth = string.Empty;
        ViewModel.InjectrClientCertificatePath = string.Empty;
        ViewModel.InjectrClientCertificatePassword = string.Empty;
        ViewModel.InjectrRestBody = string.Empty;
        ViewModel.InjectrSoapEndpointUrl = string.Empty;
        ViewModel.InjectrSoapAction = string.Empty;
        ViewModel.InjectrSoapRawXml = string.Empty;
        ViewModel.InjectrWsdlUrl = string.Empty;
        ViewModel.InjectrSoapServices.Clear();
        ViewModel.InjectrSoapOperations.Clear();
        ViewModel.SelectedInjectrSoapService = null;
        ViewModel.SelectedInjectrSoapOperation = null;
        ViewModel.InjectrRawResponse = string.Empty;
        ViewModel.InjectrFormattedResponse = string.Empty;
    }

    private void OnInjectrNewTestDialogPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The primary button always creates a REST test.
        CreateInjectrTest(new InjectrTestCreationRequest { TestType = InjectrTestType.Rest });
    }

    private void OnInjectrNewTestDialogSecondaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The secondary button always creates a SOAP test.
        CreateInjectrTest(new InjectrTestCreationRequest { TestType = InjectrTestType.Soap });
    }

    private void CreateInjectrTest(InjectrTestCreationRequest request)
    {
        // The test is added first, then the inputs are cleared, then the panels are switched. The
        // layout reads ViewModel.SelectedInjectrTest, so it shows whatever selection the view
        // model holds after the add.
        ViewModel.AddInjectrTest(request.TestType);
        ResetInjectrInputs();
        UpdateInjectrPanelVisibility();
    }

    private void ResetInjectrInputs()
    {
        // The method goes back to GET, all text fields become empty, and the WSDL lists,
        // selections and response panes are cleared. _injectrSoapActionByOperation is not touched
        // here, so entries from the last loaded WSDL stay until the next load.
        ViewModel.InjectrRestMethod = "GET";
        ViewModel.InjectrRestUrl = string.Empty;
        ViewModel.InjectrRestHeaders = string.Empty;
        ViewModel.InjectrRestAuth = string.Empty;
        ViewModel.InjectrSoapAuth = string.Empty;
        ViewModel.InjectrClientCertificatePath = string.Empty;
        ViewModel.InjectrClientCertificatePassword = string.Empty;
        ViewModel.InjectrRestBody = string.Empty;
        ViewModel.InjectrSoapEndpointUrl = string.Empty;
        ViewModel.InjectrSoapAction = string.Empty;
        ViewModel.InjectrSoapRawXml = string.Empty;
        ViewModel.InjectrWsdlUrl = string.Empty;
        ViewModel.InjectrSoapServices.Clear();
        ViewModel.InjectrSoapOperations.Clear();
        ViewModel.SelectedInjectrSoapService = null;
        ViewModel.SelectedInjectrSoapOperation = null;
        ViewModel.InjectrRawResponse = string.Empty;
        ViewModel.InjectrFormattedResponse = string.Empty;
    }

    private void UpdateInjectrPanelVisibility()
    {
        // If any of the five panel fields is null, the method does nothing. The null-forgiving
        // uses in the layout helpers below rely on this guard.
        if (!CanUpdateInjectrPanelVisibility())
        {
            return;
        }

        // A missing selection counts as REST. For example, once the last test is deleted
        // SelectedInjectrTest is null, isRest is true, and the REST panel is shown.
        var isRest = (ViewModel.SelectedInjectrTest?.TestType ?? InjectrTestType.Rest) == InjectrTestType.Rest;
        var modeRequest = new InjectrPanelModeRequest { IsRest = isRest };
        ApplyInjectrRestPanelLayout(modeRequest);
        ApplyInjectrSoapPanelLayout(modeRequest);
        ApplyInjectrModeVisibility(modeRequest);
    }

    private bool CanUpdateInjectrPanelVisibility()
    {
        return _injectrRequestGrid is not null
               && _injectrRestPanel is not null
               && _injectrSoapRawPanel is not null
               && _injectrSoapPickerPanel is not null
               && _injectrSoapPanel is not null;
    }

    private void ApplyInjectrRestPanelLayout(InjectrPanelModeRequest request)
    {
        // The REST panel always starts at column 0. In REST mode it spans both columns of the
        // request grid; in SOAP mode it spans one and is collapsed anyway.
        Grid.SetColumn(_injectrRestPanel!, 0);
        Grid.SetColumnSpan(_injectrRestPanel!, request.IsRest ? 2 : 1);
    }

    private void ApplyInjectrSoapPanelLayout(InjectrPanelModeRequest request)
    {
        // In REST mode the SOAP panel keeps its previous grid position, since it is collapsed.
        if (request.IsRest)
        {
            return;
        }

        Grid.SetColumn(_injectrSoapPanel!, 0);
        Grid.SetColumnSpan(_injectrSoapPanel!, 2);
    }

    private void ApplyInjectrModeVisibility(InjectrPanelModeRequest request)
    {
        // The REST panel is visible exactly when the mode is REST. The outer SOAP panel and its
        // raw-XML and picker sub-panels share the opposite state, so raw and picker sending are
        // visible together.
        SetInjectrElementVisibility(new InjectrElementVisibilityRequest { Element = _injectrRestPanel!, IsVisible = request.IsRest });
        SetInjectrElementVisibility(new InjectrElementVisibilityRequest { Element = _injectrSoapPanel!, IsVisible = !request.IsRest });
        SetInjectrElementVisibility(new InjectrElementVisibilityRequest { Element = _injectrSoapRawPanel!, IsVisible = !request.IsRest });
        SetInjectrElementVisibility(new InjectrElementVisibilityRequest { Element = _injectrSoapPickerPanel!, IsVisible = !request.IsRest });
    }

    private static void SetInjectrElementVisibility(InjectrElementVisibilityRequest request)
    {
        // Collapsed removes the element from layout rather than only hiding it.
        request.Element.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnInjectrSendRestAsync(object sender, RoutedEventArgs e)
    {
        // This is an async void handler, so exceptions escaping it would reach the dispatcher. The
        // awaited send methods catch network and response-reading errors themselves.
        await SendInjectrRestAsync();
    }

    private async void OnInjectrSendSoapRawAsync(object sender, RoutedEventArgs e)
    {
        // A raw send uses the SOAPAction field as typed. A picker send may fill a blank action
        // from the WSDL map.
        await SendInjectrSoapAsync(new InjectrSoapSendRequest { UsePicker = false });
    }

    private async void OnInjectrSendSoapPickerAsync(object sender, RoutedEventArgs e)
    {
        await SendInjectrSoapAsync(new InjectrSoapSendRequest { UsePicker = true });
    }

    private async void OnInjectrLoadWsdlAsync(object sender, RoutedEventArgs e)
    {
        await LoadInjectrWsdlAsync();
    }

    private void OnInjectrSoapServiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // This handler acts only once a service is selected.
        if (ViewModel.SelectedInjectrSoapService is null)
        {
            return;
        }

        // If no operation is chosen yet, the first one is preselected. Operations are not filtered
        // by service: the list holds every portType operation from the WSDL.
        if (ViewModel.SelectedInjectrSoapOperation is null && ViewModel.InjectrSoapOperations.Count > 0)
        {
            ViewModel.SelectedInjectrSoapOperation = ViewModel.InjectrSoapOperations[0];
        }
    }

    private void OnInjectrTestDeleteClicked(object sender, RoutedEventArgs e)
    {
        // The delete button lives in a list item, and its DataContext identifies the test. Any
        // other sender is ignored.
        if (sender is not FrameworkElement { DataContext: InjectrTest test })
        {
            return;
        }

        DeleteInjectrTest(new InjectrTestDeleteRequest { Test = test });
    }

    private void DeleteInjectrTest(InjectrTestDeleteRequest request)
    {
        var test = request.Test;
        // Selection is captured before Remove and compared by Id, so a different instance with the
        // same Id also counts as the selected test.
        var wasSelected = ViewModel.SelectedInjectrTest?.Id == test.Id;
        ViewModel.InjectrTests.Remove(test);

        // Deleting the last test clears the selection and all inputs. The layout then falls back
        // to REST, because a null selection counts as REST.
        if (ViewModel.InjectrTests.Count == 0)
        {
            ViewModel.SelectedInjectrTest = null;
            ResetInjectrInputs();
            UpdateInjectrPanelVisibility();
            return;
        }

        // Deleting an unselected test leaves the selection alone. Deleting the selected one moves
        // selection to the first remaining test without clearing inputs.
        if (wasSelected)
        {
            ViewModel.SelectedInjectrTest = ViewModel.InjectrTests[0];
            UpdateInjectrPanelVisibility();
        }
    }

    private void ApplyInjectrSoapAuthorizationHeader(HttpRequestMessage request)
    {
        // A blank or whitespace value adds nothing. Otherwise the trimmed text is sent verbatim,
        // for example "Bearer abc", and TryAddWithoutValidation accepts any scheme text without
        // parsing it.
        if (string.IsNullOrWhiteSpace(ViewModel.InjectrSoapAuth))
        {
            return;
        }

        request.Headers.TryAddWithoutValidation("Authorization", ViewModel.InjectrSoapAuth.Trim());
    }

    private void OnInjectrSoapOperationChanged(object sender, SelectionChangedEventArgs e)
    {
        // An operation change with no operation selected is ignored.
        if (string.IsNullOrWhiteSpace(ViewModel.SelectedInjectrSoapOperation))
        {
            return;
        }

        // SOAPAction follows the picker while the field is blank or holds an action the picker
        // put there (one of the map's values); an operation with no mapped action blanks it. Typed
        // text is kept. Example: picking A fills A's action; switching to B replaces it with B's.
        if (string.IsNullOrWhiteSpace(ViewModel.InjectrSoapAction) ||
            _injectrSoapActionByOperation.ContainsValue(ViewModel.InjectrSoapAction))
        {
            ViewModel.InjectrSoapAction = _injectrSoapActionByOperation.TryGetValue(ViewModel.SelectedInjectrSoapOperation, out var soapAction)
                ? soapAction
                : string.Empty;
        }
    }

    /// <summary>
    /// TextBox marks a mouse double-click and every press handled before handlers set in XAML run,
    /// so both are attached here, once per box, to receive handled events too.
    /// </summary>
    private void OnInjectrTestNameLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        textBox.Loaded -= OnInjectrTestNameLoaded;
        textBox.AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler(OnInjectrTestNameDoubleTapped), true);
        textBox.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnInjectrTestNameSelected), true);
    }

    /// <summary>
    /// A press or focus on a name selects that row's test, which the list item would otherwise
    /// miss because the box has handled the press.
    /// </summary>
    private void OnInjectrTestNameSelected(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: InjectrTest test })
        {
            ViewModel.SelectedInjectrTest = test;
        }
    }

    private void OnInjectrTestNameDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Tag keeps the pre-edit name so a blank result can be reverted. Handled stops the double
        // tap from bubbling further.
        textBox.Tag = textBox.Text;
        textBox.IsReadOnly = false;
        textBox.Focus(FocusState.Programmatic);
        textBox.SelectAll();
        e.Handled = true;
    }

    private void OnInjectrTestNameLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // An empty or whitespace name reverts to the text saved at double tap.
        if (string.IsNullOrWhiteSpace(textBox.Text) && textBox.Tag is string previous)
        {
            textBox.Text = previous;
        }

        textBox.IsReadOnly = true;
        textBox.Tag = null;
    }

    private void OnInjectrTestNameKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter ends editing; other keys pass through for typing.
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }

        if (sender is TextBox textBox)
        {
            if (string.IsNullOrWhiteSpace(textBox.Text) && textBox.Tag is string previous)
            {
                textBox.Text = previous;
            }
            // The box is made read-only again and keeps focus. Tag is cleared here, so a later
            // LostFocus finds no saved text and only re-applies read-only.
            textBox.IsReadOnly = true;
            textBox.IsTabStop = true;
            textBox.Focus(FocusState.Programmatic);
            textBox.Tag = null;
        }

        // Enter is marked handled even when the sender is not a TextBox.
        e.Handled = true;
    }

    private async Task SendInjectrRestAsync()
    {
        // A null Request means the URL failed normalization. The error text goes to the raw pane
        // and nothing is sent.
        var requestBuildResult = TryBuildInjectrRestRequest();
        if (requestBuildResult.Request is null)
        {
            SetInjectrResponses(requestBuildResult.ErrorMessage ?? "Invalid REST URL.", string.Empty);
            return;
        }

        // The using disposes the request and its StringContent once the send finishes, on either
        // client path.
        using (requestBuildResult.Request)
        {
            await SendInjectrRequestAsync(requestBuildResult.Request);
        }
    }

    private async Task SendInjectrRequestAsync(HttpRequestMessage request)
    {
        // With no certificate path, the shared client sends the request. SOAP sends also pass
        // through here, so a certificate path applies to them too.
        if (string.IsNullOrWhiteSpace(ViewModel.InjectrClientCertificatePath))
        {
            await SendInjectrRequestWithSharedClientAsync(request);
            return;
        }

        try
        {
            // A certificate path builds a new handler and client for this single send and disposes
            // both afterwards. The certificate is loaded from the file, with the password only
            // when one is given. A missing file or wrong password throws inside the try and is
            // shown as "Request failed".
            using var handler = new HttpClientHandler();
            var certPath = ViewModel.InjectrClientCertificatePath.Trim();
            using var certificate = string.IsNullOrWhiteSpace(ViewModel.InjectrClientCertificatePassword)
                ? new System.Security.Cryptography.X509Certificates.X509Certificate2(certPath)
                : new System.Security.Cryptography.X509Certificates.X509Certificate2(certPath, ViewModel.InjectrClientCertificatePassword);

            handler.ClientCertificates.Add(certificate);
            using var mtlsClient = new HttpClient(handler);
            using var response = await mtlsClient.SendAsync(request);
            await SetInjectrResponsesFromHttpResponseAsync(response);
        }
        catch (Exception ex)
        {
            SetInjectrResponses($"Request failed: {ex.Message}", string.Empty);
        }
    }

    private InjectrRestRequestBuildResult TryBuildInjectrRestRequest()
    {
        var result = new InjectrRestRequestBuildResult();
        // On a normalization failure, the result carries only ErrorMessage and Request stays null.
        if (!TryNormalizeCybrUri(new CybrUriNormalizationRequest { Input = ViewModel.InjectrRestUrl }, out var uri))
        {
            result.ErrorMessage = "Invalid REST URL.";
            return result;
        }

        // A null method becomes GET. Any other text becomes an HttpMethod token, so custom verbs
        // pass through. The Authorization field is applied before the parsed header lines. The
        // body is attached last because it needs the header map for Content-Type.
        result.Request = new HttpRequestMessage(new HttpMethod(ViewModel.InjectrRestMethod ?? "GET"), uri);
        var headerMap = ParseInjectrHeaders(ViewModel.InjectrRestHeaders);
        ApplyInjectrRestAuthorizationHeader(result.Request);
        ApplyInjectrRequestHeaders(result.Request, headerMap);
        AttachInjectrRestBodyIfPresent(result.Request, headerMap);
        return result;
    }

    private void ApplyInjectrRestAuthorizationHeader(HttpRequestMessage request)
    {
        if (string.IsNullOrWhiteSpace(ViewModel.InjectrRestAuth))
        {
            return;
        }

        request.Headers.TryAddWithoutValidation("Authorization", ViewModel.InjectrRestAuth.Trim());
    }

    private static void ApplyInjectrRequestHeaders(HttpRequestMessage request, Dictionary<string, string> headerMap)
    {
        foreach (var (name, value) in headerMap)
        {
            // Content-* headers belong on HttpContent, and request.Headers refuses them. They are
            // left for ApplyInjectrContentHeaders, which runs only when a body exists, so without
            // a body they are not sent.
            if (!name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }

    private void AttachInjectrRestBodyIfPresent(HttpRequestMessage request, Dictionary<string, string> headerMap)
    {
        // A whitespace-only body counts as no body.
        if (string.IsNullOrWhiteSpace(ViewModel.InjectrRestBody))
        {
            return;
        }

        // An explicit Content-Type line wins, sent as typed by ApplyInjectrContentHeaders; otherwise
        // the type is guessed. Example: body "{\"a\":1}" with no header gives application/json.
        request.Content = new StringContent(ViewModel.InjectrRestBody, Encoding.UTF8, GuessInjectrContentType(ViewModel.InjectrRestBody));
        if (GetHeaderValue(headerMap, "Content-Type") is not null)
        {
            request.Content.Headers.ContentType = null;
        }

        ApplyInjectrContentHeaders(request, headerMap);
    }

    private async Task SendInjectrSoapAsync(InjectrSoapSendRequest sendRequest)
    {
        // SOAP always uses POST with text/xml. A null XML field is sent as an empty body.
        if (!TryNormalizeCybrUri(new CybrUriNormalizationRequest { Input = ViewModel.InjectrSoapEndpointUrl }, out var uri))
        {
            SetInjectrResponses("Invalid SOAP endpoint URL.", string.Empty);
            return;
        }

        // The action is resolved before the request is built. A blank result sends no SOAPAction
        // header, and the value is added as-is with no quotes.
        var soapAction = ResolveInjectrSoapAction(sendRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(ViewModel.InjectrSoapRawXml ?? string.Empty, Encoding.UTF8, "text/xml")
        };

        if (!string.IsNullOrWhiteSpace(soapAction))
        {
            request.Headers.TryAddWithoutValidation("SOAPAction", soapAction);
        }

        // SOAP uses its own auth field; the REST header text is never applied. The request then
        // goes through the certificate-aware send path.
        ApplyInjectrSoapAuthorizationHeader(request);
        await SendInjectrRequestAsync(request);
    }

    private string? ResolveInjectrSoapAction(InjectrSoapSendRequest sendRequest)
    {
        var soapAction = ViewModel.InjectrSoapAction;
        // The typed action is returned unless this is a picker send, the field is blank and an
        // operation is selected. Example: picker send, blank field, operation "GetQuote" mapped to
        // "urn:GetQuote" returns "urn:GetQuote". An unmapped operation returns the blank field.
        // The field itself is never written here.
        if (!sendRequest.UsePicker || !string.IsNullOrWhiteSpace(soapAction) || string.IsNullOrWhiteSpace(ViewModel.SelectedInjectrSoapOperation))
        {
            return soapAction;
        }

        return _injectrSoapActionByOperation.TryGetValue(ViewModel.SelectedInjectrSoapOperation, out var mappedAction)
            ? mappedAction
            : soapAction;
    }

    private async Task LoadInjectrWsdlAsync()
    {
        if (!TryNormalizeCybrUri(new CybrUriNormalizationRequest { Input = ViewModel.InjectrWsdlUrl }, out var wsdlUri))
        {
            SetInjectrResponses("Invalid WSDL URL.", string.Empty);
            return;
        }

        try
        {
            // The shared client fetches the WSDL as text. HTTP errors and malformed XML are caught
            // below, before any list or map is changed.
            var wsdlContent = await _injectrHttpClient.GetStringAsync(wsdlUri);
            var document = XDocument.Parse(wsdlContent);
            // Only WSDL 1.1 and its SOAP binding namespaces are matched. Documents using other
            // namespaces yield empty lists and an empty map but still report "WSDL loaded.".
            var wsdlNamespace = XNamespace.Get("http://schemas.xmlsoap.org/wsdl/");
            var soapNamespace = XNamespace.Get("http://schemas.xmlsoap.org/wsdl/soap/");
            // Service names without a name attribute are skipped, and duplicates differing only in
            // case collapse to their first spelling.
            var services = document.Descendants(wsdlNamespace + "service")
                .Select(element => element.Attribute("name")?.Value)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Operations from every portType are merged into one list, so a name shared by two
            // portTypes appears once.
            var operations = document.Descendants(wsdlNamespace + "portType")
                .Descendants(wsdlNamespace + "operation")
                .Select(element => element.Attribute("name")?.Value)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The map is rebuilt only from binding operations that have both a name and a
            // soapAction on their first soap:operation child. A later binding with the same
            // operation name overwrites an earlier one.
            _injectrSoapActionByOperation.Clear();
            foreach (var bindingOperation in document.Descendants(wsdlNamespace + "binding").Elements(wsdlNamespace + "operation"))
            {
                var name = bindingOperation.Attribute("name")?.Value;
                var soapAction = bindingOperation.Elements(soapNamespace + "operation")
                    .FirstOrDefault()?
                    .Attribute("soapAction")?.Value;
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(soapAction))
                {
                    _injectrSoapActionByOperation[name] = soapAction;
                }
            }

            ViewModel.InjectrSoapServices.Clear();
            foreach (var service in services)
            {
                ViewModel.InjectrSoapServices.Add(service);
            }

            ViewModel.InjectrSoapOperations.Clear();
            foreach (var operation in operations)
            {
                ViewModel.InjectrSoapOperations.Add(operation);
            }
            // The first service and operation are selected, or null when a list is empty. The
            // status text replaces whatever response was showing.
            ViewModel.SelectedInjectrSoapService = ViewModel.InjectrSoapServices.FirstOrDefault();
            ViewModel.SelectedInjectrSoapOperation = ViewModel.InjectrSoapOperations.FirstOrDefault();
            SetInjectrResponses("WSDL loaded.", string.Empty);
        }
        catch (Exception ex)
        {
            SetInjectrResponses($"WSDL load failed: {ex.Message}", string.Empty);
        }
    }

    private async Task SendInjectrRequestWithSharedClientAsync(HttpRequestMessage request)
    {
        try
        {
            // Errors while reading the body are caught too, because that read happens inside this
            // try.
            using var response = await _injectrHttpClient.SendAsync(request);
            await SetInjectrResponsesFromHttpResponseAsync(response);
        }
        catch (Exception ex)
        {
            SetInjectrResponses($"Request failed: {ex.Message}", string.Empty);
        }
    }

    private async Task SetInjectrResponsesFromHttpResponseAsync(HttpResponseMessage response)
    {
        // The whole body is read as a string. The raw pane gets status, headers and body; the
        // formatted pane is chosen from the content media type.
        var body = await response.Content.ReadAsStringAsync();
        var raw = BuildInjectrRawResponse(response, body);
        var formatted = FormatInjectrBody(body, response.Content.Headers.ContentType?.MediaType);
        SetInjectrResponses(raw, formatted);
    }

    private void SetInjectrResponses(string raw, string formatted)
    {
        // Null text becomes empty so the bound panes always receive a string.
        ViewModel.InjectrRawResponse = CoalesceInjectrText(raw);
        ViewModel.InjectrFormattedResponse = CoalesceInjectrText(formatted);
    }

    private static string CoalesceInjectrText(string? value)
    {
        return value ?? string.Empty;
    }

    private static string BuildInjectrRawResponse(HttpResponseMessage response, string body)
    {
        var builder = new StringBuilder();
        // The status line reads, for example, "HTTP/1.1 200 OK"; a null ReasonPhrase leaves
        // nothing after the code. Response headers come first, then content headers, with each
        // value on its own line. A Set-Cookie header with two values gives two lines.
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

        // A blank line separates the headers from the body, mirroring the HTTP message layout.
        builder.AppendLine();
        builder.Append(body ?? string.Empty);
        return builder.ToString();
    }

    private static string FormatInjectrBody(string? body, string? mediaType)
    {
        // An empty or whitespace body gives an empty formatted pane.
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        // The media type is matched by substring, and json is checked first.
        // "application/problem+json" formats as JSON, "application/soap+xml" as XML. Any other
        // type falls through to sniffing, so "text/plain" with body "[1,2]" still formats as JSON.
        if (!string.IsNullOrWhiteSpace(mediaType))
        {
            if (mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                return FormatInjectrJson(body);
            }
            if (mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase) ||
                mediaType.Contains("soap", StringComparison.OrdinalIgnoreCase))
            {
                return FormatInjectrXml(body);
            }
        }

        var trimmed = body.TrimStart();
        if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
        {
            return FormatInjectrJson(body);
        }

        if (trimmed.StartsWith("<"))
        {
            return FormatInjectrXml(body);
        }

        // Text that is neither JSON- nor XML-like is returned unchanged.
        return body;
    }

    private static string FormatInjectrJson(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return body;
        }
    }

    private static string FormatInjectrXml(string body)
    {
        try
        {
            // Malformed XML returns the body unchanged. Saving through an XmlWriter over a
            // StringWriter writes a declaration whose encoding reads utf-16, even when the source
            // had none.
            var document = XDocument.Parse(body);
            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false
            };

            using var stringWriter = new StringWriter();
            // The inner using flushes the XmlWriter before the StringWriter is read.
            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
            {
                document.Save(xmlWriter);
            }
            return stringWriter.ToString();
        }
        catch
        {
            return body;
        }
    }

    private static Dictionary<string, string> ParseInjectrHeaders(string? headers)
    {
        // Lookup ignores case, so a "content-type" line is found by GetHeaderValue(map,
        // "Content-Type").
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(headers))
        {
            return map;
        }

        // Splitting on both CR and LF with empty entries removed accepts CRLF and LF line endings
        // alike.
        var lines = headers.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var separator = line.IndexOf(':');
            // Lines with no colon, or starting with one, are skipped.
            if (separator <= 0)
            {
                continue;
            }

            // The split happens at the first colon only, so "X-Range: 1:5" gives key "X-Range" and
            // value "1:5".
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A repeated name overwrites the earlier value, so each header name is sent at most
            // once.
            map[key] = value;
        }

        return map;
    }

    private static string? GetHeaderValue(Dictionary<string, string> headers, string name)
    {
        // Returns null when the header is absent, letting callers fall back with ??.
        return headers.TryGetValue(name, out var value) ? value : null;
    }

    private static void ApplyInjectrContentHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
    {
        // Without content there is nowhere to put Content-* headers, so they are dropped.
        if (request.Content is null)
        {
            return;
        }

        foreach (var (key, value) in headers)
        {
            if (key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
            {
                request.Content.Headers.TryAddWithoutValidation(key, value);
            }
        }
    }

    private static string GuessInjectrContentType(string body)
    {
        // Leading whitespace is ignored and XML is checked first. "<a/>" gives application/xml,
        // "[1]" gives application/json, and "hello" gives text/plain.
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
    /// The request-object overloads below unpack their fields and forward to the plain overloads
    /// above with the same arguments.
    /// </summary>
    private void SetInjectrResponses(SetInjectrResponsesRequest request, InjectrFormattingContext context)
    {
        SetInjectrResponses(request.Raw, request.Formatted);
    }

    private static string CoalesceInjectrText(CoalesceInjectrTextRequest request, InjectrFormattingContext context)
    {
        return CoalesceInjectrText(request.Value);
    }

    private static string BuildInjectrRawResponse(BuildInjectrRawResponseRequest request, InjectrFormattingContext context)
    {
        return BuildInjectrRawResponse(request.Response, request.Body);
    }

    private static string FormatInjectrBody(FormatInjectrBodyRequest request, InjectrFormattingContext context)
    {
        return FormatInjectrBody(request.Body, request.MediaType);
    }

    private static string FormatInjectrJson(FormatInjectrJsonRequest request, InjectrFormattingContext context)
    {
        return FormatInjectrJson(request.Body);
    }

    private static string FormatInjectrXml(FormatInjectrXmlRequest request, InjectrFormattingContext context)
    {
        return FormatInjectrXml(request.Body);
    }

    private static Dictionary<string, string> ParseInjectrHeaders(ParseInjectrHeadersRequest request, InjectrFormattingContext context)
    {
        return ParseInjectrHeaders(request.Headers);
    }

    private static string? GetHeaderValue(GetInjectrHeaderValueRequest request, InjectrFormattingContext context)
    {
        return GetHeaderValue(request.Headers, request.Name);
    }

    private static void ApplyInjectrContentHeaders(ApplyInjectrContentHeadersRequest request, InjectrFormattingContext context)
    {
        ApplyInjectrContentHeaders(request.HttpRequest, request.Headers);
    }

    private static string GuessInjectrContentType(GuessInjectrContentTypeRequest request, InjectrFormattingContext context)
    {
        return GuessInjectrContentType(request.Body);
    }

    private void OnIntroCirclePointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Both intro handlers act only when the sender's Tag is a string. Pressing follows the
        // same path as hovering, so the description is shown the same way for either.
        if (sender is FrameworkElement element && element.Tag is string mode)
        {
            UpdateIntroDescription(mode, true);
        }
    }

    private void OnIntroCirclePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is string mode)
        {
            UpdateIntroDescription(mode, true);
        }
    }
}
