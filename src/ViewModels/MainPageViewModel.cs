/*
 * Holds the bindable state behind the main page: charters, screen captures, three tracking-board
 * columns, mind maps, security-sweep and AI-tool scan text, and the REST/SOAP request tester.
 * Lists are ObservableCollection instances, so bound list controls follow adds and removes. Most
 * scalar properties raise PropertyChanged through OnPropertyChanged, and only when the new value
 * differs from the stored one. The constructor seeds one charter, one mind map and one REST test,
 * and each Add method also moves the matching selection onto the new item where a selection
 * property exists. Example charters come from a fixed scenario array that is cycled by charter
 * number, and commands are wrapped in a small private ICommand that always reports it can run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ValbeRia.States;

namespace ValbeRia.ViewModels;

public class MainPageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Certificate path and password start empty and are only exposed through the notifying
    /// properties further down.
    /// </summary>
    private string _injectrClientCertificatePath = string.Empty;
    private string _injectrClientCertificatePassword = string.Empty;
    /// <summary>
    /// Charter mode defaults to ChartrMode.Chartr, so a fresh page opens in that mode until
    /// SelectedChartrMode is set.
    /// </summary>
    private ChartrMode _selectedChartrMode = ChartrMode.Chartr;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Plain auto-properties like this one raise no PropertyChanged. A bound view shows the value
    /// it read at binding time unless something else signals a change.
    /// </summary>
    public string WelcomeTitle { get; set; } = "Welcome";
    /// <summary>
    /// Charter numbering in AddCharter comes from this collection's Count. The Count at the moment
    /// of adding decides both the "#n" in the mission text and which example scenario is used.
    /// </summary>
    public ObservableCollection<CharterEntry> Charters { get; } = new();

    public string CaptrTitle { get; set; } = "Welcome";
    /// <summary>
    /// Get-only, so it can only be assigned in the constructor, which points it at a video packaged
    /// with the app.
    /// </summary>
    public Windows.Media.Core.MediaSource CaptrVideoSource { get; }
    public ObservableCollection<CaptureEntry> Captures { get; } = new();
    /// <summary>
    /// The three board columns are separate collections. Nothing in this class moves a session
    /// between them.
    /// </summary>
    public ObservableCollection<TrackrSession> TrackrToDo { get; } = new();
    public ObservableCollection<TrackrSession> TrackrInProgress { get; } = new();
    public ObservableCollection<TrackrSession> TrackrDone { get; } = new();
    public ObservableCollection<MaprMindMap> MaprMindMaps { get; } = new();
    private MaprMindMap? _selectedMaprMindMap;
    private CaptrPanelMode _selectedCaptrPanelMode;
    private CybrPanelMode _selectedCybrPanelMode;
    private CaptureEntry? _selectedCapture;
    public string CybrUrl { get; set; } = string.Empty;
    public string CybrOfflineFile { get; set; } = "No package selected yet.";
    public string CybrIntroText { get; set; } = "Run a fast, desktop-grade sweep of your live site or packaged site.";
    /// <summary>
    /// Placeholder HTML documents that are shown until a sweep or scan replaces them. Each is a
    /// complete html/body page with inline styling rather than a fragment.
    /// </summary>
    public string CybrResultsHtml { get; set; } = "<html><body style='font-family:Segoe UI; color:#111; padding:16px'>Enter a URL and click Analyse.</body></html>";
    public string CybrOfflineResultsHtml { get; set; } = "<html><body style='font-family:Segoe UI; color:#111; padding:16px'>Select a package to scan offline.</body></html>";
    public string TraysrResultsHtml { get; set; } = "<html><body style='font-family:Roboto; background:#FFFFFF; color:#111; padding:16px'>Run TRAYSR scan to inspect AI tools and MCP servers.</body></html>";
    /// <summary>
    /// The verbs offered for REST tests. The default in _injectrRestMethod is "GET", which matches
    /// the first entry here.
    /// </summary>
    public ObservableCollection<string> InjectrRestMethods { get; } = new() { "GET", "POST", "PUT", "PATCH", "DELETE" };
    public ObservableCollection<InjectrTest> InjectrTests { get; } = new();
    private InjectrTest? _selectedInjectrTest;
    private string _injectrRestMethod = "GET";
    private string _injectrRestUrl = string.Empty;
    private string _injectrRestHeaders = string.Empty;
    private string _injectrRestBody = string.Empty;
    private string _injectrRestAuth = string.Empty;
    private string _injectrSoapAuth = string.Empty;
    private string _injectrSoapAction = string.Empty;
    private string _injectrSoapRawXml = string.Empty;
    private string _injectrSoapEndpointUrl = string.Empty;
    private string _injectrWsdlUrl = string.Empty;
    private string? _selectedInjectrSoapService;
    private string? _selectedInjectrSoapOperation;
    public ObservableCollection<string> InjectrSoapServices { get; } = new();
    public ObservableCollection<string> InjectrSoapOperations { get; } = new();
    private string _injectrRawResponse = string.Empty;
    private string _injectrFormattedResponse = string.Empty;
    /// <summary>
    /// Headings and their "- " bullet lines are stored as one flat list in display order. A bullet
    /// belongs to the nearest heading above it, so new lines must be inserted in the right
    /// position.
    /// </summary>
    public ObservableCollection<string> Heuristics { get; } = new()
    {
        "Why They Matter",
        "- Heuristics help testers think broadly and creatively.",
        "- They provide structured exploration without rigid test cases.",
        "- They uncover hidden bugs that scripted tests might miss.",
        "1. Consistency Heuristics",
        "- Consistency with History: A feature should behave the same way it did in the past unless there's a valid reason for change.",
        "- Consistency with Similar Products: If your app is like others in the market, users expect similar behaviors.",
        "- Consistency within Product: Features should behave consistently across different parts of the same product.",
        "- Consistency with User Expectations: Align with what users intuitively expect (e.g., clicking 'X' closes a window)."
    };

    public ICommand ExportPdfCommand { get; }
    public ICommand ExportSelectedCommand { get; }
    public ICommand CybrAnalyseCommand { get; }
    public ICommand CybrOfflineBrowseCommand { get; }
    public ICommand CybrOfflineRunCommand { get; }

    /// <summary>
    /// Seeding happens before the commands are assigned. The PropertyChanged events raised by the
    /// Add calls have no subscribers yet, because no view can be bound before construction
    /// finishes.
    /// </summary>
    public MainPageViewModel()
    {
        // The ms-appx scheme resolves the path inside the installed app package, so the file must
        // ship under Assets/Media.
        CaptrVideoSource = Windows.Media.Core.MediaSource.CreateFromUri(new Uri("ms-appx:///Assets/Media/velnero_tour.mp4"));
        AddCharter();
        AddMindMap();
        AddInjectrTest();
        ExportPdfCommand = new RelayCommand(_ => { });
        ExportSelectedCommand = new RelayCommand(_ => { });
        CybrAnalyseCommand = new RelayCommand(_ => { });
        CybrOfflineBrowseCommand = new RelayCommand(_ => { });
        CybrOfflineRunCommand = new RelayCommand(_ => { });
    }

    /// <summary>
    /// Appends the next example charter and raises a change for the Charters property itself, on
    /// top of the collection's own add notification.
    /// </summary>
    public void AddCharter()
    {
        // Example: with two charters present the new one is #3 and uses scenario index (3 - 1) % 5
        // = 2, the podcast scenario. Charter #6 wraps to index 0 again. Because the number is
        // Count + 1, removing a charter and adding another can repeat an existing number.
        Charters.Add(CreateExampleCharterEntry(Charters.Count + 1));
        OnPropertyChanged(nameof(Charters));
    }

    /// <summary>
    /// Requires charterNumber to be at least 1. A value of 0 gives (0 - 1) % 5 = -1 in C#, which is
    /// an invalid array index and throws.
    /// </summary>
    private static CharterEntry CreateExampleCharterEntry(int charterNumber)
    {
        // The modulo cycles through the scenario array in its declared order, so the array length
        // sets the period of the cycle.
        var scenario = _exampleCharterScenarios[(charterNumber - 1) % _exampleCharterScenarios.Length];

        // Only the mission text is personalised with the number. Scope, focus areas, resources and
        // expected outcome are the scenario's strings reused as they are.
        return new CharterEntry
        {
            Mission = $"Explore {scenario.MissionArea} for charter #{charterNumber} using exploratory test heuristics.",
            Scope = scenario.Scope,
            FocusAreas = scenario.FocusAreas,
            Resources = scenario.Resources,
            ExpectedOutcome = scenario.ExpectedOutcome
        };
    }

    /// <summary>
    /// Creates a mind map named from the current count plus one and selects it, so the newest map
    /// is always the selected one. As with charters, names can repeat after removals elsewhere.
    /// </summary>
    public void AddMindMap()
    {
        var mindMap = new MaprMindMap
        {
            Id = Guid.NewGuid(),
            Name = $"Mind map {MaprMindMaps.Count + 1}"
        };
        MaprMindMaps.Add(mindMap);
        SelectedMaprMindMap = mindMap;
        OnPropertyChanged(nameof(MaprMindMaps));
    }

    /// <summary>
    /// Adds a test of the given type, REST unless told otherwise, named "test n" from the current
    /// count plus one, and makes it the selected test through the notifying setter.
    /// </summary>
    public void AddInjectrTest(InjectrTestType testType = InjectrTestType.Rest)
    {
        var test = new InjectrTest
        {
            Id = Guid.NewGuid(),
            Name = $"test {InjectrTests.Count + 1}",
            TestType = testType
        };
        InjectrTests.Add(test);
        SelectedInjectrTest = test;
        OnPropertyChanged(nameof(InjectrTests));
    }

    /// <summary>
    /// ObservableCollection.Remove does nothing when the entry is absent, so a stale or duplicate
    /// call does not throw. The property notification is raised either way, and the remaining
    /// charters keep their numbers.
    /// </summary>
    public void RemoveCharter(CharterEntry entry)
    {
        Charters.Remove(entry);
        OnPropertyChanged(nameof(Charters));
    }

    /// <summary>
    /// Replaces rather than merges: the collection is cleared and refilled one item at a time, so
    /// bound lists see a reset followed by individual adds.
    /// </summary>
    public void LoadRecording(RecordingResult result)
    {
        Captures.Clear();
        foreach (var capture in result.Captures)
        {
            Captures.Add(capture);
        }
        // Selects the first capture, or null for an empty recording. The setter then also
        // refreshes SelectedCaptureEvents.
        SelectedCapture = Captures.FirstOrDefault();
        // HasRecording is computed from Captures and has no setter, so it must be announced by
        // hand. Changes made to Captures outside this method do not notify it.
        OnPropertyChanged(nameof(HasRecording));
    }

    /// <summary>
    /// Every notifying property below follows the same pattern: compare, store, then raise
    /// PropertyChanged with the property's name. Assigning the same value raises nothing.
    /// </summary>
    public MaprMindMap? SelectedMaprMindMap
    {
        get => _selectedMaprMindMap;
        set
        {
            // MaprMindMap is a class with no equality operator overload, so this is a reference
            // comparison. A different instance with the same Id still counts as a change.
            if (_selectedMaprMindMap != value)
            {
                _selectedMaprMindMap = value;
                OnPropertyChanged(nameof(SelectedMaprMindMap));
            }
        }
    }

    public CaptrPanelMode SelectedCaptrPanelMode
    {
        get => _selectedCaptrPanelMode;
        set
        {
            if (_selectedCaptrPanelMode != value)
            {
                _selectedCaptrPanelMode = value;
                OnPropertyChanged(nameof(SelectedCaptrPanelMode));
            }
        }
    }

    /// <summary>
    /// String comparison with != is by value and ordinal, so only a real text change raises the
    /// event. Changing the case alone counts as a change.
    /// </summary>
    public string InjectrClientCertificatePath
    {
        get => _injectrClientCertificatePath;
        set
        {
            if (_injectrClientCertificatePath != value)
            {
                _injectrClientCertificatePath = value;
                OnPropertyChanged(nameof(InjectrClientCertificatePath));
            }
        }
    }

    public string InjectrClientCertificatePassword
    {
        get => _injectrClientCertificatePassword;
        set
        {
            if (_injectrClientCertificatePassword != value)
            {
                _injectrClientCertificatePassword = value;
                OnPropertyChanged(nameof(InjectrClientCertificatePassword));
            }
        }
    }

    public ChartrMode SelectedChartrMode
    {
        get => _selectedChartrMode;
        set
        {
            if (_selectedChartrMode != value)
            {
                _selectedChartrMode = value;
                OnPropertyChanged(nameof(SelectedChartrMode));
            }
        }
    }

    public CybrPanelMode SelectedCybrPanelMode
    {
        get => _selectedCybrPanelMode;
        set
        {
            if (_selectedCybrPanelMode != value)
            {
                _selectedCybrPanelMode = value;
                OnPropertyChanged(nameof(SelectedCybrPanelMode));
            }
        }
    }

    /// <summary>
    /// Selecting a capture also announces SelectedCaptureEvents, because that property is derived
    /// from this one and has no setter of its own to raise it.
    /// </summary>
    public CaptureEntry? SelectedCapture
    {
        get => _selectedCapture;
        set
        {
            if (_selectedCapture != value)
            {
                _selectedCapture = value;
                OnPropertyChanged(nameof(SelectedCapture));
                OnPropertyChanged(nameof(SelectedCaptureEvents));
            }
        }
    }

    /// <summary>
    /// Never returns null. With no selection, or a selection whose Events is null, bindings get an
    /// empty array.
    /// </summary>
    public IReadOnlyList<CaptureEventEntry> SelectedCaptureEvents => SelectedCapture?.Events ?? Array.Empty<CaptureEventEntry>();

    public bool HasRecording => Captures.Count > 0;
    /// <summary>
    /// CybrMode and the TRAYSR scan fields are plain auto-properties without notification. The scan
    /// time is nullable, with null meaning no scan has been recorded.
    /// </summary>
    public CybrMode CybrMode { get; set; }
    public DateTimeOffset? TraysrLastScanTimeUtc { get; set; }
    public int TraysrTrustScore { get; set; }
    /// <summary>
    /// Changing the selected test does not load its details into the InjectrRest or InjectrSoap
    /// properties. Those properties hold their own values independently of the selection.
    /// </summary>
    public InjectrTest? SelectedInjectrTest
    {
        get => _selectedInjectrTest;
        set
        {
            if (_selectedInjectrTest != value)
            {
                _selectedInjectrTest = value;
                OnPropertyChanged(nameof(SelectedInjectrTest));
            }
        }
    }

    /// <summary>
    /// Nothing checks this value against InjectrRestMethods, so any string assigned here is stored
    /// and announced.
    /// </summary>
    public string InjectrRestMethod
    {
        get => _injectrRestMethod;
        set
        {
            if (_injectrRestMethod != value)
            {
                _injectrRestMethod = value;
                OnPropertyChanged(nameof(InjectrRestMethod));
            }
        }
    }

    public string InjectrRestUrl
    {
        get => _injectrRestUrl;
        set
        {
            if (_injectrRestUrl != value)
            {
                _injectrRestUrl = value;
                OnPropertyChanged(nameof(InjectrRestUrl));
            }
        }
    }

    public string InjectrRestHeaders
    {
        get => _injectrRestHeaders;
        set
        {
            if (_injectrRestHeaders != value)
            {
                _injectrRestHeaders = value;
                OnPropertyChanged(nameof(InjectrRestHeaders));
            }
        }
    }

    public string InjectrRestBody
    {
        get => _injectrRestBody;
        set
        {
            if (_injectrRestBody != value)
            {
                _injectrRestBody = value;
                OnPropertyChanged(nameof(InjectrRestBody));
            }
        }
    }

    public string InjectrRestAuth
    {
        get => _injectrRestAuth;
        set
        {
            if (_injectrRestAuth != value)
            {
                _injectrRestAuth = value;
                OnPropertyChanged(nameof(InjectrRestAuth));
            }
        }
    }

    public string InjectrSoapAuth
    {
        get => _injectrSoapAuth;
        set
        {
            if (_injectrSoapAuth != value)
            {
                _injectrSoapAuth = value;
                OnPropertyChanged(nameof(InjectrSoapAuth));
            }
        }
    }

    public string InjectrSoapAction
    {
        get => _injectrSoapAction;
        set
        {
            if (_injectrSoapAction != value)
            {
                _injectrSoapAction = value;
                OnPropertyChanged(nameof(InjectrSoapAction));
            }
        }
    }

    public string InjectrSoapRawXml
    {
        get => _injectrSoapRawXml;
        set
        {
            if (_injectrSoapRawXml != value)
            {
                _injectrSoapRawXml = value;
                OnPropertyChanged(nameof(InjectrSoapRawXml));
            }
        }
    }

    public string InjectrSoapEndpointUrl
    {
        get => _injectrSoapEndpointUrl;
        set
        {
            if (_injectrSoapEndpointUrl != value)
            {
                _injectrSoapEndpointUrl = value;
                OnPropertyChanged(nameof(InjectrSoapEndpointUrl));
            }
        }
    }

    public string InjectrWsdlUrl
    {
        get => _injectrWsdlUrl;
        set
        {
            if (_injectrWsdlUrl != value)
            {
                _injectrWsdlUrl = value;
                OnPropertyChanged(nameof(InjectrWsdlUrl));
            }
        }
    }

    /// <summary>
    /// Service and operation selections are independent. Choosing a different service neither
    /// clears SelectedInjectrSoapOperation nor refills InjectrSoapOperations here.
    /// </summary>
    public string? SelectedInjectrSoapService
    {
        get => _selectedInjectrSoapService;
        set
        {
            if (_selectedInjectrSoapService != value)
            {
                _selectedInjectrSoapService = value;
                OnPropertyChanged(nameof(SelectedInjectrSoapService));
            }
        }
    }

    public string? SelectedInjectrSoapOperation
    {
        get => _selectedInjectrSoapOperation;
        set
        {
            if (_selectedInjectrSoapOperation != value)
            {
                _selectedInjectrSoapOperation = value;
                OnPropertyChanged(nameof(SelectedInjectrSoapOperation));
            }
        }
    }

    /// <summary>
    /// The raw and formatted responses are stored separately. This class never derives one from the
    /// other, so whoever sets one is responsible for setting the other.
    /// </summary>
    public string InjectrRawResponse
    {
        get => _injectrRawResponse;
        set
        {
            if (_injectrRawResponse != value)
            {
                _injectrRawResponse = value;
                OnPropertyChanged(nameof(InjectrRawResponse));
            }
        }
    }

    public string InjectrFormattedResponse
    {
        get => _injectrFormattedResponse;
        set
        {
            if (_injectrFormattedResponse != value)
            {
                _injectrFormattedResponse = value;
                OnPropertyChanged(nameof(InjectrFormattedResponse));
            }
        }
    }

    /// <summary>
    /// CallerMemberName fills in the caller's name when no argument is given, although every call
    /// in this class passes nameof explicitly. With no subscribers, the null-conditional makes the
    /// call a no-op.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sealed record with init-only properties, so scenarios are fixed once the static array is
    /// built and compare by value.
    /// </summary>
    private sealed record ExampleCharterScenario
    {
        public string ContextLabel { get; init; } = string.Empty;
        public string MissionArea { get; init; } = string.Empty;
        public string Scope { get; init; } = string.Empty;
        public string FocusAreas { get; init; } = string.Empty;
        public string Resources { get; init; } = string.Empty;
        public string ExpectedOutcome { get; init; } = string.Empty;
    }

    /// <summary>
    /// Static and readonly, so it is shared by all instances and built once. Reordering, adding or
    /// removing entries changes which scenario each future charter number maps to.
    /// </summary>
    private static readonly ExampleCharterScenario[] _exampleCharterScenarios =
    {
        new()
        {
            // Each scenario's FocusAreas packs five numbered points into one string separated by
            // newline characters, so the line breaks travel with the text into whatever displays
            // it.
            ContextLabel = "Retail Banking Platform",
            MissionArea = "money transfer, payee management, and transaction history integrity",
            Scope = "Consumer banking web app in staging across account summary, domestic transfer setup, payee creation, and transaction filtering on desktop viewport under normal and constrained network conditions.",
            FocusAreas = "1) Account balances, pending states, and posted transactions remain internally consistent after transfer operations.\n2) Transfer limits, daily caps, and edge amounts enforce policy with clear guidance on failure.\n3) Beneficiary setup handles invalid routing/account details safely without partial persistence.\n4) Step-up authentication and session timeout behavior protect high-risk operations.\n5) Failure recovery preserves user intent and provides an auditable trail for support and risk review.",
            Resources = "Seeded test accounts (low/high balance), fraud-rule test profiles, boundary transfer amounts, malformed beneficiary payloads, API gateway logs, and security event dashboard.",
            ExpectedOutcome = "Demonstrate trustworthy transfer behavior, safe handling of invalid financial inputs, clear failure messaging, and auditable event traces for high-risk money movement paths."
        },
        new()
        {
            ContextLabel = "E-commerce Shopping Site",
            MissionArea = "product discovery, cart lifecycle, checkout, and payment resilience",
            Scope = "Shopping site staging environment covering search/filter, product detail, cart edits, coupon application, guest checkout, and post-payment confirmation flows across desktop browser and throttled network.",
            FocusAreas = "1) Search/filter combinations return relevant, stable results under realistic catalog load.\n2) Cart state remains correct through quantity edits, variant swaps, and session changes.\n3) Promotions and tax/shipping calculations remain accurate and explainable across edge cases.\n4) Payment interruptions recover cleanly without duplicate charges or orphaned orders.\n5) Confirmation, inventory reservation, and order history reflect one coherent business outcome.",
            Resources = "Catalog seed data, test coupon matrix, payment sandbox cards, inventory edge-case dataset, order service logs, and monitoring alerts dashboard.",
            ExpectedOutcome = "Validate that users can complete purchases reliably, recover from payment interruptions gracefully, and receive correct totals, taxes, and order confirmations without data loss."
        },
        new()
        {
            ContextLabel = "Podcast Streaming Platform",
            MissionArea = "episode playback continuity, subscription flows, and library sync behavior",
            Scope = "Podcast platform staging across browse, subscribe/unsubscribe, queue management, playback controls, resume position sync, and download management under variable connectivity and interrupted sessions.",
            FocusAreas = "1) Playback start, pause, seek, and resume position remain accurate across app restarts and device changes.\n2) Queue edits and subscription state synchronize predictably without duplication or loss.\n3) Offline downloads honor storage limits, content rights, and reconnect reconciliation.\n4) Error messaging during stream degradation helps users recover with minimal friction.\n5) Analytics events reflect true listener behavior for completion and retention metrics.",
            Resources = "Test podcast catalog, long/short episode fixtures, network profile presets, offline storage test devices, analytics playback logs, and content delivery diagnostics.",
            ExpectedOutcome = "Ensure listeners experience stable playback journeys, accurate progress synchronization, and predictable recovery when connectivity or content delivery degrades."
        },
        new()
        {
            ContextLabel = "AI Assistant Platform",
            MissionArea = "prompt handling, response safety, session context continuity, and fallback behavior",
            Scope = "AI platform staging across conversation creation, prompt submission, context carry-over, tool invocation, error fallback, and streaming response rendering with normal and stress payloads.",
            FocusAreas = "1) Prompt handling preserves intent while rejecting malformed or unsafe inputs gracefully.\n2) Multi-turn context continuity remains correct when conversations branch or exceed token windows.\n3) Tool invocation failures degrade safely with transparent user guidance.\n4) Safety policy enforcement remains consistent across benign, edge, and adversarial prompts.\n5) Latency, partial streaming, and retry behavior preserve trust without misleading output states.",
            Resources = "Prompt corpus (benign/edge/adversarial), policy test suite, latency simulation profiles, model/router telemetry, moderation event logs, and incident dashboard.",
            ExpectedOutcome = "Confirm robust and safe response behavior, reliable context handling across turns, graceful degradation under model/tool failures, and actionable telemetry for triage."
        },
        new()
        {
            ContextLabel = "Telehealth Booking Portal",
            MissionArea = "appointment booking, provider search, and cancellation policy handling",
            Scope = "Telehealth scheduling app staging across symptom intake, provider filtering, slot selection, booking confirmation, reminder edits, and cancellation/reschedule behavior with timezone shifts.",
            FocusAreas = "1) Slot availability and booking locks prevent double-booking under concurrent demand.\n2) Timezone transitions keep appointment times correct for patient and provider views.\n3) Intake form validation protects data quality while keeping completion flow usable.\n4) Cancellation/reschedule rules apply policy consistently with clear fee/eligibility outcomes.\n5) Notifications and audit records reflect the final booking state without contradiction.",
            Resources = "Provider and patient seed accounts, timezone matrix, reminder notification stubs, malformed intake form set, scheduling service logs, and compliance audit records.",
            ExpectedOutcome = "Show that appointment workflows remain accurate and resilient, especially around timezone-sensitive scheduling and cancellation edge cases, while preserving clear user guidance."
        }
    };

    /// <summary>
    /// Minimal ICommand that forwards Execute straight to the stored delegate, passing the command
    /// parameter through unchanged.
    /// </summary>
    private sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;

        public RelayCommand(Action<object?> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// Raises CanExecuteChanged so bound controls query CanExecute again. Here they always get
        /// true.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Always true, so controls bound to these commands are never disabled by the command
        /// itself.
        /// </summary>
        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            _execute(parameter);
        }
    }
}

/// <summary>
/// Lightweight mind-map identity: an Id and a display name.
/// </summary>
public sealed class MaprMindMap
{
    /// <summary>
    /// Each new instance gets its own Guid by default. AddMindMap then assigns another fresh one,
    /// so Ids stay unique either way.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
}
