/*
 * Code-behind for a header bar that turns button clicks and pointer presses into public events and
 * offers setters the host calls to show, hide or relabel parts of the bar. Every public setter and
 * every handler builds a small request object and passes it through a Handle or static Apply
 * method into a Core method, so the work on the controls is done in the Core methods. Two fields
 * track which of three graphics each mode panel shows; a press moves to the next mode, collapses
 * the other two stacks, pulses the new label and then raises the change event. The active-panel
 * field sets the colours of the three indicator buttons, using application resources when they
 * exist. The constructor must look up the named elements before it loads their SVG sources, and
 * the looping record pulse starts once the control is loaded.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Views;

public sealed partial class HeaderView : UserControl
{
    /// <summary>
    /// Captions for the three panel indicator buttons, handed to SetIndicatorTexts; `required`
    /// makes a caller set all three in one initializer.
    /// </summary>
    public sealed class IndicatorTexts
    {
        public required string Captr { get; init; }
        public required string Chartr { get; init; }
        public required string Cybr { get; init; }
    }

    /// <summary>
    /// Carries the Chartr sub-mode that a press on the mode graphic has just switched to; the
    /// header has already shown this mode when the event is raised.
    /// </summary>
    public sealed class ChartrModeChangedEventArgs : EventArgs
    {
        public ChartrModeChangedEventArgs(ChartrMode mode)
        {
            Mode = mode;
        }

        public ChartrMode Mode { get; }
    }

    /// <summary>
    /// Carries the Cybr sub-mode that a press on the mode graphic has just switched to, raised only
    /// after the header has updated its own graphic.
    /// </summary>
    public sealed class CybrModeChangedEventArgs : EventArgs
    {
        public CybrModeChangedEventArgs(CybrPanelMode mode)
        {
            Mode = mode;
        }

        public CybrPanelMode Mode { get; }
    }

    /// <summary>
    /// The main panel last passed to SetActiveMode. The constructor does not call SetActiveMode, so
    /// the indicator buttons keep their XAML look until the host or a click sets a mode.
    /// </summary>
    private PanelMode _activeMode = PanelMode.Captr;
    /// <summary>
    /// References to the three stacks and six images in each mode panel, looked up by name in the
    /// constructor.
    /// </summary>
    private readonly StackPanel _chartrModeLearnr;
    private readonly StackPanel _chartrModeChartr;
    private readonly StackPanel _chartrModeMapr;
    private readonly Image _chartrModeLabelLearnr;
    private readonly Image _chartrModeRadioLearnr;
    private readonly Image _chartrModeLabelChartr;
    private readonly Image _chartrModeRadioChartr;
    private readonly Image _chartrModeLabelMapr;
    private readonly Image _chartrModeRadioMapr;
    private readonly StackPanel _cybrModeCybr;
    private readonly StackPanel _cybrModeTraysr;
    private readonly StackPanel _cybrModeInjectr;
    private readonly Image _cybrModeLabelCybr;
    private readonly Image _cybrModeRadioCybr;
    private readonly Image _cybrModeLabelTraysr;
    private readonly Image _cybrModeRadioTraysr;
    private readonly Image _cybrModeLabelInjectr;
    private readonly Image _cybrModeRadioInjectr;
    /// <summary>
    /// Starts as Learnr to match the XAML, where only the Learnr stack is visible; the first press
    /// therefore moves to Mapr.
    /// </summary>
    private ChartrMode _currentChartrMode = ChartrMode.Learnr;
    /// <summary>
    /// Starts as Cybr to match the XAML, where only the Cybr stack is visible; the first press
    /// therefore moves to Injectr.
    /// </summary>
    private CybrPanelMode _currentCybrMode = CybrPanelMode.Cybr;

    /// <summary>
    /// Order matters here: the elements exist only after InitializeComponent, the fields are filled
    /// before the preload methods read them, and the pulse is tied to Loaded so it starts once the
    /// element tree is live.
    /// </summary>
    public HeaderView()
    {
        InitializeComponent();

        // Each cast throws if the named element is not of the cast type; if the name is not found,
        // FindName gives null and the field stays null, which the preload and visibility code
        // check for.
        _chartrModeLearnr = (StackPanel)FindName("ChartrModeLearnr");
        _chartrModeChartr = (StackPanel)FindName("ChartrModeChartr");
        _chartrModeMapr = (StackPanel)FindName("ChartrModeMapr");
        _chartrModeLabelLearnr = (Image)FindName("ChartrModeLabelLearnr");
        _chartrModeRadioLearnr = (Image)FindName("ChartrModeRadioLearnr");
        _chartrModeLabelChartr = (Image)FindName("ChartrModeLabelChartr");
        _chartrModeRadioChartr = (Image)FindName("ChartrModeRadioChartr");
        _chartrModeLabelMapr = (Image)FindName("ChartrModeLabelMapr");
        _chartrModeRadioMapr = (Image)FindName("ChartrModeRadioMapr");
        _cybrModeCybr = (StackPanel)FindName("CybrModeCybr");
        _cybrModeTraysr = (StackPanel)FindName("CybrModeTraysr");
        _cybrModeInjectr = (StackPanel)FindName("CybrModeInjectr");
        _cybrModeLabelCybr = (Image)FindName("CybrModeLabelCybr");
        _cybrModeRadioCybr = (Image)FindName("CybrModeRadioCybr");
        _cybrModeLabelTraysr = (Image)FindName("CybrModeLabelTraysr");
        _cybrModeRadioTraysr = (Image)FindName("CybrModeRadioTraysr");
        _cybrModeLabelInjectr = (Image)FindName("CybrModeLabelInjectr");
        _cybrModeRadioInjectr = (Image)FindName("CybrModeRadioInjectr");

        // The record pulse starts in OnLoaded and not here, because the storyboard runs on
        // elements that are not yet in the live tree during construction.
        Loaded += OnLoaded;

        // Sets every image source once, up front, so a mode switch only changes Visibility and
        // never waits for an SVG to load.
        PreloadChartrModeGraphics();
        PreloadCybrModeGraphics();
    }

    /// <summary>
    /// All these events are raised with this HeaderView as the sender, not with the inner Button or
    /// image, so subscribers can tell which header raised them.
    /// </summary>
    public event RoutedEventHandler? RecordClicked;
    public event RoutedEventHandler? CaptrTapped;
    public event RoutedEventHandler? ChartrTapped;
    public event RoutedEventHandler? CybrTapped;
    public event PointerEventHandler? VelneroLogoTapped;
    public event RoutedEventHandler? ChartrNewClicked;
    public event RoutedEventHandler? TrackrCreateClicked;
    public event RoutedEventHandler? MaprNewClicked;
    public event RoutedEventHandler? InjectrNewClicked;
    public event RoutedEventHandler? OpenSessionClicked;
    public event RoutedEventHandler? SaveSessionClicked;
    public event RoutedEventHandler? SaveSessionAsClicked;
    public event RoutedEventHandler? CollapsedToggleClicked;
    /// <summary>
    /// Raised after a press on a mode graphic, once the header has already moved to the next mode;
    /// SetChartrMode and SetCybrMode called from code never raise them.
    /// </summary>
    public event EventHandler<ChartrModeChangedEventArgs>? ChartrModeChanged;
    public event EventHandler<CybrModeChangedEventArgs>? CybrModeChanged;

    /// <summary>
    /// The XAML sender is replaced by this view; the same wrapping is used by every On handler
    /// below.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) =>
        HandleLoaded(new RoutedBindingRequest { Sender = this }, e);

    /// <summary>
    /// Starts the looping opacity pulse defined in the XAML, from 1 to 0.6 over 0.8 s and back
    /// again; SetRecordVisible can stop it or start it again later.
    /// </summary>
    private void HandleLoaded(RoutedBindingRequest request, RoutedEventArgs e) =>
        RecordPulseStoryboard?.Begin();

    private void OnRecordClicked(object sender, RoutedEventArgs e) =>
        HandleRecordClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleRecordClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        RecordClicked?.Invoke(request.Sender, e);

    private void OnCaptrTapped(object sender, RoutedEventArgs e) =>
        HandleCaptrTapped(new RoutedBindingRequest { Sender = this }, e);

    /// <summary>
    /// The indicators are recoloured before listeners run, so a handler that reads the header or
    /// calls SetActiveMode again sees a consistent state; a repeated call with the same mode only
    /// repaints the same colours.
    /// </summary>
    private void HandleCaptrTapped(RoutedBindingRequest request, RoutedEventArgs e)
    {
        SetActiveMode(PanelMode.Captr);
        CaptrTapped?.Invoke(request.Sender, e);
    }

    private void OnChartrTapped(object sender, RoutedEventArgs e) =>
        HandleChartrTapped(new RoutedBindingRequest { Sender = this }, e);

    private void HandleChartrTapped(RoutedBindingRequest request, RoutedEventArgs e)
    {
        SetActiveMode(PanelMode.Chartr);
        ChartrTapped?.Invoke(request.Sender, e);
    }

    private void OnCybrTapped(object sender, RoutedEventArgs e) =>
        HandleCybrTapped(new RoutedBindingRequest { Sender = this }, e);

    private void HandleCybrTapped(RoutedBindingRequest request, RoutedEventArgs e)
    {
        SetActiveMode(PanelMode.Cybr);
        CybrTapped?.Invoke(request.Sender, e);
    }

    /// <summary>
    /// Unlike the others, this is wired to PointerReleased on the logo image, so it passes pointer
    /// arguments on through a PointerEventHandler.
    /// </summary>
    private void OnVelneroLogoTapped(object sender, PointerRoutedEventArgs e) =>
        HandleVelneroLogoTapped(new PointerBindingRequest { Sender = this }, e);

    private void HandleVelneroLogoTapped(PointerBindingRequest request, PointerRoutedEventArgs e) =>
        VelneroLogoTapped?.Invoke(request.Sender, e);

    private void OnChartrNewClicked(object sender, RoutedEventArgs e) =>
        HandleChartrNewClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleChartrNewClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        ChartrNewClicked?.Invoke(request.Sender, e);

    private void OnTrackrCreateClicked(object sender, RoutedEventArgs e) =>
        HandleTrackrCreateClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleTrackrCreateClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        TrackrCreateClicked?.Invoke(request.Sender, e);

    private void OnMaprNewClicked(object sender, RoutedEventArgs e) =>
        HandleMaprNewClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleMaprNewClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        MaprNewClicked?.Invoke(request.Sender, e);

    private void OnInjectrNewClicked(object sender, RoutedEventArgs e) =>
        HandleInjectrNewClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleInjectrNewClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        InjectrNewClicked?.Invoke(request.Sender, e);

    private void OnOpenSessionClicked(object sender, RoutedEventArgs e) =>
        HandleOpenSessionClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleOpenSessionClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        OpenSessionClicked?.Invoke(request.Sender, e);

    private void OnSaveSessionClicked(object sender, RoutedEventArgs e) =>
        HandleSaveSessionClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleSaveSessionClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        SaveSessionClicked?.Invoke(request.Sender, e);

    private void OnSaveSessionAsClicked(object sender, RoutedEventArgs e) =>
        HandleSaveSessionAsClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleSaveSessionAsClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        SaveSessionAsClicked?.Invoke(request.Sender, e);

    private void OnCollapsedToggleButtonClicked(object sender, RoutedEventArgs e) =>
        HandleCollapsedToggleButtonClicked(new RoutedBindingRequest { Sender = this }, e);

    private void HandleCollapsedToggleButtonClicked(RoutedBindingRequest request, RoutedEventArgs e) =>
        CollapsedToggleClicked?.Invoke(request.Sender, e);

    private void OnChartrModeGraphicPressed(object sender, PointerRoutedEventArgs e) =>
        HandleChartrModeGraphicPressed(new PointerBindingRequest { Sender = this }, e);

    /// <summary>
    /// Steps through the cycle Learnr, Mapr, Chartr, then back to Learnr; any value not matched,
    /// Mapr included, goes to Chartr. For example, from Chartr the next mode is Learnr.
    /// </summary>
    private void HandleChartrModeGraphicPressed(PointerBindingRequest request, PointerRoutedEventArgs e)
    {
        var nextMode = _currentChartrMode switch
        {
            ChartrMode.Learnr => ChartrMode.Mapr,
            ChartrMode.Chartr => ChartrMode.Learnr,
            _ => ChartrMode.Chartr
        };

        // The graphic is switched and pulsed before the event is raised, so listeners get the mode
        // that is already on screen.
        SetChartrMode(nextMode);
        ChartrModeChanged?.Invoke(request.Sender, new ChartrModeChangedEventArgs(nextMode));
        // Marks the press as handled so it stops bubbling up to parent elements of the header.
        e.Handled = true;
    }

    private void OnCybrModeGraphicPressed(object sender, PointerRoutedEventArgs e) =>
        HandleCybrModeGraphicPressed(new PointerBindingRequest { Sender = this }, e);

    /// <summary>
    /// Steps through the cycle Cybr, Injectr, Traysr, then back to Cybr; any value not matched,
    /// Traysr included, goes to Cybr.
    /// </summary>
    private void HandleCybrModeGraphicPressed(PointerBindingRequest request, PointerRoutedEventArgs e)
    {
        var nextMode = _currentCybrMode switch
        {
            CybrPanelMode.Cybr => CybrPanelMode.Injectr,
            CybrPanelMode.Injectr => CybrPanelMode.Traysr,
            _ => CybrPanelMode.Cybr
        };

        SetCybrMode(nextMode);
        CybrModeChanged?.Invoke(request.Sender, new CybrModeChangedEventArgs(nextMode));
        e.Handled = true;
    }

    /// <summary>
    /// Wraps the sender each handler passes on as the event source; it always holds this view,
    /// whatever element raised the event.
    /// </summary>
    private sealed class RoutedBindingRequest
    {
        public required HeaderView Sender { get; init; }
    }

    private sealed class PointerBindingRequest
    {
        public required HeaderView Sender { get; init; }
    }

    /// <summary>
    /// Single-field request objects that carry the argument of a public setter into its Core
    /// method.
    /// </summary>
    private sealed class PanelModeRequest
    {
        public required PanelMode Mode { get; init; }
    }

    private sealed class ChartrModeRequest
    {
        public required ChartrMode Mode { get; init; }
    }

    private sealed class CybrModeRequest
    {
        public required CybrPanelMode Mode { get; init; }
    }

    /// <summary>
    /// Each image gets a source only if its lookup found it.
    /// </summary>
    private void PreloadChartrModeGraphics()
    {
        if (_chartrModeLabelLearnr != null)
            _chartrModeLabelLearnr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/learnrlabel.svg"));
        if (_chartrModeRadioLearnr != null)
            _chartrModeRadioLearnr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/learnrradio.svg"));
        if (_chartrModeLabelChartr != null)
            _chartrModeLabelChartr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/chartrlabel.svg"));
        if (_chartrModeRadioChartr != null)
            _chartrModeRadioChartr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/chartrradio.svg"));
        if (_chartrModeLabelMapr != null)
            _chartrModeLabelMapr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/maprlabel.svg"));
        if (_chartrModeRadioMapr != null)
            _chartrModeRadioMapr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/maprradio.svg"));
    }

    /// <summary>
    /// Same pattern for the Cybr panel: each image that was found gets its label and radio SVG from
    /// the app package.
    /// </summary>
    private void PreloadCybrModeGraphics()
    {
        if (_cybrModeLabelCybr != null)
            _cybrModeLabelCybr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/cybrlabel.svg"));
        if (_cybrModeRadioCybr != null)
            _cybrModeRadioCybr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/cybrradio.svg"));
        if (_cybrModeLabelTraysr != null)
            _cybrModeLabelTraysr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/traysrlabel.svg"));
        if (_cybrModeRadioTraysr != null)
            _cybrModeRadioTraysr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/traysrradio.svg"));
        if (_cybrModeLabelInjectr != null)
            _cybrModeLabelInjectr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/injectrlabel.svg"));
        if (_cybrModeRadioInjectr != null)
            _cybrModeRadioInjectr.Source = new SvgImageSource(new Uri("ms-appx:///Assets/injectrradio.svg"));
    }

    /// <summary>
    /// Stores the mode and then recolours all three indicators, so exactly one is drawn as active
    /// when the mode is one of the three; a mode matching none of them leaves all three inactive.
    /// </summary>
    private void SetActiveModeCore(PanelModeRequest request)
    {
        var activeMode = request.Mode;
        _activeMode = activeMode;

        SetIndicatorState(CaptrIndicatorHeader, activeMode == PanelMode.Captr);
        SetIndicatorState(ChartrIndicatorHeader, activeMode == PanelMode.Chartr);
        SetIndicatorState(CybrIndicatorHeader, activeMode == PanelMode.Cybr);
    }

    /// <summary>
    /// The field must be updated before AnimateChartrModeGraphic runs, because that method picks
    /// which label to pulse from the field and not from the request.
    /// </summary>
    private void SetChartrModeCore(ChartrModeRequest request)
    {
        _currentChartrMode = request.Mode;
        ApplyChartrModeStackVisibility(request);
        AnimateChartrModeGraphic();
    }

    /// <summary>
    /// Same order as the Chartr path: store the mode, switch the visible stack, then pulse the
    /// label picked from the stored field.
    /// </summary>
    private void SetCybrModeCore(CybrModeRequest request)
    {
        _currentCybrMode = request.Mode;
        ApplyCybrModeStackVisibility(request);
        AnimateCybrModeGraphic();
    }

    /// <summary>
    /// A one-shot pulse on the newly shown label: opacity goes from 1 to 0.5 over 450 ms and
    /// auto-reverses back to 1, about 900 ms in all. A new storyboard is made on every call;
    /// nothing is done if the label is null.
    /// </summary>
    private void AnimateChartrModeGraphic()
    {
        var label = GetActiveChartrLabel();
        if (label == null)
            return;

        var pulse = new DoubleAnimation
        {
            From = 1,
            To = 0.5,
            Duration = new Duration(TimeSpan.FromMilliseconds(450)),
            AutoReverse = true
        };

        // The target and property are set through the attached Storyboard properties because the
        // animation is built in code and not named in XAML.
        Storyboard.SetTarget(pulse, label);
        Storyboard.SetTargetProperty(pulse, "Opacity");

        var storyboard = new Storyboard();
        storyboard.Children.Add(pulse);
        storyboard.Begin();
    }

    /// <summary>
    /// Same one-shot 450 ms out-and-back pulse, applied to whichever Cybr label is now visible.
    /// </summary>
    private void AnimateCybrModeGraphic()
    {
        var label = GetActiveCybrLabel();
        if (label == null)
            return;

        var pulse = new DoubleAnimation
        {
            From = 1,
            To = 0.5,
            Duration = new Duration(TimeSpan.FromMilliseconds(450)),
            AutoReverse = true
        };

        Storyboard.SetTarget(pulse, label);
        Storyboard.SetTargetProperty(pulse, "Opacity");

        var storyboard = new Storyboard();
        storyboard.Children.Add(pulse);
        storyboard.Begin();
    }

    /// <summary>
    /// Picks the label image inside the stack that ApplyChartrModeStackVisibility shows for the current
    /// mode; Learnr and any unmatched value use the Learnr label.
    /// </summary>
    private Image GetActiveChartrLabel() => _currentChartrMode switch
    {
        ChartrMode.Chartr => _chartrModeLabelChartr,
        ChartrMode.Mapr => _chartrModeLabelMapr,
        _ => _chartrModeLabelLearnr
    };

    /// <summary>
    /// Picks the label inside the visible Cybr stack; Cybr and any unmatched value use the Cybr
    /// label.
    /// </summary>
    private Image GetActiveCybrLabel() => _currentCybrMode switch
    {
        CybrPanelMode.Injectr => _cybrModeLabelInjectr,
        CybrPanelMode.Traysr => _cybrModeLabelTraysr,
        _ => _cybrModeLabelCybr
    };

    /// <summary>
    /// Pairs each stack with the mode that shows it, so that for any mode one stack ends Visible
    /// and the other two Collapsed.
    /// </summary>
    private void ApplyChartrModeStackVisibility(ChartrModeRequest request) =>
        ApplyModeVisibility(request.Mode,
            new ModeVisibilityTarget<ChartrMode>
            {
                Element = _chartrModeLearnr,
                ActiveMode = ChartrMode.Learnr
            },
            new ModeVisibilityTarget<ChartrMode>
            {
                Element = _chartrModeChartr,
                ActiveMode = ChartrMode.Chartr
            },
            new ModeVisibilityTarget<ChartrMode>
            {
                Element = _chartrModeMapr,
                ActiveMode = ChartrMode.Mapr
            });

    /// <summary>
    /// The pairs here are in cycle order (Cybr, Injectr, Traysr); order has no effect on the
    /// result, since each target is tested on its own.
    /// </summary>
    private void ApplyCybrModeStackVisibility(CybrModeRequest request) =>
        ApplyModeVisibility(request.Mode,
            new ModeVisibilityTarget<CybrPanelMode>
            {
                Element = _cybrModeCybr,
                ActiveMode = CybrPanelMode.Cybr
            },
            new ModeVisibilityTarget<CybrPanelMode>
            {
                Element = _cybrModeInjectr,
                ActiveMode = CybrPanelMode.Injectr
            },
            new ModeVisibilityTarget<CybrPanelMode>
            {
                Element = _cybrModeTraysr,
                ActiveMode = CybrPanelMode.Traysr
            });

    /// <summary>
    /// Shared by both mode panels. It changes either all three targets or none of them, so a panel
    /// never ends with some stacks updated and others not.
    /// </summary>
    private static void ApplyModeVisibility<TMode>(
        TMode mode,
        ModeVisibilityTarget<TMode> first,
        ModeVisibilityTarget<TMode> second,
        ModeVisibilityTarget<TMode> third)
        where TMode : struct, Enum
    {
        // If any element lookup failed, the whole update is skipped and the stacks keep their last
        // visibility, while the stored mode field has still changed.
        if (!CanApplyModeVisibility(first, second, third))
            return;

        SetTargetVisibility(mode, first);
        SetTargetVisibility(mode, second);
        SetTargetVisibility(mode, third);
    }

    private static bool CanApplyModeVisibility<TMode>(
        ModeVisibilityTarget<TMode> first,
        ModeVisibilityTarget<TMode> second,
        ModeVisibilityTarget<TMode> third)
        where TMode : struct, Enum =>
        first.Element != null &&
        second.Element != null &&
        third.Element != null;

    /// <summary>
    /// EqualityComparer is used because the == operator is not available on a generic type
    /// parameter, even one constrained to an enum.
    /// </summary>
    private static void SetTargetVisibility<TMode>(
        TMode mode,
        ModeVisibilityTarget<TMode> target)
        where TMode : struct, Enum =>
        target.Element.Visibility =
            EqualityComparer<TMode>.Default.Equals(mode, target.ActiveMode)
                ? Visibility.Visible
                : Visibility.Collapsed;

    /// <summary>
    /// Links one element to the mode value for which it is shown.
    /// </summary>
    private sealed class ModeVisibilityTarget<TMode> where TMode : struct, Enum
    {
        public required FrameworkElement Element { get; init; }
        public required TMode ActiveMode { get; init; }
    }

    /// <summary>
    /// Public entry points the host calls to sync the header with state changed elsewhere. These
    /// paths update and animate the header but raise no events.
    /// </summary>
    public void SetActiveMode(PanelMode mode) =>
        SetActiveModeCore(new PanelModeRequest { Mode = mode });

    public void SetChartrMode(ChartrMode mode) =>
        SetChartrModeCore(new ChartrModeRequest { Mode = mode });

    public void SetCybrMode(CybrPanelMode mode) =>
        SetCybrModeCore(new CybrModeRequest { Mode = mode });

    /// <summary>
    /// Shows the given text in the status label, and hides the label when the text is null or
    /// empty.
    /// </summary>
    public void SetStatus(string text) =>
        ApplyStatus(new ViewContext { View = this }, new StatusRequest { Text = text });

    private void SetStatusCore(StatusRequest request)
    {
        StatusLabel.Text = request.Text;
        // Collapsing the empty label stops it from taking up a slot in the horizontal stack, so
        // the mode graphics move left into its place.
        StatusLabel.Visibility = string.IsNullOrEmpty(request.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private sealed class StatusRequest
    {
        public required string Text { get; init; }
    }

    /// <summary>
    /// Changes only the toggle button's caption; the host keeps track of whether the layout is
    /// actually collapsed.
    /// </summary>
    public void SetCollapsedLabel(bool isCollapsed) =>
        ApplyCollapsedLabel(
            new ViewContext { View = this },
            new CollapsedLabelRequest { IsCollapsed = isCollapsed });

    private void SetCollapsedLabelCore(CollapsedLabelRequest request)
    {
        // The caption names the action a click will take, so a collapsed layout shows "Show
        // Layout".
        CollapsedToggleButtonHeader.Content = request.IsCollapsed ? "Show Layout" : "Hide Layout";
    }

    private sealed class CollapsedLabelRequest
    {
        public required bool IsCollapsed { get; init; }
    }

    /// <summary>
    /// Each of these setters shows or hides one header element through the same request and Apply
    /// path; true means Visible and false means Collapsed.
    /// </summary>
    public void SetChartrNewVisible(bool isVisible) =>
        ApplyChartrNewVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetChartrNewVisibleCore(VisibilityRequest request)
    {
        ChartrNewHeaderButton.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetTrackrCreateVisible(bool isVisible) =>
        ApplyTrackrCreateVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetTrackrCreateVisibleCore(VisibilityRequest request)
    {
        TrackrCreateHeaderButton.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetMaprNewVisible(bool isVisible) =>
        ApplyMaprNewVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetMaprNewVisibleCore(VisibilityRequest request)
    {
        MaprNewHeaderButton.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetInjectrNewVisible(bool isVisible) =>
        ApplyInjectrNewVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetInjectrNewVisibleCore(VisibilityRequest request)
    {
        InjectrNewHeaderButton.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Hides or shows a whole mode panel, including its pointer target; the stored sub-mode is left
    /// as it is.
    /// </summary>
    public void SetChartrModeVisible(bool isVisible) =>
        ApplyChartrModeVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetChartrModeVisibleCore(VisibilityRequest request)
    {
        ChartrModePanel.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetCybrModeVisible(bool isVisible) =>
        ApplyCybrModeVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetCybrModeVisibleCore(VisibilityRequest request)
    {
        CybrModePanel.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetRecordVisible(bool isVisible) =>
        ApplyRecordVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    /// <summary>
    /// Starts or stops the looping pulse together with the button, so the animation runs only while
    /// the record button can be seen.
    /// </summary>
    private void SetRecordVisibleCore(VisibilityRequest request)
    {
        RecordButtonContainer.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;

        // Begin is called even when the pulse is already running, such as on a second show call,
        // so it restarts from the first keyframe.
        if (request.IsVisible)
            RecordPulseStoryboard?.Begin();
        else
            RecordPulseStoryboard?.Stop();
    }

    public void SetSessionButtonsVisible(bool isVisible) =>
        ApplySessionButtonsVisibility(
            new ViewContext { View = this },
            new VisibilityRequest { IsVisible = isVisible });

    private void SetSessionButtonsVisibleCore(VisibilityRequest request)
    {
        SessionHeaderButtonsPanel.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private sealed class VisibilityRequest
    {
        public required bool IsVisible { get; init; }
    }

    private sealed class IndicatorTextsRequest
    {
        public required IndicatorTexts Texts { get; init; }
    }

    /// <summary>
    /// Replaces all three indicator captions at once; the active colours are not changed.
    /// </summary>
    public void SetIndicatorTexts(IndicatorTexts texts) =>
        ApplyIndicatorTexts(
            new ViewContext { View = this },
            new IndicatorTextsRequest { Texts = texts });

    /// <summary>
    /// Carries one indicator button and whether it should be drawn as the active one.
    /// </summary>
    private sealed class IndicatorStateRequest
    {
        public required Button Button { get; init; }
        public required bool IsActive { get; init; }
    }

    /// <summary>
    /// A resource key to look up, and the colour to use when the lookup finds nothing usable.
    /// </summary>
    private sealed class BrushRequest
    {
        public required string Key { get; init; }
        public required Windows.UI.Color Fallback { get; init; }
    }

    /// <summary>
    /// Carries the view that the static Apply methods forward each request to.
    /// </summary>
    private sealed class ViewContext
    {
        public required HeaderView View { get; init; }
    }

    private sealed class EmptyExecutionContext
    {
    }

    private sealed class EmptyMetadata
    {
    }

    /// <summary>
    /// Sets the indicator captions as button content, replacing the XAML text.
    /// </summary>
    private void SetIndicatorTextsCore(IndicatorTextsRequest request)
    {
        CaptrIndicatorHeader.Content = request.Texts.Captr;
        ChartrIndicatorHeader.Content = request.Texts.Chartr;
        CybrIndicatorHeader.Content = request.Texts.Cybr;
    }

    /// <summary>
    /// Static so SetActiveModeCore can call it once for each indicator; the work is done in
    /// SetIndicatorStateCore.
    /// </summary>
    private static void SetIndicatorState(Button button, bool isActive) =>
        ApplyIndicatorState(
            new IndicatorStateRequest { Button = button, IsActive = isActive },
            new EmptyExecutionContext(),
            new EmptyMetadata());

    /// <summary>
    /// Paints one indicator as active or inactive. The inactive colours are fixed, while the active
    /// ones come from application resources when present, falling back to the fixed values here.
    /// </summary>
    private static void SetIndicatorStateCore(IndicatorStateRequest request)
    {
        var button = request.Button;
        var isActive = request.IsActive;

        // A null button, such as one whose named element did not resolve, is skipped without
        // error.
        if (button == null)
            return;

        var active = Windows.UI.Color.FromArgb(255, 178, 34, 34);
        var inactive = Windows.UI.Color.FromArgb(255, 75, 84, 101);
        var textWhite = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        var textLight = Windows.UI.Color.FromArgb(255, 229, 231, 235);

        // Both brushes are resolved on every call, even for an inactive button, because the lookup
        // happens before the ternaries choose.
        var activeBrush = GetBrushCore(new BrushRequest { Key = "DangerBrush", Fallback = active });
        var whiteBrush = GetBrushCore(new BrushRequest { Key = "White", Fallback = textWhite });

        // Inactive buttons get a new brush on every call, while active ones may share the
        // application's resource brush instance.
        button.Background = isActive ? activeBrush : new SolidColorBrush(inactive);
        button.Foreground = isActive ? whiteBrush : new SolidColorBrush(textLight);
        // Opacity is forced back to 1 each time, so an indicator always ends fully opaque whatever
        // its opacity was before.
        button.Opacity = 1;
    }

    private static SolidColorBrush GetBrush(string key, Windows.UI.Color fallback) =>
        ApplyBrush(
            new BrushRequest { Key = key, Fallback = fallback },
            new EmptyExecutionContext(),
            new EmptyMetadata());

    /// <summary>
    /// Resolves a brush from application-level resources by key, accepting either a brush or a raw
    /// colour, and otherwise builds one from the fallback colour.
    /// </summary>
    private static SolidColorBrush GetBrushCore(BrushRequest request)
    {
        // When there is no Application.Current, the null-conditional gives null and the test is
        // false, so the fallback is used.
        if (Application.Current?.Resources.TryGetValue(request.Key, out var resource) == true)
        {
            // A brush found in resources is returned as that same object, not a copy.
            if (resource is SolidColorBrush brush)
                return brush;

            // A colour resource is wrapped in a new brush on each call.
            if (resource is Windows.UI.Color color)
                return new SolidColorBrush(color);
        }

        // Used when the key is missing or maps to a resource that is neither a brush nor a colour.
        return new SolidColorBrush(request.Fallback);
    }

    /// <summary>
    /// Static forwarders that pass each request to the Core method on the view held in the context.
    /// </summary>
    private static void ApplyStatus(ViewContext context, StatusRequest request) =>
        context.View.SetStatusCore(request);

    private static void ApplyCollapsedLabel(ViewContext context, CollapsedLabelRequest request) =>
        context.View.SetCollapsedLabelCore(request);

    private static void ApplyChartrNewVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetChartrNewVisibleCore(request);

    private static void ApplyTrackrCreateVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetTrackrCreateVisibleCore(request);

    private static void ApplyMaprNewVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetMaprNewVisibleCore(request);

    private static void ApplyInjectrNewVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetInjectrNewVisibleCore(request);

    private static void ApplyChartrModeVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetChartrModeVisibleCore(request);

    private static void ApplyCybrModeVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetCybrModeVisibleCore(request);

    private static void ApplyRecordVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetRecordVisibleCore(request);

    private static void ApplySessionButtonsVisibility(ViewContext context, VisibilityRequest request) =>
        context.View.SetSessionButtonsVisibleCore(request);

    private static void ApplyIndicatorTexts(ViewContext context, IndicatorTextsRequest request) =>
        context.View.SetIndicatorTextsCore(request);

    /// <summary>
    /// Forwards the indicator request to SetIndicatorStateCore.
    /// </summary>
    private static void ApplyIndicatorState(
        IndicatorStateRequest request,
        EmptyExecutionContext context,
        EmptyMetadata metadata) =>
        SetIndicatorStateCore(request);

    private static SolidColorBrush ApplyBrush(
        BrushRequest request,
        EmptyExecutionContext context,
        EmptyMetadata metadata) =>
        GetBrushCore(request);
}
