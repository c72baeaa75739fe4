/*
 * Builds the Traysr panel and its hidden WebView2 section in code, and switches visibility among
 * the Cybr, Traysr, Injectr and Mapr sections and their list panels. It also drives the PDF export
 * overlay, from opening the options through running the section exports to linking each output
 * file to a Trackr session. The Traysr builders each return one element already assigned to its
 * row (title 0, actions 1, status 2, metrics 3, footer 4), and store the controls that change
 * later in fields. Visibility changes go through one request object so every section and list
 * panel is set together, and null elements are skipped. Export state is kept in page fields
 * between opening the overlay and confirming it, such as whether only selected captures are
 * exported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Text;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Preview.InkWorkspace;
using Windows.ApplicationModel.Search;
using Windows.ApplicationModel.UserActivities;
using Windows.ApplicationModel.UserDataTasks;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Diagnostics;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.Display;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Effects;
using Windows.Graphics.Holographic;
using Windows.Graphics.Imaging;
using Windows.Graphics.Printing;
using Windows.Management.Deployment;
using Windows.Perception;
using Windows.Perception.Spatial;
using Windows.Perception.Spatial.Preview;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Security.Isolation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Composition;
using Windows.System;
using SkiaSharp;
using System.Drawing.Drawing2D;
using ValbeRia.States;
using ValbeRia.ViewModels;
namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Returns the panel heading already placed in row 0 of the Traysr list grid, so the caller
    /// only needs to add it.
    /// </summary>
    private static TextBlock CreateTraysrListTitleText()
    {
        var title = new TextBlock
        {
            Text = "TRAYSR",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 229, 231, 235)),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Roboto"),
        };

        Grid.SetRow(title, 0);
        return title;
    }

    /// <summary>
    /// Builds the row-1 button strip and keeps both buttons in fields so scan handlers can toggle
    /// them later. Stop starts disabled, so a scan can only be stopped once something has enabled
    /// it.
    /// </summary>
    private StackPanel CreateTraysrActionsPanel()
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };

        Grid.SetRow(actions, 1);
        _traysrFullAssessmentButton = CreateTraysrActionButton(
            "Full assessment",
            "DarkToolButton",
            OnTraysrFullAssessment);
        _traysrStopButton = CreateTraysrActionButton(
            "Stop",
            "DangerGhostButton",
            OnTraysrStopScan,
            isEnabled: false);
        actions.Children.Add(_traysrFullAssessmentButton);
        actions.Children.Add(_traysrStopButton);
        return actions;
    }

    /// <summary>
    /// Wires the click handler before styling. If the style key is not found in page or application
    /// resources, the button keeps its default style rather than failing.
    /// </summary>
    private Button CreateTraysrActionButton(
        string content,
        string styleKey,
        RoutedEventHandler clickHandler,
        bool isEnabled = true)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 8, 12, 8),
            IsEnabled = isEnabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Click += clickHandler;
        ApplyButtonStyle(button, styleKey);
        return button;
    }

    /// <summary>
    /// Status starts as "Ready." and wraps, so longer scan messages grow the row-2 text downward
    /// instead of being cut off.
    /// </summary>
    private TextBlock CreateTraysrStatusText()
    {
        _traysrStatusText = new TextBlock
        {
            Text = "Ready.",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 209, 213, 219)),
            FontSize = 12,
            FontFamily = new FontFamily("Roboto"),
            TextWrapping = TextWrapping.Wrap,
        };

        Grid.SetRow(_traysrStatusText, 2);
        return _traysrStatusText;
    }

    /// <summary>
    /// Builds a two-column grid with three Auto rows, one per metric. The labels sit in the left
    /// star column and the values sit right-aligned in the right one. Each value TextBlock is
    /// returned through an out field so scan results can overwrite its initial "0".
    /// </summary>
    private Grid CreateTraysrMetricsGrid()
    {
        var metricsGrid = new Grid
        {
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        Grid.SetRow(metricsGrid, 3);
        metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metricsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        metricsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        metricsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddMetricRow(metricsGrid, 0, "Agents", out _traysrAgentsCountText);
        AddMetricRow(metricsGrid, 1, "MCP servers", out _traysrMcpCountText);
        AddMetricRow(metricsGrid, 2, "High risk", out _traysrHighRiskCountText);
        return metricsGrid;
    }

    /// <summary>
    /// Bottom-aligned in row 4 so the trust score and last-scan line stay at the foot of the panel
    /// however tall the rows above are. The last-scan text starts as "Not scanned yet." until a
    /// scan replaces it.
    /// </summary>
    private StackPanel CreateTraysrFooterPanel()
    {
        var footerPanel = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetRow(footerPanel, 4);

        var trustScoreRow = CreateTraysrTrustScoreGrid();
        _traysrLastScanText = new TextBlock
        {
            Text = "Not scanned yet.",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 156, 163, 175)),
            FontSize = 12,
            FontFamily = new FontFamily("Roboto"),
        };

        footerPanel.Children.Add(trustScoreRow);
        footerPanel.Children.Add(_traysrLastScanText);
        return footerPanel;
    }

    /// <summary>
    /// Star column for the label and Auto column for the value, so the value hugs the right edge.
    /// It shows "--" until a score is written to the field.
    /// </summary>
    private Grid CreateTraysrTrustScoreGrid()
    {
        var trustScoreRow = new Grid();
        trustScoreRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        trustScoreRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var trustScoreLabel = new TextBlock
        {
            Text = "Trust score",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 156, 163, 175)),
            FontSize = 12,
            FontFamily = new FontFamily("Roboto"),
        };

        _traysrTrustScoreText = new TextBlock
        {
            Text = "--",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 229, 231, 235)),
            FontSize = 12,
            FontFamily = new FontFamily("Roboto"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(_traysrTrustScoreText, 1);

        trustScoreRow.Children.Add(trustScoreLabel);
        trustScoreRow.Children.Add(_traysrTrustScoreText);
        return trustScoreRow;
    }

    /// <summary>
    /// Idempotent: once the section exists, later calls do nothing. If no host grid can be found,
    /// nothing is created and the field stays null, so a later call tries again.
    /// </summary>
    private void EnsureTraysrSectionUi()
    {
        if (_traysrSection is not null)
        {
            return;
        }

        var hostGrid = ResolveTraysrHostGrid(_maprSection);
        if (hostGrid is null)
        {
            return;
        }

        // The section starts collapsed and is only shown through ApplyCybrLayoutVisibility.
        _traysrSection = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 0, 16, 0),
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The background is set only when the resource resolves to a Brush. Otherwise the border
        // is left transparent.
        if (TryResolveResource("DarkSurfaceAltBrush", out var darkSurfaceAltBrushResource)
            && darkSurfaceAltBrushResource is Brush darkSurfaceAltBrush)
        {
            _traysrSection.Background = darkSurfaceAltBrush;
        }

        // Placed in row 0, column 1 of the host grid, so the host is expected to have at least two
        // columns.
        Grid.SetRow(_traysrSection, 0);
        Grid.SetColumn(_traysrSection, 1);

        var traysrContent = new Grid
        {
            RowSpacing = 12
        };
        // A single star row lets the WebView2 host fill all the height the section receives.
        traysrContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _traysrWebView = new Microsoft.UI.Xaml.Controls.WebView2();
        var webViewHost = new Grid();
        Grid.SetRow(webViewHost, 0);
        webViewHost.Children.Add(_traysrWebView);
        traysrContent.Children.Add(webViewHost);

        _traysrSection.Child = traysrContent;
        hostGrid.Children.Add(_traysrSection);
    }

    /// <summary>
    /// Uses the grid that already holds the given sibling element, so Traysr lands in the same
    /// container. If the sibling is null or not parented by a Grid, the page's named "CybrPanel"
    /// grid is used, and null is returned if that is not a Grid either.
    /// </summary>
    private Grid? ResolveTraysrHostGrid(FrameworkElement? siblingElement)
    {
        if (siblingElement?.Parent is Grid parentGrid)
        {
            return parentGrid;
        }

        return FindName("CybrPanel") as Grid;
    }

    /// <summary>
    /// Adds a label and value pair to the given row. The label goes in column 0 and the value in
    /// column 1, right-aligned, starting at "0".
    /// </summary>
    private void AddMetricRow(Grid metricsGrid, int rowIndex, string label, out TextBlock valueText)
    {
        var labelText = new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 156, 163, 175)),
            FontSize = 12,
            FontFamily = new FontFamily("Roboto"),
        };
        Grid.SetRow(labelText, rowIndex);

        valueText = new TextBlock
        {
            Text = "0",
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 12,
            FontFamily = new FontFamily("Roboto"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetRow(valueText, rowIndex);
        Grid.SetColumn(valueText, 1);

        metricsGrid.Children.Add(labelText);
        metricsGrid.Children.Add(valueText);
    }

    /// <summary>
    /// Leaves the button unchanged when the key is missing or maps to something other than a Style.
    /// </summary>
    private void ApplyButtonStyle(Button button, string resourceKey)
        {
            if (TryResolveResource(resourceKey, out var resource) && resource is Style style)
            {
                button.Style = style;
            }
        }

        /// <summary>
        /// Page-level resources are searched before application resources, so a page entry with the
        /// same key wins. When both lookups miss, the out value is set to null and false is
        /// returned.
        /// </summary>
        private bool TryResolveResource(string key, out object? resource)
        {
            if (Resources.TryGetValue(key, out resource))
            {
                return true;
            }

            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out resource))
            {
                return true;
            }

            resource = null;
            return false;
        }

        /// <summary>
        /// Runs before the layout pass, because SetPanelVisibility skips any Traysr element that is
        /// still null.
        /// </summary>
        private void ApplyCybrPanelVisibility(CybrPanelModeRequest request)
        {

            EnsureTraysrUiIfMissing();
            // Exactly one of the Cybr, Traysr or Injectr section and list pairs is shown, matching
            // the requested mode. The Mapr pair is always hidden here, and only the Cybr mode
            // shows the mode selector.
            ApplyCybrLayoutVisibility(new CybrLayoutVisibilityRequest
            {
                ShowCybrSection = request.Mode == ViewModels.CybrPanelMode.Cybr,
                ShowTraysrSection = request.Mode == ViewModels.CybrPanelMode.Traysr,
                ShowMaprSection = false,
                ShowInjectrSection = request.Mode == ViewModels.CybrPanelMode.Injectr,
                ShowCybrModeSelectorPanel = request.Mode == ViewModels.CybrPanelMode.Cybr,
                ShowTraysrListPanel = request.Mode == ViewModels.CybrPanelMode.Traysr,
                ShowMaprListPanel = false,
                ShowInjectrListPanel = request.Mode == ViewModels.CybrPanelMode.Injectr
            });
        }

        /// <summary>
        /// The header always takes the mode. Its Injectr "new" control shows only when the page is
        /// on the Cybr panel and the mode is Injectr.
        /// </summary>
        private void ApplyCybrHeaderModeState(CybrPanelModeRequest request)
        {
            Header.SetCybrMode(request.Mode);
            var isCybrPanelCurrent = _uiState.CurrentPanel == States.PanelMode.Cybr;
            Header.SetInjectrNewVisible(isCybrPanelCurrent && request.Mode == ViewModels.CybrPanelMode.Injectr);
        }

        /// <summary>
        /// Acts only while the Chartr panel is current. On other panels the Cybr-side visibility is
        /// left as it was.
        /// </summary>
        private void ApplyChartrMaprPanelVisibility()
        {
            if (_uiState.CurrentPanel != States.PanelMode.Chartr)
            {
                return;
            }

            var isMaprMode = ViewModel.SelectedChartrMode == ViewModels.ChartrMode.Mapr;
            // All Cybr-mode sections are hidden, and the Mapr section and its list show only in
            // Mapr mode.
            ApplyCybrLayoutVisibility(new CybrLayoutVisibilityRequest
            {
                ShowCybrSection = false,
                ShowTraysrSection = false,
                ShowMaprSection = isMaprMode,
                ShowInjectrSection = false,
                ShowCybrModeSelectorPanel = false,
                ShowTraysrListPanel = false,
                ShowMaprListPanel = isMaprMode,
                ShowInjectrListPanel = false
            });

            // The surface is initialized before the viewport centering is queued, so centering
            // works on a prepared surface.
            if (isMaprMode)
            {
                InitializeMaprSurface();
                QueueMaprViewportCentering();
            }

            // Runs in either Chartr mode, so the Mapr footer also updates when Mapr is being
            // hidden.
            UpdateMaprFooterVisibility();
        }

        /// <summary>
        /// Sets all eight elements on every call, so a request fully replaces the previous layout
        /// and no earlier visibility carries over.
        /// </summary>
        private void ApplyCybrLayoutVisibility(CybrLayoutVisibilityRequest request)
        {

            SetPanelVisibility(new PanelVisibilityRequest { Element = _cybrSection, IsVisible = request.ShowCybrSection });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _traysrSection, IsVisible = request.ShowTraysrSection });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _maprSection, IsVisible = request.ShowMaprSection });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _injectrSection, IsVisible = request.ShowInjectrSection });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _cybrModeSelectorPanel, IsVisible = request.ShowCybrModeSelectorPanel });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _traysrListPanel, IsVisible = request.ShowTraysrListPanel });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _maprListPanel, IsVisible = request.ShowMaprListPanel });
            SetPanelVisibility(new PanelVisibilityRequest { Element = _injectrListPanel, IsVisible = request.ShowInjectrListPanel });
        }

        /// <summary>
        /// A null element is skipped, which lets visibility be applied before optional sections
        /// such as Traysr have been built.
        /// </summary>
        private static void SetPanelVisibility(PanelVisibilityRequest request)
        {
            if (request.Element == null)
            {
                return;
            }

            request.Element.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Links an export only when the path is non-blank and the session combo's selected item
        /// carries a TrackrSession tag. With no session selected, the file is written but not
        /// linked.
        /// </summary>
        private void AddTrackrExportOutput(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            if (_exportTrackrSessionCombo?.SelectedItem is not ComboBoxItem { Tag: ViewModels.TrackrSession session })
            {
                return;
            }

            // An absolute Windows path becomes a file: URI. A relative path makes the Uri
            // constructor throw UriFormatException.
            var uri = new Uri(outputPath, UriKind.Absolute);
            session.AddExportLink(new ViewModels.TrackrSession.ExportLinkRequest
            {
                Link = uri.AbsoluteUri
            });
        }

        /// <summary>
        /// The selected-only flag is kept in a field because the confirm handler runs later and
        /// needs to know which button opened the overlay.
        /// </summary>
        private void ShowExportOptions(ExportOptionsOverlayRequest request)
        {
            _exportSelectedOnly = request.SelectedOnly;

            var hasCaptures = ViewModel.Captures.Count > 0;
            var hasCharters = ViewModel.Charters.Count > 0;
            var hasCybr = _hasOnlineCybrResults || _hasOfflineCybrResults;
            // Each section's checkbox is configured from whether data exists: captures for the
            // test session, charters, and either online or offline Cybr results.
            ConfigureExportSection(new ExportSectionState { CheckBox = _exportTestSessionCheckBox, IsAvailable = hasCaptures });
            ConfigureExportSection(new ExportSectionState { CheckBox = _exportChartersCheckBox, IsAvailable = hasCharters });
            ConfigureExportSection(new ExportSectionState { CheckBox = _exportCybrCheckBox, IsAvailable = hasCybr });
            // Optimized output is switched back on every time the overlay opens, so an earlier
            // choice does not carry over.
            if (_exportOptimizedToggle is not null)
            {
                _exportOptimizedToggle.IsOn = true;
            }
            PopulateExportTrackrCombos();

            if (_exportOptionsOverlay is not null)
                _exportOptionsOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The lane list is rebuilt on every open and To Do is preselected. The session list is
        /// then refreshed directly, so it matches that lane even if the selection change raises no
        /// event.
        /// </summary>
        private void PopulateExportTrackrCombos()
        {
            if (_exportTrackrLaneCombo is null || _exportTrackrSessionCombo is null)
            {
                return;
            }

            _exportTrackrLaneCombo.Items.Clear();
            _exportTrackrLaneCombo.Items.Add(new ComboBoxItem { Content = "To Do", Tag = ViewModels.TrackrLane.ToDo });
            _exportTrackrLaneCombo.Items.Add(new ComboBoxItem { Content = "In Progress", Tag = ViewModels.TrackrLane.InProgress });
            _exportTrackrLaneCombo.Items.Add(new ComboBoxItem { Content = "Done", Tag = ViewModels.TrackrLane.Done });
            _exportTrackrLaneCombo.SelectedIndex = 0;
            RefreshExportTrackrSessions();
        }

        private void RefreshExportTrackrSessions()
        {
            if (_exportTrackrLaneCombo is null || _exportTrackrSessionCombo is null)
            {
                return;
            }

            // Sessions are cleared first so only the chosen lane's sessions remain. When the lane
            // has none, nothing is selected and AddTrackrExportOutput links nothing.
            _exportTrackrSessionCombo.Items.Clear();
            var lane = GetSelectedTrackrLane(_exportTrackrLaneCombo);
            var sessions = GetTrackrSessionsForLane(lane);
            foreach (var session in sessions)
            {
                _exportTrackrSessionCombo.Items.Add(new ComboBoxItem
                {
                    Content = session.Title,
                    Tag = session
                });
            }

            if (_exportTrackrSessionCombo.Items.Count > 0)
            {
                _exportTrackrSessionCombo.SelectedIndex = 0;
            }
        }

        private void OnExportTrackrLaneChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshExportTrackrSessions();
        }

        private void HideExportOptions()
        {
            if (_exportOptionsOverlay is not null)
                _exportOptionsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The status indicator is shown before the export action starts and is always hidden in
        /// finally. An exception from the action is shown in a dialog and does not reach the caller.
        /// </summary>
        private async Task RunExportWithStatusAsync(ExportStatusRequest request)
        {
            StartExportStatus(request);

            try
            {
                await request.ExportAction();
            }
            catch (Exception ex)
            {
                await new ContentDialog
                {
                    Title = "Export failed",
                    Content = ex.Message,
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot
                }.ShowAsync();
            }
            finally
            {
                StopExportStatus();
            }
        }

        /// <summary>
        /// Requires both the panel and its text. The footer buttons are hidden while the status
        /// panel shows, so the user cannot start another export during this one.
        /// </summary>
        private void StartExportStatus(ExportStatusRequest request)
        {
            if (_exportStatusPanel is null || _exportStatusText is null)
            {
                return;
            }

            _exportStatusText.Text = request.StatusText;
            _exportStatusPanel.Visibility = Visibility.Visible;

            if (_sessionFooterButtonsPanel is not null)
            {
                _sessionFooterButtonsPanel.Visibility = Visibility.Collapsed;
            }

            _exportProgressStoryboard?.Begin();
        }

        /// <summary>
        /// Reverses StartExportStatus by stopping the animation, hiding the status and restoring
        /// the footer buttons. It needs only the panel.
        /// </summary>
        private void StopExportStatus()
        {
            if (_exportStatusPanel is null)
            {
                return;
            }

            _exportProgressStoryboard?.Stop();
            _exportStatusPanel.Visibility = Visibility.Collapsed;

            if (_sessionFooterButtonsPanel is not null)
            {
                _sessionFooterButtonsPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Both export buttons are enabled when any one source exists, such as charters with no
        /// captures and no Cybr results.
        /// </summary>
        private void UpdateExportButtons()
        {
            var hasCaptures = ViewModel.Captures.Count > 0;
            var hasCybr = _hasOnlineCybrResults || _hasOfflineCybrResults;
            var hasCharters = ViewModel.Charters.Count > 0;
            var hasAnything = hasCaptures || hasCybr || hasCharters;

            if (ExportPdfButton is not null)
                ExportPdfButton.IsEnabled = hasAnything;
            if (ExportSelectedButton is not null)
                ExportSelectedButton.IsEnabled = hasAnything;
        }

        private async void OnExportPdfAsync(object sender, RoutedEventArgs e)
        {
            ShowExportOptions(new ExportOptionsOverlayRequest { SelectedOnly = false });
        }

        private async void OnExportSelectedAsync(object sender, RoutedEventArgs e)
        {
            ShowExportOptions(new ExportOptionsOverlayRequest { SelectedOnly = true });
        }

        private void OnExportOptionsCancel(object sender, RoutedEventArgs e)
        {
            HideExportOptions();
        }

        /// <summary>
        /// The selection is read before the overlay is hidden. The method returns without exporting
        /// when no section is chosen or when the capture list comes back null.
        /// </summary>
        private async void OnExportOptionsConfirmAsync(object sender, RoutedEventArgs e)
        {
            var selection = ReadExportOptionsSelection();
            HideExportOptions();

            if (!HasAnySelectedExportSection(selection))
            {
                return;
            }

            var captureList = BuildCaptureListForExport(selection);
            if (captureList is null)
            {
                return;
            }

            // ToList takes a snapshot, so charters added during the awaited exports are not part
            // of this package.
            var charterList = selection.ExportCharters
                ? ViewModel.Charters.ToList()
                : new List<CharterEntry>();

            var package = new ExportPackage
            {
                Options = selection,
                CaptureList = captureList,
                CharterList = charterList,
                Cybr = GetCybrExportPayload(selection)
            };

            // With two or more sections enabled, one combined export runs instead of separate
            // ones.
            if (GetEnabledSectionCount(selection) > 1)
            {
                await ExportCombinedSectionAsync(package);
                return;
            }

            // With exactly one section enabled, the three section exporters are awaited in order,
            // each receiving the same package and its Options.
            await ExportSessionSectionAsync(package);
            await ExportChartersSectionAsync(package);
            await ExportCybrSectionAsync(package);
        }

        /// <summary>
        /// Without the thumbnail list, the view model's selected capture is used, or an empty list
        /// if there is none. IDs are compared case-insensitively.
        /// </summary>
        private List<CaptureEntry> GetSelectedCapturesForExport()
        {
            if (CaptrThumbList is null)
                return ViewModel.SelectedCapture != null ? new List<CaptureEntry> { ViewModel.SelectedCapture } : new List<CaptureEntry>();

            var selectedIds = CaptrThumbList.SelectedItems.OfType<CaptureEntry>().Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // When nothing is selected in the list, the view model's selected capture is used
            // instead.
            if (selectedIds.Count == 0 && ViewModel.SelectedCapture is not null)
                selectedIds.Add(ViewModel.SelectedCapture.Id);

            // Results follow the order of ViewModel.Captures, not the selection order. For
            // example, selecting "B2" then "a1" against captures A1, b2, c3 returns A1 and b2.
            // Captures that share an ID are all included.
            return ViewModel.Captures.Where(c => selectedIds.Contains(c.Id)).ToList();
        }
}
