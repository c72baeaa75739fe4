/*
 * Drives which work area the page shows. A top-level PanelMode (Captr, Chartr, Cybr) is combined
 * with the sub-mode held in the view-model for each area. The result decides panel visibility,
 * header buttons, indicator texts and section visibility. SetMode is the entry point for a
 * top-level switch; SetCaptrMode and SetChartrMode change a sub-mode and reapply only the visuals
 * that apply to the current panel. Buttons and the 1/2/3 keys (number row or numpad) reach the
 * same selection handlers, with a flag telling them which path was used. Charter add, delete and
 * clear actions log an event, change the view-model, and refresh the export buttons.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Views
{
    public sealed partial class MainPage
    {
        /// <summary>
        /// _uiState.CurrentPanel is set first because the visibility, header and section helpers
        /// called afterwards read it instead of the request.
        /// </summary>
        private void SetMode(PanelModeRequest request)
        {
            _uiState.CurrentPanel = request.Mode;
            ApplyModePanelVisibility(request);
            HideExportOptions();
            ApplyModeHeaderState(request);
            ApplyModeSpecificState(request);
            UpdateMaprFooterVisibility();
            UpdateExportButtons();
        }

        private void ApplyModePanelVisibility(PanelModeRequest request)
        {
            var visibilityState = ResolvePanelVisibilityState(request);
            CaptrPanel.Visibility = visibilityState.CaptrPanelVisibility;
            ChartrPanel.Visibility = visibilityState.ChartrPanelVisibility;
            CybrPanel.Visibility = visibilityState.CybrPanelVisibility;
            AnnotationButtonsPanel.Visibility = visibilityState.AnnotationButtonsVisibility;
        }

        /// <summary>
        /// Some sub-modes are shown inside another area's panel. Captr with the Trackr sub-mode
        /// collapses the Captr panel and annotation buttons and shows the Chartr panel instead.
        /// Chartr with the Mapr sub-mode shows both the Chartr and Cybr panels. For example, Captr
        /// plus Trackr gives Captr collapsed, Chartr visible, Cybr collapsed and annotations
        /// collapsed.
        /// </summary>
        private PanelVisibilityState ResolvePanelVisibilityState(PanelModeRequest request)
        {
            var mode = request.Mode;
            var isCaptrTrackr = IsCaptrTrackrMode(mode);
            var isChartrMapr = IsChartrMaprMode(mode);
            var isCaptrContentVisible = mode == PanelMode.Captr && !isCaptrTrackr;
            return new PanelVisibilityState
            {
                CaptrPanelVisibility = ToVisibility(isCaptrContentVisible),
                ChartrPanelVisibility = ToVisibility(mode == PanelMode.Chartr || isCaptrTrackr),
                CybrPanelVisibility = ToVisibility(mode == PanelMode.Cybr || isChartrMapr),
                AnnotationButtonsVisibility = ToVisibility(isCaptrContentVisible)
            };
        }

        private bool IsCaptrTrackrMode(PanelMode mode)
        {
            return mode == PanelMode.Captr && ViewModel.SelectedCaptrPanelMode == CaptrPanelMode.Trackr;
        }

        private bool IsChartrMaprMode(PanelMode mode)
        {
            return mode == PanelMode.Chartr && ViewModel.SelectedChartrMode == ChartrMode.Mapr;
        }

        private static Visibility ToVisibility(bool isVisible)
        {
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Clears any status text, then sets indicator texts from all three stored sub-modes,
        /// whatever the active mode is. Each "new"/"create"/"record" button is visible only for its
        /// exact panel and sub-mode pair. The Chartr and Cybr mode selectors are always hidden
        /// here.
        /// </summary>
        private void ApplyModeHeaderState(PanelModeRequest request)
        {
            var mode = request.Mode;
            Header.SetStatus(string.Empty);
            Header.SetActiveMode(mode);
            ApplyHeaderIndicatorTexts(new HeaderIndicatorTextRequest
            {
                CaptrMode = ViewModel.SelectedCaptrPanelMode,
                ChartrMode = ViewModel.SelectedChartrMode,
                CybrMode = ViewModel.SelectedCybrPanelMode
            });
            Header.SetRecordVisible(mode == PanelMode.Captr && ViewModel.SelectedCaptrPanelMode == CaptrPanelMode.Captr);
            Header.SetChartrNewVisible(mode == PanelMode.Chartr && ViewModel.SelectedChartrMode == ChartrMode.Chartr);
            Header.SetTrackrCreateVisible(mode == PanelMode.Captr && ViewModel.SelectedCaptrPanelMode == CaptrPanelMode.Trackr);
            Header.SetChartrModeVisible(false);
            Header.SetCybrModeVisible(false);
            Header.SetMaprNewVisible(mode == PanelMode.Chartr && ViewModel.SelectedChartrMode == ChartrMode.Mapr);
            Header.SetInjectrNewVisible(mode == PanelMode.Cybr && ViewModel.SelectedCybrPanelMode == CybrPanelMode.Injectr);
        }

        private void ApplyHeaderIndicatorTexts(HeaderIndicatorTextRequest request)
        {
            Header.SetIndicatorTexts(new HeaderView.IndicatorTexts
            {
                Captr = GetCaptrIndicatorText(request.CaptrMode),
                Chartr = GetChartrIndicatorText(request.ChartrMode),
                Cybr = GetCybrIndicatorText(request.CybrMode)
            });
        }

        /// <summary>
        /// Every Captr sub-mode other than Trackr shows as "Captr"; the Chartr and Cybr helpers
        /// below likewise fall back to their area name for unlisted values.
        /// </summary>
        private static string GetCaptrIndicatorText(CaptrPanelMode mode)
        {
            return mode == CaptrPanelMode.Trackr ? "Trackr" : "Captr";
        }

        private static string GetChartrIndicatorText(ChartrMode mode)
        {
            return mode switch
            {
                ChartrMode.Learnr => "Learnr",
                ChartrMode.Mapr => "Mapr",
                _ => "Chartr"
            };
        }

        private static string GetCybrIndicatorText(CybrPanelMode mode)
        {
            return mode switch
            {
                CybrPanelMode.Injectr => "Injectr",
                CybrPanelMode.Traysr => "Traysr",
                _ => "Cybr"
            };
        }

        /// <summary>
        /// Re-applies the stored sub-mode of the newly active area. Cybr uses the page field
        /// _cybrMode for its online/offline mode together with the view-model's panel mode. Any
        /// other PanelMode value does nothing.
        /// </summary>
        private void ApplyModeSpecificState(PanelModeRequest request)
        {
            switch (request.Mode)
            {
                case PanelMode.Captr:
                    SetCaptrMode(new CaptrModeRequest { Mode = ViewModel.SelectedCaptrPanelMode });
                    break;
                case PanelMode.Cybr:
                    SetCybrMode(new CybrModeRequest { Mode = _cybrMode });
                    SetCybrPanelMode(new CybrPanelModeRequest { Mode = ViewModel.SelectedCybrPanelMode });
                    break;
                case PanelMode.Chartr:
                    SetChartrMode(new ChartrModeRequest { Mode = ViewModel.SelectedChartrMode });
                    ApplyChartrMaprPanelVisibility();
                    break;
            }
        }

        private void OnChartrModeChanged(object sender, HeaderView.ChartrModeChangedEventArgs e)
        {
            HandleChartrModeChanged(new RoutedBindingRequest { Sender = sender }, e);
        }

        private void HandleChartrModeChanged(RoutedBindingRequest request, HeaderView.ChartrModeChangedEventArgs e)
        {
            SetChartrMode(new ChartrModeRequest { Mode = e.Mode });
        }

        /// <summary>
        /// The mode is stored in the view-model before the visuals are applied, because
        /// ApplyModePanelVisibility reads ViewModel.SelectedChartrMode to detect the Mapr case.
        /// </summary>
        private void SetChartrMode(ChartrModeRequest request)
        {
            var mode = request.Mode;
            ViewModel.SelectedChartrMode = mode;
            ApplyHeaderIndicatorTexts(new HeaderIndicatorTextRequest
            {
                CaptrMode = ViewModel.SelectedCaptrPanelMode,
                ChartrMode = mode,
                CybrMode = ViewModel.SelectedCybrPanelMode
            });
            ApplyChartrModeVisuals(request);
        }

        private void SetCaptrMode(CaptrModeRequest request)
        {
            ViewModel.SelectedCaptrPanelMode = request.Mode;
            ApplyHeaderIndicatorTexts(new HeaderIndicatorTextRequest
            {
                CaptrMode = request.Mode,
                ChartrMode = ViewModel.SelectedChartrMode,
                CybrMode = ViewModel.SelectedCybrPanelMode
            });
            ApplyCaptrModeVisuals();
        }

        /// <summary>
        /// Does nothing unless Captr is the current panel, so changing the Captr sub-mode while
        /// another area is shown only updates the model and indicator text.
        /// </summary>
        private void ApplyCaptrModeVisuals()
        {
            if (_uiState.CurrentPanel != PanelMode.Captr)
            {
                return;
            }
            var captrModeRequest = new PanelModeRequest { Mode = PanelMode.Captr };
            ApplyModePanelVisibility(captrModeRequest);
            ApplyChartrSectionVisibility(new ChartrModeRequest { Mode = ViewModel.SelectedChartrMode });
            ApplyModeHeaderState(captrModeRequest);
        }

        /// <summary>
        /// Returns early until all three section elements exist. The panel layout and Mapr panel
        /// are refreshed only when Chartr is the current panel.
        /// </summary>
        private void ApplyChartrModeVisuals(ChartrModeRequest request)
        {
            if (!CanApplyChartrModeVisuals())
            {
                return;
            }
            ApplyChartrSectionVisibility(request);
            ApplyChartrHeaderState(request);
            if (_uiState.CurrentPanel == PanelMode.Chartr)
            {
                ApplyModePanelVisibility(new PanelModeRequest { Mode = PanelMode.Chartr });
                ApplyChartrMaprPanelVisibility();
            }
        }

        private bool CanApplyChartrModeVisuals()
        {
            return _learnrSection != null &&
                _chartrSection != null &&
                _trackrSection != null;
        }

        /// <summary>
        /// The Learnr and Chartr sections show only on the Chartr page, and in Mapr mode both stay
        /// collapsed. The Trackr section ignores the mode argument and shows only on the Captr page
        /// with the Trackr sub-mode.
        /// </summary>
        private void ApplyChartrSectionVisibility(ChartrModeRequest request)
        {
            var mode = request.Mode;
            var isChartrPage = _uiState.CurrentPanel == PanelMode.Chartr;
            _learnrSection!.Visibility = isChartrPage && mode == ChartrMode.Learnr ? Visibility.Visible : Visibility.Collapsed;
            _chartrSection!.Visibility = isChartrPage && mode == ChartrMode.Chartr ? Visibility.Visible : Visibility.Collapsed;
            _trackrSection!.Visibility = _uiState.CurrentPanel == PanelMode.Captr && ViewModel.SelectedCaptrPanelMode == CaptrPanelMode.Trackr
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Repeats the button rules of ApplyModeHeaderState for the Chartr-related buttons, and
        /// also pushes the mode into the header's Chartr selector.
        /// </summary>
        private void ApplyChartrHeaderState(ChartrModeRequest request)
        {
            var mode = request.Mode;
            Header.SetChartrNewVisible(_uiState.CurrentPanel == PanelMode.Chartr && mode == ChartrMode.Chartr);
            Header.SetTrackrCreateVisible(_uiState.CurrentPanel == PanelMode.Captr && ViewModel.SelectedCaptrPanelMode == CaptrPanelMode.Trackr);
            Header.SetMaprNewVisible(_uiState.CurrentPanel == PanelMode.Chartr && mode == ChartrMode.Mapr);
            Header.SetChartrMode(mode);
        }

        /// <summary>
        /// A null sender is replaced with the page itself. Any add, remove or reset of the charters
        /// list refreshes the export buttons.
        /// </summary>
        private void OnChartersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            HandleChartersChanged(new RoutedBindingRequest { Sender = sender ?? this }, e);
        }

        private void HandleChartersChanged(RoutedBindingRequest request, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateExportButtons();
        }

        private void UpdateCollapsedLayout()
        {
            Header.SetCollapsedLabel(_uiState.IsCollapsedLayout);
        }

        private void OnCaptr(object sender, RoutedEventArgs e)
        {
            HandleCaptr(new RoutedBindingRequest { Sender = sender }, e);
        }

        /// <summary>
        /// The false flag marks a button click; the keyboard shortcuts below pass true to the same
        /// selection handler.
        /// </summary>
        private void HandleCaptr(RoutedBindingRequest request, RoutedEventArgs e)
        {
            HandleCaptrSelection(false);
        }

        private void OnChartr(object sender, RoutedEventArgs e)
        {
            HandleChartr(new RoutedBindingRequest { Sender = sender }, e);
        }

        private void HandleChartr(RoutedBindingRequest request, RoutedEventArgs e)
        {
            HandleChartrSelection(false);
        }

        private void OnCybr(object sender, RoutedEventArgs e)
        {
            HandleCybr(new RoutedBindingRequest { Sender = sender }, e);
        }

        private void HandleCybr(RoutedBindingRequest request, RoutedEventArgs e)
        {
            HandleCybrSelection(false);
        }

        private void OnChartrNew(object sender, RoutedEventArgs e)
        {
            HandleChartrNew(new RoutedBindingRequest { Sender = sender }, e);
        }

        private void HandleChartrNew(RoutedBindingRequest request, RoutedEventArgs e)
        {
            _eventService.RecordEvent(new Services.EventRecordRequest { Description = "Chartr new clicked" });
            ViewModel.AddCharter();
            UpdateExportButtons();
        }

        private void OnCharterDelete(object sender, RoutedEventArgs e)
        {
            HandleCharterDelete(new RoutedBindingRequest { Sender = sender }, e);
        }

        /// <summary>
        /// Acts only when the clicked element's DataContext is a CharterEntry. Any other sender is
        /// ignored without logging.
        /// </summary>
        private void HandleCharterDelete(RoutedBindingRequest request, RoutedEventArgs e)
        {
            if (request.Sender is FrameworkElement element &&
                element.DataContext is CharterEntry charter)
            {
                _eventService.RecordEvent(new Services.EventRecordRequest { Description = "Chartr delete clicked" });
                ViewModel.RemoveCharter(charter);
                UpdateExportButtons();
            }
        }

        private void OnCharterClearContent(object sender, RoutedEventArgs e)
        {
            HandleCharterClearContent(new RoutedBindingRequest { Sender = sender }, e);
        }

        /// <summary>
        /// Blanks the five text fields of the charter in place, leaving the entry itself in the
        /// list, so export buttons are not refreshed here.
        /// </summary>
        private void HandleCharterClearContent(RoutedBindingRequest request, RoutedEventArgs e)
        {
            if (request.Sender is not FrameworkElement element ||
                element.DataContext is not CharterEntry charter)
            {
                return;
            }
            _eventService.RecordEvent(new Services.EventRecordRequest { Description = "Chartr clear content clicked" });
            charter.Mission = string.Empty;
            charter.Scope = string.Empty;
            charter.FocusAreas = string.Empty;
            charter.Resources = string.Empty;
            charter.ExpectedOutcome = string.Empty;
        }

        private void OnCollapsedToggle(object sender, RoutedEventArgs e)
        {
            HandleCollapsedToggle(new RoutedBindingRequest { Sender = sender }, e);
        }

        private void HandleCollapsedToggle(RoutedBindingRequest request, RoutedEventArgs e)
        {
            _uiState.IsCollapsedLayout = !_uiState.IsCollapsedLayout;
            UpdateCollapsedLayout();
        }

        private void OnRootGridKeyDown(object sender, KeyRoutedEventArgs e)
        {
            HandleRootGridKeyDown(new KeyBindingRequest { Sender = sender }, e);
        }

        /// <summary>
        /// e.Handled is set only when a shortcut key matched, so every other key keeps bubbling to
        /// other handlers.
        /// </summary>
        private void HandleRootGridKeyDown(KeyBindingRequest request, KeyRoutedEventArgs e)
        {
            if (ShouldSkipRootKeyHandling(e))
            {
                return;
            }
            if (TryHandlePanelShortcutKey(request, e.Key))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Skips keys already handled elsewhere and keys typed while a text-entry control has
        /// focus.
        /// </summary>
        private bool ShouldSkipRootKeyHandling(KeyRoutedEventArgs e) =>
            e.Handled || ShouldIgnorePanelShortcutKey();

        private bool TryHandlePanelShortcutKey(KeyBindingRequest request, Windows.System.VirtualKey key)
        {
            switch (key)
            {
                case Windows.System.VirtualKey.Number1:
                case Windows.System.VirtualKey.NumberPad1:
                    HandleCaptrShortcut(request);
                    return true;
                case Windows.System.VirtualKey.Number2:
                case Windows.System.VirtualKey.NumberPad2:
                    HandleChartrShortcut(request);
                    return true;
                case Windows.System.VirtualKey.Number3:
                case Windows.System.VirtualKey.NumberPad3:
                    HandleCybrShortcut(request);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Prevents typing a digit into an input box from also switching panels. ComboBox is
        /// included along with the text, password, rich edit, suggest and number boxes.
        /// </summary>
        private bool ShouldIgnorePanelShortcutKey()
        {
            var focused = FocusManager.GetFocusedElement(XamlRoot);
            return focused is TextBox
                or PasswordBox
                or RichEditBox
                or AutoSuggestBox
                or NumberBox
                or ComboBox;
        }

        private void HandleChartrShortcut(KeyBindingRequest request)
        {
            HandleChartrSelection(true);
        }

        private void HandleCaptrShortcut(KeyBindingRequest request)
        {
            HandleCaptrSelection(true);
        }

        private void HandleCybrShortcut(KeyBindingRequest request)
        {
            HandleCybrSelection(true);
        }

    }
}
