/*
 * Turns the export dialog's choices into PDF exports and drives the hover description status bar.
 * Export code reads the section checkboxes into an ExportOptionsSelection, builds capture entries
 * that carry their arrow, box and text markups as flat overlay records, and picks the cyber HTML.
 * Then, for each chosen section, it asks for a save path, may record a file link on the selected
 * Trackr session, and hands the work to _exportManager through RunExportWithStatusAsync. The hover
 * code runs on pointer moves over the root: it climbs the visual tree from the element under the
 * pointer, takes the first usable text and truncates it; only when that text changed does it
 * update the status text and restart a looping vertical scroll if the text is taller than its
 * viewport. The hover methods share _currentHoverDescription, _hoverDescriptionText,
 * _hoverDescriptionScroll and _hoverDescriptionScrollStoryboard, and the old scroll is always
 * reset before a new storyboard starts.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Shapes;
using ValbeRia.States;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Interop;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;
using SkiaSharp;
using ValbeRia.Managers;
using ValbeRia.ViewModels;
using Microsoft.UI.Xaml.Automation;
using Windows.Foundation.Collections;
using Windows.ApplicationModel;
using Windows.Security.Authentication.Web;
using System.Linq;
using WinControls = Microsoft.UI.Xaml.Controls;
using WinPrimitives = Microsoft.UI.Xaml.Controls.Primitives;
using UiText = Microsoft.UI.Xaml.Documents;
using WinMedia = Microsoft.UI.Xaml.Media;
using WinMediaAnimation = Microsoft.UI.Xaml.Media.Animation;
using WinCapture = Windows.Graphics.Capture;
using WinGraphicsDirectX = Windows.Graphics.DirectX;

#pragma warning disable CA1416
namespace ValbeRia.Views
{
    public sealed partial class MainPage : Microsoft.UI.Xaml.Controls.Page
    {
        // -- Trackr Export Helpers -- //

        // Builds an export link pair from the selected Trackr session and optional file URI.
        private (string? Label, string? Target) GetSelectedTrackrExportLink(TrackrExportLinkRequest request)
        {
            // Both a selected ComboBoxItem and a TrackrSession tag are required; with no selection
            // the export carries no Trackr link and nothing is recorded on any session.
            if (_exportTrackrSessionCombo?.SelectedItem is not ComboBoxItem item || item.Tag is not TrackrSession session)
            {
                return (null, null);
            }

            // A session but no output path yields the label alone, so the report can name the
            // session without a clickable target.
            var label = session.Title;
            if (string.IsNullOrWhiteSpace(request.OutputPath))
            {
                return (label, null);
            }

            var uri = new Uri(request.OutputPath, UriKind.Absolute);
            session.AddExportLink(new TrackrSession.ExportLinkRequest
            {
                Link = uri.AbsoluteUri
            });

            return (label, uri.AbsoluteUri);
        }

        // Sets the enabled state and default checked state for an export section checkbox.
        private static void ConfigureExportSection(ExportSectionState state)
        {
            if (state.CheckBox == null)
            {
                return;
            }

            // Both flags follow availability, so an unavailable section is greyed out and
            // unchecked, while an available one is re-checked each time this runs, overwriting any
            // earlier user choice.
            state.CheckBox.IsEnabled = state.IsAvailable;
            state.CheckBox.IsChecked = state.IsAvailable;
        }

        // Returns the currently selected Trackr lane, or ToDo when the combo has no valid selection.
        private static TrackrLane GetSelectedTrackrLane(ComboBox laneCombo)
        {
            return laneCombo.SelectedItem is ComboBoxItem { Tag: TrackrLane lane } ? lane : TrackrLane.ToDo;
        }

        // Returns the backing session collection for the selected Trackr lane.
        private IEnumerable<TrackrSession> GetTrackrSessionsForLane(TrackrLane lane)
        {
            return lane switch
            {
                TrackrLane.InProgress => ViewModel.TrackrInProgress,
                TrackrLane.Done => ViewModel.TrackrDone,
                _ => ViewModel.TrackrToDo
            };
        }

        // -- Export Options -- //

        // Reads which report sections the user wants exported from the config dialog checkboxes.
        private ExportOptionsSelection ReadExportOptionsSelection()
        {
            // Each check compares with true, so a null control, an unchecked box or an
            // indeterminate (null) IsChecked all count as not selected; the optimized-images
            // toggle likewise reads as off when absent.
            return new ExportOptionsSelection
            {
                ExportSession = _exportTestSessionCheckBox?.IsChecked == true,
                ExportCharters = _exportChartersCheckBox?.IsChecked == true,
                ExportCybr = _exportCybrCheckBox?.IsChecked == true,
                UseOptimizedImages = _exportOptimizedToggle?.IsOn == true
            };
        }

        // Confirms there is at least one selected export section to process.
        private static bool HasAnySelectedExportSection(ExportOptionsSelection options)
        {
            return options.ExportSession || options.ExportCharters || options.ExportCybr;
        }

        // Counts how many export sections are currently enabled.
        private static int GetEnabledSectionCount(ExportOptionsSelection options)
        {
            // Counts the same three flags HasAnySelectedExportSection tests, so a count of zero
            // matches that method returning false.
            var count = 0;
            if (options.ExportSession) count++;
            if (options.ExportCharters) count++;
            if (options.ExportCybr) count++;
            return count;
        }

        // Builds the capture list consumed by export services from selected or full current state.
        private List<CaptureEntry>? BuildCaptureListForExport(ExportOptionsSelection options)
        {
            // Without session export the result is an empty list rather than null, so combined and
            // charter-only exports still receive a usable capture list.
            if (!options.ExportSession)
            {
                return new List<CaptureEntry>();
            }

            // Null means session export was asked for but there is nothing to export: no selected
            // captures in selected-only mode, or no captures at all otherwise.
            if (_exportSelectedOnly)
            {
                var selected = GetSelectedCapturesForExport();
                return selected.Count == 0 ? null : BuildCaptureEntriesWithAnnotations(selected);
            }

            return ViewModel.Captures.Count == 0
                ? null
                : BuildCaptureEntriesWithAnnotations(ViewModel.Captures);
        }

        // Builds capture entries and enriches each capture with annotation overlay data.
        private List<CaptureEntry> BuildCaptureEntriesWithAnnotations(IEnumerable<CaptureEntry> captures)
        {
            // Presizes the result when the count is cheap to read; a lazy sequence starts with a
            // default-sized list.
            var capacity = captures switch
            {
                ICollection<CaptureEntry> list => list.Count,
                IReadOnlyCollection<CaptureEntry> list => list.Count,
                _ => 0
            };

            var entries = capacity > 0
                ? new List<CaptureEntry>(capacity)
                : new List<CaptureEntry>();

            foreach (var capture in captures)
            {
                // The with expression copies each entry with only Annotations replaced, leaving
                // the entries held by ViewModel.Captures or the selection unchanged.
                entries.Add(capture with { Annotations = BuildAnnotationEntriesForCapture(capture) });
            }

            return entries;
        }

        // Materializes all annotation shapes tied to one capture into service-friendly overlay entries.
        private IReadOnlyList<CaptureAnnotationEntry> BuildAnnotationEntriesForCapture(CaptureEntry capture)
        {
            var captureId = capture.Id;
            // A capture with no markups of a kind has no dictionary entry, which leaves that list
            // null; the append helpers skip null lists.
            _arrowAnnotationsByCapture.TryGetValue(captureId, out var arrows);
            _boxAnnotationsByCapture.TryGetValue(captureId, out var boxes);
            _textAnnotationsByCapture.TryGetValue(captureId, out var texts);

            var total = (arrows?.Count ?? 0) + (boxes?.Count ?? 0) + (texts?.Count ?? 0);
            // Captures without any markup share the empty array instead of allocating a list.
            if (total == 0)
            {
                return Array.Empty<CaptureAnnotationEntry>();
            }

            var entries = new List<CaptureAnnotationEntry>(total);
            // Every entry records the canvas size its coordinates were taken against; the size
            // comes from the live annotation canvas, so all captures exported in one pass get the
            // same canvas size.
            var canvasWidth = ResolveAnnotationCanvasWidth(capture);
            var canvasHeight = ResolveAnnotationCanvasHeight(capture);

            // Entries are appended in a fixed order, all arrows, then boxes, then texts, whatever
            // order they were drawn in.
            AppendArrowAnnotationEntries(entries, arrows, canvasWidth, canvasHeight);
            AppendBoxAnnotationEntries(entries, boxes, canvasWidth, canvasHeight);
            AppendTextAnnotationEntries(entries, texts, canvasWidth, canvasHeight);
            return entries;
        }

        // Chooses the current annotation canvas width, falling back to capture dimensions.
        private double ResolveAnnotationCanvasWidth(CaptureEntry capture)
        {
            // The canvas is used only once it exists and has a positive laid-out width; otherwise
            // the capture's ScreenWidth stands in, e.g. an unrendered canvas with a 1920-wide
            // capture gives 1920.
            return _captrAnnotationCanvas is { ActualWidth: > 0 }
                ? _captrAnnotationCanvas.ActualWidth
                : capture.ScreenWidth;
        }

        // Chooses the current annotation canvas height, falling back to capture dimensions.
        private double ResolveAnnotationCanvasHeight(CaptureEntry capture)
        {
            // Same rule as the width: a null canvas or zero ActualHeight falls back to
            // ScreenHeight.
            return _captrAnnotationCanvas is { ActualHeight: > 0 }
                ? _captrAnnotationCanvas.ActualHeight
                : capture.ScreenHeight;
        }

        // Converts arrow annotation instances into overlay entries.
        private void AppendArrowAnnotationEntries(
            List<CaptureAnnotationEntry> entries,
            IReadOnlyList<ArrowAnnotation>? arrows,
            double canvasWidth,
            double canvasHeight)
        {
            if (arrows == null)
            {
                return;
            }

            foreach (var arrow in arrows)
            {
                // Arrows use the Start/End pair and HeadSize; the point fields PositionX/PositionY, FontSize and
                // the font fields have no meaning for this type and are set to 0 or null.
                entries.Add(new CaptureAnnotationEntry(
                    Kind: "arrow",
                    CanvasWidth: canvasWidth,
                    CanvasHeight: canvasHeight,
                    StartX: arrow.Start.X,
                    StartY: arrow.Start.Y,
                    EndX: arrow.End.X,
                    EndY: arrow.End.Y,
                    PositionX: 0,
                    PositionY: 0,
                    StrokeThickness: arrow.StrokeThickness,
                    HeadSize: arrow.HeadSize,
                    FontSize: 0,
                    StrokeColor: ToHexColor(arrow.StrokeBrush.Color),
                    FillColor: ToHexColor(arrow.FillBrush.Color),
                    FontColor: null,
                    FontFamily: null,
                    Text: null));
            }
        }

        // Converts box annotation instances into overlay entries.
        private void AppendBoxAnnotationEntries(
            List<CaptureAnnotationEntry> entries,
            IReadOnlyList<BoxAnnotation>? boxes,
            double canvasWidth,
            double canvasHeight)
        {
            if (boxes == null)
            {
                return;
            }

            foreach (var box in boxes)
            {
                // A box is stored as two corner points in StartX to EndY with no head or text
                // data; its fill colour is kept alongside the stroke.
                entries.Add(new CaptureAnnotationEntry(
                    Kind: "box",
                    CanvasWidth: canvasWidth,
                    CanvasHeight: canvasHeight,
                    StartX: box.Start.X,
                    StartY: box.Start.Y,
                    EndX: box.End.X,
                    EndY: box.End.Y,
                    PositionX: 0,
                    PositionY: 0,
                    StrokeThickness: box.StrokeThickness,
                    HeadSize: 0,
                    FontSize: 0,
                    StrokeColor: ToHexColor(box.StrokeBrush.Color),
                    FillColor: ToHexColor(box.FillBrush.Color),
                    FontColor: null,
                    FontFamily: null,
                    Text: null));
            }
        }

        // Converts text annotation instances into overlay entries.
        private void AppendTextAnnotationEntries(
            List<CaptureAnnotationEntry> entries,
            IReadOnlyList<TextAnnotation>? texts,
            double canvasWidth,
            double canvasHeight)
        {
            if (texts == null)
            {
                return;
            }

            foreach (var text in texts)
            {
                // Text is anchored at a single Position, so the Start/End fields are 0, and it is
                // the only type that fills FontSize, FontColor, FontFamily (the family's Source
                // string) and Text.
                entries.Add(new CaptureAnnotationEntry(
                    Kind: "text",
                    CanvasWidth: canvasWidth,
                    CanvasHeight: canvasHeight,
                    StartX: 0,
                    StartY: 0,
                    EndX: 0,
                    EndY: 0,
                    PositionX: text.Position.X,
                    PositionY: text.Position.Y,
                    StrokeThickness: text.StrokeThickness,
                    HeadSize: 0,
                    FontSize: text.FontSize,
                    StrokeColor: ToHexColor(text.StrokeBrush.Color),
                    FillColor: ToHexColor(text.FillBrush.Color),
                    FontColor: ToHexColor(text.FontBrush.Color),
                    FontFamily: text.FontFamily.Source,
                    Text: text.Content));
            }
        }

        // Centralized cache prevents repeated hex conversion strings being rebuilt during metadata serialization.
        private static readonly ConcurrentDictionary<uint, string> _hexColorCache = new();

        // Converts a WinUI color into uppercase hexadecimal representation with alpha component.
        private static string ToHexColor(Windows.UI.Color color)
        {
            // Packs the four bytes into one uint as AARRGGBB to key the cache, e.g. A=255, R=16,
            // G=32, B=48 gives 0xFF102030; an alpha of 128 or more makes the shifted int negative,
            // but the cast keeps the same bits.
            var colorKey = (uint)(color.A << 24 | color.R << 16 | color.G << 8 | color.B);
            // On a miss the factory unpacks the key byte by byte into two uppercase hex digits
            // each, so the example above becomes #FF102030; under concurrent calls the factory may
            // run more than once, but it always yields the same string.
            return _hexColorCache.GetOrAdd(colorKey, static value =>
                $"#{(value >> 24) & 0xFF:X2}{(value >> 16) & 0xFF:X2}{(value >> 8) & 0xFF:X2}{value & 0xFF:X2}");
        }

        // Resolves a Cybr export payload, preferring online title/content and falling back to offline.
        private MainPage.CybrExportPayload GetCybrExportPayload(ExportOptionsSelection options)
        {
            // An unselected section yields a payload with its properties left at their defaults.
            if (!options.ExportCybr)
            {
                return new CybrExportPayload();
            }

            // The online flag alone decides the source: when set, the online HTML is used even if
            // offline results also exist; otherwise the offline HTML is taken without checking
            // _hasOfflineCybrResults, a check CanExportCybr applies for the separate cyber export.
            return _hasOnlineCybrResults
                ? new CybrExportPayload { Title = "Cyber output (Online)", Html = ViewModel.CybrResultsHtml }
                : new CybrExportPayload { Title = "Cyber output (Offline)", Html = ViewModel.CybrOfflineResultsHtml };
        }

        // Exports all selected sections as one combined PDF document.
        private async Task ExportCombinedSectionAsync(ExportPackage package)
        {
            // Produces one PDF holding every selected section; captures, charters and the cyber
            // payload all arrive prebuilt in the package.
            var combinedPath = await PickSaveFileAsync(new SaveFileRequest
            {
                SuggestedName = "velnero-report.pdf",
                DisplayName = "PDF file",
                Extension = ".pdf"
            });
            // An empty or whitespace path is treated as a cancelled picker, and the method returns
            // before any Trackr link is recorded.
            if (string.IsNullOrWhiteSpace(combinedPath))
            {
                return;
            }

            var link = GetSelectedTrackrExportLink(new TrackrExportLinkRequest { OutputPath = combinedPath });
            // The lambda defers the manager call so RunExportWithStatusAsync can run it under the
            // given status text; the link label and target resolved above go into the request.
            await RunExportWithStatusAsync(new ExportStatusRequest
            {
                StatusText = "Exporting report...",
                ExportAction = () => _exportManager.ExportCombinedAsync(new ManagerCombinedExportRequest
                {
                    Captures = package.CaptureList,
                    Charters = package.CharterList,
                    OutputPath = combinedPath,
                    CybrTitle = package.Cybr.Title,
                    CybrHtml = package.Cybr.Html,
                    UseOptimizedImages = package.Options.UseOptimizedImages,
                    TrackrLinkLabel = link.Label,
                    TrackrLinkTarget = link.Target
                })
            });
        }

        // Exports the current capture selection or all captures when session reporting is enabled.
        private async Task ExportSessionSectionAsync(ExportPackage package)
        {
            if (!package.Options.ExportSession)
            {
                return;
            }

            // Selected-only mode has its own file name and single-or-many split, so it returns
            // here instead of running the all-captures export.
            if (_exportSelectedOnly)
            {
                await ExportSelectedSessionAsync(package);
                return;
            }

            var sessionPath = await PickSaveFileAsync(new SaveFileRequest
            {
                SuggestedName = "velnero-export.pdf",
                DisplayName = "PDF file",
                Extension = ".pdf"
            });
            if (string.IsNullOrWhiteSpace(sessionPath))
            {
                return;
            }

            // Unlike the combined and charter exports, the path goes to AddTrackrExportOutput and
            // no link label or target is handed to the manager.
            AddTrackrExportOutput(sessionPath);
            // The whole package capture list is wrapped in a RecordingResult named combined and
            // exported as one multi-capture PDF.
            await RunExportWithStatusAsync(new ExportStatusRequest
            {
                StatusText = "Exporting session...",
                ExportAction = () => _exportManager.ExportAllAsync(new RecordingResult("combined", package.CaptureList), sessionPath, package.Options.UseOptimizedImages)
            });
        }

        // Exports selected captures either as singles or a compile PDF based on selection count.
        private async Task ExportSelectedSessionAsync(ExportPackage package)
        {
            var selectedPath = await PickSaveFileAsync(new SaveFileRequest
            {
                SuggestedName = "velnero-capture.pdf",
                DisplayName = "PDF file",
                Extension = ".pdf"
            });
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return;
            }

            AddTrackrExportOutput(selectedPath);

            // One capture goes through ExportSingleAsync; two or more are wrapped in a
            // RecordingResult named selected and exported together. The save dialog comes before
            // this split, so both paths write to the file chosen above.
            if (package.CaptureList.Count == 1)
            {
                await RunExportWithStatusAsync(new ExportStatusRequest
                {
                    StatusText = "Exporting capture...",
                    ExportAction = () => _exportManager.ExportSingleAsync(package.CaptureList[0], selectedPath, package.Options.UseOptimizedImages)
                });
                return;
            }

            await RunExportWithStatusAsync(new ExportStatusRequest
            {
                StatusText = "Exporting selected captures...",
                ExportAction = () => _exportManager.ExportAllAsync(new RecordingResult("selected", package.CaptureList), selectedPath, package.Options.UseOptimizedImages)
            });
        }

        //Exports the charter list when charter reporting is enabled
        private async Task ExportChartersSectionAsync(ExportPackage package)
        {
            // An empty charter list returns before the save dialog, so the user is never asked for
            // a file that would hold no charters.
            if (!package.Options.ExportCharters || package.CharterList.Count == 0)
            {
                return;
            }

            var chartersPath = await PickSaveFileAsync(new SaveFileRequest
            {
                SuggestedName = "velnero-charters.pdf",
                DisplayName = "PDF file",
                Extension = ".pdf"
            });
            if (string.IsNullOrWhiteSpace(chartersPath))
            {
                return;
            }

            // As in the combined export, the selected session gets the link recorded and the
            // manager gets its label and target.
            var link = GetSelectedTrackrExportLink(new TrackrExportLinkRequest { OutputPath = chartersPath });
            await RunExportWithStatusAsync(new ExportStatusRequest
            {
                StatusText = "Exporting charters...",
                ExportAction = () => _exportManager.ExportChartersAsync(package.CharterList, new ManagerCharterExportRequest
                {
                    OutputPath = chartersPath,
                    TrackrLinkLabel = link.Label,
                    TrackrLinkTarget = link.Target
                })
            });
        }

        // Exports Cybr scan output from the currently rendered response content.
        private async Task ExportCybrSectionAsync(ExportPackage package)
        {
            // Checked before the save dialog, so no file is asked for when the section is off or
            // no cyber results exist.
            if (!CanExportCybr(package))
            {
                return;
            }

            var cybrPath = await PickSaveFileAsync(new SaveFileRequest
            {
                SuggestedName = "velnero-cybr.pdf",
                DisplayName = "PDF file",
                Extension = ".pdf"
            });
            if (string.IsNullOrWhiteSpace(cybrPath))
            {
                return;
            }

            AddTrackrExportOutput(cybrPath);
            // A null title falls back to a generic heading and null HTML to an empty string, so
            // the manager always receives non-null text.
            await RunExportWithStatusAsync(new ExportStatusRequest
            {
                StatusText = "Exporting cyber...",
                ExportAction = () => _exportManager.ExportCybrAsync(package.Cybr.Title ?? "Cyber output", package.Cybr.Html ?? string.Empty, cybrPath)
            });
        }

        // Verifies that Cybr export is both selected and backed by online or offline results.
        private bool CanExportCybr(ExportPackage package)
        {
            // True when the cyber section is ticked and either online or offline results exist;
            // which of the two is exported was fixed earlier by GetCybrExportPayload.
            return package.Options.ExportCybr && (_hasOnlineCybrResults || _hasOfflineCybrResults);
        }

        /// <summary>
        /// Runs on every pointer move over the root, so the equality check below keeps the status
        /// text and its scroll animation from restarting while the pointer stays over the same
        /// description.
        /// </summary>
        private void OnRootPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (_hoverDescriptionText == null)
            {
                return;
            }

            // The search starts at the element actually hit, which may be a template part deep
            // inside a control, and climbs through ancestors; with no description anywhere up the
            // tree the default prompt is shown.
            var description = FindHoverDescription(e.OriginalSource as DependencyObject);
            var resolved = string.IsNullOrWhiteSpace(description)
                ? _defaultHoverDescription
                : description;
            // Truncating before the comparison means two long texts sharing the same leading
            // characters count as equal and don't restart the scroll.
            resolved = TruncateHoverDescription(resolved);

            if (string.Equals(resolved, _currentHoverDescription, StringComparison.Ordinal))
            {
                return;
            }

            _currentHoverDescription = resolved;
            _hoverDescriptionText.Text = resolved;
            _hoverDescriptionText.Visibility = Visibility.Visible;
            // Stops any running sweep and starts a new one only if the new text overflows the
            // viewport.
            UpdateHoverDescriptionScrolling();
        }

        private void OnRootPointerExited(object sender, PointerRoutedEventArgs e)
        {
            // Leaving the root area puts the default prompt back instead of keeping the last
            // hovered description.
            ClearHoverDescription();
        }

        // Resets the hover description bar back to the default prompt.
        private void ClearHoverDescription()
        {
            if (_hoverDescriptionText == null)
            {
                return;
            }

            // The stored value is the full default text, while the displayed text is its truncated
            // form.
            _currentHoverDescription = _defaultHoverDescription;
            _hoverDescriptionText.Text = TruncateHoverDescription(_defaultHoverDescription);
            _hoverDescriptionText.Visibility = Visibility.Visible;
            UpdateHoverDescriptionScrolling();
        }

        private void UpdateHoverDescriptionScrolling()
        {
            // When both elements exist, the previous storyboard is always stopped inside
            // TryPrepareHoverDescriptionScroll, so text that now fits is left at offset 0 with no
            // animation.
            if (!TryPrepareHoverDescriptionScroll(out var overflow))
            {
                return;
            }

            // The same TranslateTransform is reused across descriptions; only the storyboard is
            // rebuilt with the new overflow.
            var transform = EnsureHoverDescriptionTransform();
            _hoverDescriptionScrollStoryboard = CreateHoverDescriptionStoryboard(transform, overflow);
            _hoverDescriptionScrollStoryboard.Begin();
        }

        private void ResetHoverDescriptionScroll()
        {
            // Stopping the storyboard and then zeroing Y returns the text to its top line before
            // new text is measured or animated.
            _hoverDescriptionScrollStoryboard?.Stop();
            _hoverDescriptionScrollStoryboard = null;

            if (_hoverDescriptionText?.RenderTransform is TranslateTransform resetTransform)
            {
                resetTransform.Y = 0;
            }
        }

        // Ensures extremely long descriptions are cut down to keep the status bar readable.
        private static string TruncateHoverDescription(string description)
        {
            // Text within _maxHoverDescriptionLength comes back unchanged; longer text keeps its
            // first 39 characters followed by a single ellipsis character.
            if (description.Length <= _maxHoverDescriptionLength)
            {
                return description;
            }

            return description[..39] + "…";
        }

        // Pulls descriptive text from a UI element, checking common text-bearing controls first.
        private static bool TryGetHoverDescriptionFromElement(FrameworkElement element, out HoverDescriptionValue description)
        {
            // Candidates are tried in this order and the first non-blank one wins: a string
            // tooltip (a ToolTip object is ignored), the automation name, a string Tag, string
            // content of a content control (buttons included), a TextBlock's text, a TextBox's
            // placeholder, then a ToggleSwitch's string header.
            var candidates = new[]
            {
                ToolTipService.GetToolTip(element) as string,
                AutomationProperties.GetName(element),
                element.Tag as string,
                (element as ContentControl)?.Content as string,
                (element as TextBlock)?.Text,
                (element as TextBox)?.PlaceholderText,
                (element as ToggleSwitch)?.Header as string
            };

            foreach (var candidate in candidates)
            {
                if (TryCreateDescription(candidate, out description))
                {
                    return true;
                }
            }

            // On failure the out value is the shared empty placeholder rather than null.
            description = _emptyHoverDescription;
            return false;
        }

        // Wraps a candidate description string, filtering out null/whitespace values.
        private static bool TryCreateDescription(string? candidate, out HoverDescriptionValue description)
        {
            // Blank or whitespace candidates are rejected, so a control with an empty tooltip or
            // label lets the search go on to the next source.
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                description = new HoverDescriptionValue { Value = candidate };
                return true;
            }

            description = _emptyHoverDescription;
            return false;
        }

        private bool TryPrepareHoverDescriptionScroll(out double overflow)
        {
            // Overflow is how much taller the text is than the visible viewport, e.g. a 70-pixel
            // text in a 20-pixel viewport gives 50.
            overflow = 0;
            if (_hoverDescriptionText == null || _hoverDescriptionScroll == null)
            {
                return false;
            }

            overflow = _hoverDescriptionText.ActualHeight - _hoverDescriptionScroll.ViewportHeight;
            // The old sweep is reset before any early return below, so even text that no longer
            // overflows is put back at offset 0.
            ResetHoverDescriptionScroll();

            // A one-pixel margin keeps rounding differences from animating text that effectively
            // fits.
            if (overflow > 1)
            {
                return true;
            }

            // Fallback overflow estimate using measured desired size when layout isn't up to date yet.
            if (_hoverDescriptionText.DesiredSize.Height <= 0)
            {
                // Measuring with the viewer's width and unbounded height gives the height the
                // wrapped text would need.
                _hoverDescriptionText.Measure(new Size(_hoverDescriptionScroll.ActualWidth, double.PositiveInfinity));
                overflow = _hoverDescriptionText.DesiredSize.Height - _hoverDescriptionScroll.ViewportHeight;
            }

            return overflow > 1;
        }

        private TranslateTransform EnsureHoverDescriptionTransform()
        {
            // Reuses a TranslateTransform already on the text; any other kind of render transform
            // is replaced.
            if (_hoverDescriptionText?.RenderTransform is TranslateTransform existing)
            {
                return existing;
            }

            // With no text element the new transform is returned unattached; the only caller
            // reaches this after TryPrepareHoverDescriptionScroll has confirmed the text exists.
            var transform = new TranslateTransform();
            if (_hoverDescriptionText != null)
            {
                _hoverDescriptionText.RenderTransform = transform;
            }

            return transform;
        }

        //Animates the text so long descriptions can still be read reasonably fast
        private static Storyboard CreateHoverDescriptionStoryboard(TranslateTransform transform, double overflow)
        {
            // Scrolls about 12 pixels per second, bounded to 6 to 18 seconds: overflow 50 gives
            // 4.17, raised to 6; 120 gives 10; 300 gives 25, capped at 18. Three 1.5-second pauses
            // are added, so 120 pixels loops every 14.5 seconds.
            var durationSeconds = Math.Clamp(overflow / 12d, 6d, 18d);
            const double pauseSeconds = 1.5;
            var totalSeconds = durationSeconds + pauseSeconds * 3;

            var animation = CreateHoverDescriptionAnimation(
                overflow,
                durationSeconds,
                pauseSeconds,
                totalSeconds);

            // RepeatBehavior.Forever keeps the sweep looping until ResetHoverDescriptionScroll
            // stops it.
            var storyboard = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(animation, transform);
            // The property path Y targets TranslateTransform.Y on the transform set as target.
            Storyboard.SetTargetProperty(animation, "Y");
            storyboard.Children.Add(animation);

            return storyboard;
        }

        // Builds the keyframe animation describing the scroll sweep.
        private static DoubleAnimationUsingKeyFrames CreateHoverDescriptionAnimation(
            double overflow,
            double durationSeconds,
            double pauseSeconds,
            double totalSeconds)
        {
            var animation = new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromSeconds(totalSeconds))
            };

            // For a total cycle T the text stays at 0 until pauseSeconds, eases to -overflow by
            // pause plus duration, holds one more pause, then returns to 0 at T. With overflow
            // 120: 0 until 1.5 s, -120 at 11.5 s, held to 13 s, back to 0 at 14.5 s.
            animation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero)
            });

            animation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(pauseSeconds))
            });

            // Only the forward sweep has a sine ease; keyframes without an easing function
            // interpolate linearly, so the return to the top is a steady 1.5-second slide.
            animation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = -overflow,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(pauseSeconds + durationSeconds)),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });

            animation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = -overflow,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(pauseSeconds * 2 + durationSeconds))
            });

            animation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalSeconds))
            });

            return animation;
        }

        // Walks up the visual tree to look for the first FrameworkElement exposing a description.
        private static string? FindHoverDescription(DependencyObject? source)
        {
            DependencyObject? current = source;
            // The climb ends when VisualTreeHelper.GetParent returns null at the top of the tree;
            // a null source skips the loop and returns null.
            while (current != null)
            {
                // Objects that are not FrameworkElements are passed over. The nearest describable
                // element wins, so a TextBlock inside a button shows its own text before the
                // button's tooltip is reached.
                if (current is FrameworkElement element && TryGetHoverDescriptionFromElement(element, out var description))
                {
                    return description.Value;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
#pragma warning restore CA1416
