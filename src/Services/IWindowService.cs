using Microsoft.UI.Xaml;

namespace ValbeRia.Services;

/// <summary>
/// Declares one WinUI window's control surface, which Initialize takes as a Window. It exposes that
/// window's handle, minimize, restore and maximize calls, and activation events.
/// </summary>
public interface IWindowService
{
    nint Hwnd { get; }
    void Initialize(Window window);
    void Minimize();
    void RestoreAndFocus();
    void Maximize();
    void MaximizeAndFocus();
    event System.EventHandler<WindowActivatedEventArgs> Activated;
}
