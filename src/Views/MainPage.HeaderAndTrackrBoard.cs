/*
 * Drives the main page's header, session files and three-lane task board. Header handlers switch
 * to a panel on the first selection and cycle that panel's sub-mode on later ones, recording a
 * navigation event each time. Session commands either write the built session state to the current
 * path or ask for one with a save picker, and loading applies whatever the file service returns.
 * Task board cards live in three view-model collections, and one dialog handles both create and
 * edit. Which one it does depends on _editingTrackrSession, and while no card is being edited,
 * attached links are held in _pendingTrackrSessionLinks. Drag and drop moves cards between lists
 * using the source collection recorded when the drag starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using Windows.System;

namespace ValbeRia.Views;

public sealed partial class MainPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Supplies the three lane collections and the currently selected sub-mode of each panel that
    /// the handlers below read and change.
    /// </summary>
    public MainPageViewModel ViewModel { get; }

    #region Shortcut Mode Handlers
    /// <summary>
    /// Selecting a panel that is not current only switches to it; selecting the current one
    /// advances its sub-mode instead, so repeated presses cycle Chartr, Learnr, Mapr.
    /// </summary>
    private void HandleChartrSelection(bool cycledByShortcut)
    {
        if (TrySwitchPanel(PanelMode.Chartr, "Switched to Chartr"))
        {
            return;
        }

        RecordCycleEvent(cycledByShortcut, "Chartr mode cycled by shortcut", "Chartr mode cycled by header");
        SetChartrMode(new ChartrModeRequest { Mode = GetNextChartrMode(ViewModel.SelectedChartrMode) });
    }

    private void HandleCaptrSelection(bool cycledByShortcut)
    {
        if (TrySwitchPanel(PanelMode.Captr, "Switched to Captr"))
        {
            return;
        }

        RecordCycleEvent(cycledByShortcut, "Captr mode cycled by shortcut", "Captr mode cycled by header");
        SetCaptrMode(new CaptrModeRequest { Mode = GetNextCaptrPanelMode(ViewModel.SelectedCaptrPanelMode) });
    }

    private void HandleCybrSelection(bool cycledByShortcut)
    {
        if (TrySwitchPanel(PanelMode.Cybr, "Switched to Cybr"))
        {
            return;
        }

        RecordCycleEvent(cycledByShortcut, "Cybr mode cycled by shortcut", "Cybr mode cycled by header");
        SetCybrPanelMode(new CybrPanelModeRequest { Mode = GetNextCybrPanelMode(ViewModel.SelectedCybrPanelMode) });
    }

    /// <summary>
    /// Returns true when a switch happened, which tells the caller to stop before cycling; for the
    /// current panel nothing is recorded and false is returned.
    /// </summary>
    private bool TrySwitchPanel(PanelMode mode, string description)
    {
        if (_uiState.CurrentPanel == mode)
        {
            return false;
        }

        RecordNavigationEvent(description);
        SetMode(new PanelModeRequest { Mode = mode });
        return true;
    }

    /// <summary>
    /// The same cycle is logged with a different description depending on whether a keyboard
    /// shortcut or a header click caused it.
    /// </summary>
    private void RecordCycleEvent(bool cycledByShortcut, string shortcutDescription, string headerDescription)
    {
        RecordNavigationEvent(cycledByShortcut ? shortcutDescription : headerDescription);
    }

    private void RecordNavigationEvent(string description)
    {
        _eventService.RecordEvent(new EventRecordRequest { Description = description });
    }

    /// <summary>
    /// Cycle order is Chartr to Learnr to Mapr and back to Chartr; any value not listed also
    /// restarts at Chartr.
    /// </summary>
    private static ChartrMode GetNextChartrMode(ChartrMode mode)
    {
        return mode switch
        {
            ChartrMode.Learnr => ChartrMode.Mapr,
            ChartrMode.Chartr => ChartrMode.Learnr,
            _ => ChartrMode.Chartr
        };
    }

    /// <summary>
    /// Toggles between Captr and Trackr; every value other than Captr maps to Captr.
    /// </summary>
    private static CaptrPanelMode GetNextCaptrPanelMode(CaptrPanelMode mode)
    {
        return mode == CaptrPanelMode.Captr ? CaptrPanelMode.Trackr : CaptrPanelMode.Captr;
    }

    /// <summary>
    /// Cycle order is Cybr to Injectr to Traysr and back; unlisted values restart at Cybr.
    /// </summary>
    private static CybrPanelMode GetNextCybrPanelMode(CybrPanelMode mode)
    {
        return mode switch
        {
            CybrPanelMode.Cybr => CybrPanelMode.Injectr,
            CybrPanelMode.Injectr => CybrPanelMode.Traysr,
            _ => CybrPanelMode.Cybr
        };
    }
    #endregion

    #region Header Button Handler
    private void OnLogoTapped(object sender, PointerRoutedEventArgs e)
    {
        HandleLogoTapped(new PointerBindingRequest { Sender = sender }, e);
    }

    /// <summary>
    /// Tapping the logo only records an event and changes no page state.
    /// </summary>
    private void HandleLogoTapped(PointerBindingRequest request, PointerRoutedEventArgs e)
    {
        _eventService.RecordEvent(new EventRecordRequest { Description = "Logo tapped" });
    }
    #endregion

    #region Session File Handlers
    /// <summary>
    /// With no current session path, Save behaves exactly like Save As.
    /// </summary>
    private async void OnSaveSessionAsync(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentSessionPath))
        {
            await SaveSessionAsAsync();
            return;
        }

        await SaveSessionToPathAsync(_currentSessionPath!);
    }

    private async void OnSaveSessionAsAsync(object sender, RoutedEventArgs e)
    {
        await SaveSessionAsAsync();
    }

    private async Task SaveSessionToPathAsync(string path)
    {
        // Runs before BuildSessionState, so whatever it stores is in place when the state is
        // built.
        SaveCurrentMaprState();
        var sessionState = BuildSessionState();
        await VelneroSessionFileService.SaveAsync(path, sessionState, _sessionSerializerOptions);
    }

    private async Task LoadSessionFromFileAsync(StorageFile file)
    {
        var loaded = await VelneroSessionFileService.LoadAsync<VelneroSessionState>(file, _sessionSerializerOptions);
        // A null result leaves the page as it was; only a loaded state is applied.
        if (loaded is null)
        {
            return;
        }

        ApplySessionState(loaded);
    }
    #endregion

    #region TRACKR Handlers
    /// <summary>
    /// Returns early without a dialog, so the lane combo is not filled either; each lane item
    /// carries its TrackrLane in Tag for GetSelectedTrackrLane.
    /// </summary>
    private void InitializeTrackrSessionDialog()
    {
        if (_trackrSessionDialog is null)
        {
            return;
        }

        _trackrSessionDialog.XamlRoot = XamlRoot;
        if (_trackrSessionLinksList is not null)
        {
            _trackrSessionLinksList.ItemsSource = _trackrSessionLinkItems;
        }

        if (_trackrSessionLaneCombo is not null)
        {
            _trackrSessionLaneCombo.Items.Clear();
            _trackrSessionLaneCombo.Items.Add(new ComboBoxItem { Content = "To Do", Tag = TrackrLane.ToDo });
            _trackrSessionLaneCombo.Items.Add(new ComboBoxItem { Content = "In Progress", Tag = TrackrLane.InProgress });
            _trackrSessionLaneCombo.Items.Add(new ComboBoxItem { Content = "Done", Tag = TrackrLane.Done });
            _trackrSessionLaneCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Clearing _editingTrackrSession makes the primary button create a new card instead of editing
    /// one.
    /// </summary>
    private void OnTrackrCreateSession(object sender, RoutedEventArgs e)
    {
        _editingTrackrSession = null;
        _pendingTrackrSessionLinks.Clear();
        // Passing null shows the pending link list, which was just emptied.
        SetTrackrSessionLinks(null);
        // Both colours start at the "Red" entry of the colour combos.
        SetTrackrSessionColors(new SolidColorBrush(ColorHelper.FromArgb(255, 255, 59, 48)), new SolidColorBrush(ColorHelper.FromArgb(255, 255, 59, 48)));
        if (_trackrSessionTitleTextBox is not null)
        {
            _trackrSessionTitleTextBox.Text = string.Empty;
        }

        if (_trackrSessionDescriptionTextBox is not null)
        {
            _trackrSessionDescriptionTextBox.Text = string.Empty;
        }

        if (_trackrSessionLaneCombo is not null)
        {
            _trackrSessionLaneCombo.SelectedIndex = 0;
        }

        if (_trackrSessionDialog is not null)
        {
            _trackrSessionDialog.XamlRoot = XamlRoot;
            // The dialog task is discarded; the result is handled in
            // OnTrackrSessionDialogPrimaryClick.
            _ = _trackrSessionDialog.ShowAsync();
        }
    }

    private void OnTrackrSessionDialogPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var title = _trackrSessionTitleTextBox?.Text?.Trim() ?? string.Empty;
        // Cancelling the click keeps the dialog open, so a blank or whitespace-only title never
        // creates or changes a card.
        if (string.IsNullOrWhiteSpace(title))
        {
            args.Cancel = true;
            return;
        }

        var description = _trackrSessionDescriptionTextBox?.Text?.Trim() ?? string.Empty;
        var lane = GetSelectedTrackrLane();
        // If a combo has no selected colour item, the "Red" colour is used.
        var stroke = GetSelectedTrackrColor(_trackrSessionStrokeCombo, Windows.UI.Color.FromArgb(255, 255, 59, 48));
        var fill = GetSelectedTrackrColor(_trackrSessionFillCombo, Windows.UI.Color.FromArgb(255, 255, 59, 48));

        var draft = new TrackrSessionDraft
        {
            Title = title,
            Description = description,
            Lane = lane,
            StrokeBrush = new SolidColorBrush(stroke),
            FillBrush = new SolidColorBrush(fill)
        };

        // A null edit target means create; otherwise the card being edited is changed in place.
        if (_editingTrackrSession is null)
        {
            CreateTrackrSession(draft);
            _editingTrackrSession = null;
            return;
        }

        UpdateTrackrSession(_editingTrackrSession, draft);
        _editingTrackrSession = null;
    }

    private void CreateTrackrSession(TrackrSessionDraft draft)
    {
        var session = new TrackrSession
        {
            Title = draft.Title,
            Description = draft.Description,
            Lane = draft.Lane,
            StrokeBrush = draft.StrokeBrush,
            FillBrush = draft.FillBrush
        };
        // Links gathered while the dialog was open are copied onto the new card, then the pending
        // list is emptied for the next create.
        foreach (var link in _pendingTrackrSessionLinks)
        {
            session.AddExportLink(new TrackrSession.ExportLinkRequest { Link = link });
        }
        AddTrackrSession(session, draft.Lane);
        _pendingTrackrSessionLinks.Clear();
    }

    /// <summary>
    /// Title, description and colours change on the same object, so the card keeps its place unless
    /// its lane changed.
    /// </summary>
    private void UpdateTrackrSession(TrackrSession session, TrackrSessionDraft draft)
    {
        session.Title = draft.Title;
        session.Description = draft.Description;
        session.StrokeBrush = draft.StrokeBrush;
        session.FillBrush = draft.FillBrush;
        MoveTrackrSessionIfLaneChanged(session, draft.Lane);
    }

    private void MoveTrackrSessionIfLaneChanged(TrackrSession session, TrackrLane targetLane)
    {
        if (session.Lane == targetLane)
        {
            return;
        }

        MoveTrackrSession(session, targetLane);
    }

    /// <summary>
    /// The card is taken from the list's SelectedItem, so the tapped card must also be the selected
    /// one.
    /// </summary>
    private void OnTrackrSessionDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not ListView listView || listView.SelectedItem is not TrackrSession session)
        {
            return;
        }

        _editingTrackrSession = session;
        _pendingTrackrSessionLinks.Clear();
        SetTrackrSessionLinks(session);
        SetTrackrSessionColors(session.StrokeBrush, session.FillBrush);
        if (_trackrSessionTitleTextBox is not null)
        {
            _trackrSessionTitleTextBox.Text = session.Title;
        }

        if (_trackrSessionDescriptionTextBox is not null)
        {
            _trackrSessionDescriptionTextBox.Text = session.Description;
        }

        if (_trackrSessionLaneCombo is not null)
        {
            // Selects the lane item whose Tag matches the card's lane; if none matches, the
            // selection is cleared.
            _trackrSessionLaneCombo.SelectedItem = _trackrSessionLaneCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.Tag is TrackrLane lane && lane == session.Lane);
        }

        if (_trackrSessionDialog is not null)
        {
            _trackrSessionDialog.XamlRoot = XamlRoot;
            _ = _trackrSessionDialog.ShowAsync();
        }
    }

    /// <summary>
    /// When editing, the card's own ExportLinks are listed; otherwise the pending links. The add
    /// and delete handlers call this again to refresh the list.
    /// </summary>
    private void SetTrackrSessionLinks(TrackrSession? session)
    {
        if (_trackrSessionLinkPanel is null || _trackrSessionLinksList is null)
        {
            return;
        }
        _trackrSessionLinkItems.Clear();
        var links = session is null ? _pendingTrackrSessionLinks : session.ExportLinks;

        _trackrSessionLinkPanel.Visibility = Visibility.Visible;
        foreach (var link in links)
        {
            _trackrSessionLinkItems.Add(new TrackrExportLinkItem
            {
                Link = link,
                DisplayName = GetTrackrSessionLinkDisplayName(link)
            });
        }
    }

    private static string GetTrackrSessionLinkDisplayName(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            return link;
        }

        if (uri.IsFile)
        {
            var fileName = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        var absoluteFileName = Path.GetFileName(uri.AbsolutePath);
        if (!string.IsNullOrWhiteSpace(absoluteFileName))
        {
            return absoluteFileName;
        }

        return uri.ToString();
    }

    /// <summary>
    /// The button's Tag holds the link string, which is opened with the default handler; the launch
    /// result is ignored. LaunchUriAsync refuses local files, so a path or file:/// link opens
    /// through its StorageFile, as the Mapr PNG does.
    /// </summary>
    private async void OnTrackrSessionLinkClickAsync(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string link)
        {
            return;
        }
        
        if (string.IsNullOrWhiteSpace(link))
        {
            return;
        }

        var uri = new Uri(link);
        if (uri.IsFile)
        {
            _ = await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(uri.LocalPath));
            return;
        }

        _ = await Launcher.LaunchUriAsync(uri);
    }

    private void OnTrackrSessionLinkDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string link)
        {
            return;
        }

        // An edited card loses the link directly; otherwise the first pending link equal to it,
        // ignoring case, is removed.
        if (_editingTrackrSession is not null)
        {
            _editingTrackrSession.RemoveExportLink(new TrackrSession.ExportLinkRequest { Link = link });
        }
        else
        {
            var linkToRemove = _pendingTrackrSessionLinks.FirstOrDefault(current => string.Equals(current, link, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(linkToRemove))
            {
                _pendingTrackrSessionLinks.Remove(linkToRemove);
            }
        }

        SetTrackrSessionLinks(_editingTrackrSession);
    }

    /// <summary>
    /// Any exception from the picker or from attaching the link is swallowed, so a failure leaves
    /// the link list as it was.
    /// </summary>
    private async void OnTrackrSessionLinkAddClickAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker();
            picker.ViewMode = PickerViewMode.List;
            // "*" lets the picker accept any file type.
            picker.FileTypeFilter.Add("*");

            InitializeWithWindow.Initialize(picker, _windowService.Hwnd);
            var file = await picker.PickSingleFileAsync();
            if (file == null)
                return;

            var sourcePath = file.Path;
            // Files without a path on disk are skipped, because the link stores that path.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return;

            var request = new TrackrSession.ExportLinkRequest { Link = sourcePath };
            if (_editingTrackrSession is not null)
            {
                _editingTrackrSession.AddExportLink(request);
            }
            else
            {
                // Pending links are kept free of duplicates with a case-insensitive comparison.
                if (!_pendingTrackrSessionLinks.Contains(request.Link, StringComparer.OrdinalIgnoreCase))
                {
                    _pendingTrackrSessionLinks.Add(request.Link);
                }
            }

            SetTrackrSessionLinks(_editingTrackrSession);
        }
        catch
        {
            // Suppress picker errors.
        }
    }

    /// <summary>
    /// Each combo selects the item whose Tag equals the brush colour; a colour not in the list
    /// clears the selection, and saving then falls back to "Red".
    /// </summary>
    private void SetTrackrSessionColors(SolidColorBrush stroke, SolidColorBrush fill)
    {
        if (_trackrSessionStrokeCombo is not null)
        {
            _trackrSessionStrokeCombo.SelectedItem = FindTrackrColorItem(_trackrSessionStrokeCombo, stroke.Color);
        }

        if (_trackrSessionFillCombo is not null)
        {
            _trackrSessionFillCombo.SelectedItem = FindTrackrColorItem(_trackrSessionFillCombo, fill.Color);
        }
    }

    private void PopulateTrackrSessionColorCombos()
    {
        if (_trackrSessionStrokeCombo is null || _trackrSessionFillCombo is null)
        {
            return;
        }
        _trackrSessionStrokeCombo.Items.Clear();
        _trackrSessionFillCombo.Items.Clear();

        // The colour names here are the display text, and each colour value is stored in the
        // item's Tag.
        var colors = new[]
        {
            ("Red", Color.FromArgb(255, 255, 59, 48)),
            ("Amber", Color.FromArgb(255, 255, 176, 32)),
            ("Green", Color.FromArgb(255, 34, 197, 94))
        };

        foreach (var (name, color) in colors)
        {
            // Separate items are built for each combo because one XAML element cannot belong to
            // two parents.
            var strokeItem = new ComboBoxItem { Content = name, Tag = color };
            var fillItem = new ComboBoxItem { Content = name, Tag = color };
            _trackrSessionStrokeCombo.Items.Add(strokeItem);
            _trackrSessionFillCombo.Items.Add(fillItem);
        }

        _trackrSessionStrokeCombo.SelectedIndex = 0;
        _trackrSessionFillCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Reads the Windows.UI.Color stored in the selected item's Tag, or returns fallback when the
    /// combo, selection or tag is missing.
    /// </summary>
    private static Windows.UI.Color GetSelectedTrackrColor(ComboBox? combo, Windows.UI.Color fallback)
    {
        return combo?.SelectedItem is ComboBoxItem { Tag: Windows.UI.Color color } ? color : fallback;
    }

    private static ComboBoxItem? FindTrackrColorItem(ComboBox? combo, Windows.UI.Color color)
    {
        return combo?.Items?.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag is Windows.UI.Color value && value.Equals(color));
    }

    /// <summary>
    /// Only the first dragged item is tracked, together with the collection it came from, for
    /// OnTrackrDrop to use.
    /// </summary>
    private void OnTrackrDragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        if (sender is not ListView listView || e.Items.Count == 0)
        {
            return;
        }

        _draggedTrackrSession = e.Items[0] as TrackrSession;
        _draggedTrackrSource = GetTrackrCollectionForList(listView);
        e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    /// <summary>
    /// Every drag over a lane is accepted as a move, whatever it carries.
    /// </summary>
    private void OnTrackrDragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    private void OnTrackrDrop(object sender, DragEventArgs e)
    {
        // A drop without a tracked card, or onto a list with no mapped collection, does nothing.
        if (_draggedTrackrSession is null || sender is not ListView listView)
        {
            return;
        }

        var targetCollection = GetTrackrCollectionForList(listView);
        if (targetCollection is null)
        {
            return;
        }

        var targetLane = GetTrackrLaneForList(listView);
        var insertIndex = ResolveTrackrInsertIndex(listView, targetCollection, e);

        if (_draggedTrackrSource is not null)
        {
            // The card is removed from its source first. Within the same list, removing an item
            // above the drop point shifts later items up. Moving from index 1 to computed index 3
            // therefore inserts at 2.
            var sourceIndex = _draggedTrackrSource.IndexOf(_draggedTrackrSession);
            if (sourceIndex >= 0)
            {
                _draggedTrackrSource.RemoveAt(sourceIndex);
                if (ReferenceEquals(_draggedTrackrSource, targetCollection) && sourceIndex < insertIndex)
                {
                    insertIndex--;
                }
            }
        }

        // Clamping keeps the index valid after the removal, so Insert cannot go out of range.
        insertIndex = Math.Clamp(insertIndex, 0, targetCollection.Count);
        _draggedTrackrSession.Lane = targetLane;
        targetCollection.Insert(insertIndex, _draggedTrackrSession);

        // Clearing the drag fields means a later unrelated drop is ignored.
        _draggedTrackrSession = null;
        _draggedTrackrSource = null;
    }

    /// <summary>
    /// Returns the index of the first realised item whose vertical midpoint lies below the pointer.
    /// With items 40 high starting at 0, a drop at Y = 50 passes item 0 (midpoint 20) and returns 1
    /// (midpoint 60). Items without a container are skipped. A drop below all items appends.
    /// </summary>
    private static int ResolveTrackrInsertIndex(ListView listView, ObservableCollection<TrackrSession> targetCollection, DragEventArgs e)
    {
        if (targetCollection.Count == 0)
        {
            return 0;
        }

        var position = e.GetPosition(listView);
        for (var index = 0; index < targetCollection.Count; index++)
        {
            if (listView.ContainerFromIndex(index) is not ListViewItem container)
            {
                continue;
            }

            var transform = container.TransformToVisual(listView);
            var middleY = transform.TransformPoint(new Point(0, 0)).Y + (container.ActualHeight / 2d);
            if (position.Y < middleY)
            {
                return index;
            }
        }

        return targetCollection.Count;
    }

    /// <summary>
    /// Missing or untagged lane selections fall back to To Do.
    /// </summary>
    private TrackrLane GetSelectedTrackrLane()
    {
        if (_trackrSessionLaneCombo?.SelectedItem is ComboBoxItem { Tag: TrackrLane lane })
        {
            return lane;
        }

        return TrackrLane.ToDo;
    }

    /// <summary>
    /// Lane is set before adding, so the card's lane always matches its collection; unknown lanes
    /// go to To Do.
    /// </summary>
    private void AddTrackrSession(TrackrSession session, TrackrLane lane)
    {
        session.Lane = lane;
        switch (lane)
        {
            case TrackrLane.InProgress:
                ViewModel.TrackrInProgress.Add(session);
                break;
            case TrackrLane.Done:
                ViewModel.TrackrDone.Add(session);
                break;
            default:
                ViewModel.TrackrToDo.Add(session);
                break;
        }
    }

    private void MoveTrackrSession(TrackrSession session, TrackrLane targetLane)
    {
        // Removing from all three collections works whatever lane the card was in before.
        RemoveTrackrSession(session);
        AddTrackrSession(session, targetLane);
    }

    private void RemoveTrackrSession(TrackrSession session)
    {
        ViewModel.TrackrToDo.Remove(session);
        ViewModel.TrackrInProgress.Remove(session);
        ViewModel.TrackrDone.Remove(session);
    }

    /// <summary>
    /// Lists are matched by their XAML Name; an unknown name returns null, which makes drops onto
    /// that list a no-op.
    /// </summary>
    private ObservableCollection<TrackrSession>? GetTrackrCollectionForList(ListView listView)
    {
        var collections = new Dictionary<string, ObservableCollection<TrackrSession>>(StringComparer.Ordinal)
        {
            ["TrackrToDoList"] = ViewModel.TrackrToDo,
            ["TrackrInProgressList"] = ViewModel.TrackrInProgress,
            ["TrackrDoneList"] = ViewModel.TrackrDone
        };

        return collections.TryGetValue(listView.Name, out var collection) ? collection : null;
    }

    /// <summary>
    /// Looks the lane up by list name in _trackrLaneByListName, defaulting to To Do for unmapped
    /// names.
    /// </summary>
    private TrackrLane GetTrackrLaneForList(ListView listView)
    {
        return _trackrLaneByListName.TryGetValue(listView.Name, out var lane)
            ? lane
            : TrackrLane.ToDo;
    }
    #endregion
}
