/*
 * Declares showing an overlay for one window handle or the desktop, and hiding it.
 */
using Microsoft.UI.Xaml;

namespace ValbeRia.Services;

public interface IOverlayService
{
    void ShowForWindow(nint hwnd);
    void ShowForDesktop();
    void Hide();
}
