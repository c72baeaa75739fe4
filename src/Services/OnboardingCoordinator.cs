/*
 * Greets a new user once: the first time it is asked on this machine it shows the welcome that the
 * start page's intro gives, in a dialog over the given window, and leaves a marker file beside the
 * billing state so that it never shows again. Without a window that has content it does nothing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValbeRia.Services;

internal static class OnboardingCoordinator
{
    private static readonly string _markerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "velnero",
        "onboarding-shown");

    public static async Task TryShowForNewUserAsync(Window? window)
    {
        if (window?.Content?.XamlRoot is not { } xamlRoot || File.Exists(_markerPath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
        await File.WriteAllTextAsync(_markerPath, DateTimeOffset.UtcNow.ToString("O"));

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Welcome",
            Content = "Build, manage and execute testing activities from a single workspace.",
            CloseButtonText = "OK"
        };
        await dialog.ShowAsync();
    }
}
