/*
 * Holds the five text fields of a charter as a bindable record. Each setter stores a new value
 * only when it differs from the current one, then raises PropertyChanged with its own name, so
 * bound controls refresh only on real changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValbeRia.ViewModels;

public class CharterEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields start as empty strings, so a new entry shows empty text rather than null
    /// until a value is set.
    /// </summary>
    private string _mission = string.Empty;
    private string _scope = string.Empty;
    private string _focusAreas = string.Empty;
    private string _resources = string.Empty;
    private string _expectedOutcome = string.Empty;

    public string Mission
    {
        get => _mission;
        set
        {
            // The ordinal string comparison skips assignment and notification for an unchanged
            // value; setting Mission to the same text twice raises the event once.
            if (_mission != value)
            {
                _mission = value;
                OnPropertyChanged();
            }
        }
    }

    public string Scope
    {
        get => _scope;
        set
        {
            if (_scope != value)
            {
                _scope = value;
                OnPropertyChanged();
            }
        }
    }

    public string FocusAreas
    {
        get => _focusAreas;
        set
        {
            if (_focusAreas != value)
            {
                _focusAreas = value;
                OnPropertyChanged();
            }
        }
    }

    public string Resources
    {
        get => _resources;
        set
        {
            if (_resources != value)
            {
                _resources = value;
                OnPropertyChanged();
            }
        }
    }

    public string ExpectedOutcome
    {
        get => _expectedOutcome;
        set
        {
            if (_expectedOutcome != value)
            {
                _expectedOutcome = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling setter's name, so setters pass no argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
