/*
 * Runs a recording session from the main page and handles two side tasks: saving a session to a
 * user-chosen file and reading a bitmap from the clipboard. StartRecordingForWindowAsync readies
 * the chosen window or the desktop and its overlay, then hands off to StartRecordingAsync. That
 * method starts the recording service first, and only then subscribes to events, minimizes the
 * window, flashes the taskbar and, if enabled, shows the buddy window. StopRecordingAsync undoes
 * each of those steps while the service stops in the background, then loads any captures into the
 * view model. Both methods read _recorderBuddyState.IsEnabled, so it should not change between a
 * start and its stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ValbeRia.Services;
using ValbeRia.States;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    private enum AnnotationMode
    {
        None,
        Arrow,
        Text,
        Box,
        Delete,
    }
    private enum MaprSide
    {
        Left,
        Right,
    }
    private enum IntroLicensePresentationState
    {
        ActivationRequired,
        DemoActive,
        LicenseActive,
    }

    /// <summary>
    /// Lets the user pick a .velnero file and saves the current session there. A cancelled picker
    /// returns null and leaves everything unchanged. _currentSessionPath is updated only after
    /// SaveSessionToPathAsync finishes, so a failed save keeps the previous path.
    /// </summary>
    private async Task SaveSessionAsAsync()
    {
        FileSavePicker fileSavePicker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            // The current file's name without its extension, or "session" when there is none.
            SuggestedFileName = string.IsNullOrWhiteSpace(_currentSessionPath)
                ? "session"
                : System.IO.Path.GetFileNameWithoutExtension(_currentSessionPath)
        };
        fileSavePicker.FileTypeChoices.Add("Velnero session", new List<string> { VelneroSessionFileService.SessionFileExtension });
        // Desktop WinUI 3 pickers have no owner window of their own, so the main window handle
        // must be attached before PickSaveFileAsync or the picker fails.
        InitializeWithWindow.Initialize(fileSavePicker, _windowService.Hwnd);
        StorageFile file = await fileSavePicker.PickSaveFileAsync();
        if (file == null)
        {
            return;
        }

        await SaveSessionToPathAsync(file.Path);
        _currentSessionPath = file.Path;
    }

    /// <summary>
    /// Starts the recording service for request.ServiceKind, then switches the app into its
    /// recording state. StartAsync is awaited first, so a failure there skips every later step: no
    /// event subscription, no minimize, no taskbar flash and no buddy window. The exception is
    /// logged and rethrown to the caller.
    /// </summary>
    private async Task StartRecordingAsync(StartRecordingRequest request)
    {
        try
        {
            _eventService.RecordEvent(new EventRecordRequest
            {
                Description = "Record clicked"
            });
            LogCapture(new CaptureLogRequest
            {
                Message = $"StartRecordingAsync begin. Service={request.ServiceKind} BuddyEnabled={_recorderBuddyState.IsEnabled}"
            });
            LogCapture(new CaptureLogRequest
            {
                Message = "StartRecordingAsync before RecordingService.StartAsync"
            });
            await _recordingService.StartAsync(request.ServiceKind);
            LogCapture(new CaptureLogRequest
            {
                Message = $"StartRecordingAsync after RecordingService.StartAsync. IsRecording={_recordingService.IsRecording}"
            });
            Header.SetStatus("Recording...");
            LogCapture(new CaptureLogRequest
            {
                Message = "Header status set to recording."
            });
            // Set here and cleared first thing in StopRecordingAsync, so it stays true for the
            // whole recording.
            _awaitingStopOnActivate = true;
            // Subscribed only after the service has started. StopRecordingAsync removes this same
            // handler, so each successful start must be paired with one stop; a second start
            // without a stop would add the handler twice and deliver every event twice.
            _eventService.EventRecorded += OnRecordingEvent;
            _recordingStartedAt = DateTime.UtcNow;
            LogCapture(new CaptureLogRequest
            {
                Message = $"About to minimize main window. hwnd=0x{_windowService.Hwnd.ToInt64():X}"
            });
            _windowService.Minimize();
            LogCapture(new CaptureLogRequest
            {
                Message = $"Window minimized call completed. hwnd=0x{_windowService.Hwnd.ToInt64():X}"
            });
            LogCapture(new CaptureLogRequest
            {
                Message = $"About to request taskbar flash. hwnd=0x{_windowService.Hwnd.ToInt64():X}"
            });
            _taskbarService.StartFlashing(_windowService.Hwnd);
            LogCapture(new CaptureLogRequest
            {
                Message = $"Taskbar flash requested. hwnd=0x{_windowService.Hwnd.ToInt64():X}"
            });
            // The buddy state is reset and its events are hooked before the window is shown.
            // StopRecordingAsync hides and unhooks only when IsEnabled is still true.
            if (_recorderBuddyState.IsEnabled)
            {
                _recorderBuddyState.Reset();
                SubscribeBuddyEvents();
                LogCapture(new CaptureLogRequest
                {
                    Message = $"About to show RecorderBuddy. hwnd=0x{_recorderBuddyService.WindowHandle.ToInt64():X}"
                });
                _recorderBuddyService.Show();
                LogCapture(new CaptureLogRequest
                {
                    Message = $"RecorderBuddy show requested. hwnd=0x{_recorderBuddyService.WindowHandle.ToInt64():X} visible={_recorderBuddyService.IsVisible}"
                });
            }
            else
            {
                LogCapture(new CaptureLogRequest
                {
                    Message = "RecorderBuddy disabled for this recording."
                });
            }
        }
        catch (Exception ex)
        {
            LogCapture(new CaptureLogRequest
            {
                Message = "StartRecordingAsync exception: " + ex.GetType().Name + " " + ex.Message
            });
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// The buddy choice is read from the picker checkbox before the picker is hidden. A missing
    /// checkbox and a null IsChecked both give false.
    /// </summary>
    private async Task StartRecordingForWindowAsync(WindowListItem selectedWindow)
    {
        _recorderBuddyState.IsEnabled = (_appPickerBuddyCheckBox?.IsChecked).GetValueOrDefault();
        LogCapture(new CaptureLogRequest
        {
            Message = $"Selected window for recording. Title={selectedWindow.Title} Process={selectedWindow.ProcessName} Desktop={selectedWindow.IsDesktop} BuddyEnabled={_recorderBuddyState.IsEnabled}"
        });
        HideAppPicker();
        // For the desktop, the other windows are minimized (the main window handle is passed
        // along) and the overlay covers the desktop. Otherwise the chosen window is focused and
        // the overlay is placed on it. In both cases the overlay is shown before recording starts.
        if (selectedWindow.IsDesktop)
        {
            _windowListService.MinimizeAllWindows(_windowService.Hwnd);
            _overlayService.ShowForDesktop();
        }
        else
        {
            _windowListService.FocusWindow(selectedWindow.Hwnd);
            _overlayService.ShowForWindow(selectedWindow.Hwnd);
        }

        await StartRecordingAsync(new StartRecordingRequest
        {
            ServiceKind = GetCaptrServiceKindForWindow(selectedWindow)
        });
    }

    /// <summary>
    /// Stops recording and restores the main window, running the service stop alongside the UI
    /// cleanup to shorten the visible delay; each UI step is timed and logged.
    /// </summary>
    private async Task StopRecordingAsync()
    {
        // Cleared first: the stop maximizes and focuses the main window, and that activation must
        // not start a second stop.
        _awaitingStopOnActivate = false;
        LogCapture(new CaptureLogRequest
        {
            Message = "StopRecordingAsync begin."
        });
        Stopwatch totalStopwatch = Stopwatch.StartNew();
        // StopAsync runs on the thread pool, and ConfigureAwait(false) keeps its continuation off
        // the UI thread. The UI steps below therefore run while the stop finishes, and the task is
        // awaited only once the UI is restored.
        Task<RecordingResult> stopTask = Task.Run(async () => await _recordingService.StopAsync().ConfigureAwait(continueOnCapturedContext: false));
        // Unhooked right after the stop begins, so OnRecordingEvent receives nothing raised while
        // the service shuts down.
        _eventService.EventRecorded -= OnRecordingEvent;
        Stopwatch overlayHideStopwatch = Stopwatch.StartNew();
        _overlayService.Hide();
        overlayHideStopwatch.Stop();
        LogCapture(new CaptureLogRequest
        {
            Message = $"Stop UI timing. OverlayHideMs={overlayHideStopwatch.ElapsedMilliseconds}"
        });
        _captureState.IsPaused = false;
        // Mirrors the check in StartRecordingAsync: the buddy is hidden and unhooked only when it
        // was shown for this recording.
        if (_recorderBuddyState.IsEnabled)
        {
            Stopwatch buddyHideStopwatch = Stopwatch.StartNew();
            _recorderBuddyService.Hide();
            UnsubscribeBuddyEvents();
            buddyHideStopwatch.Stop();
            LogCapture(new CaptureLogRequest
            {
                Message = $"Stop UI timing. BuddyHideMs={buddyHideStopwatch.ElapsedMilliseconds}"
            });
        }

        Stopwatch taskbarStopStopwatch = Stopwatch.StartNew();
        _taskbarService.StopFlashing(_windowService.Hwnd);
        taskbarStopStopwatch.Stop();
        LogCapture(new CaptureLogRequest
        {
            Message = $"Stop UI timing. TaskbarStopMs={taskbarStopStopwatch.ElapsedMilliseconds}"
        });
        LogCapture(new CaptureLogRequest
        {
            Message = $"Taskbar stop flashing requested. hwnd=0x{_windowService.Hwnd.ToInt64():X}"
        });
        Stopwatch maximizeFocusStopwatch = Stopwatch.StartNew();
        _windowService.MaximizeAndFocus();
        maximizeFocusStopwatch.Stop();
        LogCapture(new CaptureLogRequest
        {
            Message = $"Stop UI timing. MaximizeFocusMs={maximizeFocusStopwatch.ElapsedMilliseconds}"
        });
        LogCapture(new CaptureLogRequest
        {
            Message = "Main window maximize/focus requested."
        });
        SetMode(new PanelModeRequest
        {
            Mode = PanelMode.Captr
        });
        Header.SetStatus(string.Empty);
        Stopwatch stopAwaitStopwatch = Stopwatch.StartNew();
        RecordingResult result = await stopTask;
        stopAwaitStopwatch.Stop();
        LogCapture(new CaptureLogRequest
        {
            Message = $"Stop complete. Captures={result.Captures.Count} StopAwaitMs={stopAwaitStopwatch.ElapsedMilliseconds}"
        });
        // With no captures, the previous view stays as it is; only the export buttons are updated
        // below.
        if (result.Captures.Count > 0)
        {
            // Scroll navigation state is reset, so wheel input in the new recording starts forward
            // and uninverted, with no last step or timestamp carried over from before.
            _preferForwardCaptureScrollFromStart = true;
            _isCaptureScrollDirectionInverted = false;
            _lastCaptureWheelNavigationUtc = DateTime.MinValue;
            _lastCaptureWheelStep = 0;
            Stopwatch loadRecordingStopwatch = Stopwatch.StartNew();
            ViewModel.LoadRecording(result);
            loadRecordingStopwatch.Stop();
            LogCapture(new CaptureLogRequest
            {
                Message = $"LoadRecording complete. Captures={result.Captures.Count} LoadMs={loadRecordingStopwatch.ElapsedMilliseconds}"
            });
            if (CaptrRecordingContainer != null)
            {
                CaptrRecordingContainer.Visibility = Visibility.Visible;
            }

            if (CaptrIntroContainer != null)
            {
                CaptrIntroContainer.Visibility = Visibility.Collapsed;
            }

            // Queued rather than called inline, so the first capture and event are selected on a
            // later dispatcher pass, after the loaded items and visibility changes are in place.
            DispatcherQueue.TryEnqueue(SelectFirstCaptureAndEvent);
        }

        UpdateExportButtons();
        totalStopwatch.Stop();
        LogCapture(new CaptureLogRequest
        {
            Message = $"StopRecordingAsync total duration. TotalMs={totalStopwatch.ElapsedMilliseconds}"
        });
        LogCapture(new CaptureLogRequest
        {
            Message = "StopRecordingAsync end."
        });
    }

    /// <summary>
    /// Returns a readable stream of the clipboard bitmap, or null when the clipboard has no bitmap,
    /// the reference or stream is missing, the stream is empty, or any step throws. A non-null
    /// stream belongs to the caller, who must dispose it.
    /// </summary>
    private static async Task<IRandomAccessStreamWithContentType?> GetClipboardBitmapStreamAsync()
    {
        try
        {
            // Inside the try: reading fails while another process holds the clipboard.
            DataPackageView content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.Bitmap))
            {
                return null;
            }

            RandomAccessStreamReference reference = await content.GetBitmapAsync();
            if (reference == null)
            {
                return null;
            }

            IRandomAccessStreamWithContentType stream = await reference.OpenReadAsync();
            return (stream != null && stream.Size > 0) ? stream : null;
        }
        catch
        {
            return null;
        }
    }
}
