/*
 * Declares showing an overlay for one window handle or the desktop, and hiding it.
 */

namespace ValbeRia.Services;

public interface IOverlayService
{
    void ShowForWindow(nint hwnd);
    void ShowForDesktop();
    void Hide();
}
