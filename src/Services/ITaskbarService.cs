/*
 * Declares starting and stopping taskbar flashing for a given window handle.
 */

namespace ValbeRia.Services;

public interface ITaskbarService
{
    void StartFlashing(nint hwnd);
    void StopFlashing(nint hwnd);
}
