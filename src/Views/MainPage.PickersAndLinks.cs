/*
 * Handles the page's file and link actions through Windows pickers and the system launcher. Every
 * picker is tied to the app window through _windowService.Hwnd before it is shown, and a cancelled
 * picker ends the action with no change. The map screenshot goes from PickSaveFileAsync to
 * SaveMaprSectionAsPngAsync, which renders MaprSection to PNG bytes, and then the saved file is
 * opened. A picked PDF becomes a file URI that joins either the session being edited or the
 * pending link list. A picked zip path is kept in _cybrOfflinePackagePath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using Colors = Microsoft.UI.Colors;
using ColorHelper = Microsoft.UI.ColorHelper;
using ValbeRia.Services;
using ValbeRia.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    private async void SaveMaprScreenshotAsync()
    {
        // Returns before the save dialog opens whenever ShouldSkipMaprPrint reports true, so no
        // file is written.
        if (ShouldSkipMaprPrint())
        {
            return;
        }
        // The suggested name stamps local time down to the second, so repeated saves get distinct
        // names.
        string? path = await PickSaveFileAsync(new SaveFileRequest
        {
            SuggestedName = $"mindmap-{DateTime.Now:yyyyMMdd-HHmmss}",
            DisplayName = "PNG image",
            Extension = ".png"
        });
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        await SaveMaprSectionAsPngAsync(MaprSection, path);
        // Opens the PNG with the default app only after the save above has finished and closed the
        // file.
        await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(path));
    }

    private async void OnOpenSessionAsync(object sender, RoutedEventArgs e)
    {
        FileOpenPicker picker = new()
        {
            FileTypeFilter = { VelneroSessionFileService.SessionFileExtension },
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        InitializeWithWindow.Initialize(picker, _windowService.Hwnd);
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }
        await LoadSessionFromFileAsync(file);
        // Set only after loading completes; if loading throws, _currentSessionPath keeps the
        // previous path.
        _currentSessionPath = file.Path;
    }

    private async void OnTrackrFindPdfClick(object? sender, RoutedEventArgs e)
    {
        FileOpenPicker picker = new()
        {
            FileTypeFilter = { ".pdf" }
        };
        InitializeWithWindow.Initialize(picker, _windowService.Hwnd);
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }
        Uri uri = new(file.Path, UriKind.Absolute);
        if (_editingTrackrSession is not null)
        {
            _editingTrackrSession.AddExportLink(new TrackrSession.ExportLinkRequest
            {
                Link = uri.AbsoluteUri
            });
        }
        else
        {
            // A case-insensitive match makes the same file picked again move to the front instead
            // of appearing twice; null entries compare as empty.
            string? match = _pendingTrackrSessionLinks.FirstOrDefault(link => (link ?? string.Empty).Equals(uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
            {
                _pendingTrackrSessionLinks.Remove(match);
            }
            // The newest link always goes first.
            _pendingTrackrSessionLinks.Insert(0, uri.AbsoluteUri);
        }
        // Refreshes the shown links for either branch, including when _editingTrackrSession is
        // null.
        SetTrackrSessionLinks(_editingTrackrSession);
    }

    private async void OnTaggedLinkClick(object sender, RoutedEventArgs e)
    {
        // Senders without a string Tag that parses as an absolute URI are ignored.
        if (sender is not FrameworkElement element || element.Tag is not string tag || !Uri.TryCreate(tag, UriKind.Absolute, out Uri? uri))
        {
            return;
        }
        // Launch errors are swallowed, so they never leave this async void handler.
        try
        {
            await Launcher.LaunchUriAsync(uri);
        }
        catch
        {
        }
    }

    private async Task<string?> PickSaveFileAsync(SaveFileRequest request)
    {
        FileSavePicker picker = new();
        InitializeWithWindow.Initialize(picker, _windowService.Hwnd);
        picker.SuggestedFileName = request.SuggestedName;
        // Only one file type is offered. Cancelling the picker returns null.
        picker.FileTypeChoices.Add(request.DisplayName, [request.Extension]);
        StorageFile? file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    private async Task PickCybrOfflinePackageAsync()
    {
        FileOpenPicker picker = new();
        InitializeWithWindow.Initialize(picker, _windowService.Hwnd);
        picker.FileTypeFilter.Add(".zip");
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }
        // The full path is kept for later use, while the view model and label show only the file
        // name.
        _cybrOfflinePackagePath = file.Path;
        ViewModel.CybrOfflineFile = file.Name;
        CybrOfflineSelectedLabel.Text = ViewModel.CybrOfflineFile;
    }

    private static async void OnExternalLinkRequested(Microsoft.UI.Xaml.Documents.Hyperlink sender, Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
    {
        // Hyperlinks without a NavigateUri do nothing.
        if (sender.NavigateUri is null)
        {
            return;
        }
        await Windows.System.Launcher.LaunchUriAsync(sender.NavigateUri);
    }

    private async void OnIntroPurchaseClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://store.example/checkout/buy/PRODUCT_ID?media=0"));
        }
        catch (Exception ex)
        {
            // Failures to open the purchase page are logged under this name and not shown to the
            // user.
            CrashLogger.Write("MainPage.OnIntroPurchaseClickAsync", ex);
        }
    }
}
