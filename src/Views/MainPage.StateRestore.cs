/*
 * Rebuilds the page's view-model from a saved VelneroSessionState: each Restore method clears one
 * observable collection or group of fields and refills it from the state. Where a selection
 * exists, it is restored by id after its list is refilled. Nulls in the state fall back to an
 * empty string, a fixed default, or the view-model's current value. The To/From helpers map
 * TrackrSession and InjectrTest to and from their state records. Only the fields those records
 * carry are kept; brushes, for example, are reduced to colours and rebuilt on load.
 * RestoreCaptrSessionVisibility reads the refilled Captures list, so it must run after
 * RestoreCaptures.
 */
using System.Linq;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Views
{
    public sealed partial class MainPage
    {
        /// <summary>
        /// Switches between the recording view and the intro view based only on whether any
        /// captures were restored. Either container may be null, in which case it is skipped.
        /// </summary>
        private void RestoreCaptrSessionVisibility()
        {
            var hasCaptures = ViewModel.Captures.Count > 0;
            if (CaptrRecordingContainer != null)
            {
                CaptrRecordingContainer.Visibility = hasCaptures ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            if (CaptrIntroContainer != null)
            {
                CaptrIntroContainer.Visibility = hasCaptures ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            }
            // Selecting the restored capture in the list is queued on the dispatcher rather than
            // called inline, so it runs after the current restore pass returns to the UI loop; the
            // list's selection change then selects its first event.
            if (hasCaptures)
            {
                DispatcherQueue.TryEnqueue(() => EnsureListBoxSelection(new ListBoxSelectionRequest
                {
                    ListBox = CaptrThumbList,
                    Index = ViewModel.Captures.IndexOf(ViewModel.SelectedCapture)
                }));
            }
        }

        private void RestoreCaptures(VelneroSessionState state)
        {
            ViewModel.Captures.Clear();
            foreach (var capture in state.Captures)
            {
                ViewModel.Captures.Add(capture);
            }
            // With no saved id, the first capture is chosen, or null if the list is empty. With an
            // id that matches nothing, for example a saved "abc" when only "x" and "y" were
            // restored, the predicate form returns null, so nothing is selected rather than
            // falling back to the first item.
            ViewModel.SelectedCapture = state.SelectedCaptureId == null
                ? ViewModel.Captures.FirstOrDefault()
                : ViewModel.Captures.FirstOrDefault(c => c.Id == state.SelectedCaptureId);
        }

        private void RestoreCharters(VelneroSessionState state)
        {
            ViewModel.Charters.Clear();
            foreach (var charter in state.Charters)
            {
                ViewModel.Charters.Add(charter);
            }
        }

        private void RestoreTrackrSessions(VelneroSessionState state)
        {
            ViewModel.TrackrToDo.Clear();
            ViewModel.TrackrInProgress.Clear();
            ViewModel.TrackrDone.Clear();
            foreach (var session in state.TrackrToDo.Select(FromTrackrState)) ViewModel.TrackrToDo.Add(session);
            foreach (var session in state.TrackrInProgress.Select(FromTrackrState)) ViewModel.TrackrInProgress.Add(session);
            foreach (var session in state.TrackrDone.Select(FromTrackrState)) ViewModel.TrackrDone.Add(session);
        }

        /// <summary>
        /// Keeps two parallel views of each map: the view-model list gets a light MaprMindMap with
        /// only Id and Name, while the full saved map is kept in _maprMindMapStates keyed by
        /// MindMapId. Both are cleared together so they stay in step.
        /// </summary>
        private void RestoreMaprMindMaps(VelneroSessionState state)
        {
            ViewModel.MaprMindMaps.Clear();
            _maprMindMapStates.Clear();
            // The shown map's id goes with the states, so the selection change below saves no
            // canvas of the previous session over a loaded map of the same id.
            _currentMaprMindMapId = null;
            foreach (var map in state.MindMaps)
            {
                ViewModel.MaprMindMaps.Add(new MaprMindMap { Id = map.MindMapId, Name = map.Name });
                // The indexer overwrites rather than throws, so for two maps with the same
                // MindMapId the dictionary keeps the later one while the list shows both entries.
                _maprMindMapStates[map.MindMapId] = map;
            }
            ViewModel.SelectedMaprMindMap = state.SelectedMindMapId == null
                ? ViewModel.MaprMindMaps.FirstOrDefault()
                : ViewModel.MaprMindMaps.FirstOrDefault(map => map.Id == state.SelectedMindMapId);
        }

        /// <summary>
        /// Restores the sub-mode selections and all Cybr/Traysr scan state. HTML result fields use
        /// the view-model's current value when the saved one is null, so existing content is not
        /// blanked.
        /// </summary>
        private void RestoreModesAndScanState(VelneroSessionState state)
        {
            ViewModel.SelectedCaptrPanelMode = state.SelectedCaptrPanelMode;
            ViewModel.SelectedChartrMode = state.SelectedChartrMode;
            ViewModel.SelectedCybrPanelMode = state.SelectedCybrPanelMode;
            ViewModel.CybrMode = state.CybrMode;
            ViewModel.CybrUrl = state.CybrUrl ?? string.Empty;
            // A missing offline package name falls back to a fixed placeholder sentence rather
            // than empty text.
            ViewModel.CybrOfflineFile = state.CybrOfflineFile ?? "No package selected yet.";
            _cybrOfflinePackagePath = state.CybrOfflinePackagePath;
            ViewModel.CybrResultsHtml = state.CybrResultsHtml ?? ViewModel.CybrResultsHtml;
            ViewModel.CybrOfflineResultsHtml = state.CybrOfflineResultsHtml ?? ViewModel.CybrOfflineResultsHtml;
            ViewModel.TraysrResultsHtml = state.TraysrResultsHtml ?? ViewModel.TraysrResultsHtml;
            ViewModel.TraysrLastScanTimeUtc = state.TraysrLastScanTimeUtc;
            ViewModel.TraysrTrustScore = state.TraysrTrustScore;
            _hasOnlineCybrResults = state.HasOnlineCybrResults;
            _hasOfflineCybrResults = state.HasOfflineCybrResults;
            _isCybrOnlineIssueView = state.IsCybrOnlineIssueView;
            _isCybrOfflineIssueView = state.IsCybrOfflineIssueView;
            // Runs last so the label shows the CybrOfflineFile value assigned above.
            UpdateCybrOfflineSelectedLabel();
        }

        private void UpdateCybrOfflineSelectedLabel()
        {
            if (CybrOfflineSelectedLabel != null)
            {
                CybrOfflineSelectedLabel.Text = ViewModel.CybrOfflineFile;
            }
        }

        /// <summary>
        /// Restores tests, then request fields, then SOAP lists, then response and certificate.
        /// Panel visibility is refreshed only after every value is in place, so it sees the full
        /// restored state.
        /// </summary>
        private void RestoreInjectrState(VelneroSessionState state)
        {
            RestoreInjectrTests(state);
            RestoreInjectrRequestFields(state);
            RestoreInjectrSoapCollections(state);
            RestoreInjectrResponseAndCertificate(state);

            UpdateInjectrPanelVisibility();
        }

        private void RestoreInjectrTests(VelneroSessionState state)
        {
            ViewModel.InjectrTests.Clear();
            foreach (var test in state.InjectrTests.Select(FromInjectrTestState))
            {
                ViewModel.InjectrTests.Add(test);
            }
            ViewModel.SelectedInjectrTest = state.SelectedInjectrTestId == null
                ? ViewModel.InjectrTests.FirstOrDefault()
                : ViewModel.InjectrTests.FirstOrDefault(test => test.Id == state.SelectedInjectrTestId);
        }

        private void RestoreInjectrRequestFields(VelneroSessionState state)
        {
            // A null saved method becomes "GET", while every other request field becomes an empty
            // string.
            ViewModel.InjectrRestMethod = ResolveInjectrRestMethod(state.InjectrRestMethod);
            ViewModel.InjectrRestUrl = ResolveInjectrField(state.InjectrRestUrl);
            ViewModel.InjectrRestHeaders = ResolveInjectrField(state.InjectrRestHeaders);
            ViewModel.InjectrRestAuth = ResolveInjectrField(state.InjectrRestAuth);
            ViewModel.InjectrRestBody = ResolveInjectrField(state.InjectrRestBody);
            ViewModel.InjectrSoapAuth = ResolveInjectrField(state.InjectrSoapAuth);
            ViewModel.InjectrSoapAction = ResolveInjectrField(state.InjectrSoapAction);
            ViewModel.InjectrSoapRawXml = ResolveInjectrField(state.InjectrSoapRawXml);
            ViewModel.InjectrSoapEndpointUrl = ResolveInjectrField(state.InjectrSoapEndpointUrl);
            ViewModel.InjectrWsdlUrl = ResolveInjectrField(state.InjectrWsdlUrl);
        }

        private static string ResolveInjectrRestMethod(string? value)
        {
            return value ?? "GET";
        }

        private static string ResolveInjectrField(string? value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Both lists are refilled before the selected service and operation are assigned, so the
        /// selections are set against the restored lists rather than stale ones.
        /// </summary>
        private void RestoreInjectrSoapCollections(VelneroSessionState state)
        {
            ViewModel.InjectrSoapServices.Clear();
            foreach (var service in state.InjectrSoapServices)
            {
                ViewModel.InjectrSoapServices.Add(service);
            }
            ViewModel.InjectrSoapOperations.Clear();
            foreach (var operation in state.InjectrSoapOperations)
            {
                ViewModel.InjectrSoapOperations.Add(operation);
            }
            ViewModel.SelectedInjectrSoapService = state.SelectedInjectrSoapService;
            ViewModel.SelectedInjectrSoapOperation = state.SelectedInjectrSoapOperation;
        }

        private void RestoreInjectrResponseAndCertificate(VelneroSessionState state)
        {
            ViewModel.InjectrRawResponse = state.InjectrRawResponse ?? string.Empty;
            ViewModel.InjectrFormattedResponse = state.InjectrFormattedResponse ?? string.Empty;
            ViewModel.InjectrClientCertificatePath = state.InjectrClientCertificatePath ?? string.Empty;
            ViewModel.InjectrClientCertificatePassword = state.InjectrClientCertificatePassword ?? string.Empty;
        }

        /// <summary>
        /// Only Id, Name and TestType are persisted, so any other InjectrTest data does not survive
        /// a save and restore.
        /// </summary>
        private static InjectrTestState ToInjectrTestState(InjectrTest test)
        {
            return new InjectrTestState
            {
                Id = test.Id,
                Name = test.Name,
                TestType = test.TestType
            };
        }

        private static InjectrTest FromInjectrTestState(InjectrTestState state)
        {
            return new InjectrTest
            {
                Id = state.Id,
                Name = state.Name ?? string.Empty,
                TestType = state.TestType
            };
        }

        /// <summary>
        /// The brushes are reduced to their Color, and ExportLinks is copied with ToList so the
        /// state holds its own list rather than the session's collection.
        /// </summary>
        private static TrackrSessionState ToTrackrState(TrackrSession session) =>
            new()
            {
                Title = session.Title,
                Description = session.Description,
                Lane = session.Lane,
                ExportLink = session.ExportLink,
                ExportLinks = session.ExportLinks.ToList(),
                StrokeColor = session.StrokeBrush.Color,
                FillColor = session.FillBrush.Color
            };

        private static TrackrSession FromTrackrState(TrackrSessionState state)
        {
            var session = new TrackrSession
            {
                Title = state.Title ?? string.Empty,
                Description = state.Description ?? string.Empty,
                Lane = state.Lane,
                ExportLink = state.ExportLink,
                StrokeBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(state.StrokeColor),
                FillBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(state.FillColor)
            };

            // When the state carries a non-empty link list, the single saved ExportLink is
            // discarded. AddExportLink puts each link at the front, so the saved links are passed
            // last to first and keep their saved order. With a null or empty list, the single
            // ExportLink set above is kept as it is.
            if (state.ExportLinks is { Count: > 0 })
            {
                session.ExportLink = null!;
                foreach (var link in Enumerable.Reverse(state.ExportLinks))
                {
                    session.AddExportLink(new TrackrSession.ExportLinkRequest { Link = link });
                }
            }

            return session;
        }

    }
}
