/*
 * Holds a named test as a bindable record whose Name and TestType raise PropertyChanged only when
 * given a different value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValbeRia.ViewModels;

public sealed class InjectrTest : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private InjectrTestType _testType;

    /// <summary>
    /// Each instance gets a fresh Guid; reassigning Id raises no PropertyChanged, so bindings won't
    /// see the change.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                OnPropertyChanged();
            }
        }
    }

    public InjectrTestType TestType
    {
        get => _testType;
        set
        {
            if (_testType != value)
            {
                _testType = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
