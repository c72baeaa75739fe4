/*
 * Holds MainPage's shared static data and the small types its handlers pass around. The static
 * members are the app picker border brushes, the browser process markers, the tip and quote text
 * for each Learnr category, and the map from Trackr list names to lanes. The annotation classes
 * pair each XAML shape on the capture overlay with its geometry and style values. The request
 * classes bundle event arguments and indexes into one object per operation, so each handler step
 * takes a single named input.
 */
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using Windows.Media.Transcoding;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    // === Constants ===
    private static readonly TimeSpan _captureWheelNavigationCooldown = TimeSpan.FromMilliseconds(100);
    // Static immutable resources (cached at class load, not per-instance)
    private static readonly Uri _desktopIconUri = new("ms-appx:///Assets/holstrlogo.png");
    /// <summary>
    /// Opaque dark gray border for an unselected app picker entry. It is static, so every MainPage
    /// instance and every border that uses it shares one brush object, and changing its Color would
    /// repaint all of them at once.
    /// </summary>
    private static readonly Brush _appPickerDefaultBorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 44, 44, 44));
    /// <summary>
    /// Opaque red border that marks the selected app picker entry. Like the default brush it is one
    /// shared instance, so code that wants a different color should assign another brush rather
    /// than change this one.
    /// </summary>
    private static readonly Brush _appPickerSelectedBorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 216, 75, 75));
    /// <summary>
    /// Lowercase fragments of browser process names. Code that matches them against process names
    /// needs lowercase input or a case-insensitive comparison, or names such as "Chrome" will not
    /// match.
    /// </summary>
    private static readonly string[] _browserProcessMarkers = new[] { "chrome", "msedge", "firefox", "opera", "brave", "iexplore" };
    // === Reusable Objects ===
    private static readonly HoverDescriptionValue _emptyHoverDescription = new() { Value = string.Empty };
    /// <summary>
    /// Learnr text keyed by category name. The Ordinal comparer makes lookups exact and
    /// case-sensitive, so a key must match "FunctionalTesting", "ContextTesting", "TestCharters",
    /// "SessionBasedTestManagement", "ApiTesting" or "Wisdom" character for character. Each list
    /// keeps the order written here. Many entries use typographic quotes, apostrophes and
    /// non-breaking hyphens, so a literal search for text typed with ASCII punctuation will not
    /// find them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _learnrContentByCategory = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
    {
        ["FunctionalTesting"] =
        [
            "Break features into the smallest testable behaviours.",
            "Validate every requirement with at least one test.",
            "Test both the “happy path” and all alternative flows.",
            "Use boundary values for numeric fields.",
            "Apply equivalence partitioning to reduce redundant cases.",
            "Test workflows end‑to‑end, not just individual screens.",
            "Confirm that error messages are accurate and actionable.",
            "Validate that UI actions trigger correct backend logic.",
            "Check that default values are correct and meaningful.",
            "Test with realistic user data.",
            "Include negative tests for invalid inputs.",
            "Validate state transitions between pages or modules.",
            "Confirm that saved data persists correctly.",
            "Test undo/redo behaviour where applicable.",
            "Validate role‑based permissions.",
            "Confirm that disabled features cannot be accessed.",
            "Test all calculations for accuracy.",
            "Validate sorting logic.",
            "Confirm filtering works with multiple criteria.",
            "Test multi‑step forms for correct progression.",
            "Validate required field enforcement.",
            "Confirm optional fields behave correctly.",
            "Validate dropdown values.",
            "Confirm link destinations.",
            "Test file upload acceptance rules.",
            "Test file upload rejection rules.",
            "Validate stored data formats.",
            "Confirm timestamps reflect correct time zones.",
            "Test pagination behaviour.",
            "Validate search relevance.",
            "Confirm search handles empty queries.",
            "Validate tooltip content.",
            "Test keyboard navigation.",
            "Confirm form resets clear all fields.",
            "Validate autosave behaviour.",
            "Test session timeout behaviour.",
            "Validate notification timing.",
            "Confirm notifications dismiss correctly.",
            "Test persistence of user preferences.",
            "Validate multi‑language content.",
            "Confirm currency formatting.",
            "Test data exports.",
            "Validate data imports.",
            "Confirm API responses match UI expectations.",
            "Validate API error handling.",
            "Test caching behaviour.",
            "Confirm refresh reloads correct content.",
            "Validate animation timing.",
            "Confirm animations don’t block interaction.",
            "Test modal window behaviour.",
            "Validate modal closing methods.",
            "Test drag‑and‑drop.",
            "Validate drag‑and‑drop error handling.",
            "Confirm session isolation.",
            "Test multi‑tab behaviour.",
            "Validate duplicate submission prevention.",
            "Confirm rate limits.",
            "Validate system logging.",
            "Confirm logs avoid sensitive data.",
            "Test email notifications.",
            "Validate email content.",
            "Test SMS notifications.",
            "Validate SMS content.",
            "Confirm scheduled tasks run correctly.",
            "Validate scheduled task error handling.",
            "Test dashboard metrics.",
            "Validate chart updates.",
            "Confirm charts handle empty data.",
            "Test avatar uploads.",
            "Validate avatar cropping.",
            "Confirm password rules.",
            "Test password resets.",
            "Validate account lockouts.",
            "Confirm multi‑factor authentication.",
            "Test feature flag behaviour.",
            "Validate deprecated feature removal.",
            "Confirm version numbers.",
            "Test configuration changes.",
            "Validate configuration persistence.",
            "Confirm system startup behaviour.",
            "Test system shutdown behaviour.",
            "Validate background job completion.",
            "Confirm background job error handling.",
            "Test onboarding flows.",
            "Validate offboarding flows.",
            "Confirm archived data retrieval.",
            "Validate deleted data removal.",
            "Test report generation.",
            "Validate report filters.",
            "Confirm report exports.",
            "Test large dataset handling.",
            "Test empty dataset handling.",
            "Validate UI scaling.",
            "Confirm UI element spacing.",
            "Test dark mode.",
            "Test light mode.",
            "Validate slow network behaviour.",
            "Confirm offline mode behaviour.",
            "Test reconnection recovery.",
            "Validate all functional requirements are met."
        ],

        ["ContextTesting"] =
        [
            "Tailor tests to the product’s purpose.",
            "Consider the user’s environment.",
            "Adapt tests based on device type.",
            "Consider cultural differences in usage.",
            "Test with different user personas.",
            "Adjust tests for novice vs expert users.",
            "Consider accessibility needs.",
            "Test with different network conditions.",
            "Consider physical environment constraints.",
            "Test with different screen sizes.",
            "Consider emotional states of users.",
            "Test with different input devices.",
            "Consider regulatory requirements.",
            "Test with different data volumes.",
            "Consider business priorities.",
            "Test based on risk levels.",
            "Consider seasonal usage patterns.",
            "Test based on user motivations.",
            "Consider competitor behaviours.",
            "Test based on real‑world workflows.",
            "Consider integration points.",
            "Test based on organisational constraints.",
            "Consider user fatigue.",
            "Test based on time pressure.",
            "Consider user trust levels.",
            "Test based on error‑prone scenarios.",
            "Consider user expectations.",
            "Test based on historical issues.",
            "Consider market differences.",
            "Test based on device age.",
            "Consider battery constraints.",
            "Test based on user stress.",
            "Consider lighting conditions.",
            "Test based on user goals.",
            "Consider cognitive load.",
            "Test based on user habits.",
            "Consider privacy expectations.",
            "Test based on data sensitivity.",
            "Consider user frustration points.",
            "Test based on multitasking behaviour.",
            "Consider user confidence levels.",
            "Test based on physical limitations.",
            "Consider environmental noise.",
            "Test based on user impatience.",
            "Consider user distractions.",
            "Test based on real‑world interruptions.",
            "Consider user workflows outside the app.",
            "Test based on organisational policies.",
            "Consider user incentives.",
            "Test based on user misconceptions.",
            "Consider user memory limitations.",
            "Test based on user shortcuts.",
            "Consider user creativity.",
            "Test based on user mistakes.",
            "Consider user assumptions.",
            "Test based on user fears.",
            "Consider user trust in automation.",
            "Test based on user collaboration.",
            "Consider user competition.",
            "Test based on user boredom.",
            "Consider user curiosity.",
            "Test based on user exploration.",
            "Consider user resistance to change.",
            "Test based on user loyalty.",
            "Consider user expectations from other apps.",
            "Test based on user device clutter.",
            "Consider user storage limitations.",
            "Test based on user privacy habits.",
            "Consider user security awareness.",
            "Test based on user shortcuts.",
            "Consider user emotional investment.",
            "Test based on user urgency.",
            "Consider user learning curves.",
            "Test based on user experimentation.",
            "Consider user frustration tolerance.",
            "Test based on user confidence.",
            "Consider user accessibility tools.",
            "Test based on user disabilities.",
            "Consider user cultural norms.",
            "Test based on user language.",
            "Consider user reading level.",
            "Test based on user expectations of speed.",
            "Consider user expectations of accuracy.",
            "Test based on user expectations of reliability.",
            "Consider user expectations of transparency.",
            "Test based on user expectations of control.",
            "Consider user expectations of feedback.",
            "Test based on user expectations of simplicity.",
            "Consider user expectations of flexibility.",
            "Test based on user expectations of consistency.",
            "Consider user expectations of personalisation.",
            "Test based on user expectations of privacy.",
            "Consider user expectations of security.",
            "Test based on user expectations of support.",
            "Consider user expectations of onboarding.",
            "Test based on user expectations of recovery.",
            "Consider user expectations of error handling.",
            "Test based on user expectations of clarity.",
            "Consider user expectations of stability.",
            "Test based on the unique context of your product."
        ],

        ["TestCharters"] =
        [
            "Write charters that focus on a single purpose.",
            "Keep charters short and clear.",
            "Include a clear mission statement.",
            "Define the scope explicitly.",
            "Identify risks to explore.",
            "Include constraints.",
            "Include data ideas.",
            "Include tools to use.",
            "Include coverage goals.",
            "Include out‑of‑scope items.",
            "Include personas to consider.",
            "Include environments to test.",
            "Include devices to test.",
            "Include integrations to explore.",
            "Include assumptions.",
            "Include questions to answer.",
            "Include heuristics to apply.",
            "Include oracles to reference.",
            "Include expected challenges.",
            "Include timebox duration.",
            "Include starting conditions.",
            "Include stopping conditions.",
            "Include risks to avoid.",
            "Include data boundaries.",
            "Include workflow variations.",
            "Include error conditions.",
            "Include performance considerations.",
            "Include security considerations.",
            "Include accessibility considerations.",
            "Include localisation considerations.",
            "Include usability considerations.",
            "Include reliability considerations.",
            "Include recovery considerations.",
            "Include compatibility considerations.",
            "Include configuration variations.",
            "Include feature flags.",
            "Include user roles.",
            "Include permissions.",
            "Include data states.",
            "Include system states.",
            "Include network states.",
            "Include offline scenarios.",
            "Include concurrency scenarios.",
            "Include stress scenarios.",
            "Include exploratory questions.",
            "Include expected insights.",
            "Include potential discoveries.",
            "Include unknowns to investigate.",
            "Include test ideas, not test cases.",
            "Include expected value.",
            "Include business impact.",
            "Include user impact.",
            "Include technical impact.",
            "Include operational impact.",
            "Include assumptions to validate.",
            "Include dependencies.",
            "Include triggers.",
            "Include expected outputs.",
            "Include alternative flows.",
            "Include edge cases.",
            "Include negative scenarios.",
            "Include data corruption risks.",
            "Include timing issues.",
            "Include concurrency issues.",
            "Include caching issues.",
            "Include integration issues.",
            "Include workflow interruptions.",
            "Include user mistakes.",
            "Include system misconfigurations.",
            "Include environmental variations.",
            "Include hardware variations.",
            "Include software variations.",
            "Include browser variations.",
            "Include OS variations.",
            "Include device variations.",
            "Include user behaviour variations.",
            "Include test setup steps.",
            "Include teardown steps.",
            "Include logging expectations.",
            "Include monitoring expectations.",
            "Include data validation expectations.",
            "Include UI validation expectations.",
            "Include API validation expectations.",
            "Include backend validation expectations.",
            "Include cross‑team collaboration notes.",
            "Include follow‑up questions.",
            "Include potential blockers.",
            "Include fallback strategies.",
            "Include heuristics like CRUD, RCRCRC, SFDPOT.",
            "Include oracles like consistency, history, claims.",
            "Include test notes format.",
            "Include evidence expectations.",
            "Include reporting expectations.",
            "Include learning goals.",
            "Include exploration boundaries.",
            "Include mission clarity.",
            "Include expected risks.",
            "Include expected opportunities.",
            "Include expected unknowns.",
            "End with a clear mission summary."
        ],

        ["SessionBasedTestManagement"] =
        [
            "Timebox each session.",
            "Define a clear mission.",
            "Assign a single tester per session.",
            "Keep sessions uninterrupted.",
            "Capture notes continuously.",
            "Use a consistent note format.",
            "Record test ideas as they arise.",
            "Record bugs immediately.",
            "Record questions for follow‑up.",
            "Record risks discovered.",
            "Record unexpected behaviours.",
            "Record environment details.",
            "Record data used.",
            "Record tools used.",
            "Record heuristics applied.",
            "Record oracles referenced.",
            "Record assumptions challenged.",
            "Record insights gained.",
            "Record coverage achieved.",
            "Record coverage missed.",
            "Record blockers encountered.",
            "Record interruptions.",
            "Record time spent on setup.",
            "Record time spent on testing.",
            "Record time spent on bug investigation.",
            "Record time spent on reporting.",
            "Keep sessions focused.",
            "Avoid multitasking.",
            "Avoid context switching.",
            "Avoid over‑documenting.",
            "Avoid under‑documenting.",
            "Use charters to guide sessions.",
            "Use heuristics to generate ideas.",
            "Use oracles to evaluate behaviour.",
            "Use tools to accelerate exploration.",
            "Use automation to support manual testing.",
            "Use mind maps for coverage.",
            "Use checklists for consistency.",
            "Use logs for evidence.",
            "Use screenshots for clarity.",
            "Use screen recordings for complex flows.",
            "Use timestamps for accuracy.",
            "Use tags for categorisation.",
            "Use metrics for improvement.",
            "Review sessions regularly.",
            "Debrief after each session.",
            "Discuss findings with the team.",
            "Share insights widely.",
            "Prioritise discovered issues.",
            "Track session outcomes.",
            "Track session quality.",
            "Track session productivity.",
            "Track session interruptions.",
            "Track session blockers.",
            "Track session risks.",
            "Track session coverage.",
            "Track session trends.",
            "Track session improvements.",
            "Track session gaps.",
            "Track session follow‑ups.",
            "Use dashboards for visibility.",
            "Use metrics to guide planning.",
            "Use missions to guide focus.",
            "Use charters to guide exploration.",
            "Use debriefs to guide learning.",
            "Use retrospectives to guide improvement.",
            "Encourage tester autonomy.",
            "Encourage tester creativity.",
            "Encourage tester curiosity.",
            "Encourage tester collaboration.",
            "Encourage tester reflection.",
            "Encourage tester experimentation.",
            "Encourage tester risk awareness.",
            "Encourage tester empathy.",
            "Encourage tester discipline.",
            "Encourage tester adaptability.",
            "Encourage tester communication.",
            "Encourage tester ownership.",
            "Encourage tester craftsmanship.",
            "Encourage tester learning.",
            "Encourage tester growth.",
            "Encourage tester innovation.",
            "Encourage tester resilience.",
            "Encourage tester focus.",
            "Encourage tester clarity.",
            "Encourage tester precision.",
            "Encourage tester insight.",
            "Encourage tester initiative.",
            "Encourage tester leadership.",
            "Encourage tester accountability.",
            "Keep missions aligned with goals.",
            "Keep sessions aligned with missions.",
            "Keep notes aligned with sessions.",
            "Keep evidence aligned with findings.",
            "Keep reports aligned with stakeholders.",
            "Keep improvements aligned with outcomes.",
            "Keep learning aligned with practice.",
            "Keep testing aligned with context.",
            "Keep exploration aligned with risk.",
            "Keep the process lightweight and adaptable."
        ],

        ["ApiTesting"] =
        [
            "Validate endpoint availability.",
            "Confirm correct HTTP methods.",
            "Validate request parameters.",
            "Validate query parameters.",
            "Validate path parameters.",
            "Validate headers.",
            "Validate authentication.",
            "Validate authorisation.",
            "Validate response codes.",
            "Validate response bodies.",
            "Validate response headers.",
            "Validate content types.",
            "Validate error messages.",
            "Validate pagination.",
            "Validate sorting.",
            "Validate filtering.",
            "Validate rate limits.",
            "Validate throttling behaviour.",
            "Validate caching behaviour.",
            "Validate idempotency.",
            "Validate concurrency handling.",
            "Validate retries.",
            "Validate timeouts.",
            "Validate redirects.",
            "Validate versioning.",
            "Validate deprecation behaviour.",
            "Validate schema compliance.",
            "Validate field types.",
            "Validate field lengths.",
            "Validate required fields.",
            "Validate optional fields.",
            "Validate default values.",
            "Validate null handling.",
            "Validate empty values.",
            "Validate invalid values.",
            "Validate boundary values.",
            "Validate large payloads.",
            "Validate small payloads.",
            "Validate malformed payloads.",
            "Validate duplicate requests.",
            "Validate bulk operations.",
            "Validate partial failures.",
            "Validate transaction behaviour.",
            "Validate data consistency.",
            "Validate data integrity.",
            "Validate data persistence.",
            "Validate data deletion.",
            "Validate data updates.",
            "Validate data creation.",
            "Validate data retrieval.",
            "Validate cross‑endpoint consistency.",
            "Validate cross‑service consistency.",
            "Validate integration behaviour.",
            "Validate dependency behaviour.",
            "Validate fallback behaviour.",
            "Validate circuit breaker behaviour.",
            "Validate logging.",
            "Validate monitoring.",
            "Validate metrics.",
            "Validate audit trails.",
            "Validate security headers.",
            "Validate encryption.",
            "Validate token expiry.",
            "Validate token refresh.",
            "Validate session handling.",
            "Validate CSRF protection.",
            "Validate CORS rules.",
            "Validate input sanitisation.",
            "Validate output encoding.",
            "Validate injection protection.",
            "Validate replay attack protection.",
            "Validate brute force protection.",
            "Validate sensitive data masking.",
            "Validate error code consistency.",
            "Validate error structure consistency.",
            "Validate performance under load.",
            "Validate performance under stress.",
            "Validate performance under spike.",
            "Validate performance under soak.",
            "Validate performance under degradation.",
            "Validate performance under network loss."
        ],
        // === Wisdom entries ===
        ["Wisdom"] =
        [
            "Peace begins the moment you stop arguing with the present.",
            "A calm mind sees paths where a busy mind sees walls.",
            "Let go, and the world becomes lighter.",
            "When you stop clinging, everything has room to breathe.",
            "Compassion is the bridge that never collapses.",
            "The quieter you become, the more clearly you hear your own truth.",
            "Suffering shrinks when you stop feeding it stories.",
            "Every breath is a chance to begin again.",
            "Kindness is a currency that never loses value.",
            "The mind is a garden — tend to what you want to grow.",
            "Freedom comes from seeing things as they are, not as you fear.",
            "A single moment of awareness can change the whole day.",
            "When you release the past, the present finally arrives.",
            "Happiness grows where expectations fade.",
            "Stillness is not the absence of life — it is the doorway to it.",
            "The path appears when you stop rushing.",
            "What you resist becomes your teacher.",
            "Gratitude turns ordinary moments into sacred ones.",
            "Let your thoughts pass like clouds — no need to chase them.",
            "Peace is not found; it is allowed.",
            "Control what you can; release what you can’t; act on what matters.",
            "Strength grows when comfort ends.",
            "You suffer more in imagination than in reality.",
            "Discipline is freedom in disguise.",
            "The obstacle is not the enemy — it’s the invitation.",
            "A calm mind is a strategic advantage.",
            "Character is built in private and revealed in pressure.",
            "You can’t choose events, but you can choose your response.",
            "Courage is clarity in motion.",
            "The day is shaped by the thoughts you allow.",
            "Don’t argue with fate; negotiate with effort.",
            "What you tolerate becomes your standard.",
            "Hard truths build strong people.",
            "The wise person owns their reactions, not their excuses.",
            "You rise by mastering yourself, not the world.",
            "Every challenge is a chance to practice virtue.",
            "Peace comes from aligning actions with values.",
            "The present moment is undefeated.",
            "You can’t lose what you never controlled.",
            "Live deliberately, not accidentally.",
            "If you master your inner world, the outer world stops being a battle.",
            "Joy is your natural state — everything else is a disturbance.",
            "When you stop trying to be special, life becomes extraordinary.",
            "Your mind is a tool — not the one who should be in charge.",
            "If you can’t sit with yourself, why should anyone else?",
            "Life responds to clarity, not confusion.",
            "When you stop chasing happiness, it sits beside you.",
            "Your energy speaks louder than your words.",
            "If you want a different life, upgrade the one who is living it.",
            "The world is not against you — your thoughts might be.",
            "When you breathe consciously, you live consciously.",
            "Don’t seek balance; create it.",
            "If you carry yesterday into today, today never begins.",
            "A joyful person is never a problem; they are a possibility.",
            "When you stop fighting life, life starts helping you.",
            "Your inner state is your real wealth.",
            "If you want peace, stop disturbing yourself.",
            "Life becomes simple when you stop complicating it.",
            "What you think is “you” is mostly habit.",
            "Consciousness is not something you find — it’s something you uncover."
        ]
    };
    /// <summary>
    /// Maps a Trackr list control's name to its lane. The keys come from nameof, so renaming one of
    /// the three list controls changes its key at compile time, and the map stays in step with the
    /// control's name. Lookups are Ordinal, so a name with different casing is not found.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TrackrLane> _trackrLaneByListName = new Dictionary<string, TrackrLane>(StringComparer.Ordinal)
    {
        [nameof(TrackrToDoList)] = TrackrLane.ToDo,
        [nameof(TrackrInProgressList)] = TrackrLane.InProgress,
        [nameof(TrackrDoneList)] = TrackrLane.Done
    };
    /// <summary>
    /// Debug log location under the current user's temp folder, resolved once when the class is
    /// first used. Path.Combine only builds the string, so code that writes here must make sure the
    /// "velnero" folder exists first.
    /// </summary>
    private static readonly string _debugLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velnero", "capture-debug.log");
    // === Types ===
    private sealed class BoxAnnotation
    {
        /// <summary>
        /// The XAML rectangle drawn on the overlay for this box. It is init-only, so an annotation
        /// stays bound to the same Rectangle for its whole life.
        /// </summary>
        public Rectangle Shape { get; init; }
        /// <summary>
        /// First defining point of the box, kept apart from the Rectangle so the geometry can be
        /// read or changed without querying the shape's layout properties.
        /// </summary>
        public Point Start { get; set; }
        /// <summary>
        /// Second defining point of the box. Together with Start it fixes the box, and the two
        /// points need not be in top-left and bottom-right order.
        /// </summary>
        public Point End { get; set; }
        /// <summary>
        /// Outline width stored with the annotation, so the value can be read back or reapplied
        /// without reading it from the shape.
        /// </summary>
        public double StrokeThickness { get; set; }
        /// <summary>
        /// Outline brush. It is nullable, so code reading it must handle an annotation that has no
        /// stroke brush set.
        /// </summary>
        public SolidColorBrush? StrokeBrush { get; set; }
        /// <summary>
        /// Interior brush. It is nullable like StrokeBrush, and null means no fill brush is
        /// recorded for this box.
        /// </summary>
        public SolidColorBrush? FillBrush { get; set; }
    }
    /// <summary>
    /// An arrow on the overlay, made of a shaft line and a polygon head inside one canvas, with its
    /// geometry and style kept beside the XAML elements.
    /// </summary>
    private sealed class ArrowAnnotation
    {
        /// <summary>
        /// Canvas that hosts both Line and Head. Placing or removing this one element moves or
        /// removes the whole arrow.
        /// </summary>
        public Canvas Container { get; init; }
        /// <summary>
        /// Shaft of the arrow. It is set once at creation and belongs to Container.
        /// </summary>
        public Line Line { get; init; }
        /// <summary>
        /// Arrowhead polygon, set once at creation. Its points have to follow Start, End and
        /// HeadSize whenever the arrow changes.
        /// </summary>
        public Polygon Head { get; init; }
        /// <summary>
        /// Tail point of the arrow. It is stored separately so the head can be rebuilt from the
        /// points rather than from the XAML elements.
        /// </summary>
        public Point Start { get; set; }
        /// <summary>
        /// Tip point of the arrow, where Head is drawn. If End equals Start the arrow has no
        /// direction for orienting the head.
        /// </summary>
        public Point End { get; set; }
        /// <summary>
        /// Shaft width applied to Line.
        /// </summary>
        public double StrokeThickness { get; set; }
        /// <summary>
        /// Size used to build the Head polygon, kept so the head can be rebuilt at the same size
        /// after the arrow moves.
        /// </summary>
        public double HeadSize { get; set; }
        /// <summary>
        /// Line brush. It is nullable, so readers must allow for an arrow that has no stroke brush
        /// set.
        /// </summary>
        public SolidColorBrush? StrokeBrush { get; set; }
        /// <summary>
        /// Brush for the arrowhead interior. It is nullable, and null means none is recorded.
        /// </summary>
        public SolidColorBrush? FillBrush { get; set; }
    }
    /// <summary>
    /// A text label on the overlay. A Border wraps a TextBlock, and the position, text and style
    /// values are kept alongside the two elements.
    /// </summary>
    private sealed class TextAnnotation
    {
        /// <summary>
        /// Border that frames the text and is the element placed on the overlay. It is set once at
        /// creation.
        /// </summary>
        public Border Container { get; init; }
        /// <summary>
        /// TextBlock inside Container that shows Content. It is set once at creation.
        /// </summary>
        public TextBlock Text { get; init; }
        /// <summary>
        /// Anchor point of the label. Unlike boxes and arrows, a label has one point rather than
        /// two.
        /// </summary>
        public Point Position { get; set; }
        /// <summary>
        /// Label text. It starts as an empty string, so it is never null unless code assigns null
        /// to it.
        /// </summary>
        public string Content { get; set; } = string.Empty;
        /// <summary>
        /// Width of the Container's border.
        /// </summary>
        public double StrokeThickness { get; set; }
        /// <summary>
        /// Border brush. It is nullable, and null means no stroke brush is recorded.
        /// </summary>
        public SolidColorBrush? StrokeBrush { get; set; }
        /// <summary>
        /// Background brush behind the text. It is nullable.
        /// </summary>
        public SolidColorBrush? FillBrush { get; set; }
        /// <summary>
        /// Text color brush, kept apart from the border and fill brushes so each can change on its
        /// own.
        /// </summary>
        public SolidColorBrush? FontBrush { get; set; }
        /// <summary>
        /// Font face for the label. It is nullable, so a label can have no recorded font family.
        /// </summary>
        public FontFamily? FontFamily { get; set; }
        /// <summary>
        /// Font size for the label. A default instance holds 0 here until a size is assigned.
        /// </summary>
        public double FontSize { get; set; }
    }
    /// <summary>
    /// Layout settings for the Captr view. As a record struct it compares by value and is copied on
    /// assignment, so two profiles with the same spacing and ratio count as equal.
    /// </summary>
    private readonly record struct CaptrLayoutProfile(
        double ColumnSpacing,
        double SideColumnRatio);
    /// <summary>
    /// Input for moving the capture selection by a step. It carries the requested step, the current
    /// index and the number of captures, so the target index can be worked out from this object
    /// alone.
    /// </summary>
    private sealed class CaptureSelectionStepRequest
    {
        /// <summary>
        /// Signed step to move by; its sign gives the direction.
        /// </summary>
        public required int RequestedStep { get; init; }
        /// <summary>
        /// Index selected before the move. Being required, it must be supplied at construction like
        /// the other two members.
        /// </summary>
        public required int CurrentIndex { get; init; }
        /// <summary>
        /// Number of captures available, which bounds the valid indexes from 0 to CaptureCount
        /// minus 1. A count of zero means no index is valid.
        /// </summary>
        public required int CaptureCount { get; init; }
    }
    /// <summary>
    /// Wraps the selection-changed arguments of an event list, so a handler can take a single
    /// request object.
    /// </summary>
    private sealed class EventSelectedRequest
    {
        /// <summary>
        /// The original arguments, with their added and removed items, passed on unchanged.
        /// </summary>
        public required SelectionChangedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Wraps the size change of the focused image for the handler that reacts to it.
    /// </summary>
    private sealed class FocusedImageSizeChangedRequest
    {
        /// <summary>
        /// Arguments holding the image's previous and new size.
        /// </summary>
        public required SizeChangedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Everything one wheel step over the focused capture needs, taken at the time of the event.
    /// </summary>
    private sealed class CaptrFocusedWheelRequest
    {
        /// <summary>
        /// Element that raised the wheel event, usable as the reference element when reading
        /// pointer data.
        /// </summary>
        public required UIElement SenderElement { get; init; }
        /// <summary>
        /// Raw pointer arguments, which the handler can mark as handled.
        /// </summary>
        public required PointerRoutedEventArgs EventArgs { get; init; }
        /// <summary>
        /// Wheel delta as read from the event. Its sign tells the scroll direction.
        /// </summary>
        public required int Delta { get; init; }
        /// <summary>
        /// Selection step taken from the wheel input.
        /// </summary>
        public required int Step { get; init; }
        /// <summary>
        /// Timestamp taken once for this event. Comparing it with the last navigation time against
        /// the 100 ms cooldown keeps fast wheel ticks from moving the selection several times.
        /// </summary>
        public required DateTime Now { get; init; }
    }
    /// <summary>
    /// Pointer-release input for an event marker.
    /// </summary>
    private sealed class EventMarkerPointerReleaseRequest
    {
        /// <summary>
        /// The marker element that raised the release, typed as object as in the event handler
        /// signature.
        /// </summary>
        public required object Sender { get; init; }
        /// <summary>
        /// Pointer arguments of the release.
        /// </summary>
        public required PointerRoutedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Asks to turn the pulse of the marker that raised an event on or off.
    /// </summary>
    private sealed class EventMarkerPointerPulseRequest
    {
        /// <summary>
        /// Source element of the event, passed as object.
        /// </summary>
        public required object Sender { get; init; }
        /// <summary>
        /// True to start the pulse, false to stop it.
        /// </summary>
        public required bool IsActive { get; init; }
    }
    /// <summary>
    /// Pointer-press input for an event marker.
    /// </summary>
    private sealed class EventMarkerPointerPressedRequest
    {
        /// <summary>
        /// Marker element that was pressed, as object.
        /// </summary>
        public required object Sender { get; init; }
        /// <summary>
        /// Pointer arguments of the press, from which the pointer and its position can be read.
        /// </summary>
        public required PointerRoutedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Pointer-move input while a marker is involved. It carries no sender, so the moved marker has
    /// to be known from state already kept.
    /// </summary>
    private sealed class EventMarkerPointerMovedRequest
    {
        /// <summary>
        /// Pointer arguments of the move.
        /// </summary>
        public required PointerRoutedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Pointer release on the overlay itself rather than on a marker.
    /// </summary>
    private sealed class OverlayPointerReleaseRequest
    {
        /// <summary>
        /// Pointer arguments of the overlay release.
        /// </summary>
        public required PointerRoutedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Pointer move over the overlay.
    /// </summary>
    private sealed class OverlayPointerMovedRequest
    {
        /// <summary>
        /// Pointer arguments of the overlay move.
        /// </summary>
        public required PointerRoutedEventArgs EventArgs { get; init; }
    }
    /// <summary>
    /// Asks whether a pointer move should be handled as a drag.
    /// </summary>
    private sealed class PointerMoveEligibilityRequest
    {
        /// <summary>
        /// When true, a sticky drag also counts as eligible, not only an ordinary pressed drag.
        /// </summary>
        public required bool AllowStickyDrag { get; init; }
    }
    /// <summary>
    /// Options for ending a drag on release.
    /// </summary>
    private sealed class CompleteDragReleaseRequest
    {
        /// <summary>
        /// True clears the sticky drag state as part of the release.
        /// </summary>
        public required bool ResetStickyDrag { get; init; }
        /// <summary>
        /// True clears the toggle-sticky-on-release setting as part of the release.
        /// </summary>
        public required bool ResetToggleStickyOnRelease { get; init; }
    }
    /// <summary>
    /// Has no members; an instance carries only its type, which marks the sticky-release operation.
    /// </summary>
    private sealed class StickyReleaseRequest;
    /// <summary>
    /// Marker type with no data, for the release that follows a dragged move.
    /// </summary>
    private sealed class DraggedMoveReleaseRequest;
    /// <summary>
    /// Marker type with no data, for finishing up after a drag has stopped.
    /// </summary>
    private sealed class DragStoppedFinalizeRequest;
    /// <summary>
    /// Requests a change to the capture selection.
    /// </summary>
    private sealed class CaptureSelectionChangeRequest
    {
        /// <summary>
        /// A public mutable field with a default of 0, so a request built without setting it asks
        /// for no movement.
        /// </summary>
        public int Step;
    }
    /// <summary>
    /// Identifies which marker should show the active pulse.
    /// </summary>
    private sealed class ActivePulseMarkerRequest
    {
        /// <summary>
        /// Index of the active marker. A new instance has 0, so it points at the first marker
        /// unless set.
        /// </summary>
        public int Index;
        /// <summary>
        /// The marker's Grid. It can be null, for example when no marker element exists for Index.
        /// </summary>
        public Grid? Marker;
    }
    /// <summary>
    /// Asks to switch the pulse on or off for one marker Grid.
    /// </summary>
    private sealed class MarkerPulseRequest
    {
        /// <summary>
        /// Target marker. It may be null, and code using it must check before touching the element.
        /// </summary>
        public Grid? Marker;
        /// <summary>
        /// True turns the pulse on, false turns it off. A new instance holds false.
        /// </summary>
        public bool IsActive;
    }
    /// <summary>
    /// A point held as two doubles. As a mutable class it is shared by reference, so changing X or
    /// Y on one reference changes it for every holder.
    /// </summary>
    private sealed class NormalizedPoint
    {
        /// <summary>
        /// Horizontal coordinate, 0 when not set.
        /// </summary>
        public double X;
        /// <summary>
        /// Vertical coordinate, 0 when not set.
        /// </summary>
        public double Y;
    }
    /// <summary>
    /// Selects an index in a given ListBox.
    /// </summary>
    private sealed class ListBoxSelectionRequest
    {
        /// <summary>
        /// Target list. It is nullable, so code using it must check for null before selecting.
        /// </summary>
        public ListBox? ListBox;
        /// <summary>
        /// Index to select. A new instance holds 0, the first item.
        /// </summary>
        public int Index;
    }
    /// <summary>
    /// Size and origin of the container the overlay is laid out in.
    /// </summary>
    private sealed class OverlayContainerSize
    {
        /// <summary>
        /// Container width. It is required, as are the other three members.
        /// </summary>
        public required double Width { get; init; }
        /// <summary>
        /// Container height.
        /// </summary>
        public required double Height { get; init; }
        /// <summary>
        /// Horizontal origin of the container.
        /// </summary>
        public required double OriginX { get; init; }
        /// <summary>
        /// Vertical origin of the container.
        /// </summary>
        public required double OriginY { get; init; }
    }
    /// <summary>
    /// Inputs for placing the annotation overlay over a capture.
    /// </summary>
    private sealed class OverlayLayoutRequest
    {
        /// <summary>
        /// Capture the overlay is laid out for.
        /// </summary>
        public required CaptureEntry Capture { get; init; }
        /// <summary>
        /// Container size and origin the capture is fitted into.
        /// </summary>
        public required OverlayContainerSize ContainerSize { get; init; }
        /// <summary>
        /// Display scale factor used for the layout.
        /// </summary>
        public required double DpiScale { get; init; }
        /// <summary>
        /// When true, the capture's dimensions are scaled by DpiScale; when false they are used as
        /// stored.
        /// </summary>
        public required bool ScaleCaptureDimensionsByDpi { get; init; }
        /// <summary>
        /// Horizontal alignment of the capture within the container, which decides where any spare
        /// width goes.
        /// </summary>
        public required HorizontalAlignment HorizontalAlignment { get; init; }
        /// <summary>
        /// Vertical alignment of the capture within the container, which decides where any spare
        /// height goes.
        /// </summary>
        public required VerticalAlignment VerticalAlignment { get; init; }
    }
    /// <summary>
    /// Inputs for creating one event marker on the overlay.
    /// </summary>
    private sealed class EventMarkerRequest
    {
        /// <summary>
        /// Index of the event this marker stands for.
        /// </summary>
        public required int EventIndex { get; init; }
        /// <summary>
        /// Index shown for the marker. It is kept apart from EventIndex, so the shown number need
        /// not equal the event's own index.
        /// </summary>
        public required int DisplayIndex { get; init; }
        /// <summary>
        /// Marker position as a NormalizedPoint, placed within Layout.
        /// </summary>
        public required NormalizedPoint Point { get; init; }
        /// <summary>
        /// Overlay layout used to turn Point into a position on screen.
        /// </summary>
        public required OverlayLayout Layout { get; init; }
    }
    private sealed partial class FocusedCaptureContext
    {
        /// <summary>
        /// Capture that is currently focused. It is required and set once, so the context always
        /// refers to a single capture.
        /// </summary>
        public required CaptureEntry Capture { get; init; }
    }
}
