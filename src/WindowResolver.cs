/*
 * Finds the app's main window for code that has no reference to it, such as the pages' load
 * handlers. Null before the app has opened its window.
 */
using Microsoft.UI.Xaml;

namespace ValbeRia;

internal static class WindowResolver
{
    public static Window? TryGet() => (Application.Current as App)?.MainWindow;
}
