/*
 * Drives the session dialog and drag-and-drop for the three-lane board, keeping each TrackrSession
 * in the one view-model collection that matches its Lane. InitializeDialog should run first
 * because it fills the lane and colour combo boxes that the show, apply and colour-lookup methods
 * read. ShowCreateDialog or ShowEditDialog sets or clears _editingTrackrSession, and
 * ApplyDialogChanges reads it to choose between adding a new session and updating that one. Drag
 * state works the same way: OnDragItemsStarting records the session and its source collection, and
 * OnDrop consumes and clears them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValbeRia.ViewModels;

namespace ValbeRia.Views;

internal sealed class TrackrFeatureController
{
    private readonly MainPageViewModel _viewModel;
    /// <summary>
    /// Every control field may be null, and each method checks the ones it touches, so a missing
    /// control just skips that step.
    /// </summary>
    private readonly ContentDialog? _trackrSessionDialog;
    private readonly TextBox? _trackrSessionTitleTextBox;
    private readonly TextBox? _trackrSessionDescriptionTextBox;
    private readonly ComboBox? _trackrSessionLaneCombo;
    private readonly StackPanel? _trackrSessionLinkPanel;
    private readonly HyperlinkButton? _trackrSessionLinkButton;
    private readonly ComboBox? _trackrSessionStrokeCombo;
    private readonly ComboBox? _trackrSessionFillCombo;

    /// <summary>
    /// Null means the dialog is in create mode; a session reference means edit mode.
    /// </summary>
    private TrackrSession? _editingTrackrSession;
    /// <summary>
    /// Set by OnDragItemsStarting and cleared by OnDrop, so only one drag is tracked at a time.
    /// </summary>
    private ObservableCollection<TrackrSession>? _draggedTrackrSource;
    private TrackrSession? _draggedTrackrSession;

    public TrackrFeatureController(Dependencies dependencies)
    {
        _viewModel = dependencies.ViewModel;
        _trackrSessionDialog = dependencies.TrackrSessionDialog;
        _trackrSessionTitleTextBox = dependencies.TrackrSessionTitleTextBox;
        _trackrSessionDescriptionTextBox = dependencies.TrackrSessionDescriptionTextBox;
        _trackrSessionLaneCombo = dependencies.TrackrSessionLaneCombo;
        _trackrSessionLinkPanel = dependencies.TrackrSessionLinkPanel;
        _trackrSessionLinkButton = dependencies.TrackrSessionLinkButton;
        _trackrSessionStrokeCombo = dependencies.TrackrSessionStrokeCombo;
        _trackrSessionFillCombo = dependencies.TrackrSessionFillCombo;
    }

    public void InitializeDialog(XamlRoot xamlRoot)
    {
        if (_trackrSessionDialog == null)
            return;

        _trackrSessionDialog.XamlRoot = xamlRoot;
        if (_trackrSessionLaneCombo != null)
        {
            _trackrSessionLaneCombo.Items.Clear();
            _trackrSessionLaneCombo.Items.Add(new ComboBoxItem { Content = "To Do", Tag = TrackrLane.ToDo });
            _trackrSessionLaneCombo.Items.Add(new ComboBoxItem { Content = "In Progress", Tag = TrackrLane.InProgress });
            _trackrSessionLaneCombo.Items.Add(new ComboBoxItem { Content = "Done", Tag = TrackrLane.Done });
            _trackrSessionLaneCombo.SelectedIndex = 0;
        }
        PopulateSessionColorCombos();
    }

    public void ShowCreateDialog(XamlRoot xamlRoot)
    {
        // Clearing the edit target here makes the next ApplyDialogChanges create a session, even
        // if an earlier edit was left unapplied.
        _editingTrackrSession = null;
        SetSessionLink(null);
        // Both brushes use the same ARGB as the first palette entry, so FindColorItem finds an
        // exact match and selects it in both combos.
        SetSessionColors(
            new SolidColorBrush(ColorHelper.FromArgb(255, 255, 59, 48)),
            new SolidColorBrush(ColorHelper.FromArgb(255, 255, 59, 48)));

        if (_trackrSessionTitleTextBox != null)
            _trackrSessionTitleTextBox.Text = string.Empty;
        if (_trackrSessionDescriptionTextBox != null)
            _trackrSessionDescriptionTextBox.Text = string.Empty;
        if (_trackrSessionLaneCombo != null)
            _trackrSessionLaneCombo.SelectedIndex = 0;

        if (_trackrSessionDialog != null)
        {
            _trackrSessionDialog.XamlRoot = xamlRoot;
            // The dialog task is discarded; the result is handled through ApplyDialogChanges, not
            // here.
            _ = _trackrSessionDialog.ShowAsync();
        }
    }

    /// <summary>
    /// Takes the ContentDialog button-click arguments. Setting Cancel keeps the dialog open, so a
    /// blank or whitespace-only title blocks saving without losing the other fields.
    /// </summary>
    public void ApplyDialogChanges(ContentDialogButtonClickEventArgs args)
    {
        var title = _trackrSessionTitleTextBox?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title))
        {
            args.Cancel = true;
            return;
        }

        var description = _trackrSessionDescriptionTextBox?.Text?.Trim() ?? string.Empty;
        var lane = GetSelectedLane();
        // The fallback is used when no colour item is selected, for example when a session's brush
        // colour matched no palette entry on edit.
        var strokeColor = GetSelectedColor(_trackrSessionStrokeCombo, Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x30));
        var fillColor = GetSelectedColor(_trackrSessionFillCombo, Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x30));
        var strokeBrush = new SolidColorBrush(strokeColor);
        var fillBrush = new SolidColorBrush(fillColor);

        if (_editingTrackrSession == null)
        {
            var session = new TrackrSession
            {
                Title = title,
                Description = description,
                Lane = lane,
                StrokeBrush = strokeBrush,
                FillBrush = fillBrush
            };
            AddSession(session, lane);
        }
        else
        {
            _editingTrackrSession.Title = title;
            _editingTrackrSession.Description = description;
            _editingTrackrSession.StrokeBrush = strokeBrush;
            _editingTrackrSession.FillBrush = fillBrush;
            // Only a lane change moves the session between collections; other edits change the
            // object in place.
            if (_editingTrackrSession.Lane != lane)
                MoveSession(_editingTrackrSession, lane);
        }

        // Cleared after either path so that the next apply without a new show would create rather
        // than overwrite.
        _editingTrackrSession = null;
    }

    /// <summary>
    /// Edits whatever item is selected in the given list, so an empty selection opens nothing.
    /// </summary>
    public void ShowEditDialog(ListView? listView, XamlRoot xamlRoot)
    {
        if (listView?.SelectedItem is not TrackrSession session)
            return;

        _editingTrackrSession = session;
        SetSessionLink(session);
        SetSessionColors(session.StrokeBrush, session.FillBrush);

        if (_trackrSessionTitleTextBox != null)
            _trackrSessionTitleTextBox.Text = session.Title;
        if (_trackrSessionDescriptionTextBox != null)
            _trackrSessionDescriptionTextBox.Text = session.Description;
        if (_trackrSessionLaneCombo != null)
        {
            _trackrSessionLaneCombo.SelectedItem = _trackrSessionLaneCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.Tag is TrackrLane lane && lane == session.Lane);
        }

        if (_trackrSessionDialog != null)
        {
            _trackrSessionDialog.XamlRoot = xamlRoot;
            _ = _trackrSessionDialog.ShowAsync();
        }
    }

    public void OnDragItemsStarting(ListView? listView, DragItemsStartingEventArgs e)
    {
        if (listView == null || e.Items.Count == 0)
            return;

        // Only the first dragged item is tracked; with multi-select the other items are not moved.
        _draggedTrackrSession = e.Items[0] as TrackrSession;
        _draggedTrackrSource = GetCollectionForList(listView);
        e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    /// <summary>
    /// Accepting Move for every drag lets any of the three lists act as a drop target.
    /// </summary>
    public static void OnDragOver(DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    /// <summary>
    /// Dropping onto the source list removes the session and adds it again at the end of the same
    /// collection.
    /// </summary>
    public void OnDrop(ListView? listView)
    {
        if (_draggedTrackrSession == null || listView == null)
            return;

        var destination = GetCollectionForList(listView);
        // An unrecognised list name yields null here, so the drop is ignored and the drag state
        // stays set until the next drag start.
        if (destination == null)
            return;

        var lane = GetLaneForList(listView);
        // The session is removed before it is re-added, so it is never in two lanes at once.
        _draggedTrackrSource?.Remove(_draggedTrackrSession);
        _draggedTrackrSession.Lane = lane;
        destination.Add(_draggedTrackrSession);
        _draggedTrackrSession = null;
        _draggedTrackrSource = null;
    }

    /// <summary>
    /// ExportLink has to be an absolute URI string, because the Uri constructor throws on anything
    /// else.
    /// </summary>
    private void SetSessionLink(TrackrSession? session)
    {
        if (_trackrSessionLinkPanel == null || _trackrSessionLinkButton == null)
            return;

        if (session == null || string.IsNullOrWhiteSpace(session.ExportLink))
        {
            _trackrSessionLinkPanel.Visibility = Visibility.Collapsed;
            _trackrSessionLinkButton.NavigateUri = null;
            return;
        }

        _trackrSessionLinkPanel.Visibility = Visibility.Visible;
        _trackrSessionLinkButton.NavigateUri = new Uri(session.ExportLink);
        _trackrSessionLinkButton.Content = session.ExportLink;
    }

    /// <summary>
    /// A colour with no exact palette match leaves that combo with no selection.
    /// </summary>
    private void SetSessionColors(SolidColorBrush stroke, SolidColorBrush fill)
    {
        if (_trackrSessionStrokeCombo != null)
            _trackrSessionStrokeCombo.SelectedItem = FindColorItem(_trackrSessionStrokeCombo, stroke.Color);

        if (_trackrSessionFillCombo != null)
            _trackrSessionFillCombo.SelectedItem = FindColorItem(_trackrSessionFillCombo, fill.Color);
    }

    private void PopulateSessionColorCombos()
    {
        if (_trackrSessionStrokeCombo == null || _trackrSessionFillCombo == null)
            return;

        _trackrSessionStrokeCombo.Items.Clear();
        _trackrSessionFillCombo.Items.Clear();

        var colors = new[]
        {
            ("Red", Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
            ("Amber", Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xB0, 0x20)),
            ("Green", Windows.UI.Color.FromArgb(0xFF, 0x22, 0xC5, 0x5E))
        };

        foreach (var (name, color) in colors)
        {
            // Each combo gets its own ComboBoxItem instances, because one UI element cannot belong
            // to two lists.
            var strokeItem = new ComboBoxItem { Content = name, Tag = color };
            var fillItem = new ComboBoxItem { Content = name, Tag = color };
            _trackrSessionStrokeCombo.Items.Add(strokeItem);
            _trackrSessionFillCombo.Items.Add(fillItem);
        }
        // Index 0 is the first tuple, the same colour as the default brushes in ShowCreateDialog
        // and the fallback in ApplyDialogChanges.
        _trackrSessionStrokeCombo.SelectedIndex = 0;
        _trackrSessionFillCombo.SelectedIndex = 0;
    }

    private static Windows.UI.Color GetSelectedColor(ComboBox? combo, Windows.UI.Color fallback)
    {
        if (combo?.SelectedItem is ComboBoxItem item && item.Tag is Windows.UI.Color color)
            return color;

        return fallback;
    }

    /// <summary>
    /// Color is compared with Equals, so all four ARGB channels must match exactly.
    /// </summary>
    private static ComboBoxItem? FindColorItem(ComboBox? combo, Windows.UI.Color color)
    {
        if (combo?.Items == null)
            return null;

        return combo.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is Windows.UI.Color value && value.Equals(color));
    }

    private TrackrLane GetSelectedLane()
    {
        if (_trackrSessionLaneCombo?.SelectedItem is ComboBoxItem item && item.Tag is TrackrLane lane)
            return lane;
        return TrackrLane.ToDo;
    }

    private void AddSession(TrackrSession session, TrackrLane lane)
    {
        session.Lane = lane;
        switch (lane)
        {
            case TrackrLane.InProgress:
                _viewModel.TrackrInProgress.Add(session);
                break;
            case TrackrLane.Done:
                _viewModel.TrackrDone.Add(session);
                break;
            default:
                _viewModel.TrackrToDo.Add(session);
                break;
        }
    }

    private void MoveSession(TrackrSession session, TrackrLane targetLane)
    {
        RemoveSession(session);
        AddSession(session, targetLane);
    }

    /// <summary>
    /// Removing from all three collections avoids relying on the session's Lane property, which may
    /// already have changed. Remove on a collection that lacks the item just returns false.
    /// </summary>
    private void RemoveSession(TrackrSession session)
    {
        _viewModel.TrackrToDo.Remove(session);
        _viewModel.TrackrInProgress.Remove(session);
        _viewModel.TrackrDone.Remove(session);
    }

    /// <summary>
    /// Maps lists by their XAML Name, so renaming a list in markup silently turns it into an
    /// unrecognised target.
    /// </summary>
    private ObservableCollection<TrackrSession>? GetCollectionForList(ListView listView)
    {
        return listView.Name switch
        {
            "TrackrToDoList" => _viewModel.TrackrToDo,
            "TrackrInProgressList" => _viewModel.TrackrInProgress,
            "TrackrDoneList" => _viewModel.TrackrDone,
            _ => null
        };
    }

    private static TrackrLane GetLaneForList(ListView listView)
    {
        return listView.Name switch
        {
            "TrackrInProgressList" => TrackrLane.InProgress,
            "TrackrDoneList" => TrackrLane.Done,
            _ => TrackrLane.ToDo
        };
    }

    /// <summary>
    /// Only ViewModel is required. Every control is optional and defaults to null when it is not
    /// supplied.
    /// </summary>
    internal sealed class Dependencies
    {
        public required MainPageViewModel ViewModel { get; init; }
        public ContentDialog? TrackrSessionDialog { get; init; }
        public TextBox? TrackrSessionTitleTextBox { get; init; }
        public TextBox? TrackrSessionDescriptionTextBox { get; init; }
        public ComboBox? TrackrSessionLaneCombo { get; init; }
        public StackPanel? TrackrSessionLinkPanel { get; init; }
        public HyperlinkButton? TrackrSessionLinkButton { get; init; }
        public ComboBox? TrackrSessionStrokeCombo { get; init; }
        public ComboBox? TrackrSessionFillCombo { get; init; }
    }
}
