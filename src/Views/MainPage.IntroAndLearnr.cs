/*
 * Drives the start page's interactive pieces: a mode description panel with three selectable
 * circles, the licence activation area, and a tiles-and-columns tips browser. Hovering or choosing
 * a mode rewrites one shared text block and highlights the matching circle, and leaving a circle
 * restores the welcome text with links. Activating a key goes through the billing service, which
 * is then read again to pick one of three presentation states for the licence controls; Purchase
 * shows the subscription page in a dialog and reads the state again once it closes. Choosing a
 * tips tile looks up that category's entries, numbers them and splits them across four text boxes,
 * and recolours every tile.
 */
using ValbeRia.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Text;
using WinRT;

namespace ValbeRia.Views;

public sealed partial class MainPage
{
    /// <summary>
    /// Any mode other than "Chartr" or "Cybr", including an empty string, shows the Captr text.
    /// When setSelected is false only the text changes, and the circles keep highlighting the mode
    /// stored earlier.
    /// </summary>
    private void UpdateIntroDescription(string mode, bool setSelected)
    {
        if (_introDescriptionText == null)
        {
            return;
        }

        if (setSelected)
        {
            _introSelectedMode = mode;
        }

        // The welcome content is built from Inlines, so they are cleared before the plain Text is
        // set, leaving no old runs behind.
        _introDescriptionText.Inlines.Clear();
        _introDescriptionText.Text = mode switch
        {
            "Chartr" => "Chartr helps you plan test missions and document charters before you explore.",
            "Cybr" => "Cybr scans surface accessibility and metadata gaps so you can tighten your web coverage.",
            _ => "Captr records your test journey with screenshots, events, and system metrics so engineers can replay what happened."
        };

        UpdateIntroCircleFocus();
    }

    /// <summary>
    /// If any of the three circles is null, no circle is updated, so all three always change
    /// together. Exactly one circle is highlighted when the stored mode matches a name, and none
    /// when it is empty.
    /// </summary>
    private void UpdateIntroCircleFocus()
    {
        if (_introCaptrCircle == null)
        {
            return;
        }

        if (_introChartrCircle == null)
        {
            return;
        }

        if (_introCybrCircle == null)
        {
            return;
        }

        ApplyIntroCircleState(_introCaptrCircle, _introSelectedMode == "Captr");
        ApplyIntroCircleState(_introChartrCircle, _introSelectedMode == "Chartr");
        ApplyIntroCircleState(_introCybrCircle, _introSelectedMode == "Cybr");
    }

    private async void OnIntroCommunityLinkClickAsync(Hyperlink sender, HyperlinkClickEventArgs args)
    {
        _ = global::Windows.System.Launcher.LaunchUriAsync(new System.Uri("https://www.linkedin.com/company/sample-testing-community"));
    }

    private void OnIntroCirclePointerExited(object sender, PointerRoutedEventArgs e)
    {
        // An empty mode matches no circle, so all three drop to the dimmed, borderless state.
        _introSelectedMode = string.Empty;
        SetIntroDefaultContent();
        UpdateIntroCircleFocus();
    }

    /// <summary>
    /// Rebuilds the welcome text: a heading, the three modes with their markers, a call to action,
    /// and a trailing sentence with an inline community link.
    /// </summary>
    private void SetIntroDefaultContent()
    {
        if (_introDescriptionText == null)
        {
            return;
        }

        // Text is blanked first so that plain text set by UpdateIntroDescription does not stay
        // alongside the new runs.
        _introDescriptionText.Text = string.Empty;
        _introDescriptionText.Inlines.Clear();
        _introDescriptionText.Inlines.Add(new Run { Text = "Welcome to Velnero" });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "Build, manage and execute testing activities from a single workspace." });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "Start here" });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "🔴 Captr Capture screenshots, user actions and supporting evidence." });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "🔵 Chartr Plan and manage structured test activities." });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "⚪ Cybr Discover accessibility and quality gaps." });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "Ready to begin?" });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "Create your first test workspace and start capturing evidence." });
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new LineBreak());
        _introDescriptionText.Inlines.Add(new Run { Text = "Join the " });

        // A new Hyperlink is made on every rebuild, so each link instance carries exactly one
        // Click subscription, and that handler alone opens the page: a NavigateUri would open it
        // a second time.
        var communityLink = new Hyperlink
        {
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 59, 48)),
            FontWeight = FontWeights.Bold,
            TextDecorations = TextDecorations.None
        };
        communityLink.Inlines.Add(new Run { Text = "Test Community" });
        communityLink.Click += OnIntroCommunityLinkClickAsync;

        _introDescriptionText.Inlines.Add(communityLink);
        _introDescriptionText.Inlines.Add(new Run { Text = " for testing tips and guidance." });
    }

    /// <summary>
    /// Flow: read and trim the key, reject blank input with a dialog, disable the button, activate,
    /// then refresh billing and the licence controls on success. Any other result or an exception
    /// ends in a failure dialog.
    /// </summary>
    private async void OnIntroActivateLicenseClickAsync(object sender, RoutedEventArgs e)
    {
        if (_introLicenseKeyTextBox == null)
        {
            return;
        }

        var licenseKey = _introLicenseKeyTextBox.Text?.Trim() ?? string.Empty;
        // A key of only spaces trims to empty and is rejected here without calling the billing
        // service.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            await ShowIntroLicenseDialogAsync("Enter your license key to activate access.");
            return;
        }

        if (_introActivateLicenseButton != null)
        {
            // The button stays disabled across every await below, so it cannot start a second
            // activation while one is running. The finally block turns it back on on every path.
            _introActivateLicenseButton.IsEnabled = false;
        }

        try
        {
            var activationResult = await _billingService.ActivateLicenseKeyAsync(licenseKey);
            if (activationResult == BillingPurchaseResult.Succeeded)
            {
                await _billingService.RefreshAsync();
                await UpdateIntroLicenseActivationPresentationAsync();
                await ShowIntroLicenseDialogAsync("Thanks for the support!");
                // The key box is cleared only after success, so a failed key stays in the box for
                // correction.
                _introLicenseKeyTextBox.Text = string.Empty;
                return;
            }

            await ShowIntroLicenseDialogAsync("License activation failed. Check your key and try again.");
        }
        catch (Exception ex)
        {
            // The exception is logged and shown as a general failure instead of escaping the async
            // void handler.
            CrashLogger.Write("MainPage.OnIntroActivateLicenseClickAsync", ex);
            await ShowIntroLicenseDialogAsync("License activation failed. Please try again.");
        }
        finally
        {
            if (_introActivateLicenseButton != null)
            {
                _introActivateLicenseButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Reads billing state again and maps it to a presentation state. If the controls are missing
    /// it does nothing, and if the refresh throws it falls back to ActivationRequired.
    /// </summary>
    private async Task UpdateIntroLicenseActivationPresentationAsync()
    {
        if (!HasIntroLicensePresentationControls())
        {
            return;
        }

        try
        {
            var billingState = await _billingService.RefreshAsync();
            var state = GetIntroLicensePresentationState(billingState);
            ApplyIntroLicensePresentationState(state);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("MainPage.UpdateIntroLicenseActivationPresentationAsync", ex);
            ApplyIntroLicensePresentationState(IntroLicensePresentationState.ActivationRequired);
        }
    }

    /// <summary>
    /// Checks run in priority order: a lifetime licence or an active subscription gives
    /// LicenseActive before trial status is looked at. A trial counts only while unexpired, so an
    /// expired trial with no licence gives ActivationRequired.
    /// </summary>
    private IntroLicensePresentationState GetIntroLicensePresentationState(BillingState billingState)
    {
        if (billingState.HasLifetimeLicense)
        {
            return IntroLicensePresentationState.LicenseActive;
        }

        if (billingState.HasActiveSubscription)
        {
            return IntroLicensePresentationState.LicenseActive;
        }

        if (billingState.IsTrial && !billingState.IsTrialExpired)
        {
            return IntroLicensePresentationState.DemoActive;
        }

        return IntroLicensePresentationState.ActivationRequired;
    }

    /// <summary>
    /// The activation grid is visible in every state. Only the status text and the purchase button
    /// change.
    /// </summary>
    private void ApplyIntroLicensePresentationState(IntroLicensePresentationState state)
    {
        if (!HasIntroLicensePresentationControls())
        {
            return;
        }

        switch (state)
        {
            case IntroLicensePresentationState.LicenseActive:
                _introLicenseActivationGrid.Visibility = Visibility.Visible;
                _introLicenseActiveText.Text = "License active";
                _introLicenseActiveText.Visibility = Visibility.Visible;
                _introPurchaseButton.Visibility = Visibility.Visible;
                // With a licence active the purchase button stays in view but disabled and dimmed
                // to 0.45.
                _introPurchaseButton.IsEnabled = false;
                _introPurchaseButton.Opacity = 0.45;
                break;

            case IntroLicensePresentationState.DemoActive:
                _introLicenseActivationGrid.Visibility = Visibility.Visible;
                _introLicenseActiveText.Text = "Demo active";
                _introLicenseActiveText.Visibility = Visibility.Visible;
                _introPurchaseButton.Visibility = Visibility.Visible;
                _introPurchaseButton.IsEnabled = true;
                _introPurchaseButton.Opacity = 1;
                break;

            default:
                _introLicenseActivationGrid.Visibility = Visibility.Visible;
                // With nothing active there is no status text and no purchase button, only the
                // activation grid.
                _introLicenseActiveText.Visibility = Visibility.Collapsed;
                _introPurchaseButton.Visibility = Visibility.Collapsed;
                _introPurchaseButton.IsEnabled = true;
                _introPurchaseButton.Opacity = 1;
                break;
        }
    }

    /// <summary>
    /// All three controls must exist before any state is applied, because every branch above
    /// touches all three.
    /// </summary>
    private bool HasIntroLicensePresentationControls()
    {
        return _introLicenseActivationGrid != null
            && _introLicenseActiveText != null
            && _introPurchaseButton != null;
    }

    private async void OnIntroPurchaseClickAsync(object sender, RoutedEventArgs e)
    {
        await LaunchPurchaseFlowAsync(mode: null);
    }

    /// <summary>
    /// Shows the registered SubscriptionPage in a dialog over this page, where the purchase mode
    /// (subscription or full app) is chosen and a key can be activated; mode is null because no
    /// caller chooses one beforehand. The user closes the dialog, and the licence controls are then
    /// refreshed, since a purchase or an activation may have changed the billing state. A failure
    /// is logged, not shown.
    /// </summary>
    private async Task LaunchPurchaseFlowAsync(string? mode)
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Purchase",
                Content = ((App)Application.Current).Services.GetRequiredService<SubscriptionPage>(),
                CloseButtonText = "Close",
                XamlRoot = this.XamlRoot
            };

            await dialog.ShowAsync();
            await UpdateIntroLicenseActivationPresentationAsync();
        }
        catch (Exception ex)
        {
            CrashLogger.Write("MainPage.LaunchPurchaseFlowAsync", ex);
        }
    }

    /// <summary>
    /// Shows a one-button dialog. XamlRoot is taken from the page because a WinUI 3 ContentDialog
    /// must have one before it is shown.
    /// </summary>
    private async Task ShowIntroLicenseDialogAsync(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "Activation Status",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = this.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// A selected circle gets a white border at full opacity. Other circles get a transparent
    /// border at 0.6, which keeps their size unchanged.
    /// </summary>
    private static void ApplyIntroCircleState(Border circle, bool isSelected)
    {
        circle.BorderBrush = new SolidColorBrush(isSelected ? Colors.White : Colors.Transparent);
        circle.Opacity = isSelected ? 1 : 0.6;
    }

    /// <summary>
    /// Hover handlers are removed before they are added, so calling this more than once still
    /// leaves one subscription per tile. It then selects "FunctionalTesting" as the starting
    /// category.
    /// </summary>
    private void InitializeLearnrTiles()
    {
        if (_learnrTilePanel is not null)
        {
            foreach (var button in _learnrTilePanel.Children.OfType<Button>())
            {
                button.PointerEntered -= OnLearnrTilePointerEntered;
                button.PointerExited -= OnLearnrTilePointerExited;
                button.PointerEntered += OnLearnrTilePointerEntered;
                button.PointerExited += OnLearnrTilePointerExited;
            }
        }

        SelectLearnrCategory("FunctionalTesting");
    }

    private void OnLearnrTilePointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.Opacity = 1.0;
        }
    }

    /// <summary>
    /// Restores the resting opacity after hover. For example, the selected tile goes back to 1.0,
    /// another tile to 0.5, and an unselected "Wisdom" tile to 0.0, so that tile is seen only while
    /// hovered.
    /// </summary>
    private void OnLearnrTilePointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Button { Tag: string categoryKey } button)
        {
            return;
        }

        button.Opacity = ResolveLearnrTileOpacity(new LearnrTileOpacityRequest { CategoryKey = categoryKey, SelectedCategoryKey = _selectedLearnrCategoryKey });
    }

    /// <summary>
    /// Only buttons whose Tag is a string can select a category. Other senders are ignored.
    /// </summary>
    private void OnLearnrTileClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string categoryKey })
        {
            return;
        }

        SelectLearnrCategory(categoryKey);
    }

    /// <summary>
    /// If any tips control is missing, nothing changes, not even the stored selected key. Otherwise
    /// the columns are filled before the tiles are restyled.
    /// </summary>
    private void SelectLearnrCategory(string categoryKey)
    {
        if (!TryGetLearnrUi(out var ui))
        {
            return;
        }

        _selectedLearnrCategoryKey = categoryKey;
        var knowledgeEntries = ResolveLearnrEntries(categoryKey);
        // Four columns here match the four text boxes that ApplyLearnrColumns writes to.
        var columns = BuildNumberedColumns(knowledgeEntries, columnCount: 4);

        ApplyLearnrColumns(ui, columns);
        UpdateLearnrTileSelection(categoryKey, ui.TilePanel);
    }

    /// <summary>
    /// Gathers the tile panel and the four column boxes into one object and succeeds only when none
    /// of the five is null. On failure ui is null.
    /// </summary>
    private bool TryGetLearnrUi(out LearnrUi ui)
    {
        ui = null;
        if (_learnrTilePanel is null)
        {
            return false;
        }

        if (_learnrKnowledgeTextBoxCol1 is null)
        {
            return false;
        }

        if (_learnrKnowledgeTextBoxCol2 is null)
        {
            return false;
        }

        if (_learnrKnowledgeTextBoxCol3 is null)
        {
            return false;
        }

        if (_learnrKnowledgeTextBoxCol4 is null)
        {
            return false;
        }

        ui = new LearnrUi
        {
            Col1 = _learnrKnowledgeTextBoxCol1,
            Col2 = _learnrKnowledgeTextBoxCol2,
            Col3 = _learnrKnowledgeTextBoxCol3,
            Col4 = _learnrKnowledgeTextBoxCol4,
            TilePanel = _learnrTilePanel
        };

        return true;
    }

    /// <summary>
    /// An unknown key gives a single message. BuildNumberedColumns then shows it as "1. ..." in the
    /// first column, with the other three empty.
    /// </summary>
    private static IReadOnlyList<string> ResolveLearnrEntries(string categoryKey)
    {
        if (!_learnrContentByCategory.TryGetValue(categoryKey, out var knowledgeEntries))
        {
            return new[] { "No content configured for this category." };
        }

        return knowledgeEntries;
    }

    /// <summary>
    /// Expects at least four entries, one for each column box in order.
    /// </summary>
    private static void ApplyLearnrColumns(LearnrUi ui, IReadOnlyList<string> columns)
    {
        ui.Col1.Text = columns[0];
        ui.Col2.Text = columns[1];
        ui.Col3.Text = columns[2];
        ui.Col4.Text = columns[3];
    }

    /// <summary>
    /// Every Button child in the panel is restyled, not just the old and new selection. A tile
    /// whose Tag is not a string is never selected and rests at 0.5.
    /// </summary>
    private static void UpdateLearnrTileSelection(string categoryKey, Panel tilePanel)
    {
        foreach (var button in tilePanel.Children.OfType<Button>())
        {
            var buttonCategory = button.Tag as string;
            var isSelected = string.Equals(buttonCategory, categoryKey, StringComparison.Ordinal);
            button.Opacity = ResolveLearnrTileOpacity(new LearnrTileOpacityRequest { CategoryKey = buttonCategory, SelectedCategoryKey = categoryKey });
            button.BorderBrush = isSelected
                ? new SolidColorBrush(ColorHelper.FromArgb(255, 211, 47, 47))
                : new SolidColorBrush(Colors.Transparent);
            // The thickness is the same for selected and unselected tiles, so only the border
            // colour marks the selection and tile sizes do not change.
            button.BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// A blank key gives 0.5, the selected key gives 1.0, "Wisdom" when not selected gives 0.0, and
    /// any other key gives 0.5. Keys are compared ordinally, so the case must match.
    /// </summary>
    private static double ResolveLearnrTileOpacity(LearnrTileOpacityRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CategoryKey))
        {
            return 0.5;
        }

        return string.Equals(request.CategoryKey, request.SelectedCategoryKey, StringComparison.Ordinal)
            ? 1.0
            : string.Equals(request.CategoryKey, "Wisdom", StringComparison.Ordinal)
                ? 0.0
                : 0.5;
    }

    /// <summary>
    /// Numbering runs across the whole list, not per column, so column two continues where column
    /// one stopped.
    /// </summary>
    private static IReadOnlyList<string> BuildNumberedColumns(IReadOnlyList<string> entries, int columnCount)
    {
        if (columnCount <= 0)
        {
            return new[] { string.Empty };
        }

        // Entries are trimmed and blank or null ones are dropped before numbering, so numbers have
        // no gaps.
        var normalizedEntries = entries
            .Select(entry => entry?.Trim())
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Cast<string>()
            .ToList();

        var columns = new string[columnCount];
        if (normalizedEntries.Count == 0)
        {
            return columns;
        }

        // Columns are filled front to back with up to ceil(count / columns) entries each. For
        // example, 10 entries over 4 columns gives 3 per column: 1-3, 4-6, 7-9, 10. With 5 entries
        // it gives 2 per column: 1-2, 3-4, 5, and an empty last column.
        var itemsPerColumn = (int)Math.Ceiling(normalizedEntries.Count / (double)columnCount);
        for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
        {
            var builder = new StringBuilder();
            var startIndex = columnIndex * itemsPerColumn;
            // When startIndex is past the end, the loop does not run and that column gets an empty
            // string.
            var endExclusive = Math.Min(startIndex + itemsPerColumn, normalizedEntries.Count);

            for (var entryIndex = startIndex; entryIndex < endExclusive; entryIndex++)
            {
                if (builder.Length > 0)
                {
                    // Two line breaks put a blank line between consecutive entries in a column.
                    builder.AppendLine().AppendLine();
                }

                builder.Append(entryIndex + 1)
                    .Append(". ")
                    .Append(normalizedEntries[entryIndex]);
            }

            columns[columnIndex] = builder.ToString();
        }

        return columns;
    }
}
