/*
 * Runs the floating recorder toolbar: it builds one borderless WinUI window that holds two panels
 * stacked in a grid, turns button clicks and keys into the public events, and places the window
 * with native calls through RecorderBuddyNative. EnsureReady must get a native handle and apply
 * the tool-window and capture-exclusion styles before Show or any move; Show then fills in the
 * state and places the window at the bottom-right. Switching between the button panel and the
 * observation panel toggles no-activate mode and re-runs placement. Sizes are measured in layout
 * units, then scaled to physical pixels. Dragging uses screen cursor positions and the last known
 * window position.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace ValbeRia.Services;

public sealed class RecorderBuddyService : IRecorderBuddyService
{
	private const string _observationPromptText = "Enter observation…";
	private const double _observationTextBoxWidth = 432;
	private const double _observationTextBoxFontSize = 31;
	private const double _toolbarIconSize = 14.7;
	private const double _toolbarButtonSize = 43.2;
	private const double _toolbarButtonSpacing = 3;
	private const double _panelHorizontalPadding = 10;
	private const double _panelVerticalPadding = 6;
	private const double _rootCornerRadius = 14;
	private const int _mainPanelButtonCount = 4;
	private const int _observationPanelButtonCount = 2;
	private const int _mainPanelFallbackWidth = 320;
	private const int _observationPanelFallbackWidth = 680;
	private const int _fallbackBarHeight = 72;
	private const int _horizontalWindowChromePadding = 8;
	private const int _verticalWindowChromePadding = 6;
	private static readonly FontFamily _toolbarIconFontFamily = new("Segoe MDL2 Assets");
	private static readonly string _debugLogPath = Path.Combine(Path.GetTempPath(), "velnero", "capture-debug.log");
	private static readonly Windows.UI.Color _bgColor = ColorHelper.FromArgb(0xF0, 0x1B, 0x1B, 0x1B);
	private static readonly Windows.UI.Color _accentColor = ColorHelper.FromArgb(0xFF, 0xD8, 0x4B, 0x4B);
	private static readonly Windows.UI.Color _fgColor = Colors.White;
	private static readonly Windows.UI.Color _hoverBg = ColorHelper.FromArgb(0xFF, 0x2B, 0x2B, 0x2B);
	private static readonly Windows.UI.Color _inputBgColor = ColorHelper.FromArgb(0xFF, 0x22, 0x22, 0x22);
	private static readonly Windows.UI.Color _inputBorderColor = ColorHelper.FromArgb(0xFF, 0x4A, 0x4A, 0x4A);
	private static readonly Windows.UI.Color _outerBorderColor = ColorHelper.FromArgb(0x66, 0xFF, 0xFF, 0xFF);

	/// <summary>
	/// Created once by EnsureWindow and reused for the service's lifetime; hiding never disposes
	/// it.
	/// </summary>
	private Window? _buddyWindow;
	private nint _buddyHwnd;
	/// <summary>
	/// Set only after a non-zero handle is obtained, so a failed handle read leaves priming to be
	/// retried on the next EnsureReady call.
	/// </summary>
	private bool _hasBeenPrimed;
	private bool _isDraggingWindow;
	private int _dragStartCursorX;
	private int _dragStartCursorY;
	private int _dragStartWindowX;
	private int _dragStartWindowY;
	/// <summary>
	/// Last physical-pixel placement sent to the native layer, recorded by PositionBottomRight and
	/// MoveWindow. Drags start from here, and MoveWindow reuses the width and height.
	/// </summary>
	private int _lastWindowX;
	private int _lastWindowY;
	private int _lastWindowWidth;
	private int _lastWindowHeight;
	private Button? _pauseButton;
	private StackPanel? _mainPanel;
	private StackPanel? _observationPanel;
	private TextBox? _observationTextBox;

	public nint WindowHandle => _buddyHwnd;
	public bool IsVisible { get; private set; }

	public event Action? ManualCaptureRequested;
	public event Action? StopRequested;
	public event Action? PauseToggleRequested;
	public event Action<string>? ObservationRequested;

	/// <summary>
	/// Safe to call repeatedly: the window is built once, and the handle, styles and off-screen
	/// show happen only until priming succeeds.
	/// </summary>
	public void EnsureReady()
	{
		Log("RecorderBuddy EnsureReady start.");
		EnsureWindow();
		if (_hasBeenPrimed)
		{
			Log($"RecorderBuddy EnsureReady skipped. Primed=true hwnd=0x{_buddyHwnd.ToInt64():X}");
			return;
		}

		// The native handle exists once the Window is constructed (OverlayService reads it the same
		// way); the window is not activated here, as that would show it before its styles.
		_buddyHwnd = WindowNative.GetWindowHandle(_buddyWindow!);
		if (_buddyHwnd == IntPtr.Zero)
		{
			Log("RecorderBuddy EnsureReady failed. hwnd=0x0.");
			return;
		}

		// Styles are applied before the window is first shown, so it is already excluded from
		// capture and non-activating when it becomes visible.
		ApplyWindowStyles();
		_hasBeenPrimed = true;
		// Shows the window as a 1 by 1 pixel at -32000,-32000 and hides it at once, so the native
		// window has been through a show with its styles in place without appearing on screen.
		RecorderBuddyNative.ShowTopMostNoActivate(_buddyHwnd, new WindowPlacementRequest
		{
			X = -32000,
			Y = -32000,
			Width = 1,
			Height = 1
		});
		RecorderBuddyNative.Hide(_buddyHwnd);
		Log($"RecorderBuddy EnsureReady primed. hwnd=0x{_buddyHwnd.ToInt64():X}");
	}

	/// <summary>
	/// Placing the window is what makes it visible: PositionBottomRight calls the native show, so
	/// IsVisible is set only afterwards.
	/// </summary>
	public void Show()
	{
		EnsureReady();
		ResetToMainPanel();
		UpdatePauseVisual(isPaused: false);
		PositionBottomRight();
		IsVisible = true;
		Log($"RecorderBuddy Show complete. hwnd=0x{_buddyHwnd.ToInt64():X} visible={IsVisible}");
	}

	public void Hide()
	{
		// Uses whatever handle is stored, even if EnsureReady never ran.
		RecorderBuddyNative.Hide(_buddyHwnd);
		IsVisible = false;
		Log($"RecorderBuddy Hide complete. hwnd=0x{_buddyHwnd.ToInt64():X} visible={IsVisible}");
	}

	/// <summary>
	/// Does nothing until BuildMainPanel has created the pause button, so calls made before the
	/// first Show are dropped.
	/// </summary>
	public void UpdatePauseVisual(bool isPaused)
	{
		if (_pauseButton?.Content is not FontIcon icon)
		{
			return;
		}

		icon.Glyph = isPaused ? "\uE768" : "\uE769";
		ToolTipService.SetToolTip(_pauseButton, isPaused ? "Resume" : "Pause");
	}

	private void EnsureWindow()
	{
		if (_buddyWindow != null)
		{
			return;
		}

		_mainPanel = BuildMainPanel();
		_observationPanel = BuildObservationPanel();
		// Both panels sit in the same grid cell, and only one is ever visible at a time. Which one
		// is visible decides the window size and whether the window activates.
		_observationPanel.Visibility = Visibility.Collapsed;

		var rootBorder = new Border
		{
			Background = new SolidColorBrush(_bgColor),
			BorderBrush = new SolidColorBrush(_outerBorderColor),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(_rootCornerRadius)
		};
		// Handlers sit on the outer border, so the pointer events used for dragging come from
		// anywhere in the toolbar, with buttons and text fields excluded by IsInteractiveElement.
		rootBorder.KeyDown += OnRootKeyDown;
		rootBorder.PointerPressed += OnRootPointerPressed;
		rootBorder.PointerMoved += OnRootPointerMoved;
		rootBorder.PointerReleased += OnRootPointerReleased;
		rootBorder.PointerCaptureLost += OnRootPointerCaptureLost;

		var rootGrid = new Grid();
		rootGrid.Children.Add(_mainPanel);
		rootGrid.Children.Add(_observationPanel);
		rootBorder.Child = rootGrid;

		_buddyWindow = new Window
		{
			ExtendsContentIntoTitleBar = true,
			Content = rootBorder
		};
		// A zero-size title bar together with ExtendsContentIntoTitleBar leaves no system drag
		// area, which is why dragging is handled by the pointer handlers.
		_buddyWindow.SetTitleBar(new Grid { Height = 0, Width = 0 });
		Log("RecorderBuddy window created.");
	}

	private StackPanel BuildMainPanel()
	{
		var panel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = _toolbarButtonSpacing,
			Padding = new Thickness(_panelHorizontalPadding, _panelVerticalPadding, _panelHorizontalPadding, _panelVerticalPadding),
			VerticalAlignment = VerticalAlignment.Center
		};

		panel.Children.Add(CreateToolbarButton(new ToolbarButtonRequest
		{
			Glyph = "\uE722",
			Tooltip = "Take Manual Screenshot",
			OnClick = RequestManualCapture
		}));

		// Kept in a field so UpdatePauseVisual can swap its glyph and tooltip later.
		_pauseButton = CreateToolbarButton(new ToolbarButtonRequest
		{
			Glyph = "\uE769",
			Tooltip = "Pause Capture",
			OnClick = RequestPauseToggle
		});
		panel.Children.Add(_pauseButton);

		panel.Children.Add(CreateToolbarButton(new ToolbarButtonRequest
		{
			Glyph = "\uE773",
			Tooltip = "Observation Notes",
			OnClick = ShowObservationInput
		}));

		panel.Children.Add(CreateToolbarButton(new ToolbarButtonRequest
		{
			Glyph = "\uE71A",
			Tooltip = "Stop Recording",
			OnClick = RequestStop,
			IsAccent = true
		}));

		return panel;
	}

	/// <summary>
	/// The three children get a 12 spacing, which ResolveMinimumObservationPanelWidth counts as two
	/// gaps.
	/// </summary>
	private StackPanel BuildObservationPanel()
	{
		var panel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 12,
			Padding = new Thickness(_panelHorizontalPadding, _panelVerticalPadding, _panelHorizontalPadding, _panelVerticalPadding),
			VerticalAlignment = VerticalAlignment.Center
		};

		// The prompt is real text, not a placeholder; SubmitObservation ignores it by comparing
		// against the same constant.
		_observationTextBox = new TextBox
		{
			Text = _observationPromptText,
			Width = _observationTextBoxWidth,
			Height = 84,
			FontSize = _observationTextBoxFontSize,
			VerticalAlignment = VerticalAlignment.Center,
			Foreground = new SolidColorBrush(_fgColor),
			Background = new SolidColorBrush(_inputBgColor),
			BorderBrush = new SolidColorBrush(_inputBorderColor),
			BorderThickness = new Thickness(1),
			IsReadOnly = false,
			IsEnabled = true
		};
		_observationTextBox.KeyDown += OnObservationKeyDown;

		panel.Children.Add(_observationTextBox);
		panel.Children.Add(CreateToolbarButton(new ToolbarButtonRequest
		{
			Glyph = "\uE711",
			Tooltip = "Cancel",
			OnClick = HideObservationInput
		}));
		panel.Children.Add(CreateToolbarButton(new ToolbarButtonRequest
		{
			Glyph = "\uE73E",
			Tooltip = "Commit observation",
			OnClick = SubmitObservation,
			IsAccent = true
		}));

		return panel;
	}

	/// <summary>
	/// Static and stateless. Each button raises the request's callback on click and swaps its
	/// background brush on pointer enter and exit to show hover.
	/// </summary>
	private static Button CreateToolbarButton(ToolbarButtonRequest request)
	{
		var btn = new Button
		{
			Content = new FontIcon
			{
				Glyph = request.Glyph,
				FontFamily = _toolbarIconFontFamily,
				FontSize = _toolbarIconSize,
				Foreground = new SolidColorBrush(request.IsAccent ? _accentColor : _fgColor)
			},
			Width = _toolbarButtonSize,
			Height = _toolbarButtonSize,
			Padding = new Thickness(0),
			Background = new SolidColorBrush(Colors.Transparent),
			BorderBrush = new SolidColorBrush(Colors.Transparent),
			VerticalAlignment = VerticalAlignment.Center
		};

		ToolTipService.SetToolTip(btn, request.Tooltip);
		btn.Click += (_, _) => request.OnClick();
		btn.PointerEntered += (s, e) => btn.Background = new SolidColorBrush(_hoverBg);
		btn.PointerExited += (s, e) => btn.Background = new SolidColorBrush(Colors.Transparent);

		return btn;
	}

	private void RequestManualCapture() => ManualCaptureRequested?.Invoke();
	private void RequestPauseToggle() => PauseToggleRequested?.Invoke();
	private void RequestStop() => StopRequested?.Invoke();

	private void OnRootKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
	{
		// Space counts only while the button panel is showing; with the observation panel up,
		// Space is left for typing in the text box.
		if (e.Key == Windows.System.VirtualKey.Space && _mainPanel?.Visibility == Visibility.Visible)
		{
			ManualCaptureRequested?.Invoke();
			e.Handled = true;
		}
	}

	/// <summary>
	/// Starts a drag only when the press lands outside buttons, icons and text fields and the
	/// screen cursor position can be read.
	/// </summary>
	private void OnRootPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		if (sender is not UIElement element)
		{
			return;
		}

		if (IsInteractiveElement(e.OriginalSource))
		{
			return;
		}

		if (!TryGetCursorPosition(out var cursorPosition))
		{
			return;
		}

		_isDraggingWindow = true;
		_dragStartCursorX = cursorPosition.X;
		_dragStartCursorY = cursorPosition.Y;
		// The window origin comes from the last placement, not from a native query, so the drag
		// stays correct only if every move updates _lastWindowX and _lastWindowY.
		_dragStartWindowX = _lastWindowX;
		_dragStartWindowY = _lastWindowY;
		// Capturing the pointer keeps move and release events arriving when the cursor leaves the
		// small window during a fast drag.
		element.CapturePointer(e.Pointer);
		e.Handled = true;
	}

	private void OnRootPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		if (sender is not UIElement)
		{
			return;
		}

		if (_isDraggingWindow)
		{
			if (!TryGetCursorPosition(out var cursorPosition))
			{
				return;
			}

			// Screen-space deltas are used because the window moves under the cursor, so
			// window-relative positions would shift during the drag. Example: press at 1600,900
			// with the window at 1521,690, move to 1500,850, next origin 1421,640.
			var deltaX = cursorPosition.X - _dragStartCursorX;
			var deltaY = cursorPosition.Y - _dragStartCursorY;
			var nextX = _dragStartWindowX + deltaX;
			var nextY = _dragStartWindowY + deltaY;
			MoveWindow(new MoveWindowRequest { X = nextX, Y = nextY });
			e.Handled = true;
			return;
		}

	}

	private void OnRootPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		if (!TryGetRootElement(sender, out var root))
		{
			return;
		}

		EndWindowDrag(root);
	}

	/// <summary>
	/// Capture can be lost without a release, for example when the window loses focus; clearing the
	/// flag stops stray moves from dragging the window.
	/// </summary>
	private void OnRootPointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		_isDraggingWindow = false;
	}

	private static bool TryGetRootElement(object sender, out UIElement root)
	{
		root = sender as UIElement;
		return root is not null;
	}

	private void EndWindowDrag(UIElement root)
	{
		_isDraggingWindow = false;
		root.ReleasePointerCaptures();
	}

	private static bool IsInteractiveElement(object source)
	{
		return source is Button or FontIcon or TextBox or ComboBox;
	}

	private static bool TryGetCursorPosition(out User32Interop.POINT point)
	{
		return User32Interop.GetCursorPos(out point);
	}

	/// <summary>
	/// Keeps the whole window on the primary screen. Example: screen 1920 wide, window 327 wide, so
	/// X is clamped to the range 0 to 1593. A window wider than the screen is pinned to 0.
	/// </summary>
	private void MoveWindow(MoveWindowRequest request)
	{
		if (_buddyHwnd == IntPtr.Zero)
		{
			return;
		}

		var (screenWidth, screenHeight) = RecorderBuddyNative.GetPrimaryScreenSize();
		var width = Math.Max(1, _lastWindowWidth);
		var height = Math.Max(1, _lastWindowHeight);
		var clampedX = Math.Clamp(request.X, 0, Math.Max(0, screenWidth - width));
		var clampedY = Math.Clamp(request.Y, 0, Math.Max(0, screenHeight - height));
		var placement = new WindowPlacementRequest
		{
			X = clampedX,
			Y = clampedY,
			Width = width,
			Height = height
		};

		// While the observation panel is up the window may take focus, so the activating show
		// keeps text input working during a drag.
		if (_observationPanel?.Visibility == Visibility.Visible)
		{
			RecorderBuddyNative.ShowTopMost(_buddyHwnd, placement);
		}
		else
		{
			RecorderBuddyNative.ShowTopMostNoActivate(_buddyHwnd, placement);
		}

		_lastWindowX = clampedX;
		_lastWindowY = clampedY;
	}

	/// <summary>
	/// Turns off no-activate before switching panels, because the text box needs keyboard focus.
	/// Then it resets the prompt and resizes the window for the wider panel.
	/// </summary>
	private void ShowObservationInput()
	{
		if (!TryGetObservationUiElements(out var ui))
		{
			return;
		}

		RecorderBuddyNative.SetNoActivate(_buddyHwnd, false);
		ui.MainPanel.Visibility = Visibility.Collapsed;
		ui.ObservationPanel.Visibility = Visibility.Visible;
		ui.ObservationTextBox.Text = _observationPromptText;
		PositionBottomRight();

		// Focus and SelectAll are queued for a later dispatcher turn, after this click handler
		// returns. Typing then replaces the whole prompt.
		_buddyWindow?.DispatcherQueue.TryEnqueue(() =>
		{
			ui.ObservationTextBox.Focus(FocusState.Programmatic);
			ui.ObservationTextBox.SelectAll();
		});
	}

	/// <summary>
	/// Collects the three elements only when all exist, so ShowObservationInput works with non-null
	/// references without further checks.
	/// </summary>
	private bool TryGetObservationUiElements(out ObservationUiElements ui)
	{
		ui = null!;
		if (_mainPanel is null)
		{
			return false;
		}

		if (_observationPanel is null)
		{
			return false;
		}

		if (_observationTextBox is null)
		{
			return false;
		}

		ui = new ObservationUiElements
		{
			MainPanel = _mainPanel,
			ObservationPanel = _observationPanel,
			ObservationTextBox = _observationTextBox
		};
		return true;
	}

	private void ResetToMainPanel()
	{
		// A Hide while the observation panel was open left no-activate off; the main panel needs it.
		RecorderBuddyNative.SetNoActivate(_buddyHwnd, true);
		if (_mainPanel is not null)
		{
			_mainPanel.Visibility = Visibility.Visible;
		}

		if (_observationPanel is not null)
		{
			_observationPanel.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Restores no-activate and re-places the window at the bottom-right for the narrower panel, so
	/// any earlier drag position is dropped.
	/// </summary>
	private void HideObservationInput()
	{
		if (_mainPanel is null || _observationPanel is null)
		{
			return;
		}

		RecorderBuddyNative.SetNoActivate(_buddyHwnd, true);
		_observationPanel.Visibility = Visibility.Collapsed;
		_mainPanel.Visibility = Visibility.Visible;
		PositionBottomRight();
	}

	/// <summary>
	/// Example: "  door open  " is trimmed to "door open" and raised. Blank text or the unchanged
	/// prompt raises nothing, but the panel closes either way.
	/// </summary>
	private void SubmitObservation()
	{
		var text = _observationTextBox?.Text?.Trim() ?? string.Empty;
		if (text.Length > 0 && !string.Equals(text, _observationPromptText, StringComparison.Ordinal))
		{
			ObservationRequested?.Invoke(text);
		}

		HideObservationInput();
	}

	private void OnObservationKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
	{
		if (e.Key == Windows.System.VirtualKey.Enter)
		{
			SubmitObservation();
			e.Handled = true;
		}
		else if (e.Key == Windows.System.VirtualKey.Escape)
		{
			HideObservationInput();
			e.Handled = true;
		}
	}

	private void ApplyWindowStyles()
	{
		RecorderBuddyNative.ApplyToolWindowNoActivateStyle(_buddyHwnd);
		RecorderBuddyNative.ExcludeFromCapture(_buddyHwnd);
	}

	/// <summary>
	/// Works out the bar size in layout units, scales it and the 48 margin and 144 bottom offset to
	/// pixels with the window's scale, then shows the window there. Example at scale 1.5: 218 by 68
	/// becomes 327 by 102, with margin 72 and offset 216.
	/// </summary>
	private void PositionBottomRight()
	{
		var panelRequest = new PanelSizeRequest
		{
			IsObservationVisible = _observationPanel?.Visibility == Visibility.Visible,
			MainPanel = _mainPanel,
			ObservationPanel = _observationPanel
		};
		var barWidth = ResolveBarWidth(panelRequest);
		var barHeight = ResolveBarHeight(panelRequest);
		var scale = RecorderBuddyNative.GetWindowScale(_buddyHwnd);
		var barWidthPx = (int)Math.Ceiling(barWidth * scale);
		var barHeightPx = (int)Math.Ceiling(barHeight * scale);
		var margin = (int)Math.Ceiling(48 * scale);
		var bottomOffset = (int)Math.Ceiling(144 * scale);
		var (screenWidth, screenHeight) = RecorderBuddyNative.GetPrimaryScreenSize();
		var placementRequest = new WindowPositionRequest
		{
			ScreenWidth = screenWidth,
			ScreenHeight = screenHeight,
			BarWidth = barWidthPx,
			BarHeight = barHeightPx,
			Margin = margin,
			BottomOffset = bottomOffset
		};
		var placement = BuildWindowPosition(placementRequest);

		// Both branches record the placement so later drags and clamps use the current size; they
		// differ only in whether the window may take focus.
		if (_observationPanel?.Visibility == Visibility.Visible)
		{
			RecorderBuddyNative.ShowTopMost(_buddyHwnd, placement);
			_lastWindowX = placement.X;
			_lastWindowY = placement.Y;
			_lastWindowWidth = placement.Width;
			_lastWindowHeight = placement.Height;
			Log($"RecorderBuddy positioned for observation. hwnd=0x{_buddyHwnd.ToInt64():X} x={placement.X} y={placement.Y} w={placement.Width} h={placement.Height}");
		}
		else
		{
			RecorderBuddyNative.ShowTopMostNoActivate(_buddyHwnd, placement);
			_lastWindowX = placement.X;
			_lastWindowY = placement.Y;
			_lastWindowWidth = placement.Width;
			_lastWindowHeight = placement.Height;
			Log($"RecorderBuddy positioned no-activate. hwnd=0x{_buddyHwnd.ToInt64():X} x={placement.X} y={placement.Y} w={placement.Width} h={placement.Height}");
		}
	}

	/// <summary>
	/// Every failure is swallowed, so a missing temp folder or a locked file never breaks the
	/// toolbar. Each line is prefixed with a round-trip UTC timestamp.
	/// </summary>
	private static void Log(string message)
	{
		try
		{
			var directory = Path.GetDirectoryName(_debugLogPath);
			if (!string.IsNullOrWhiteSpace(directory))
			{
				Directory.CreateDirectory(directory);
			}

			var line = $"[{DateTime.UtcNow:O}] {message}{Environment.NewLine}";
			File.AppendAllText(_debugLogPath, line);
		}
		catch
		{
		}
	}

	private static int ResolveBarWidth(PanelSizeRequest request)
	{
		return ResolveBarDimension(new BarDimensionRequest
		{
			FallbackValue = request.IsObservationVisible ? _observationPanelFallbackWidth : _mainPanelFallbackWidth,
			PanelSize = request,
			ChromePadding = _horizontalWindowChromePadding,
			ResolveMinimum = static panelRequest => panelRequest.IsObservationVisible
				? ResolveMinimumObservationPanelWidth()
				: ResolveMinimumMainPanelWidth(),
			MeasurePanel = static panel => MeasurePanelDesiredWidth(panel)
		});
	}

	private static int ResolveBarHeight(PanelSizeRequest request)
	{
		return ResolveBarDimension(new BarDimensionRequest
		{
			FallbackValue = _fallbackBarHeight,
			PanelSize = request,
			ChromePadding = _verticalWindowChromePadding,
			ResolveMinimum = static panelRequest => panelRequest.IsObservationVisible
				? ResolveMinimumObservationPanelHeight()
				: ResolveMinimumMainPanelHeight(),
			MeasurePanel = static panel => MeasurePanelDesiredHeight(panel)
		});
	}

	/// <summary>
	/// Measures whichever panel is visible at unlimited size and adds chrome padding on both sides.
	/// The result is never below the computed minimum. A non-positive measurement, such as a null
	/// panel or one not yet laid out, falls back to the fixed size. Example: main panel measuring
	/// 200 wide gives 200 + 16 = 216, which rises to the minimum 218.
	/// </summary>
	private static int ResolveBarDimension(BarDimensionRequest request)
	{
		var activePanel = request.PanelSize.IsObservationVisible
			? request.PanelSize.ObservationPanel
			: request.PanelSize.MainPanel;
		var desiredSize = request.MeasurePanel(activePanel);
		var minimumDimension = request.ResolveMinimum(request.PanelSize);
		if (desiredSize <= 0)
		{
			return Math.Max(request.FallbackValue, minimumDimension);
		}

		return Math.Max((int)Math.Ceiling(desiredSize + request.ChromePadding * 2), minimumDimension);
	}

	/// <summary>
	/// Four 43.2 buttons (172.8), three 3 gaps (9), padding 20 and chrome 16 add up to 217.8, which
	/// rounds up to 218.
	/// </summary>
	private static int ResolveMinimumMainPanelWidth()
	{
		const double desiredButtonWidth = _mainPanelButtonCount * _toolbarButtonSize;
		const double desiredSpacingWidth = (_mainPanelButtonCount - 1) * _toolbarButtonSpacing;
		return (int)Math.Ceiling(desiredButtonWidth + desiredSpacingWidth + _panelHorizontalPadding * 2 + _horizontalWindowChromePadding * 2);
	}

	/// <summary>
	/// Text box 432, two buttons 86.4, two 12 gaps 24, padding 20 and chrome 16 add up to 578.4,
	/// which rounds up to 579.
	/// </summary>
	private static int ResolveMinimumObservationPanelWidth()
	{
		const double desiredButtonWidth = _observationPanelButtonCount * _toolbarButtonSize;
		const double desiredSpacingWidth = _observationPanelButtonCount * 12.0;
		return (int)Math.Ceiling(_observationTextBoxWidth + desiredButtonWidth + desiredSpacingWidth + _panelHorizontalPadding * 2 + _horizontalWindowChromePadding * 2);
	}

	/// <summary>
	/// 43.2 + 12 padding + 12 chrome = 67.2, which rounds up to 68.
	/// </summary>
	private static int ResolveMinimumMainPanelHeight()
	{
		return (int)Math.Ceiling(_toolbarButtonSize + _panelVerticalPadding * 2 + _verticalWindowChromePadding * 2);
	}

	/// <summary>
	/// The 84-tall text box outweighs the buttons: 84 + 12 + 12 = 108.
	/// </summary>
	private static int ResolveMinimumObservationPanelHeight()
	{
		return (int)Math.Ceiling(Math.Max(_toolbarButtonSize, 84) + _panelVerticalPadding * 2 + _verticalWindowChromePadding * 2);
	}

	private static double MeasurePanelDesiredWidth(StackPanel? panel)
	{
		if (panel is null)
		{
			return 0;
		}

		panel.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
		return panel.DesiredSize.Width;
	}

	private static double MeasurePanelDesiredHeight(StackPanel? panel)
	{
		if (panel is null)
		{
			return 0;
		}

		panel.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
		return panel.DesiredSize.Height;
	}

	/// <summary>
	/// Caps the size so the margins fit on both sides, then anchors to the right edge and bottom,
	/// with BottomOffset lifting the bar further. Example: screen 1920 by 1080, bar 327 by 102,
	/// margin 72, offset 216 gives x 1521 and y 690. The Max calls keep the bar at least one margin
	/// from the top-left.
	/// </summary>
	private static WindowPlacementRequest BuildWindowPosition(WindowPositionRequest request)
	{
		var maxWidth = Math.Max(1, request.ScreenWidth - request.Margin * 2);
		var maxHeight = Math.Max(1, request.ScreenHeight - request.Margin * 2);
		var width = Math.Min(request.BarWidth, maxWidth);
		var height = Math.Min(request.BarHeight, maxHeight);
		var x = Math.Max(request.Margin, request.ScreenWidth - width - request.Margin);
		var y = Math.Max(request.Margin, request.ScreenHeight - height - request.Margin - request.BottomOffset);

		return new WindowPlacementRequest
		{
			X = x,
			Y = y,
			Width = width,
			Height = height
		};
	}

	/// <summary>
	/// Bundles the settings for one toolbar button; OnClick is called directly by the Click
	/// handler.
	/// </summary>
	private sealed class ToolbarButtonRequest
	{
		public string Glyph { get; init; } = string.Empty;

		public string Tooltip { get; init; } = string.Empty;

		public Action OnClick { get; init; }

		public bool IsAccent { get; init; }
	}

	private sealed class PanelSizeRequest
	{
		public bool IsObservationVisible { get; init; }

		public StackPanel? MainPanel { get; init; }

		public StackPanel? ObservationPanel { get; init; }
	}

	/// <summary>
	/// Lets width and height share one resolution routine by passing in the axis-specific fallback,
	/// padding, minimum and measurement.
	/// </summary>
	private sealed class BarDimensionRequest
	{
		public required PanelSizeRequest PanelSize { get; init; }

		public required int FallbackValue { get; init; }

		public required int ChromePadding { get; init; }

		public required Func<PanelSizeRequest, int> ResolveMinimum { get; init; }

		public required Func<StackPanel?, double> MeasurePanel { get; init; }
	}

	private sealed class WindowPositionRequest
	{
		public int ScreenWidth { get; init; }

		public int ScreenHeight { get; init; }

		public int BarWidth { get; init; }

		public int BarHeight { get; init; }

		public int Margin { get; init; }

		public int BottomOffset { get; init; }
	}

	private sealed class MoveWindowRequest
	{
		public int X { get; init; }

		public int Y { get; init; }
	}

	private sealed class ObservationUiElements
	{
		public required StackPanel MainPanel { get; init; }

		public required StackPanel ObservationPanel { get; init; }

		public required TextBox ObservationTextBox { get; init; }
	}
}
