/*
 * Drives the main page's capture workflow and its Cybr scan panel. An app-picker overlay lets the
 * user choose a window or the desktop, and Start or a double tap hands it to
 * StartRecordingForWindowAsync, which picks its capture service kind. Captures are browsed in a
 * thumbnail list, where Delete removes their files and per-capture state and Ctrl+V inserts a
 * clipboard bitmap as a new WebP capture after the selection. Mode handlers keep the header
 * indicator texts, the Mapr footer controls and the Cybr pane visibility in step with ViewModel
 * and _uiState.
 */
using Windows.UI;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Documents;
using System.Linq;
using System.Diagnostics;
using DiagnosticsProcess = System.Diagnostics.Process;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Graphics.Printing;
using Windows.System;
using WinRT.Interop;
using System.Runtime.InteropServices;
using ValbeRia.Services;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using PointF = System.Drawing.PointF;
using PointInt32 = Windows.Graphics.PointInt32;
using RectInt32 = Windows.Graphics.RectInt32;
using SizeInt32 = Windows.Graphics.SizeInt32;
using Image = System.Drawing.Image;
using Path = System.IO.Path;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{

    /// <summary>
    /// Moves the highlight from the previously selected picker item to selectedBorder, and passing
    /// null only clears the old highlight. Selecting the same border again returns early, so its
    /// brushes are not rebuilt. The old item gets _appPickerDefaultBorderBrush and no background,
    /// and the new one gets _appPickerSelectedBorderBrush and a fixed opaque fill.
    /// </summary>
    private void SetAppPickerSelectionVisualState(Border selectedBorder)
    {
        if (ReferenceEquals(_selectedAppPickerItemBorder, selectedBorder))
        {
            return;
        }

        if (_selectedAppPickerItemBorder is not null)
        {
            _selectedAppPickerItemBorder.BorderBrush = _appPickerDefaultBorderBrush;
            _selectedAppPickerItemBorder.Background = null;
        }
        // The field is updated before the null check, so a null argument leaves no item marked as
        // selected.
        _selectedAppPickerItemBorder = selectedBorder;

        if (_selectedAppPickerItemBorder is null)
        {
            return;
        }

        _selectedAppPickerItemBorder.BorderBrush = _appPickerSelectedBorderBrush;
        _selectedAppPickerItemBorder.Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x22, 0x31, 0x49));
    }

    /// <summary>
    /// Only collapses the overlay; _selectedAppWindow and the highlighted item stay as they were.
    /// </summary>
    private void HideAppPicker()
    {
        if (_appPickerOverlay is not null)
        {
            _appPickerOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Start is ignored until an item has been tapped; OnAppPickerItemTapped also keeps the Start
    /// button disabled while nothing is selected.
    /// </summary>
    private async void OnAppPickerStartAsync(object sender, RoutedEventArgs e)
    {
        if (_selectedAppWindow is null)
        {
            return;
        }

        await StartRecordingForWindowAsync(_selectedAppWindow);
    }

    private void OnAppPickerCancel(object sender, RoutedEventArgs e)
    {
        HideAppPicker();
    }

    /// <summary>
    /// Light-dismiss for the picker: a press on the overlay outside the dialog closes it and marks
    /// the event handled. Presses inside the dialog return without setting Handled, so the dialog's
    /// own controls still receive them.
    /// </summary>
    private void OnAppPickerOverlayPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_appPickerOverlay is null || _appPickerOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        // Without the dialog element there is no box to test against, so any press closes the
        // picker.
        if (AppPickerDialogBorder is null)
        {
            HideAppPicker();
            e.Handled = true;
            return;
        }

        // The dialog's top-left corner is mapped into overlay coordinates and combined with
        // ActualWidth and ActualHeight to form its box, and the edges count as inside. For
        // example, a dialog at (100, 50) sized 400 by 300 keeps presses with X from 100 to 500 and
        // Y from 50 to 350.
        var pointInOverlay = e.GetCurrentPoint(_appPickerOverlay).Position;
        var dialogTopLeft = AppPickerDialogBorder
            .TransformToVisual(_appPickerOverlay)
            .TransformPoint(new Windows.Foundation.Point(0, 0));
        var contains = pointInOverlay.X >= dialogTopLeft.X &&
                       pointInOverlay.X <= dialogTopLeft.X + AppPickerDialogBorder.ActualWidth &&
                       pointInOverlay.Y >= dialogTopLeft.Y &&
                       pointInOverlay.Y <= dialogTopLeft.Y + AppPickerDialogBorder.ActualHeight;
        if (contains)
        {
            return;
        }

        HideAppPicker();
        e.Handled = true;
    }

    /// <summary>
    /// A single tap only records the selection and enables Start. The item's DataContext must be a
    /// WindowListItem; otherwise the selection becomes null and Start is disabled.
    /// </summary>
    private void OnAppPickerItemTapped(object sender, TappedRoutedEventArgs e)
    {
        var border = sender as Border;
        _selectedAppWindow = border?.DataContext as WindowListItem;
        SetAppPickerSelectionVisualState(border);
        if (_appPickerStartButton is not null)
        {
            _appPickerStartButton.IsEnabled = _selectedAppWindow is not null;
        }
        e.Handled = true;
    }

    /// <summary>
    /// A double tap selects and starts in one step. When the tapped element carries no
    /// WindowListItem, the event stays unhandled and nothing starts.
    /// </summary>
    private async void OnAppPickerItemDoubleTappedAsync(object sender, DoubleTappedRoutedEventArgs e)
    {
        var border = sender as Border;
        _selectedAppWindow = border?.DataContext as WindowListItem;
        SetAppPickerSelectionVisualState(border);

        if (_selectedAppWindow is null)
        {
            return;
        }

        e.Handled = true;
        await StartRecordingForWindowAsync(_selectedAppWindow);
    }

    /// <summary>
    /// Checks run in priority order: desktop, then browser, then a web-view host or a matching
    /// title or process name, else a plain desktop app. A window whose process name matches both a
    /// browser marker and "webview" is therefore classed as BrowserCaptr.
    /// </summary>
    private static CaptrServiceKind GetCaptrServiceKindForWindow(WindowListItem window)
    {
        if (window.IsDesktop)
        {
            return CaptrServiceKind.DesktopAppCaptr;
        }

        if (IsBrowserWindow(window))
        {
            return CaptrServiceKind.BrowserCaptr;
        }

        if (IsWebAppLikeWindow(window))
        {
            return CaptrServiceKind.WebAppCaptr;
        }

        return CaptrServiceKind.DesktopAppCaptr;
    }

    private static bool IsBrowserWindow(WindowListItem window)
    {
        return IsBrowserProcess(new ProcessNameRequest { ProcessName = window.ProcessName });
    }

    private static bool IsWebAppLikeWindow(WindowListItem window)
    {
        return IsWebViewHostProcess(new ProcessNameRequest { ProcessName = window.ProcessName }) || IsWhatsAppRootWindow(window);
    }

    /// <summary>
    /// Does a case-insensitive substring match against every entry in _browserProcessMarkers; a
    /// null, empty or whitespace name is never treated as a browser.
    /// </summary>
    private static bool IsBrowserProcess(ProcessNameRequest request)
    {
        string processName = request.ProcessName;
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        return _browserProcessMarkers.Any(marker => processName.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any process whose name contains "webview", in any casing, counts as a web-view host.
    /// </summary>
    private static bool IsWebViewHostProcess(ProcessNameRequest request)
    {
        string processName = request.ProcessName;
        return !string.IsNullOrWhiteSpace(processName) &&
            processName.Contains("webview", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Title and process name are coalesced to empty strings, so a missing value never throws and
    /// simply fails to match.
    /// </summary>
    private static bool IsWhatsAppRootWindow(WindowListItem window)
    {
        string title = window.Title ?? string.Empty;
        string processName = window.ProcessName ?? string.Empty;
        return title.Contains("whatsapp", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("whatsapp.root", StringComparison.OrdinalIgnoreCase) ||
            processName.Contains("whatsapp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appends one line per message to _debugLogPath, prefixed with the UTC time in round-trip
    /// ("O") format, and creates the log's directory on each call when needed.
    /// </summary>
    private static void LogCapture(CaptureLogRequest request)
    {
        try
        {
            string? directory = Path.GetDirectoryName(_debugLogPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string line = $"[{DateTime.UtcNow:O}] {request.Message}{Environment.NewLine}";
            File.AppendAllText(_debugLogPath, line);
        }
        catch
        {
            // Debug logger should never break recording UX.
        }
    }

    private void OnRecordingEvent(CaptureEventEntry entry)
    {
    }

    /// <summary>
    /// Acts only when the list has a CaptureEntry selected, so clearing the selection leaves
    /// ViewModel.SelectedCapture unchanged. The selection is logged with its index, then the item
    /// is scrolled into view and that capture's first event is selected.
    /// </summary>
    private void OnCaptureSelected(object sender, SelectionChangedEventArgs e)
    {
        var capture = CaptrThumbList.SelectedItem as CaptureEntry;

        if (capture is not null)
        {
            int selectedIndex = ViewModel.Captures.IndexOf(capture);
            LogCapture($"CaptrNav Source=SelectionChanged Index={selectedIndex} Id={capture.Id} Timestamp={capture.Timestamp:O}");
            ViewModel.SelectedCapture = capture;
            CaptrThumbList.ScrollIntoView(capture);
            SelectFirstEvent();
        }
    }

    /// <summary>
    /// Delete removes every selected capture. For Ctrl+V, Handled is set before the await because a
    /// routed event's Handled flag is read when the handler first yields, so setting it afterwards
    /// would not stop further handling.
    /// </summary>
    private async void OnCaptrThumbListKeyDownAsync(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Delete)
        {
            DeleteSelectedCaptures();
            e.Handled = true;
            return;
        }

        if (e.Key == VirtualKey.V && IsCtrlPressed())
        {
            e.Handled = true;
            await PasteClipboardImageAfterSelectedCaptureAsync();
        }
    }

    /// <summary>
    /// GetKeyState marks a pressed key by setting the high-order bit, which the 0x8000 mask tests;
    /// the state is the one seen by the current input message, not a live poll.
    /// </summary>
    private static bool IsCtrlPressed()
    {
        return (GetKeyState(VK_CONTROL) & 0x8000) != 0;
    }

    /// <summary>
    /// Steps: check the paste context, open the clipboard bitmap, save it as the capture image,
    /// read its size, build a thumbnail bounded to 200x200 from the saved file, then insert the
    /// entry. The save must come first because both the size read and the thumbnail load the file
    /// from disk. Any failure after the stream opens propagates, and the stream is still disposed
    /// in finally.
    /// </summary>
    private async Task PasteClipboardImageAfterSelectedCaptureAsync()
    {
        PasteContext? context = BuildPasteContext();
        if (context is null)
        {
            return;
        }

        IRandomAccessStreamWithContentType? sourceStream = await GetClipboardBitmapStreamAsync();
        if (sourceStream is null)
        {
            return;
        }

        try
        {
            PasteCapturePaths paths = BuildPastedCapturePaths(context);
            await SaveClipboardBitmapAsync(new SaveClipboardBitmapRequest
            {
                SourceStream = sourceStream,
                ImagePath = paths.ImagePath
            });

            ImageDimensions dimensions = GetImageDimensions(new ImageFileRequest { ImagePath = paths.ImagePath });

            CreateThumbnail(new ThumbnailRequest
            {
                SourcePath = paths.ImagePath,
                DestinationPath = paths.ThumbPath,
                MaxWidth = 200,
                MaxHeight = 200
            });

            InsertPastedCaptureAfterSelection(new PasteCaptureRequest
            {
                SelectedCapture = context.SelectedCapture,
                ImagePath = paths.ImagePath,
                ThumbPath = paths.ThumbPath,
                Width = dimensions.Width,
                Height = dimensions.Height
            });
        }
        finally
        {
            if (sourceStream is not null)
            {
                sourceStream.Dispose();
            }
        }
    }

    /// <summary>
    /// Paste is refused while recording, when no capture is selected, or when the selected
    /// capture's image path has no directory. The new files go into that same folder, which is
    /// created if it no longer exists.
    /// </summary>
    private PasteContext? BuildPasteContext()
    {
        if (_recordingService.IsRecording)
        {
            return null;
        }

        if (ViewModel.SelectedCapture is null)
        {
            return null;
        }

        string? folder = Path.GetDirectoryName(ViewModel.SelectedCapture.ImagePath);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        return new PasteContext
        {
            SelectedCapture = ViewModel.SelectedCapture,
            CaptureFolder = folder
        };
    }

    /// <summary>
    /// Both names share one UTC stamp with millisecond precision, so the image and its thumbnail
    /// pair up by name and sort in paste order.
    /// </summary>
    private static PasteCapturePaths BuildPastedCapturePaths(PasteContext context)
    {
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        return new PasteCapturePaths
        {
            ImagePath = Path.Combine(context.CaptureFolder, $"capture_paste_{stamp}.webp"),
            ThumbPath = Path.Combine(context.CaptureFolder, $"capture_paste_{stamp}_thumb.webp")
        };
    }

    /// <summary>
    /// The WinRT stream is wrapped as a .NET stream so System.Drawing can decode it, and SaveWebp
    /// then re-encodes the result.
    /// </summary>
    private static async Task SaveClipboardBitmapAsync(SaveClipboardBitmapRequest request)
    {
        using Stream sourceStream = request.SourceStream.AsStreamForRead();
        using Image image = Image.FromStream(sourceStream);
        SaveWebp(image, request.ImagePath);
    }

    /// <summary>
    /// The saved file is WebP, which GDI+ cannot decode, so SkiaSharp reads it.
    /// </summary>
    private static ImageDimensions GetImageDimensions(ImageFileRequest request)
    {
        using var codec = SkiaSharp.SKCodec.Create(request.ImagePath);
        return new ImageDimensions { Width = codec.Info.Width, Height = codec.Info.Height };
    }

    /// <summary>
    /// The pasted capture takes the screen position, the CPU, RAM and GPU readings and the
    /// Annotations value of the capture it follows. It gets a new GUID id and a UTC timestamp, and
    /// starts with no events.
    /// </summary>
    private void InsertPastedCaptureAfterSelection(PasteCaptureRequest request)
    {
        var newCapture = new CaptureEntry(
            Id: Guid.NewGuid().ToString("N"),
            Timestamp: DateTime.UtcNow,
            ImagePath: request.ImagePath,
            ThumbPath: request.ThumbPath,
            ScreenWidth: request.Width,
            ScreenHeight: request.Height,
            ScreenLeft: request.SelectedCapture.ScreenLeft,
            ScreenTop: request.SelectedCapture.ScreenTop,
            CpuPercent: request.SelectedCapture.CpuPercent,
            RamPercent: request.SelectedCapture.RamPercent,
            GpuPercent: request.SelectedCapture.GpuPercent,
            Events: Array.Empty<CaptureEventEntry>())
        {
            Annotations = request.SelectedCapture.Annotations
        };

        // The new capture goes right after the selected one; if that capture is no longer in the
        // list (IndexOf returns -1), the new one is appended at the end. For example, pasting with
        // index 2 selected inserts at 3 and shifts later items down, and the new entry becomes the
        // selection in both the view model and the list.
        int selectedIndex = ViewModel.Captures.IndexOf(request.SelectedCapture);
        int insertIndex = selectedIndex >= 0 ? selectedIndex + 1 : ViewModel.Captures.Count;
        ViewModel.Captures.Insert(insertIndex, newCapture);

        ViewModel.SelectedCapture = newCapture;
        CaptrThumbList.SelectedItem = newCapture;
        CaptrThumbList.ScrollIntoView(newCapture);
        SelectFirstEvent();
        UpdateExportButtons();
    }

    /// <summary>
    /// Scales by the smaller of the two ratios, so the thumbnail fits inside MaxWidth by MaxHeight
    /// and keeps its aspect ratio. For a 1920x1080 image and 200x200 bounds the scale is
    /// min(0.1042, 0.1852) = 0.1042, which gives 200x112 after truncation. Images smaller than the
    /// bounds are scaled up, for example 100x50 to 200x100, and each side is at least 1 pixel.
    /// </summary>
    private static void CreateThumbnail(ThumbnailRequest request)
    {
        using var sourceImage = SkiaSharp.SKBitmap.Decode(request.SourcePath);
        double scale = Math.Min(
            (double)request.MaxWidth / sourceImage.Width,
            (double)request.MaxHeight / sourceImage.Height);
        int thumbWidth = Math.Max(1, (int)(sourceImage.Width * scale));
        int thumbHeight = Math.Max(1, (int)(sourceImage.Height * scale));

        using var thumb = sourceImage.Resize(
            new SkiaSharp.SKImageInfo(thumbWidth, thumbHeight),
            new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear));
        using var thumbImage = SkiaSharp.SKImage.FromBitmap(thumb);
        ScreenCaptureService.SaveWebp(thumbImage, request.DestinationPath);
    }

    /// <summary>
    /// The image is first saved as PNG into memory because SkiaSharp decodes that stream, not the
    /// System.Drawing object; the decoded bitmap is then encoded as WebP at _webpQuality.
    /// </summary>
    private static void SaveWebp(Image image, string path)
    {
        using var pngMs = new MemoryStream();
        image.Save(pngMs, ImageFormat.Png);
        pngMs.Position = 0;

        using var data = SkiaSharp.SKData.Create(pngMs);
        using var bitmap = SkiaSharp.SKBitmap.Decode(data);
        // If SkiaSharp cannot decode the PNG or cannot encode WebP, the image is written as PNG at
        // the path it was given, so a file named .webp may hold PNG data.
        if (bitmap is null)
        {
            image.Save(path, ImageFormat.Png);
            return;
        }

        using var skImage = SkiaSharp.SKImage.FromBitmap(bitmap);
        using var encoded = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Webp, _webpQuality);
        if (encoded is null)
        {
            image.Save(path, ImageFormat.Png);
            return;
        }

        // File.Create truncates any existing file at that path before the encoded bytes are
        // written.
        using var output = File.Create(path);
        encoded.SaveTo(output);
    }

    /// <summary>
    /// Deletes the multi-selected captures and falls back to SelectedItem when SelectedItems is
    /// empty; Distinct keeps the same entry from being handled twice.
    /// </summary>
    private void DeleteSelectedCaptures()
    {
        if (CaptrThumbList is null || ViewModel.Captures.Count == 0)
        {
            return;
        }

        List<CaptureEntry> capturesToDelete = CaptrThumbList.SelectedItems
            .OfType<CaptureEntry>()
            .Distinct()
            .ToList();

        if (capturesToDelete.Count == 0 &&
            CaptrThumbList.SelectedItem is CaptureEntry selected)
        {
            capturesToDelete.Add(selected);
        }

        if (capturesToDelete.Count == 0)
        {
            return;
        }

        // The next selection is one position before the first entry in the selection list.
        // Deleting an item at index 3 selects index 2 afterwards, while deleting index 0, or an
        // entry IndexOf cannot find, selects index 0, which after removal is the item that
        // followed.
        int firstDeletedIndex = ViewModel.Captures.IndexOf(capturesToDelete[0]);
        int fallbackIndex = Math.Max(0, firstDeletedIndex - 1);

        // For each capture, its files are deleted, then its cached image, annotations and drag
        // state, and only then is it removed from the collection.
        foreach (CaptureEntry capture in capturesToDelete)
        {
            RemoveCaptureArtifacts(capture);
            RemoveCaptureState(capture);
            ViewModel.Captures.Remove(capture);
        }

        // When the list becomes empty, the selection, focused image and event index are all
        // cleared, with -1 marking no selected event.
        if (ViewModel.Captures.Count == 0)
        {
            ViewModel.SelectedCapture = null;
            _focusedCaptureImagePath = null;
            _selectedEventIndex = -1;
            UpdateOverlays();
            UpdateExportButtons();
            return;
        }

        // Clamp keeps the fallback inside the shortened list; for example, a fallback of 4 with 3
        // captures left becomes 2.
        int newSelectedIndex = Math.Clamp(fallbackIndex, 0, ViewModel.Captures.Count - 1);
        CaptureEntry nextSelection = ViewModel.Captures[newSelectedIndex];
        ViewModel.SelectedCapture = nextSelection;
        CaptrThumbList.SelectedItem = nextSelection;
        CaptrThumbList.ScrollIntoView(nextSelection);
        SelectFirstEvent();
        UpdateExportButtons();
    }

    private void RemoveCaptureArtifacts(CaptureEntry capture)
    {
        TryDeleteFile(new FileDeleteRequest { Path = capture.ImagePath });
        TryDeleteFile(new FileDeleteRequest { Path = capture.ThumbPath });
    }

    /// <summary>
    /// The image cache is keyed by image path, while the annotation maps and drag state are keyed
    /// by capture Id, so both keys are needed to clear everything. The focused path is compared
    /// ignoring case, as Windows file paths are.
    /// </summary>
    private void RemoveCaptureState(CaptureEntry capture)
    {
        _captureImageCache.Remove(capture.ImagePath);

        if (string.Equals(_focusedCaptureImagePath, capture.ImagePath, StringComparison.OrdinalIgnoreCase))
        {
            _focusedCaptureImagePath = null;
        }

        _arrowAnnotationsByCapture.Remove(capture.Id);
        _boxAnnotationsByCapture.Remove(capture.Id);
        _textAnnotationsByCapture.Remove(capture.Id);

        // A drag in progress on the removed capture is abandoned by clearing both its id and its
        // event list.
        if (_draggedCaptureId == capture.Id)
        {
            _draggedCaptureId = null;
            _draggedEvents = null;
        }
    }

    /// <summary>
    /// Blank paths and paths that no longer exist are skipped.
    /// </summary>
    private static void TryDeleteFile(FileDeleteRequest request)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(request.Path) && File.Exists(request.Path))
            {
                File.Delete(request.Path);
            }
        }
        catch
        {
            // Ignore cleanup failures for missing/locked files.
        }
    }

    private void OnCybrModeChanged(object sender, HeaderView.CybrModeChangedEventArgs e)
    {
        SetCybrPanelMode(new CybrPanelModeRequest { Mode = e.Mode });
    }

    /// <summary>
    /// Stores the Cybr mode, then rebuilds all three header indicator labels from the current view
    /// model state, so the Captr and Chartr labels are refreshed too. For example, the Trackr, Mapr
    /// and Injectr modes give "Trackr", "Mapr" and "Injectr", and any other value falls back to the
    /// base name.
    /// </summary>
    private void SetCybrPanelMode(CybrPanelModeRequest request)
    {
        ViewModel.SelectedCybrPanelMode = request.Mode;
        HeaderView.IndicatorTexts indicatorTexts = new()
        {
            Captr = ViewModel.SelectedCaptrPanelMode == CaptrPanelMode.Trackr ? "Trackr" : "Captr",
            Chartr = ViewModel.SelectedChartrMode == ChartrMode.Learnr
                ? "Learnr"
                : (ViewModel.SelectedChartrMode == ChartrMode.Mapr ? "Mapr" : "Chartr"),
            Cybr = request.Mode == CybrPanelMode.Injectr
                ? "Injectr"
                : (request.Mode == CybrPanelMode.Traysr ? "Traysr" : "Cybr")
        };

        Header.SetIndicatorTexts(indicatorTexts);

        // Panel visibility and header state are applied before the Traysr refresh, which only runs
        // when Traysr is the requested mode, and the Mapr footer and export buttons are updated
        // last.
        ApplyCybrPanelVisibility(request);
        ApplyCybrHeaderModeState(request);
        RefreshTraysrPanelIfVisible(request);
        UpdateMaprFooterVisibility();
        UpdateExportButtons();
    }

    private void RefreshTraysrPanelIfVisible(CybrPanelModeRequest request)
    {
        if (request.Mode != CybrPanelMode.Traysr)
        {
            return;
        }

        RefreshTraysrPanelState();
    }

    /// <summary>
    /// One visibility decision drives the print and center buttons, the zoom panel and the zoom
    /// label together.
    /// </summary>
    private void UpdateMaprFooterVisibility()
    {
        var request = new MaprFooterVisibilityRequest
        {
            IsVisible = ShouldShowMaprFooterControls()
        };

        SetMaprFooterButtonsVisibility(request);
        SetMaprZoomPanelVisibility(request);
        UpdateMaprZoomLabel(request);
    }

    /// <summary>
    /// Mapr footer controls show only on the Chartr panel with the Mapr chart mode; either
    /// condition alone hides them.
    /// </summary>
    private bool ShouldShowMaprFooterControls()
    {
        return _uiState.CurrentPanel == PanelMode.Chartr &&
               ViewModel.SelectedChartrMode == ChartrMode.Mapr;
    }

    /// <summary>
    /// The center-node button is toggled only when the print button exists.
    /// </summary>
    private void SetMaprFooterButtonsVisibility(MaprFooterVisibilityRequest request)
    {
        if (MaprPrintButton is null)
        {
            return;
        }

        MaprPrintButton.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        if (MaprCenterNodeButton is not null)
        {
            MaprCenterNodeButton.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The zoom panel is looked up by name at run time and skipped when it is absent or is not a
    /// StackPanel.
    /// </summary>
    private void SetMaprZoomPanelVisibility(MaprFooterVisibilityRequest request)
    {
        if (FindName("MaprZoomPanel") is not StackPanel panel)
        {
            return;
        }

        panel.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The label is refreshed only while visible, and only when both the slider and the text block
    /// are found. The slider value is a factor: 1.25 shows "125%" and 0.333 shows "33%", since the
    /// "0" format rounds to a whole number.
    /// </summary>
    private void UpdateMaprZoomLabel(MaprFooterVisibilityRequest request)
    {
        if (!request.IsVisible)
        {
            return;
        }

        if (FindName("MaprZoomSlider") is not Slider slider)
        {
            return;
        }

        if (FindName("MaprZoomValueText") is not TextBlock valueText)
        {
            return;
        }

        valueText.Text = $"{slider.Value * 100:0}%";
    }

    /// <summary>
    /// Wraps a heading and a body in a minimal HTML page with fixed light styling; Heading and Body
    /// are interpolated into the markup as they are.
    /// </summary>
    private static string FormatCybrHtml(CybrHtmlFormatRequest request)
    {
        return $"<html><body style='font-family:{_cybrHtmlFontFamily}; background:#ffffff; color:#111; padding:16px'><h2>{request.Heading}</h2><p>{request.Body}</p></body></html>";
    }

    /// <summary>
    /// _cybrMode and ViewModel.CybrMode are kept equal, and the mode visuals are applied before
    /// pane visibility is recomputed.
    /// </summary>
    private void SetCybrMode(CybrModeRequest request)
    {
        _cybrMode = request.Mode;
        ViewModel.CybrMode = request.Mode;
        ApplyCybrModeVisuals();
        RefreshCybrVisibility();
    }

    /// <summary>
    /// Does nothing until all four mode controls exist. Exactly one of the online and offline
    /// control groups is visible, and the matching mode button is styled as active.
    /// </summary>
    private void ApplyCybrModeVisuals()
    {
        if (!CanApplyCybrModeVisuals())
        {
            return;
        }

        bool online = _cybrMode == CybrMode.Online;
        CybrOnlineControls.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        CybrOfflineControls.Visibility = online ? Visibility.Collapsed : Visibility.Visible;

        ApplyCybrModeButtonStyle(new CybrButtonStyleRequest { Button = CybrOnlineModeButton, IsActive = online });
        ApplyCybrModeButtonStyle(new CybrButtonStyleRequest { Button = CybrOfflineModeButton, IsActive = !online });
        UpdateCybrScanButtonStates();
    }

    private bool CanApplyCybrModeVisuals()
    {
        return CybrOnlineControls is not null &&
               CybrOfflineControls is not null &&
               CybrOnlineModeButton is not null &&
               CybrOfflineModeButton is not null;
    }

    /// <summary>
    /// The active button gets a firebrick background and white text; the inactive one has its
    /// background cleared and gainsboro text.
    /// </summary>
    private static void ApplyCybrModeButtonStyle(CybrButtonStyleRequest request)
    {
        if (request.Button is null)
        {
            return;
        }

        request.Button.Background = request.IsActive ? new SolidColorBrush(Colors.Firebrick) : null;
        request.Button.Foreground = request.IsActive ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Colors.Gainsboro);
    }

    /// <summary>
    /// Chooses one pane by priority: a running scan shows loading, then the results for the current
    /// mode if they exist, else the intro. For example, offline mode with only online results shows
    /// the intro.
    /// </summary>
    private void RefreshCybrVisibility()
    {
        if (!CanRefreshCybrVisibility())
        {
            return;
        }

        if (_isCybrScanInProgress)
        {
            ShowCybrLoading();
            return;
        }

        if (ShouldShowOnlineCybrResults())
        {
            ShowCybrResults(new CybrResultsRequest { IsOffline = false });
            return;
        }

        if (ShouldShowOfflineCybrResults())
        {
            ShowCybrResults(new CybrResultsRequest { IsOffline = true });
            return;
        }

        ShowCybrIntro();
    }

    private bool CanRefreshCybrVisibility()
    {
        return CybrIntroScroll is not null &&
               CybrResultsContainer is not null &&
               CybrOfflineResultsContainer is not null;
    }

    private bool ShouldShowOnlineCybrResults()
    {
        return _cybrMode == CybrMode.Online && _hasOnlineCybrResults;
    }

    private bool ShouldShowOfflineCybrResults()
    {
        return _cybrMode == CybrMode.Offline && _hasOfflineCybrResults;
    }

    /// <summary>
    /// After each Show method exactly one of the four panes is visible, and the return-to-report
    /// button is re-evaluated afterwards.
    /// </summary>
    private void ShowCybrIntro()
    {
        CybrIntroScroll.Visibility = Visibility.Visible;
        CybrLoadingContainer.Visibility = Visibility.Collapsed;
        CybrResultsContainer.Visibility = Visibility.Collapsed;
        CybrOfflineResultsContainer.Visibility = Visibility.Collapsed;
        UpdateCybrReturnToReportButtonVisibility();
    }

    private void ShowCybrLoading()
    {
        CybrIntroScroll.Visibility = Visibility.Collapsed;
        CybrLoadingContainer.Visibility = Visibility.Visible;
        CybrResultsContainer.Visibility = Visibility.Collapsed;
        CybrOfflineResultsContainer.Visibility = Visibility.Collapsed;
        UpdateCybrReturnToReportButtonVisibility();
    }
}
