/*
 * Code-behind for a fixed-layout widget window that is drawn at one design size and zoomed as a
 * square. The constructor restores opacity and layout, wires window-move and grip-resize handlers,
 * starts the periodic timers, fills the choice lists and labels, then starts the background loads.
 * Move and resize share the isDragging flag and the drag start values, so a move cannot begin
 * during a resize. Resizing and SyncWindowScale keep Width and Height equal and clamp the scale.
 * Switching language relabels everything and rebuilds the choice lists while keeping their
 * selected positions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using App.Strings;
using DxSpots;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Side length of the design canvas. The window side is BaseSize times a scale clamped to
    /// MinScale..MaxScale, so it lies between 394.8 and 634.5 before rounding.
    /// </summary>
    private const double BaseSize = 470.0;
    private const double DefaultSize = 470.0;
    private const double MinScale = 0.84;
    private const double MaxScale = 1.35;
    private const double ReferenceWidth = 680.0;
    private const double ReferenceHeight = 462.0;
    private const double SecondaryScale = 0.88;
    private const double HeaderHeight = 38.0;
    private const string ThemePreviewFileName = "world-cup-theme-preview.txt";
    private const string ProPanelName = "pro-panel";
    private const string SosPanelName = "sos";

    private static Action<object>? pendingAction;

    private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer reloadTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private readonly DispatcherTimer panelTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private readonly DispatcherTimer minuteTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly DispatcherTimer dailyTimer = new() { Interval = TimeSpan.FromHours(6) };
    private readonly DispatcherTimer keepAliveTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly DispatcherTimer animationTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private bool isInitialized;
    private bool isRefreshing;
    private bool isPaused;
    /// <summary>
    /// True only between a grip press and its release. BeginWindowDrag checks it so that a resize
    /// in progress never turns into a window move.
    /// </summary>
    private bool isDragging;
    private bool isTopmost = true;
    private bool isCompact;
    private bool isAnimating;
    private bool isExpanded;
    private bool isFlipped;
    private Point dragStartPoint;
    private double startHeight;
    private double startWidth;
    private Spot primaryThemePanel;
    private Spot secondaryThemePanel;
    private DisplayLanguage language;
    private DateTime lastClockUpdate = DateTime.MinValue;
    private DateTime startedAt = ExpiryDate;
    private DateTime lastRefreshedAt = DateTime.MinValue;
    private string initialText = StringTable.dcb();

    public MainWindow()
    {
        InitializeComponent();
        Title = "DX WIDGET " + AppConfig.DisplayVersion;
        Topmost = true;
        if (!LicenseManager.HasActiveLicense())
            OpacityStore.ResetZoom();
        Opacity = OpacityStore.LoadZoomFactor();
        animationTimer.Tick += OnTimerTick;
        RestoreSavedLayout();
        dragSurfaceBorder.PointerPressed += BeginWindowDrag;
        dragSurfaceBorder.PointerMoved += UpdateResize;
        dragSurfaceBorder.PointerReleased += EndResizeDrag;
        // Both the grip and the border get the move and release handlers, because StartResizeDrag
        // captures the pointer to the border and later events then arrive there.
        dragGripText.PointerPressed += StartResizeDrag;
        dragGripText.PointerMoved += UpdateResize;
        dragGripText.PointerReleased += EndResizeDrag;
        dragGripText.Cursor = new Cursor(StandardCursorType.BottomRightCorner);
        clockTimer.Tick += OnRefreshTick;
        reloadTimer.Tick += OnReloadTickAsync;
        statusTimer.Tick += DelegateCache.Instance.RunFirstAsyncHandler;
        panelTimer.Tick += OnPanelTickAsync;
        minuteTimer.Tick += OnMinuteTickAsync;
        dailyTimer.Tick += DelegateCache.Instance.RunSecondAsyncHandler;
        clockTimer.Start();
        reloadTimer.Start();
        statusTimer.Start();
        panelTimer.Start();
        dailyTimer.Start();
        if (ConfigFileStore.LoadFlag())
            minuteTimer.Start();
        Closed += OnStopTimers;
        Opened += OnOpenedAsync;
        PositionChanged += OnPointerMoved;
        SizeChanged += OnSizeChanged;
        PopulateChoices();
        WireButtonClicks();
        versionText.Text = StringTable.dcd() + AppConfig.Version + StringTable.dce();
        UpdateClock();
        // Scale, toolbar and labels are set before the callsign, brushes and status, and the
        // background loads are called only after all of these.
        SyncWindowScale();
        LayoutToolbar();
        RefreshLabels();
        ApplyVisibilityTheme();
        CallsignText.Text = IdentityStore.LoadIdentityOrDefault();
        ApplyBrushes();
        ShowCurrentStatus();
        LoadRemoteStatusAsync();
        FillSpotCacheAsync();
        UpdateClockAsync();
        AnnounceTopSpotAsync();
        SelfUpdater.CheckForUpdateAsync(false);
        RefreshLicenseAsync();
        RunStartupActionAsync();
    }

    private void WireButtonClicks()
    {
        // These wirings follow the code, not the field names: topmostToggleButton opens settings
        // and languageButton runs the update check.
        rightmostToolButton.Click += OnCloseClicked;
        toolButtonTwo.Click += OnMinimizeClicked;
        topmostToggleButton.Click += OnSettingsClicked;
        modeButton.Click += OnHelpClicked;
        toolButtonSix.Click += OnImportSettingsClickedAsync;
        toolButtonFive.Click += OnStatusOverviewClickedAsync;
        toolButtonFour.Click += OnColorSettingsClickedAsync;
        modeSwitchButton.Click += OnForecastClickedAsync;
        themeOneButton.Click += DelegateCache.Instance.ShowFirstResult;
        themeTwoButton.Click += DelegateCache.Instance.ShowSecondResult;
        languageButton.Click += OnUpdateCheckClickedAsync;
        fullscreenButton.Click += DelegateCache.Instance.ShowThirdResult;
        muteButton.Click += DelegateCache.Instance.ShowFourthResult;
        settingsButton.Click += OnInfoClickedAsync;
        helpButton.Click += DelegateCache.Instance.ShowFifthResult;
        secondaryActionButton.Click += OnTopBandsClickedAsync;
        primaryActionButton.Click += OnSubmissionClickedAsync;
    }

    private void PopulateChoices()
    {
        // The current indexes are read before the lists are replaced so that they can be put back
        // afterwards. An index of -1, with nothing selected, falls back to 5, 5 and 0.
        var primaryIndex = primaryChoiceBox.SelectedIndex;
        var secondaryIndex = secondaryChoiceBox.SelectedIndex;
        var modeIndex = modeChoiceBox.SelectedIndex;
        primaryChoiceBox.ItemsSource = new[]
        {
            StringTable.dcf(), StringTable.dcg(), StringTable.dch(), StringTable.dci(),
            StringTable.dcj(), StringTable.dck(), StringTable.dcl(), StringTable.dcm(),
            StringTable.dcn(), StringTable.dco(), StringTable.dcp(), StringTable.dcq()
        };
        secondaryChoiceBox.ItemsSource = new[]
        {
            StringTable.dcr(), StringTable.dcs(), StringTable.dct(), StringTable.dcu(),
            StringTable.dcv(), StringTable.dcw(), StringTable.dcx(), StringTable.dcy(),
            StringTable.dcz(), StringTable.dda(), StringTable.ddb()
        };
        // Only the mode list depends on the language. The other two lists are the same in both
        // languages.
        modeChoiceBox.ItemsSource = language == DisplayLanguage.German
            ? new[] { StringTable.ddi(), StringTable.ddj(), StringTable.ddk(), StringTable.ddl(), StringTable.ddm(), StringTable.ddn() }
            : new[] { StringTable.ddc(), StringTable.ddd(), StringTable.dde(), StringTable.ddf(), StringTable.ddg(), StringTable.ddh() };
        primaryChoiceBox.SelectedIndex = primaryIndex >= 0 ? primaryIndex : 5;
        secondaryChoiceBox.SelectedIndex = secondaryIndex >= 0 ? secondaryIndex : 5;
        modeChoiceBox.SelectedIndex = modeIndex >= 0 ? modeIndex : 0;
    }

    private void LayoutToolbar()
    {
        // Buttons are placed from right to left, each ending where the last one began minus the
        // gap. Starting at 461, the first sits at 439..461, and modeSwitchButton lands at
        // 219..261.
        var right = 461.0;
        var gap = 2.0;
        LayoutButton(rightmostToolButton, 22, ref right, gap);
        LayoutButton(toolButtonTwo, 22, ref right, gap);
        LayoutButton(topmostToggleButton, 34, ref right, gap);
        LayoutButton(toolButtonFour, 28, ref right, gap);
        LayoutButton(toolButtonFive, 26, ref right, gap);
        LayoutButton(toolButtonSix, 24, ref right, gap);
        LayoutButton(modeButton, 30, ref right, gap);
        LayoutButton(modeSwitchButton, 42, ref right, gap);
        Canvas.SetLeft(statusText, 112);
        Canvas.SetTop(statusText, 3);
        statusText.Height = 12;
        statusText.TextAlignment = TextAlignment.Left;
        // The status text runs from 112 up to 10 px before modeSwitchButton. With the widths above
        // it gets 219 - 122 = 97, and never less than 40.
        statusText.Width = Math.Max(40, Canvas.GetLeft(modeSwitchButton) - 122);
    }

    private static void LayoutButton(Button button, double width, ref double right, double gap)
    {
        button.Width = width;
        button.Height = 21;
        button.Padding = new Thickness(0);
        // right is the right edge of this button. Afterwards it moves left by width plus gap for
        // the next one, for example 461 becomes 437 after a 22-wide button.
        Canvas.SetLeft(button, right - width);
        Canvas.SetTop(button, 13);
        right -= width + gap;
    }

    private void BeginWindowDrag(object? sender, PointerPressedEventArgs e)
    {
        if (isDragging)
            return;
        // A choice list opens on release, which a window move would take: a press on one opens it
        // here instead, and lets the pointer go so that the release does not close it again.
        if ((e.Source as Visual).FindAncestorOfType<ComboBox>(true) is { } list)
        {
            list.IsDropDownOpen = true;
            e.Pointer.Capture(null);
            return;
        }
        // Only a left-button press starts a move. Other buttons fall through without effect.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void StartResizeDrag(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        isDragging = true;
        dragStartPoint = e.GetPosition(this);
        // A NaN or non-positive size is treated as BaseSize, so the drag math always starts from a
        // real number.
        startWidth = double.IsNaN(Width) || Width <= 0 ? BaseSize : Width;
        startHeight = double.IsNaN(Height) || Height <= 0 ? BaseSize : Height;
        e.Pointer.Capture(dragSurfaceBorder);
        // Even if this press also reaches BeginWindowDrag, that handler returns early because
        // isDragging is already true.
        e.Handled = true;
    }

    private void UpdateResize(object? sender, PointerEventArgs e)
    {
        if (!isDragging)
            return;
        var position = e.GetPosition(this);
        var deltaX = position.X - dragStartPoint.X;
        var deltaY = position.Y - dragStartPoint.Y;
        // The larger of the two axis movements decides the size, so a diagonal drag follows its
        // dominant direction. Example: dx=80 and dy=20 gives delta 80, so (470+80)/470 ≈ 1.170 and
        // the side becomes 550.
        var delta = Math.Abs(deltaX) >= Math.Abs(deltaY) ? deltaX : deltaY;
        // Clamping bounds the side. A drag of -200 gives 270/470 ≈ 0.574, which is raised to 0.84
        // and rounds to 395. At the top, 1.35 gives 634.5, which Math.Round takes to 634.
        var scale = Math.Clamp((Math.Min(startWidth, startHeight) + delta) / BaseSize, MinScale, MaxScale);
        Width = Math.Round(BaseSize * scale);
        Height = Math.Round(BaseSize * scale);
        SyncWindowScale();
        e.Handled = true;
    }

    private void EndResizeDrag(object? sender, PointerReleasedEventArgs e)
    {
        if (!isDragging)
            return;
        isDragging = false;
        e.Pointer.Capture(null);
        // The new size is saved once, on release, not on every move.
        SaveLayout();
        e.Handled = true;
    }

    private void SyncWindowScale()
    {
        var width = double.IsNaN(Width) || Width <= 0 ? BaseSize : Width;
        var height = double.IsNaN(Height) || Height <= 0 ? BaseSize : Height;
        // The smaller axis sets the scale, so a non-square size is squared down. Example: 600x500
        // gives min(1.277, 1.064), and both sides become 500.
        var scale = Math.Clamp(Math.Min(width / BaseSize, height / BaseSize), MinScale, MaxScale);

        var adjustedWidth = Math.Round(BaseSize * scale);
        var adjustedHeight = Math.Round(BaseSize * scale);

        // The half-pixel tolerance avoids writing a size that is already correct. A NaN Width
        // fails the comparison and is left as it is, while the viewbox still gets the computed
        // size.
        if (Math.Abs(Width - adjustedWidth) > .5) Width = adjustedWidth;
        if (Math.Abs(Height - adjustedHeight) > .5) Height = adjustedHeight;

        scaledViewbox.Width = adjustedWidth;
        scaledViewbox.Height = adjustedHeight;
        // The canvas stays at the design size while the viewbox around it takes the scaled size,
        // so every Canvas position in this class is in 470-unit coordinates.
        mainCanvas.Width = BaseSize;
        mainCanvas.Height = BaseSize;
        frameBorder.Width = BaseSize;
    }

    private void ToggleTopmost()
    {
        // The field and the window's Topmost are flipped together, then the visibility theme is
        // reapplied to match.
        isTopmost = !isTopmost;
        Topmost = isTopmost;
        ApplyVisibilityTheme();
    }

    private void ToggleDisplayMode()
    {
        // Any value other than German, not only English, switches to German. The new language is
        // relabelled first, then SaveLayout is called.
        language = language == DisplayLanguage.German ? DisplayLanguage.English : DisplayLanguage.German;
        RefreshLabels();
        SaveLayout();
    }

    private void RefreshLabels()
    {
        modeButton.Content = language == DisplayLanguage.German ? StringTable.ddt() : StringTable.dds();
        modeText.Text = language == DisplayLanguage.German ? StringTable.ddv() : StringTable.ddu();
        modeSubtitleText.Text = language == DisplayLanguage.German ? StringTable.ddx() : StringTable.ddw();
        modeDetailText.Text = language == DisplayLanguage.German ? StringTable.ddz() : StringTable.ddy();
        // The lists are rebuilt here because the mode entries depend on the language. Selection is
        // kept by position only.
        PopulateChoices();
        UpdateConnectionStatus();
        groupStatusText.Text = language == DisplayLanguage.German ? StringTable.deb() : StringTable.dea();
        cityStatusText.Text = language == DisplayLanguage.German ? StringTable.ded() : StringTable.dec();
        cityNoteText.Text = language == DisplayLanguage.German ? StringTable.def() : StringTable.dee();
        primaryActionButton.Content = language == DisplayLanguage.German ? StringTable.deh() : StringTable.deg();
        secondaryActionButton.Content = language == DisplayLanguage.German ? StringTable.dej() : StringTable.dei();
        muteButton.Content = language == DisplayLanguage.German ? StringTable.del() : StringTable.dek();
        settingsButton.Content = language == DisplayLanguage.German ? StringTable.den() : StringTable.dem();
        ApplyVisibilityTheme();
    }
}
