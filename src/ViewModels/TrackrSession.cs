/*
 * Bindable session item that keeps a newest-first list of export links next to a single ExportLink
 * value that mirrors the first entry. Changes arrive from three sides: the ExportLink setter, the
 * add and remove methods, and direct edits to the public collection. Each path ends by re-syncing
 * that mirror and announcing the count and visibility properties derived from the list. A suppress
 * flag keeps the collection handler from re-entering the sync while the setter rebuilds the list
 * itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace ValbeRia.ViewModels;

public sealed class TrackrSession : INotifyPropertyChanged
{
    private string _title = string.Empty;
    private string _description = string.Empty;
    private TrackrLane _lane;
    private string? _exportLink;
    /// <summary>
    /// True only while the ExportLink setter is rewriting the collection.
    /// </summary>
    private bool _suppressExportLinkCollectionSync;

    private SolidColorBrush _strokeBrush = new(ColorHelper.FromArgb(255, 255, 59, 48));
    private SolidColorBrush _fillBrush = new(ColorHelper.FromArgb(255, 255, 59, 48));

    public ObservableCollection<string> ExportLinks { get; } = [];

    public TrackrSession()
    {
        // Catches every edit to ExportLinks, including the Add, Remove and Insert calls below, so
        // the mirror follows each change.
        ExportLinks.CollectionChanged += (_, _) =>
        {
            if (_suppressExportLinkCollectionSync)
            {
                return;
            }

            SyncLegacyExportLink();
        };
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title != value)
            {
                _title = value;
                OnPropertyChanged();
            }
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            if (_description != value)
            {
                _description = value;
                OnPropertyChanged();
            }
        }
    }

    public TrackrLane Lane
    {
        get => _lane;
        set
        {
            if (_lane != value)
            {
                _lane = value;
                OnPropertyChanged();
            }
        }
    }

    public string? ExportLink
    {
        get => _exportLink;
        set
        {
            if (_exportLink != value)
            {
                _exportLink = value;
                // Suppressed so the handler does not sync mid-rebuild; a null or blank value
                // leaves the list empty.
                _suppressExportLinkCollectionSync = true;
                try
                {
                    ExportLinks.Clear();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        ExportLinks.Add(value);
                    }
                }
                finally
                {
                    _suppressExportLinkCollectionSync = false;
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(HasExportLinks));
                NotifyExportEvidenceChanged();
            }
        }
    }

    public bool HasExportLinks => ExportLinks.Count > 0;

    public int ExportLinkCount => ExportLinks.Count;

    public Visibility ExportEvidenceVisibility => ExportLinkCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    public sealed record ExportLinkRequest
    {
        public string Link { get; init; } = string.Empty;
    }

    public void AddExportLink(ExportLinkRequest request)
    {
        var value = request.Link;
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Matching ignores case, so a re-added link replaces the old spelling and moves to the
        // front; ["b", "A"] plus "a" becomes ["a", "b"].
        var existing = ExportLinks.FirstOrDefault(current => string.Equals(current, value, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(existing))
        {
            ExportLinks.Remove(existing);
        }

        ExportLinks.Insert(0, value);
        SyncLegacyExportLink();
    }

    public void RemoveExportLink(ExportLinkRequest request)
    {
        var value = request.Link;
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Only the first case-insensitive match is removed; an unknown link leaves the list and
        // notifications untouched.
        var existing = ExportLinks.FirstOrDefault(current => string.Equals(current, value, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(existing))
        {
            return;
        }

        ExportLinks.Remove(existing);
        SyncLegacyExportLink();
    }

    private void SyncLegacyExportLink()
    {
        // An empty list yields null, clearing ExportLink.
        var first = ExportLinks.FirstOrDefault();
        if (_exportLink != first)
        {
            _exportLink = first;
            OnPropertyChanged(nameof(ExportLink));
        }

        // Raised even when the first link is unchanged, because count and visibility can change
        // without it.
        OnPropertyChanged(nameof(HasExportLinks));
        NotifyExportEvidenceChanged();
    }

    private void NotifyExportEvidenceChanged()
    {
        OnPropertyChanged(nameof(ExportLinkCount));
        OnPropertyChanged(nameof(ExportEvidenceVisibility));
    }

    public SolidColorBrush StrokeBrush
    {
        get => _strokeBrush;
        set
        {
            // Compares references, so a new brush with the same colour still notifies.
            if (_strokeBrush != value)
            {
                _strokeBrush = value;
                OnPropertyChanged();
            }
        }
    }

    public SolidColorBrush FillBrush
    {
        get => _fillBrush;
        set
        {
            if (_fillBrush != value)
            {
                _fillBrush = value;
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
