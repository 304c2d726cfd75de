/*
 * Builds the main window's whole visual tree in code: a drawn title bar, a main body holding the
 * input tile strip, a preview column and a program column that each carry a three-row control bar,
 * and a status bar, plus the add and rename popups, two covering overlays and a stack of toast
 * cards. InitializeComponent calls the Build methods one after another; each creates its controls,
 * stores them in the internal fields, wires handlers and bindings, and returns its root for the
 * parent grid to place. The fields are how the rest of the partial class reaches the controls, and
 * most bindings resolve against the window's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;
using DralaFen.App.Models;
using Button = System.Windows.Controls.Button;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using TextBox = System.Windows.Controls.TextBox;

namespace DralaFen.App.Views;

public partial class MainWindow : Window
{
    // ── Title bar ──
    internal Grid RootGrid;
    /// <summary>
    /// Its Height and the WindowChrome CaptionHeight both come from _titleBarH, so the band that
    /// drags the window matches the bar that is drawn.
    /// </summary>
    internal Grid TitlebarGrid;
    internal StackPanel LogoPanel;
    /// <summary>
    /// Only a Border, so clicks arrive through MouseLeftButtonUp rather than a Click event;
    /// TrialPillText is its only child.
    /// </summary>
    internal Border TrialPill;
    internal TextBlock TrialPillText;
    internal Grid TitlebarCentrePanel;
    internal StackPanel RightControlsPanel;
    internal Grid SaveButtonArea;
    internal Button SaveGlyphButton;
    /// <summary>
    /// Placed below SaveGlyphButton. Both the button area and the dropdown frame raise the same
    /// SaveArea enter and leave handlers, so those handlers see the pointer while it is over either
    /// one.
    /// </summary>
    internal Popup SaveDropdownPopup;
    internal Button SettingsButton;
    /// <summary>
    /// Holds three unnamed buttons (minimise, maximise or restore, close), each 46 pixels wide,
    /// reachable only through this panel's Children.
    /// </summary>
    internal StackPanel WindowButtonsPanel;

    // ── Main body and tile strip ──
    internal Grid MainBodyGrid;
    internal Grid TileStripGrid;
    internal StackPanel TileStripLabelRow;
    internal ScrollBar TileStripScrollBar;
    internal ScrollViewer TileScrollViewer;
    internal Button AddButton;
    /// <summary>
    /// Shown only while IsTrialAtCap is True, in the column right of AddButton.
    /// </summary>
    internal Button TrialLockedTile;
    internal Border MediaTypesInfoGlyph;
    internal Rectangle DragDropIndicator;
    /// <summary>
    /// The grid whose size changes drive PanelArea_SizeChanged; the preview and display columns sit
    /// in its two middle columns.
    /// </summary>
    internal Grid PanelArea;

    // ── Preview column ──
    internal Grid PreviewColumnGrid;
    internal StackPanel PreviewPanelGroup;
    internal StackPanel PreviewBadge;
    internal Border PreviewPanelBorder;
    internal Grid PreviewHeaderGrid;
    internal Button PreviewRenameBtn;
    internal Grid PreviewBody;
    internal ContentControl PreviewContentControl;
    /// <summary>
    /// Timer text drawn over the preview body; created by TimerOverlay with the "PreviewSlot" path,
    /// as DisplayTimerOverlay is with "LiveSlot".
    /// </summary>
    internal TextBlock PreviewTimerOverlay;
    internal TextBlock PreviewSpeakerNotesOverlay;
    internal Button PreviewExpandBtn;
    internal Border PreviewControlBar;
    internal Grid PreviewControlStack;
    internal Grid PreviewPlaybackRow;
    /// <summary>
    /// Two separate Auto buttons exist, one for slide inputs and one for folder inputs; both share
    /// PreviewAutoAdvanceBtn_Click and take their opacity from PreviewSlot.IsAutoAdvancing.
    /// </summary>
    internal Button PreviewSlideAutoAdvanceBtn;
    internal Button PreviewFolderAutoAdvanceBtn;
    /// <summary>
    /// Shown only while PreviewSlot.IsFolderVideoItem is True, in the same cell PreviewScrubber
    /// uses for media inputs.
    /// </summary>
    internal Slider PreviewFolderVideoScrubber;
    internal Slider PreviewScrubber;
    internal Button PreviewWebBackBtn;
    internal Button PreviewWebForwardBtn;
    internal Button PreviewWebRefreshBtn;
    /// <summary>
    /// Two-way bound to PreviewSlot.WebViewUrl with an explicit update trigger, so the slot's
    /// address is written only when code calls UpdateSource.
    /// </summary>
    internal TextBox PreviewUrlBar;
    internal Button PreviewLoopBtn;
    internal Button PreviewAudioBtn;
    internal Slider PreviewVolumeSlider;
    internal Button PreviewTimerPlayPauseBtn;
    internal Button PreviewTimerBtn;
    internal Button PreviewBackgroundBtn;
    internal Button PreviewSettingsBtn;
    internal StackPanel TransitionPanel;
    internal ToggleButton AutoPlayToggle;

    // ── Display column ──
    internal Grid DisplayColumnGrid;
    internal StackPanel DisplayPanelUnit;
    internal StackPanel DisplayBadge;
    /// <summary>
    /// Stacks DisplayPanelBorder over DisplayControlBarFrame and lays DisplayFrameOutline over both
    /// in the same cell.
    /// </summary>
    internal Grid DisplayFrameHost;
    internal Border DisplayPanelBorder;
    internal Grid DisplayHeaderGrid;
    internal Button DisplayRenameBtn;
    internal Grid ProgramBody;
    internal ContentControl ProgramContentControl;
    /// <summary>
    /// An empty grid with hit testing off, layered above ProgramContentControl but under the
    /// overlays in ProgramBody, so whatever is put in it covers program content without taking the
    /// mouse.
    /// </summary>
    internal Grid ProgramTransitionCoverHost;
    internal TextBlock DisplayTimerOverlay;
    internal TextBlock DisplaySpeakerNotesOverlay;
    /// <summary>
    /// The display side's expand button; it has no Display prefix, unlike its preview twin
    /// PreviewExpandBtn.
    /// </summary>
    internal Button ExpandBtn;
    /// <summary>
    /// The frame gives the bar its background and its orange sides and bottom; DisplayControlBar
    /// inside it only pads the control stack.
    /// </summary>
    internal Border DisplayControlBarFrame;
    internal Border DisplayControlBar;
    internal Grid DisplayControlStack;
    internal Grid DisplayPlaybackRow;
    internal Button DisplayRestartBtn;
    internal Button DisplaySlideAutoAdvanceBtn;
    internal Button DisplayPrevBtn;
    /// <summary>
    /// DisplaySlideCounter and DisplayImageCounter both bind LiveSlot.SlideCounterText; the first
    /// shows for slide inputs, the second for folder inputs, in the same column.
    /// </summary>
    internal TextBlock DisplaySlideCounter;
    internal Button DisplayNextBtn;
    internal Button DisplayFolderAutoAdvanceBtn;
    internal Slider DisplayFolderVideoScrubber;
    internal TextBlock DisplayImageCounter;
    internal Button DisplayPlayPauseBtn;
    internal Slider DisplayScrubber;
    internal Grid DisplayUrlBarRow;
    internal Button DisplayWebBackBtn;
    internal Button DisplayWebForwardBtn;
    internal Button DisplayWebRefreshBtn;
    internal TextBox DisplayUrlBar;
    internal Grid DisplaySettingsRow;
    internal Button DisplayLoopBtn;
    internal Button DisplayAudioBtn;
    internal Slider DisplayVolumeSlider;
    internal Button DisplayTimerPlayPauseBtn;
    internal Button DisplayTimerBtn;
    internal Button DisplayBackgroundBtn;
    internal Button DisplaySettingsBtn;
    /// <summary>
    /// Stroked orange path over the display panel and its bar; it starts collapsed and takes no
    /// hits.
    /// </summary>
    internal Path DisplayFrameOutline;
    internal Grid DisplayControlsRow;
    /// <summary>
    /// Two-way bound to IsFtbActive; sits in column 0 of DisplayControlsRow.
    /// </summary>
    internal ToggleButton FtbButton;
    internal TextBlock BugReportLink;
    internal TextBlock StatusBarToggleLink;
    /// <summary>
    /// Sits in the last Auto row of MainBodyGrid and draws the top divider; StatusBar inside it
    /// pads the figures line.
    /// </summary>
    internal Border StatusBarContainer;
    internal Border StatusBar;

    // ── Popups and overlays ──
    internal Popup AddPopup;
    /// <summary>
    /// Holds RenameBox; no PlacementTarget is set when it is built.
    /// </summary>
    internal Popup RenamePopup;
    internal TextBox RenameBox;
    /// <summary>
    /// Built in InitializeComponent rather than a Build method, then laid over row 1 of RootGrid
    /// while IsPresetLoading is True.
    /// </summary>
    internal Border LoadingShowOverlay;
    internal Border GateBlockOverlay;

    // ── Toasts ──
    internal ScrollViewer ToastScroller;
    /// <summary>
    /// Its children's order, fixed in BuildToastScroller, is the top-to-bottom order of the cards.
    /// </summary>
    internal StackPanel ToastStack;
    internal Border TrialLadderToast;
    internal Button TrialLadderToastAction;
    internal Button TrialLadderToastClose;
    internal Border LicenceToast;
    internal Path LicenceToastIcon;
    internal Path LicenceToastIconDot;
    internal TextBlock LicenceToastTitle;
    internal TextBlock LicenceToastBody;
    internal Button LicenceToastAction;
    internal Button LicenceToastClose;
    internal Border MonitorStateToast;
    internal Path MonitorStateToastGlyph;
    internal TextBlock MonitorStateToastText;
    internal TextBlock MonitorStateToastSubtext;
    internal Border PresetSavedToast;
    internal Viewbox InfoToastGlyph;
    internal Path InfoToastGlyphFill;
    internal Path InfoToastGlyphStroke;
    internal TextBlock PresetToastTextBlock;
    internal TextBlock PresetToastSubtext;
    internal Button InfoToastActionBtn;
    internal Border AutoMuteToast;
    internal Border UnmuteDisplayToast;
    internal Button UnmuteDisplayToastBtn;
    internal Border DuplicateModeToast;
    internal Button SwitchToExtendBtn;
    internal Border NoSecondaryToast;
    internal Border LoadingShowToast;
    internal Border CameraBlockedToast;
    internal TextBlock CameraBlockedToastSubtext;
    internal Button CameraBlockedToastAction;
    internal Button CameraBlockedToastClose;
    internal Border VolumeToast;
    internal Button VolumeToastAction;
    internal Button VolumeToastClose;

    /// <summary>
    /// Builds the whole visual tree in code. Each field is assigned before the element is placed in
    /// its parent, so handlers can reach any control once this method returns. Setting Name in code
    /// does not register the name in the window's name scope, so FindName will not find these
    /// elements; use the fields instead. The bindings read the MainViewModel the constructor sets
    /// as DataContext straight after this method.
    /// </summary>
    private void InitializeComponent()
    {
        // The toast sizes FindResource reads: the card width, and the gap left between the cards
        // and the scroller's bar.
        Resources["ToastWidth"] = 360d;
        Resources["ToastBarGap"] = 6d;

        Width = 1440;
        Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The window opens maximised; App sets Normal for a gated launch (RunStartupGate maximises).
        WindowState = WindowState.Maximized;
        Background = WindowBackground;
        Foreground = Brushes.White;
        SetBinding(TitleProperty, new Binding("WindowTitle"));
        // The title bar is drawn by the window itself; the caption band drags the window and the
        // edges resize it (ApplyGateLock zeroes the resize border while a licence gate is open).
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = _titleBarH,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        SizeChanged += Window_SizeChanged;
        Closing += Window_Closing;
        StateChanged += Window_StateChanged;
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;
        PreviewTextInput += Window_PreviewTextInput;
        Activated += Window_Activated;
        Deactivated += Window_Deactivated;

        LoadingShowOverlay = new Border
        {
            Name = "LoadingShowOverlay",
            Background = Dim,
            Child = Caption("Loading show…", 16),
        };
        ((TextBlock)LoadingShowOverlay.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ShowWhen(LoadingShowOverlay, "IsPresetLoading", "True");
        Grid.SetRow(LoadingShowOverlay, 1);

        // Covers the content area below the title bar; it must have a background to catch the
        // mouse and the drags while a licence gate is open.
        GateBlockOverlay = new Border
        {
            Name = "GateBlockOverlay",
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
        };
        GateBlockOverlay.DragOver += GateBlockOverlay_DragOver;
        GateBlockOverlay.Drop += GateBlockOverlay_Drop;
        Grid.SetRow(GateBlockOverlay, 1);

        RootGrid = WithChildren(Layout(new Grid { Name = "RootGrid", Background = WindowBackground, AllowDrop = true }, "Auto *", ""),
            BuildTitlebar(),
            BuildMainBody(),
            BuildAddPopup(),
            BuildRenamePopup(),
            LoadingShowOverlay,
            BuildToastScroller(),
            GateBlockOverlay);
        RootGrid.DragOver += Grid_DragOver;
        RootGrid.Drop += Grid_Drop;
        RootGrid.PreviewMouseLeftButtonDown += Workspace_MouseLeftButtonDown;
        RootGrid.PreviewMouseLeftButtonUp += Workspace_MouseLeftButtonUp;

        Content = RootGrid;
    }

    /// <summary>
    /// Title bar: logo and trial pill on the left, the show's name in the centre grid, then save,
    /// settings and the window buttons on the right. The window buttons sit inside
    /// RightControlsPanel, in WindowButtonsPanel, which ApplyTitleBarLock leaves enabled while a
    /// licence gate locks the rest of the bar.
    /// </summary>
    private Grid BuildTitlebar()
    {
        // Created with no text; it sits inside TrialPill, which starts collapsed.
        TrialPillText = new TextBlock { Name = "TrialPillText", FontSize = 11 };
        TrialPill = new Border
        {
            Name = "TrialPill",
            Child = TrialPillText,
            Background = LiveOrange,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            // RefreshLicencePill shows it while the licence is a trial.
            Visibility = Visibility.Collapsed,
        };
        // Border has no Click event, so a left-button release on the pill runs TrialPill_Click.
        TrialPill.MouseLeftButtonUp += TrialPill_Click;
        // The whole title bar lies inside the caption band (CaptionHeight equals the bar's
        // height), so without this WindowChrome would treat a press on the pill as the start of a
        // window drag and the pill would get no mouse-up.
        WindowChrome.SetIsHitTestVisibleInChrome(TrialPill, true);
        // The logo comes first: the start-up fly-in fades LogoPanel.Children[0] in.
        var logo = Caption("DralaFen", 15);
        logo.FontWeight = FontWeights.SemiBold;
        logo.Margin = new Thickness(14, 0, 10, 0);
        // Order matters here: the logo must stay at index 0 for the fly-in, with the pill after
        // it.
        LogoPanel = WithChildren(new StackPanel { Name = "LogoPanel", Orientation = Orientation.Horizontal }, logo, TrialPill);

        // The show name is not marked hit-test-visible in chrome, so pressing on it drags the
        // window like the rest of the caption.
        var showName = Bind(Caption("", 12, MutedText), TextBlock.TextProperty, "CurrentPresetFileName");
        showName.Margin = new Thickness(10, 0, 0, 0);
        // Column 1 is the star column of TitlebarGrid, so the name takes whatever width the logo
        // panel and the right-hand controls leave.
        TitlebarCentrePanel = At(WithChildren(new Grid { Name = "TitlebarCentrePanel" }, showName), 0, 1);

        SettingsButton = CreateButton("SettingsButton", SettingsButton_Click, "⚙");
        SettingsButton.ToolTip = "Settings";

        // The three window buttons get null names, so they are reached only through this panel's
        // Children.
        WindowButtonsPanel = WithChildren(new StackPanel { Name = "WindowButtonsPanel", Orientation = Orientation.Horizontal },
            CreateButton(null, MinimizeButton_Click, "—"),
            CreateButton(null, MaximizeRestoreButton_Click, "☐"),
            CreateButton(null, CloseButton_Click, "✕"));
        // The loop casts each child to Button, so any non-Button child added to this panel would
        // throw an InvalidCastException here.
        foreach (Button windowButton in WindowButtonsPanel.Children)
            windowButton.Width = 46;

        // Left to right: the save area, settings, then the window buttons, all in the Auto column
        // 2 at the bar's right edge.
        RightControlsPanel = At(WithChildren(new StackPanel { Name = "RightControlsPanel", Orientation = Orientation.Horizontal },
            BuildSaveButtonArea(),
            SettingsButton,
            WindowButtonsPanel), 0, 2);
        // The panel's buttons take clicks inside the caption band instead of dragging the window.
        WindowChrome.SetIsHitTestVisibleInChrome(RightControlsPanel, true);

        // Columns "Auto * Auto": the logo panel at 0 by default, the show name at 1, the right
        // controls at 2.
        TitlebarGrid = WithChildren(Layout(new Grid { Name = "TitlebarGrid", Height = _titleBarH, Background = TitleBackground }, "", "Auto * Auto"),
            LogoPanel,
            TitlebarCentrePanel,
            RightControlsPanel);
        return TitlebarGrid;
    }

    /// <summary>
    /// Save button with a hover dropdown that offers Save, Save As, Open and Clear show.
    /// </summary>
    private Grid BuildSaveButtonArea()
    {
        // A click on the button itself runs SaveGlyphButton_Click; the four dropdown entries have
        // their own handlers.
        SaveGlyphButton = CreateButton("SaveGlyphButton", SaveGlyphButton_Click, "Save");

        // The dropdown entries are wired through MouseLeftButtonUp rather than Click, each to its
        // own SaveDropdown handler, in the order they appear: Save, Save As, Open, Clear show.
        var saveItem = DropdownItem("Save");
        saveItem.MouseLeftButtonUp += SaveDropdown_Save_Click;
        var saveAsItem = DropdownItem("Save As…");
        saveAsItem.MouseLeftButtonUp += SaveDropdown_SaveAs_Click;
        var openItem = DropdownItem("Open…");
        openItem.MouseLeftButtonUp += SaveDropdown_Open_Click;
        var clearItem = DropdownItem("Clear show");
        clearItem.MouseLeftButtonUp += SaveDropdown_Clear_Click;

        // The frame raises the same enter and leave handlers as SaveButtonArea, so moving the
        // pointer off the button onto the open dropdown is seen by the same pair of handlers.
        var dropdownFrame = new Border
        {
            Background = PanelBackground,
            BorderBrush = DividerBrush,
            BorderThickness = new Thickness(1),
            Child = WithChildren(new StackPanel(), saveItem, saveAsItem, openItem, clearItem),
        };
        dropdownFrame.MouseEnter += SaveArea_MouseEnter;
        dropdownFrame.MouseLeave += SaveArea_MouseLeave;
        // StaysOpen keeps its default of true, so a click elsewhere does not close this popup on
        // its own; it opens below SaveGlyphButton.
        SaveDropdownPopup = new Popup
        {
            Name = "SaveDropdownPopup",
            Child = dropdownFrame,
            PlacementTarget = SaveGlyphButton,
            Placement = PlacementMode.Bottom,
        };

        // A Popup in a panel takes no layout space and shows its child in its own window, so
        // adding it beside the button changes nothing in the grid's size.
        SaveButtonArea = WithChildren(new Grid { Name = "SaveButtonArea" }, SaveGlyphButton, SaveDropdownPopup);
        SaveButtonArea.MouseEnter += SaveArea_MouseEnter;
        SaveButtonArea.MouseLeave += SaveArea_MouseLeave;
        return SaveButtonArea;
    }

    /// <summary>
    /// Stacks the tile strip, the panel area and the status bar in the three rows of MainBodyGrid,
    /// which itself fills row 1 of RootGrid under the title bar.
    /// </summary>
    private Grid BuildMainBody()
    {
        var figures = Caption("", 11, MutedText);
        // The three bound values fill the format in order; for example CurrentFps 60, RenderTimeMs
        // 4.2 and CpuPercent 12 give "60 fps  ·  4.2 ms a frame  ·  CPU 12%".
        var line = new MultiBinding { StringFormat = "{0} fps  ·  {1} ms a frame  ·  CPU {2}%" };
        line.Bindings.Add(new Binding("CurrentFps"));
        line.Bindings.Add(new Binding("RenderTimeMs"));
        line.Bindings.Add(new Binding("CpuPercent"));
        figures.SetBinding(TextBlock.TextProperty, line);
        StatusBar = new Border { Name = "StatusBar", Padding = new Thickness(12, 2, 12, 3), Child = figures };
        // Row 2 of MainBodyGrid is an Auto row, so collapsing this container gives its height to
        // the panel area's star row.
        StatusBarContainer = At(new Border
        {
            Name = "StatusBarContainer",
            Child = StatusBar,
            Background = TitleBackground,
            BorderBrush = DividerBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
        }, 2, 0);

        // Rows "Auto * Auto": the tile strip at row 0, the panel area taking all remaining height
        // at row 1, the status bar at row 2.
        MainBodyGrid = At(WithChildren(Layout(new Grid { Name = "MainBodyGrid" }, "Auto * Auto", ""),
            BuildTileStrip(),
            BuildPanelArea(),
            StatusBarContainer), 1, 0);
        return MainBodyGrid;
    }

    /// <summary>
    /// Tile strip: the label row, then the tiles (one per slot of the view model's Slots) beside
    /// the Add button, then the strip's own scroll bar. Drag feedback is handled at grid level.
    /// </summary>
    private Grid BuildTileStrip()
    {
        // Row 0, column 0 of TileStripGrid, at the fixed height _inputsRowH.
        TileStripLabelRow = At(WithChildren(new StackPanel { Name = "TileStripLabelRow", Orientation = Orientation.Horizontal, Height = _inputsRowH },
            Caption("INPUTS", 11, MutedText)), 0, 0);

        // TileRack is handed BuildTile, and its ItemsSource follows the view model's Slots
        // collection.
        var rack = new TileRack(BuildTile);
        rack.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Slots"));
        // Hidden, unlike Disabled, still lets the content be wider than the viewer and scroll; the
        // vertical bar is Disabled, so the tiles are measured to the viewer's height.
        TileScrollViewer = At(new ScrollViewer
        {
            Name = "TileScrollViewer",
            Content = rack,
            // The strip's own scroll bar below stands in for the viewer's.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        }, 1, 0);
        // This binding's source is Tile, not the DataContext, so the viewer's height follows RowH
        // there.
        Bind(TileScrollViewer, HeightProperty, "RowH", source: Tile);

        // Hidden rather than Collapsed keeps its 8 pixels in the Auto row 2, so the strip's height
        // does not change when scrolling becomes possible.
        TileStripScrollBar = At(new ScrollBar
        {
            Name = "TileStripScrollBar",
            Orientation = Orientation.Horizontal,
            Height = 8,
            Visibility = Visibility.Hidden,
        }, 2, 0);
        // The bar and the viewer follow each other: the viewer's extent sizes the bar, and a drag
        // on the bar moves the viewer.
        TileScrollViewer.ScrollChanged += (_, _) =>
        {
            // Worked case: tiles 1500 wide in a 1000-wide viewer give ScrollableWidth 500, so
            // Maximum is 500, ViewportSize 1000 makes the thumb two thirds of the track (1000 of
            // 1500), and a track click pages a whole view. ScrollChanged also fires on extent and
            // viewport changes, so resizing updates the bar too.
            TileStripScrollBar.Maximum = TileScrollViewer.ScrollableWidth;
            TileStripScrollBar.ViewportSize = TileScrollViewer.ViewportWidth;
            TileStripScrollBar.LargeChange = TileScrollViewer.ViewportWidth;
            TileStripScrollBar.Value = TileScrollViewer.HorizontalOffset;
            // With nothing to scroll (ScrollableWidth 0) the bar hides but keeps its space.
            TileStripScrollBar.Visibility = TileScrollViewer.ScrollableWidth > 0 ? Visibility.Visible : Visibility.Hidden;
        };
        // Scroll is raised by user input on the bar, not by the Value assignment in the lambda
        // above, so the two handlers do not feed each other.
        TileStripScrollBar.Scroll += (_, e) => TileScrollViewer.ScrollToHorizontalOffset(e.NewValue);

        // Column 1, beside the star column of tiles; top-aligned at a fixed 60 pixels.
        // BuildAddPopup later uses this button as its placement target.
        AddButton = At(CreateButton("AddButton", AddButton_Click, "+ Add input"), 1, 1);
        AddButton.VerticalAlignment = VerticalAlignment.Top;
        AddButton.Height = 60;
        AddButton.Margin = new Thickness(6, 0, 0, 0);
        // Column 2, with the same size and spacing as AddButton, visible only while IsTrialAtCap
        // is True.
        TrialLockedTile = At(ShowWhen(CreateButton("TrialLockedTile", TrialLockedTile_Click, "🔒 See plans"), "IsTrialAtCap", "True"), 1, 2);
        TrialLockedTile.VerticalAlignment = VerticalAlignment.Top;
        TrialLockedTile.Height = 60;
        TrialLockedTile.Margin = new Thickness(6, 0, 0, 0);
        // Row 0, column 1, at the right. The transparent background makes the whole box
        // hit-testable, so the tooltip shows over its full area and not only over the glyph's
        // strokes.
        MediaTypesInfoGlyph = At(new Border
        {
            Name = "MediaTypesInfoGlyph",
            Child = Caption("ⓘ", 12, MutedText),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = "Images, videos, audio, PowerPoint and PDF files, image folders, colours, web pages and cameras.\n" +
                      "Drop files here, or use Add input.",
        }, 0, 1);
        // Its Margin.Left is set in TileStripGrid coordinates by Tile_DragOver, so it sits at the
        // strip's left edge and never takes the drag itself.
        DragDropIndicator = At(new Rectangle
        {
            Name = "DragDropIndicator",
            Width = 3,
            Fill = PreviewGreen,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        }, 1, 0);

        // Rows "Auto Auto Auto" and columns "* Auto Auto". The background makes empty parts of the
        // strip hit-testable, so drags over gaps still raise DragOver and Drop; DragDropIndicator
        // is added last, so it draws above the tiles.
        TileStripGrid = At(WithChildren(Layout(new Grid
            {
                Name = "TileStripGrid",
                Background = WindowBackground,
                Margin = new Thickness(10, 4, 10, 0),
            }, "Auto Auto Auto", "* Auto Auto"),
            TileStripLabelRow,
            TileStripScrollBar,
            TileScrollViewer,
            AddButton,
            TrialLockedTile,
            MediaTypesInfoGlyph,
            DragDropIndicator), 0, 0);
        // DragLeave is wired as well, since a drag that leaves the strip without dropping raises
        // neither DragOver nor Drop afterwards.
        TileStripGrid.DragOver += TileStrip_DragOver;
        TileStripGrid.Drop += TileStrip_Drop;
        TileStripGrid.DragLeave += TileStrip_DragLeave;
        return TileStripGrid;
    }

    /// <summary>
    /// The panel area stretches over the window's width, because ApplyPanelSizes sizes the panels
    /// from its width and height; the two columns sit in its middle with equal gutters.
    /// </summary>
    private Grid BuildPanelArea()
    {
        // Columns "* Auto Auto *": preview in column 1, display in column 2, and the two star
        // columns split the spare width equally. The area fills row 1 of MainBodyGrid.
        PanelArea = At(WithChildren(Layout(new Grid { Name = "PanelArea", Margin = new Thickness(0, 6, 0, 4) }, "", "* Auto Auto *"),
            At(BuildPreviewColumn(), 0, 1),
            At(BuildDisplayColumn(), 0, 2)), 1, 0);
        PanelArea.SizeChanged += PanelArea_SizeChanged;
        return PanelArea;
    }

    /// <summary>
    /// Builds the preview side: the PREVIEW badge, the green-bordered panel with its header and
    /// body, the control bar hanging below it, and to its right the transition panel with the take
    /// button, auto-play toggle and transition chips.
    /// </summary>
    private Grid BuildPreviewColumn()
    {
        PreviewRenameBtn = CreateButton("PreviewRenameBtn", PreviewRenameBtn_Click, "✎");
        // The header gets the "PreviewSlot" path and the rename button; the display header is
        // built the same way with "LiveSlot".
        PreviewHeaderGrid = PanelHeader("PreviewHeaderGrid", "PreviewSlot", PreviewRenameBtn);

        // Stretching the content lets whatever PreviewContent holds fill the body rather than keep
        // its own size.
        PreviewContentControl = new ContentControl
        {
            Name = "PreviewContentControl",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // ContentProperty here is the inherited ContentControl.ContentProperty, so it is the same
        // dependency property used on any ContentControl.
        Bind(PreviewContentControl, ContentProperty, "PreviewContent");
        PreviewTimerOverlay = TimerOverlay("PreviewTimerOverlay", "PreviewSlot");
        PreviewSpeakerNotesOverlay = SpeakerNotesOverlay("PreviewSpeakerNotesOverlay", "PreviewSlot");
        PreviewExpandBtn = ExpandButton("PreviewExpandBtn", "PreviewSlot");
        // Press, move and release are caught in the tunnelling phase on the expand button;
        // LostMouseCapture is wired too, so a press that ends without a button-up still reaches a
        // handler.
        PreviewExpandBtn.PreviewMouseLeftButtonDown += PreviewExpandBtn_MouseDown;
        PreviewExpandBtn.PreviewMouseMove += PreviewExpandBtn_MouseMove;
        PreviewExpandBtn.PreviewMouseLeftButtonUp += PreviewExpandBtn_MouseUp;
        PreviewExpandBtn.LostMouseCapture += PreviewExpandBtn_LostMouseCapture;
        // Child order sets drawing order: content at the bottom, the timer and notes overlays
        // above it, and the canvas with the expand button on top.
        PreviewBody = WithChildren(PanelBody("PreviewBody"),
            PreviewContentControl,
            PreviewTimerOverlay,
            PreviewSpeakerNotesOverlay,
            // The expand button is placed by Canvas.Left/Top, so it sits on a canvas over the body.
            WithChildren(new Canvas(), PreviewExpandBtn));
        // A tunnelling handler, so it runs for a press anywhere in the body before the content's
        // own controls handle it.
        PreviewBody.PreviewMouseLeftButtonDown += PreviewBody_MouseDown;

        // The control bar hangs under the panel border, outside it, as the layout pass expects.
        PreviewControlBar = new Border
        {
            Name = "PreviewControlBar",
            Child = BuildPreviewControlStack(),
            Background = PanelBackground,
            BorderBrush = DividerBrush,
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(4, 0, 4, 0),
        };

        // Two rows "Auto Auto": the header then the body. A 1.5-pixel green border on all four
        // sides, centred in its column.
        PreviewPanelBorder = new Border
        {
            Name = "PreviewPanelBorder",
            Child = WithChildren(Layout(new Grid(), "Auto Auto", ""), PreviewHeaderGrid, At(PreviewBody, 1, 0)),
            Background = PanelBackground,
            BorderBrush = PreviewGreen,
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Drops onto the preview panel itself are handled here, apart from the tile strip's and
        // the program panel's drop handlers.
        PreviewPanelBorder.DragOver += PreviewPanel_DragOver;
        PreviewPanelBorder.Drop += PreviewPanel_Drop;

        PreviewBadge = WithChildren(new StackPanel { Name = "PreviewBadge", Orientation = Orientation.Horizontal, Height = _badgeRowH },
            Caption("PREVIEW", 11, PreviewGreen));
        PreviewBadge.Margin = new Thickness(6, 0, 0, 0);
        // Top to bottom: badge, panel border, then control bar.
        PreviewPanelGroup = WithChildren(new StackPanel { Name = "PreviewPanelGroup" }, PreviewBadge, PreviewPanelBorder, PreviewControlBar);

        AutoPlayToggle = new ToggleButton
        {
            Name = "AutoPlayToggle",
            Content = "Auto-play",
            ToolTip = "Start video and audio as they are switched to program",
            Margin = new Thickness(8, 0, 8, 10),
        };
        // Two-way, so checking the toggle writes IsAutoPlayOnSwitch and view-model changes move
        // the toggle.
        Bind(AutoPlayToggle, ToggleButton.IsCheckedProperty, "IsAutoPlayOnSwitch", BindingMode.TwoWay);
        // The switch pill must stay the first Border child: the start-up fly-in lands on it.
        TransitionPanel = At(WithChildren(new StackPanel { Name = "TransitionPanel", VerticalAlignment = VerticalAlignment.Center },
            BuildSwitchPill(),
            AutoPlayToggle,
            BuildTransitionChips()), 0, 1);

        // Columns "Auto 110": the panel group, then a fixed 110-pixel column for the transition
        // panel, which therefore sits between the preview panel and the display column.
        PreviewColumnGrid = WithChildren(Layout(new Grid { Name = "PreviewColumnGrid", VerticalAlignment = VerticalAlignment.Top }, "", "Auto 110"),
            PreviewPanelGroup,
            TransitionPanel);
        return PreviewColumnGrid;
    }

    /// <summary>
    /// The take button: preview (green, left) goes to program (orange, right). The same switch
    /// runs from the hotkey and from dropping the preview tile on program.
    /// </summary>
    private Border BuildSwitchPill()
    {
        // Two equal star columns, one arrow centred in each, so the arrows line up with the two
        // colour halves of the border.
        var halves = WithChildren(Layout(new Grid(), "", "* *"),
            At(Caption("◀", 14), 0, 0), At(Caption("▶", 14), 0, 1));
        // Each child is cast to TextBlock, which holds because both children come from Caption.
        foreach (TextBlock arrow in halves.Children)
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
        // The button is transparent with no border, so the border's two-tone fill shows through;
        // stretching its content makes the halves span the full width.
        var take = Cmd(new Button
        {
            Content = halves,
            ToolTip = "Switch preview to program",
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Focusable = false,
        }, "SwitchMediaCommand");
        // Both stops sit at offset 0.5, so there is no blend: left of the midpoint is solid
        // PreviewGreen, right of it solid LiveOrange.
        var twoTone = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        twoTone.GradientStops.Add(new GradientStop(PreviewGreen.Color, 0.5));
        twoTone.GradientStops.Add(new GradientStop(LiveOrange.Color, 0.5));
        return new Border
        {
            Background = twoTone,
            CornerRadius = new CornerRadius(6),
            Height = 34,
            Margin = new Thickness(8, 0, 8, 10),
            Child = take,
        };
    }

    /// <summary>
    /// The switch-transition style chips, shown while switch transitions are on in Settings. The
    /// chip style carries the setter the generated connector adds (connection 74): pressing the
    /// chip that is already checked turns the transition off.
    /// </summary>
    private StackPanel BuildTransitionChips()
    {
        // Connect must run before any chip takes this style: a style is sealed once it is in use
        // and then can no longer gain setters.
        var chipStyle = new Style(typeof(RadioButton));
        ((IStyleConnector)this).Connect(74, chipStyle);

        // Each chip shares one GroupName, so checking one unchecks the other; its IsChecked is
        // two-way bound to SelectedSwitchTransitionStyle with the enum's name as match, for
        // example "Fade" for SwitchTransitionStyle.Fade.
        RadioButton Chip(string text, SwitchTransitionStyle style)
        {
            var chip = new RadioButton
            {
                Content = text,
                GroupName = "SwitchTransitionStyle",
                Style = chipStyle,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 2, 0, 2),
            };
            return Bind(chip, ToggleButton.IsCheckedProperty, "SelectedSwitchTransitionStyle", BindingMode.TwoWay,
                match: style.ToString());
        }

        var chips = WithChildren(new StackPanel { Margin = new Thickness(12, 0, 8, 0) },
            Caption("Transition", 11, MutedText),
            Chip("Fade", SwitchTransitionStyle.Fade),
            Chip("Random", SwitchTransitionStyle.Random));
        // The whole chip group, caption included, shows only while SwitchTransitionsEnabled is
        // True.
        return ShowWhen(chips, "SwitchTransitionsEnabled", "True");
    }

    private Grid BuildPreviewControlStack()
    {
        // Two Auto buttons share PreviewAutoAdvanceBtn_Click; one is placed in the slide group and
        // one in the folder group of the playback row.
        PreviewSlideAutoAdvanceBtn = CreateButton("PreviewSlideAutoAdvanceBtn", PreviewAutoAdvanceBtn_Click, "Auto");
        PreviewFolderAutoAdvanceBtn = CreateButton("PreviewFolderAutoAdvanceBtn", PreviewAutoAdvanceBtn_Click, "Auto");
        PreviewFolderVideoScrubber = Scrubber("PreviewFolderVideoScrubber", "PreviewSlot");
        AttachPreviewScrubberHandlers(PreviewFolderVideoScrubber);
        PreviewScrubber = Scrubber("PreviewScrubber", "PreviewSlot");
        // Both preview scrubbers get the same drag and mouse handlers through
        // AttachPreviewScrubberHandlers.
        AttachPreviewScrubberHandlers(PreviewScrubber);

        // The row holds three groups of unnamed restart, prev and next buttons that share the same
        // three handlers. They can be reached only by position in Children, so inserting a child
        // shifts every later index. Each group shows for its kind of input: slides, an image
        // folder, then video and audio.
        PreviewPlaybackRow = WithChildren(Layout(new Grid { Name = "PreviewPlaybackRow" }, "", "Auto Auto Auto * Auto"),
            At(ShowWhen(CreateButton(null, PreviewRestartBtn_Click, "⟲"), "PreviewSlot.Type", SlideTypes), 0, 0),
            At(ShowWhen(PreviewSlideAutoAdvanceBtn, "PreviewSlot.Type", SlideTypes), 0, 1),
            At(ShowWhen(CreateButton(null, PreviewPrevBtn_Click, "◀"), "PreviewSlot.Type", SlideTypes), 0, 2),
            At(ShowWhen(CreateButton(null, PreviewNextBtn_Click, "▶"), "PreviewSlot.Type", SlideTypes), 0, 4),
            At(ShowWhen(CreateButton(null, PreviewRestartBtn_Click, "⟲"), "PreviewSlot.Type", FolderTypes), 0, 0),
            At(ShowWhen(PreviewFolderAutoAdvanceBtn, "PreviewSlot.Type", FolderTypes), 0, 1),
            At(ShowWhen(PreviewFolderVideoScrubber, "PreviewSlot.IsFolderVideoItem", "True"), 0, 3),
            At(ShowWhen(CreateButton(null, PreviewPrevBtn_Click, "◀"), "PreviewSlot.Type", FolderTypes), 0, 2),
            At(ShowWhen(CreateButton(null, PreviewNextBtn_Click, "▶"), "PreviewSlot.Type", FolderTypes), 0, 4),
            At(ShowWhen(CreateButton(null, PreviewRestartBtn_Click, "⟲"), "PreviewSlot.Type", MediaTypes), 0, 0),
            At(ShowWhen(PreviewScrubber, "PreviewSlot.Type", MediaTypes), 0, 3));
        // Both Auto buttons take their opacity from PreviewSlot.IsAutoAdvancing through Bind's
        // "True" match.
        Bind(PreviewSlideAutoAdvanceBtn, OpacityProperty, "PreviewSlot.IsAutoAdvancing", match: "True");
        Bind(PreviewFolderAutoAdvanceBtn, OpacityProperty, "PreviewSlot.IsAutoAdvancing", match: "True");

        // The web, loop, audio and timer buttons run view-model commands on the preview slot.
        PreviewWebBackBtn = Cmd(CreateButton("PreviewWebBackBtn", null, "←"), "WebGoBackPreviewCommand");
        PreviewWebForwardBtn = Cmd(CreateButton("PreviewWebForwardBtn", null, "→"), "WebGoForwardPreviewCommand");
        PreviewWebRefreshBtn = Cmd(CreateButton("PreviewWebRefreshBtn", null, "⟳"), "WebReloadPreviewCommand");
        // Back and forward enable from view-model properties named for the preview slot, while the
        // zoom buttons below read their state from properties on PreviewSlot itself.
        Bind(PreviewWebBackBtn, IsEnabledProperty, "PreviewSlotCanGoBack");
        Bind(PreviewWebForwardBtn, IsEnabledProperty, "PreviewSlotCanGoForward");
        // The zoom buttons are unnamed locals; their commands are shared with the display side and
        // take the PreviewSlot.SlotIndex path to tell the slots apart.
        var previewZoomOut = Cmd(CreateButton(null, null, "−"), "WebViewZoomOutCommand", "PreviewSlot.SlotIndex");
        var previewZoomIn = Cmd(CreateButton(null, null, "+"), "WebViewZoomInCommand", "PreviewSlot.SlotIndex");
        Bind(previewZoomOut, IsEnabledProperty, "PreviewSlot.CanWebViewZoomOut");
        Bind(previewZoomIn, IsEnabledProperty, "PreviewSlot.CanWebViewZoomIn");

        PreviewUrlBar = new TextBox { Name = "PreviewUrlBar", VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 0, 2) };
        // Two-way but written back only on request, so typing never changes the slot's address;
        // Enter navigates and the browser reports the new address.
        PreviewUrlBar.SetBinding(TextBox.TextProperty,
            new Binding("PreviewSlot.WebViewUrl") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
        // PreviewMouseLeftButtonDown is a tunnelling event, so its handler runs before the
        // TextBox's own click handling.
        PreviewUrlBar.GotFocus += PreviewUrlBar_GotFocus;
        PreviewUrlBar.LostFocus += PreviewUrlBar_LostFocus;
        PreviewUrlBar.KeyDown += PreviewUrlBar_KeyDown;
        PreviewUrlBar.PreviewMouseLeftButtonDown += PreviewUrlBar_PreviewMouseLeftButtonDown;

        // Loop and audio run shared commands with PreviewSlot.SlotIndex; their opacity follows
        // LoopEnabled and AudioEnabled.
        PreviewLoopBtn = Cmd(CreateButton("PreviewLoopBtn", null, "Loop"), "ToggleLoopCommand", "PreviewSlot.SlotIndex");
        Bind(PreviewLoopBtn, OpacityProperty, "PreviewSlot.LoopEnabled", match: "True");
        PreviewAudioBtn = Cmd(CreateButton("PreviewAudioBtn", null, "🔊"), "ToggleAudioCommand", "PreviewSlot.SlotIndex");
        Bind(PreviewAudioBtn, OpacityProperty, "PreviewSlot.AudioEnabled", match: "True");

        // Range 0 to 1, starting at 1. It has no binding, so its position changes only through the
        // user or code setting Value, and each change runs PreviewVolumeSlider_ValueChanged.
        PreviewVolumeSlider = new Slider { Name = "PreviewVolumeSlider", Minimum = 0, Maximum = 1, Value = 1, Width = 70, VerticalAlignment = VerticalAlignment.Center };
        PreviewVolumeSlider.ValueChanged += PreviewVolumeSlider_ValueChanged;

        // This timer box is local and kept in no field, so after construction it can be reached
        // only through PreviewControlStack.Children or the sender in its handlers. GotFocus is
        // shared with the display timer box, while KeyDown and LostFocus are specific to the
        // preview. It holds the preview slot's auto-advance seconds.
        var timerTextBox = new TextBox { Width = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2), ToolTip = "Seconds per slide when auto-advancing" };
        // TextBox.Text binds two-way by default and updates on LostFocus, so typed seconds reach
        // PreviewSlot.AutoAdvanceSeconds when focus leaves the box; text the property cannot be
        // converted from is not written to the source.
        timerTextBox.SetBinding(TextBox.TextProperty, new Binding("PreviewSlot.AutoAdvanceSeconds"));
        timerTextBox.GotFocus += TimerTextBox_GotFocus;
        timerTextBox.KeyDown += PreviewTimerTextBox_KeyDown;
        timerTextBox.LostFocus += PreviewTimerTextBox_LostFocus;

        // Play/pause for the timer shows only while PreviewSlot.TimerEnabled is True; the timer
        // dialog button is always shown.
        PreviewTimerPlayPauseBtn = Cmd(CreateButton("PreviewTimerPlayPauseBtn", null, "⏯"), "ToggleTimerPlayPausePreviewCommand");
        PreviewTimerBtn = Cmd(CreateButton("PreviewTimerBtn", null, "⏱"), "OpenTimerDialogPreviewCommand");
        PreviewTimerBtn.ToolTip = "Timer and speaker notes";
        // Unlike its display twin, which runs a command, the preview background button uses a
        // Click handler.
        PreviewBackgroundBtn = CreateButton("PreviewBackgroundBtn", PreviewBackgroundBtn_Click, "🖼");
        PreviewBackgroundBtn.ToolTip = "Set as desktop background";
        PreviewSettingsBtn = CreateButton("PreviewSettingsBtn", PreviewSettingsBtn_Click, "⚙");

        // Three fixed-height rows, so the bar keeps its height whichever controls the input shows:
        // playback, then the web address, then the settings.
        PreviewControlStack = WithChildren(Layout(new Grid { Name = "PreviewControlStack" }, "28 28 28", "Auto Auto Auto * Auto Auto Auto Auto"),
            At(PreviewPlaybackRow, 0, 0, 8),
            At(ShowWhen(PreviewWebBackBtn, "PreviewSlot.Type", "WebView"), 1, 0),
            At(ShowWhen(PreviewWebForwardBtn, "PreviewSlot.Type", "WebView"), 1, 1),
            At(ShowWhen(PreviewWebRefreshBtn, "PreviewSlot.Type", "WebView"), 1, 2),
            At(ShowWhen(PreviewUrlBar, "PreviewSlot.Type", "WebView"), 1, 3, 3),
            At(ShowWhen(previewZoomOut, "PreviewSlot.Type", "WebView"), 1, 6),
            At(ShowWhen(previewZoomIn, "PreviewSlot.Type", "WebView"), 1, 7),
            At(ShowWhen(PreviewLoopBtn, "PreviewSlot.Type", LoopTypes), 2, 0),
            At(ShowWhen(PreviewAudioBtn, "PreviewSlot.Type", AudioTypes), 2, 1),
            At(ShowWhen(PreviewVolumeSlider, "PreviewSlot.Type", AudioTypes), 2, 2),
            At(ShowWhen(timerTextBox, "PreviewSlot.Type", SteppedTypes), 2, 3),
            At(ShowWhen(PreviewTimerPlayPauseBtn, "PreviewSlot.TimerEnabled", "True"), 2, 4),
            At(PreviewTimerBtn, 2, 5),
            At(PreviewBackgroundBtn, 2, 6),
            At(PreviewSettingsBtn, 2, 7));
        // Unlike the display stack, whose rows are separate grids, this stack shares one set of
        // columns across all three rows.
        return PreviewControlStack;
    }

    /// <summary>
    /// Display column, mirroring the preview column plus a transition cover host and an outline
    /// path drawn over the panel and its control bar.
    /// </summary>
    private Grid BuildDisplayColumn()
    {
        DisplayRenameBtn = CreateButton("DisplayRenameBtn", DisplayRenameBtn_Click, "✎");
        DisplayHeaderGrid = PanelHeader("DisplayHeaderGrid", "LiveSlot", DisplayRenameBtn);

        ProgramContentControl = new ContentControl
        {
            Name = "ProgramContentControl",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        Bind(ProgramContentControl, ContentProperty, "ProgramContent");
        // No hit testing, so pointer presses pass through to the program content beneath.
        ProgramTransitionCoverHost = new Grid { Name = "ProgramTransitionCoverHost", IsHitTestVisible = false };
        DisplayTimerOverlay = TimerOverlay("DisplayTimerOverlay", "LiveSlot");
        DisplaySpeakerNotesOverlay = SpeakerNotesOverlay("DisplaySpeakerNotesOverlay", "LiveSlot");
        ExpandBtn = ExpandButton("ExpandBtn", "LiveSlot");
        ExpandBtn.PreviewMouseLeftButtonDown += ExpandBtn_MouseDown;
        ExpandBtn.PreviewMouseMove += ExpandBtn_MouseMove;
        ExpandBtn.PreviewMouseLeftButtonUp += ExpandBtn_MouseUp;
        ExpandBtn.LostMouseCapture += ExpandBtn_LostMouseCapture;
        // Drawing order: program content, then the transition cover host, then the timer and notes
        // overlays, then the canvas holding ExpandBtn on top.
        ProgramBody = WithChildren(PanelBody("ProgramBody"),
            ProgramContentControl,
            ProgramTransitionCoverHost,
            DisplayTimerOverlay,
            DisplaySpeakerNotesOverlay,
            WithChildren(new Canvas(), ExpandBtn));
        ProgramBody.PreviewMouseLeftButtonDown += ProgramBody_MouseDown;

        // No background or border of its own; DisplayControlBarFrame provides both.
        DisplayControlBar = new Border { Name = "DisplayControlBar", Child = BuildDisplayControlStack(), Padding = new Thickness(4, 2, 4, 2) };
        // The frame is as wide as the display unit, so it can be wider than the live panel above
        // it; UpdateDisplayFrameOutline then traces both with one outline.
        DisplayControlBarFrame = new Border
        {
            Name = "DisplayControlBarFrame",
            Child = DisplayControlBar,
            Background = PanelBackground,
            BorderBrush = LiveOrange,
            BorderThickness = new Thickness(1.5, 0, 1.5, 1.5),
            Margin = new Thickness(4, 0, 4, 0),
        };

        // Its bottom border is 0 and the frame's top border is 0, so stacked together they read as
        // one orange box with no line between the panel and its bar.
        DisplayPanelBorder = new Border
        {
            Name = "DisplayPanelBorder",
            Child = WithChildren(Layout(new Grid(), "Auto Auto", ""), DisplayHeaderGrid, At(ProgramBody, 1, 0)),
            Background = PanelBackground,
            BorderBrush = LiveOrange,
            BorderThickness = new Thickness(1.5, 1.5, 1.5, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        DisplayPanelBorder.DragOver += DisplayPanel_DragOver;
        DisplayPanelBorder.Drop += DisplayPanel_Drop;

        // Left and top aligned so it keeps its geometry's own size and position instead of
        // stretching; collapsed and not hit-testable until the outline is drawn.
        DisplayFrameOutline = new Path
        {
            Name = "DisplayFrameOutline",
            Stroke = LiveOrange,
            StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // The outline is added after the panel and its bar, so it draws on top of both.
        DisplayFrameHost = WithChildren(new Grid { Name = "DisplayFrameHost" },
            WithChildren(new StackPanel(), DisplayPanelBorder, DisplayControlBarFrame),
            DisplayFrameOutline);

        DisplayBadge = WithChildren(new StackPanel { Name = "DisplayBadge", Orientation = Orientation.Horizontal, Height = _badgeRowH },
            Caption("PROGRAM", 11, LiveOrange));
        DisplayBadge.Margin = new Thickness(6, 0, 0, 0);
        // Top to bottom: the badge, then the panel-and-bar host.
        DisplayPanelUnit = WithChildren(new StackPanel { Name = "DisplayPanelUnit" }, DisplayBadge, DisplayFrameHost);

        // The FTB, Display and ECO toggles take no keyboard focus, so a stray Enter or Space never
        // flips them again.
        FtbButton = new ToggleButton { Name = "FtbButton", Content = "FTB", ToolTip = "Fade to black", Padding = new Thickness(10, 3, 10, 3), Focusable = false };
        // Two-way to IsFtbActive; it has no At call, so it sits in row 0, column 0 of
        // DisplayControlsRow.
        Bind(FtbButton, ToggleButton.IsCheckedProperty, "IsFtbActive", BindingMode.TwoWay);
        // The toggle writes the requested state first, then the command shows the audience display
        // or refuses and sets the state back.
        var displayToggle = Cmd(new ToggleButton
        {
            Content = "Display",
            ToolTip = "Show program on the audience display",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 0, 0, 0),
            Focusable = false,
        }, "ToggleDisplayCommand");
        Bind(displayToggle, ToggleButton.IsCheckedProperty, "IsDisplayActive", BindingMode.TwoWay);
        // Eco turns the real audio levels off; Settings can hide the button.
        var ecoToggle = ShowWhen(new ToggleButton
        {
            Content = "ECO",
            ToolTip = "Eco mode: no real audio levels",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 0, 0, 0),
            Focusable = false,
        }, "HideEcoButton", "False");
        // The ECO toggle shows only while HideEcoButton is False, and is two-way bound to
        // IsEcoMode.
        Bind(ecoToggle, ToggleButton.IsCheckedProperty, "IsEcoMode", BindingMode.TwoWay);
        // TextBlock has no Click, so the link runs its handler on MouseLeftButtonDown.
        BugReportLink = Link("BugReportLink", "Report a bug");
        BugReportLink.MouseLeftButtonDown += BugReportLink_Click;
        // Starts with the text "Hide status bar"; its handler is wired the same way as the
        // bug-report link.
        StatusBarToggleLink = Link("StatusBarToggleLink", "Hide status bar");
        StatusBarToggleLink.Margin = new Thickness(12, 0, 0, 0);
        StatusBarToggleLink.MouseLeftButtonDown += StatusBarToggleLink_Click;
        // Columns "Auto Auto Auto * Auto Auto": the three toggles at the left, an empty star
        // column 3 pushing the two links to the right. The row is row 1 of DisplayColumnGrid.
        DisplayControlsRow = At(WithChildren(Layout(new Grid { Name = "DisplayControlsRow", Margin = new Thickness(4, 6, 4, 0) }, "", "Auto Auto Auto * Auto Auto"),
            FtbButton,
            At(displayToggle, 0, 1),
            At(ecoToggle, 0, 2),
            At(BugReportLink, 0, 4),
            At(StatusBarToggleLink, 0, 5)), 1, 0);

        // Two Auto rows: the display unit, then the controls row.
        DisplayColumnGrid = WithChildren(Layout(new Grid { Name = "DisplayColumnGrid", VerticalAlignment = VerticalAlignment.Top }, "Auto Auto", ""),
            DisplayPanelUnit,
            DisplayControlsRow);
        return DisplayColumnGrid;
    }

    private Grid BuildDisplayControlStack()
    {
        // The display buttons run view-model commands on the live slot; only DisplaySettingsBtn
        // has a Click handler.
        DisplayRestartBtn = Cmd(CreateButton("DisplayRestartBtn", null, "⟲"), "RestartSlideCommand", "LiveSlot.SlotIndex");
        // The display Auto buttons both run ToggleAutoAdvanceCommand on LiveSlot.SlotIndex,
        // whereas their preview twins share one Click handler.
        DisplaySlideAutoAdvanceBtn = Cmd(CreateButton("DisplaySlideAutoAdvanceBtn", null, "Auto"), "ToggleAutoAdvanceCommand", "LiveSlot.SlotIndex");
        Bind(DisplaySlideAutoAdvanceBtn, OpacityProperty, "LiveSlot.IsAutoAdvancing", match: "True");
        DisplayPrevBtn = Cmd(CreateButton("DisplayPrevBtn", null, "◀"), "PrevSlideCommand", "LiveSlot.SlotIndex");
        DisplaySlideCounter = Bind(Caption("", 11), TextBlock.TextProperty, "LiveSlot.SlideCounterText");
        DisplaySlideCounter.Name = "DisplaySlideCounter";
        DisplayNextBtn = Cmd(CreateButton("DisplayNextBtn", null, "▶"), "NextSlideCommand", "LiveSlot.SlotIndex");
        DisplayFolderAutoAdvanceBtn = Cmd(CreateButton("DisplayFolderAutoAdvanceBtn", null, "Auto"), "ToggleAutoAdvanceCommand", "LiveSlot.SlotIndex");
        Bind(DisplayFolderAutoAdvanceBtn, OpacityProperty, "LiveSlot.IsAutoAdvancing", match: "True");
        DisplayFolderVideoScrubber = Scrubber("DisplayFolderVideoScrubber", "LiveSlot");
        // It shares column 3 with DisplayImageCounter, which is also shown for folder inputs; the
        // 84-pixel left margin offsets it within that column.
        DisplayFolderVideoScrubber.Margin = new Thickness(84, 0, 4, 0);
        AttachDisplayScrubberHandlers(DisplayFolderVideoScrubber);
        DisplayImageCounter = Bind(Caption("", 11), TextBlock.TextProperty, "LiveSlot.SlideCounterText");
        DisplayImageCounter.Name = "DisplayImageCounter";
        DisplayPlayPauseBtn = Cmd(CreateButton("DisplayPlayPauseBtn", null, "⏯"), "TogglePlayPauseCommand", "LiveSlot.SlotIndex");
        DisplayScrubber = Scrubber("DisplayScrubber", "LiveSlot");
        AttachDisplayScrubberHandlers(DisplayScrubber);

        // Restart shows for every input that steps or plays; the other controls for their kind.
        DisplayPlaybackRow = WithChildren(Layout(new Grid { Name = "DisplayPlaybackRow" }, "", "Auto Auto Auto * Auto Auto"),
            At(ShowWhen(DisplayRestartBtn, "LiveSlot.Type", LoopTypes), 0, 0),
            At(ShowWhen(DisplaySlideAutoAdvanceBtn, "LiveSlot.Type", SlideTypes), 0, 1),
            At(ShowWhen(DisplayPrevBtn, "LiveSlot.Type", SteppedTypes), 0, 2),
            At(ShowWhen(DisplaySlideCounter, "LiveSlot.Type", SlideTypes), 0, 3),
            At(ShowWhen(DisplayNextBtn, "LiveSlot.Type", SteppedTypes), 0, 4),
            At(ShowWhen(DisplayFolderAutoAdvanceBtn, "LiveSlot.Type", FolderTypes), 0, 1),
            At(ShowWhen(DisplayFolderVideoScrubber, "LiveSlot.IsFolderVideoItem", "True"), 0, 3),
            At(ShowWhen(DisplayImageCounter, "LiveSlot.Type", FolderTypes), 0, 3),
            At(ShowWhen(DisplayPlayPauseBtn, "LiveSlot.Type", MediaTypes), 0, 5),
            At(ShowWhen(DisplayScrubber, "LiveSlot.Type", MediaTypes), 0, 3));
        // Both counters get the same 6-pixel side margins.
        foreach (var counter in new[] { DisplaySlideCounter, DisplayImageCounter })
            counter.Margin = new Thickness(6, 0, 6, 0);

        // The display web commands take no slot path; the slot is implied by the command.
        DisplayWebBackBtn = Cmd(CreateButton("DisplayWebBackBtn", null, "←"), "WebGoBackCommand");
        DisplayWebForwardBtn = Cmd(CreateButton("DisplayWebForwardBtn", null, "→"), "WebGoForwardCommand");
        DisplayWebRefreshBtn = Cmd(CreateButton("DisplayWebRefreshBtn", null, "⟳"), "WebReloadCommand");
        Bind(DisplayWebBackBtn, IsEnabledProperty, "LiveSlotCanGoBack");
        Bind(DisplayWebForwardBtn, IsEnabledProperty, "LiveSlotCanGoForward");
        var displayZoomOut = Cmd(CreateButton(null, null, "−"), "WebViewZoomOutCommand", "LiveSlot.SlotIndex");
        var displayZoomIn = Cmd(CreateButton(null, null, "+"), "WebViewZoomInCommand", "LiveSlot.SlotIndex");
        Bind(displayZoomOut, IsEnabledProperty, "LiveSlot.CanWebViewZoomOut");
        Bind(displayZoomIn, IsEnabledProperty, "LiveSlot.CanWebViewZoomIn");
        DisplayUrlBar = new TextBox { Name = "DisplayUrlBar", VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 0, 2) };
        DisplayUrlBar.SetBinding(TextBox.TextProperty,
            new Binding("LiveSlot.WebViewUrl") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
        DisplayUrlBar.GotFocus += DisplayUrlBar_GotFocus;
        DisplayUrlBar.LostFocus += DisplayUrlBar_LostFocus;
        DisplayUrlBar.KeyDown += DisplayUrlBar_KeyDown;
        DisplayUrlBar.PreviewMouseLeftButtonDown += DisplayUrlBar_PreviewMouseLeftButtonDown;
        // The whole row has one visibility binding: it shows only while LiveSlot.Type is WebView,
        // rather than each control having its own as on the preview side.
        DisplayUrlBarRow = ShowWhen(WithChildren(Layout(new Grid { Name = "DisplayUrlBarRow" }, "", "Auto Auto Auto * Auto Auto"),
            DisplayWebBackBtn,
            At(DisplayWebForwardBtn, 0, 1),
            At(DisplayWebRefreshBtn, 0, 2),
            At(DisplayUrlBar, 0, 3),
            At(displayZoomOut, 0, 4),
            At(displayZoomIn, 0, 5)), "LiveSlot.Type", "WebView");

        DisplayLoopBtn = Cmd(CreateButton("DisplayLoopBtn", null, "Loop"), "ToggleLoopCommand", "LiveSlot.SlotIndex");
        Bind(DisplayLoopBtn, OpacityProperty, "LiveSlot.LoopEnabled", match: "True");
        DisplayAudioBtn = Cmd(CreateButton("DisplayAudioBtn", null, "🔊"), "ToggleAudioCommand", "LiveSlot.SlotIndex");
        Bind(DisplayAudioBtn, OpacityProperty, "LiveSlot.AudioEnabled", match: "True");
        // Same range, start and lack of binding as PreviewVolumeSlider; changes run
        // DisplayVolumeSlider_ValueChanged.
        DisplayVolumeSlider = new Slider { Name = "DisplayVolumeSlider", Minimum = 0, Maximum = 1, Value = 1, Width = 70, VerticalAlignment = VerticalAlignment.Center };
        DisplayVolumeSlider.ValueChanged += DisplayVolumeSlider_ValueChanged;

        // A separate local timer box for the display side. It shares GotFocus with the preview box
        // but uses the display KeyDown and LostFocus handlers. It holds the live slot's
        // auto-advance seconds.
        var timerTextBox = new TextBox { Width = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2), ToolTip = "Seconds per slide when auto-advancing" };
        // Default two-way binding with a LostFocus update writes typed seconds to
        // LiveSlot.AutoAdvanceSeconds when the box loses focus.
        timerTextBox.SetBinding(TextBox.TextProperty, new Binding("LiveSlot.AutoAdvanceSeconds"));
        timerTextBox.GotFocus += TimerTextBox_GotFocus;
        timerTextBox.KeyDown += TimerTextBox_KeyDown;
        timerTextBox.LostFocus += TimerTextBox_LostFocus;

        DisplayTimerPlayPauseBtn = Cmd(CreateButton("DisplayTimerPlayPauseBtn", null, "⏯"), "ToggleTimerPlayPauseCommand");
        DisplayTimerBtn = Cmd(CreateButton("DisplayTimerBtn", null, "⏱"), "OpenTimerDialogCommand");
        DisplayTimerBtn.ToolTip = "Timer and speaker notes";
        // Runs OpenWallpaperDialogCommand with the LiveSlot path itself, not its SlotIndex.
        DisplayBackgroundBtn = Cmd(CreateButton("DisplayBackgroundBtn", null, "🖼"), "OpenWallpaperDialogCommand", "LiveSlot");
        DisplayBackgroundBtn.ToolTip = "Set as desktop background";
        DisplaySettingsBtn = CreateButton("DisplaySettingsBtn", DisplaySettingsBtn_Click, "⚙");
        // Eight columns as on the preview settings row; the loop button has no At call, so it
        // takes column 0, and the timer box sits left-aligned in the star column 3.
        DisplaySettingsRow = WithChildren(Layout(new Grid { Name = "DisplaySettingsRow" }, "", "Auto Auto Auto * Auto Auto Auto Auto"),
            ShowWhen(DisplayLoopBtn, "LiveSlot.Type", LoopTypes),
            At(ShowWhen(DisplayAudioBtn, "LiveSlot.Type", AudioTypes), 0, 1),
            At(ShowWhen(DisplayVolumeSlider, "LiveSlot.Type", AudioTypes), 0, 2),
            At(ShowWhen(timerTextBox, "LiveSlot.Type", SteppedTypes), 0, 3),
            At(ShowWhen(DisplayTimerPlayPauseBtn, "LiveSlot.TimerEnabled", "True"), 0, 4),
            At(DisplayTimerBtn, 0, 5),
            At(DisplayBackgroundBtn, 0, 6),
            At(DisplaySettingsBtn, 0, 7));

        // Fixed row heights keep the bar's height the same for every kind of input.
        DisplayControlStack = WithChildren(Layout(new Grid { Name = "DisplayControlStack" }, "28 28 28", ""),
            DisplayPlaybackRow,
            At(DisplayUrlBarRow, 1, 0),
            At(DisplaySettingsRow, 2, 0));
        return DisplayControlStack;
    }

    /// <summary>
    /// Builds the add menu: five unnamed buttons (file, image folder, colour, web page, camera),
    /// each with its own Click handler.
    /// </summary>
    private Popup BuildAddPopup()
    {
        // AddButton is already assigned here because InitializeComponent evaluates BuildMainBody
        // before BuildAddPopup in its argument list. StaysOpen false closes the popup on a click
        // outside it.
        AddPopup = new Popup
        {
            Name = "AddPopup",
            PlacementTarget = AddButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = PanelBackground,
                BorderBrush = DividerBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Child = WithChildren(new StackPanel { MinWidth = 150 },
                    CreateButton(null, PopupFile_Click, "File…"),
                    CreateButton(null, PopupFolder_Click, "Image folder…"),
                    CreateButton(null, PopupColour_Click, "Colour…"),
                    CreateButton(null, PopupWebBrowser_Click, "Web page"),
                    CreateButton(null, PopupCamera_Click, "Camera…")),
            },
        };
        return AddPopup;
    }

    private Popup BuildRenamePopup()
    {
        // A fixed 220-pixel box; Enter or other keys go to RenameBox_KeyDown and losing focus runs
        // RenameBox_LostFocus.
        RenameBox = new TextBox { Name = "RenameBox", Width = 220, Padding = new Thickness(4, 2, 4, 2) };
        RenameBox.KeyDown += RenameBox_KeyDown;
        RenameBox.LostFocus += RenameBox_LostFocus;
        RenamePopup = new Popup { Name = "RenamePopup", Child = RenameBox };
        return RenamePopup;
    }

    /// <summary>
    /// Builds every toast up front in one StackPanel. The order of the list below is the order they
    /// stack on screen. Every toast starts hidden; its Show method makes it visible.
    /// </summary>
    private ScrollViewer BuildToastScroller()
    {
        TrialLadderToastAction = CreateButton("TrialLadderToastAction", TrialLadderToastAction_Click, "See plans");
        TrialLadderToastClose = CreateButton("TrialLadderToastClose", TrialLadderToastClose_Click, "✕");
        // Header row with the title and close button, then the "See plans" action under it.
        TrialLadderToast = CreatePersistentToast("TrialLadderToast",
            ToastHeader(ToastText("You are on the free trial"), TrialLadderToastClose),
            TrialLadderToastAction);

        // No Data or Stroke brush is set here. The icon shares a 20×20 grid with the dot below,
        // whose ellipse spans 0 to 2 in each axis and is scaled by Stretch.Uniform to 7×7, a
        // factor of 3.5.
        LicenceToastIcon = new Path { Name = "LicenceToastIcon", StrokeThickness = 1.5, Stretch = Stretch.Uniform };
        // The urgent cards' dot: a small orange disc on the icon's top-right corner.
        LicenceToastIconDot = new Path { Name = "LicenceToastIconDot", Stretch = Stretch.Uniform, Width = 7, Height = 7,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Fill = LiveOrange, Data = new EllipseGeometry(new Point(1, 1), 1, 1) };
        LicenceToastTitle = ToastText("");
        LicenceToastTitle.Name = "LicenceToastTitle";
        LicenceToastBody = ToastText("");
        LicenceToastBody.Name = "LicenceToastBody";
        LicenceToastBody.Foreground = MutedText;
        // Starts with empty content; its text and LicenceToastTitle's and LicenceToastBody's are
        // all blank at build time.
        LicenceToastAction = CreateButton("LicenceToastAction", LicenceToastAction_Click, "");
        LicenceToastClose = CreateButton("LicenceToastClose", LicenceToastClose_Click, "✕");
        // The dot draws over the icon, in one glyph column beside the title.
        var licenceIcon = WithChildren(new Grid { Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0) },
            LicenceToastIcon,
            LicenceToastIconDot);
        // The header holds the icon grid and title side by side with the close button; body and
        // action follow underneath.
        LicenceToast = CreatePersistentToast("LicenceToast",
            ToastHeader(WithChildren(new StackPanel { Orientation = Orientation.Horizontal }, licenceIcon, LicenceToastTitle), LicenceToastClose),
            LicenceToastBody,
            LicenceToastAction);

        // The glyph path goes in a Viewbox, which scales it to the space WithGlyph gives.
        MonitorStateToastGlyph = ToastGlyphPath("MonitorStateToastGlyph");
        MonitorStateToastText = ToastText("");
        MonitorStateToastText.Name = "MonitorStateToastText";
        MonitorStateToastSubtext = ToastText("");
        MonitorStateToastSubtext.Name = "MonitorStateToastSubtext";
        MonitorStateToastSubtext.Foreground = MutedText;
        MonitorStateToast = CreatePersistentToast("MonitorStateToast",
            WithGlyph(new Viewbox { Child = MonitorStateToastGlyph },
                WithChildren(new StackPanel(), MonitorStateToastText, MonitorStateToastSubtext)));

        // Fill and stroke are two paths layered in one 24×24 grid, so one glyph can combine a
        // filled shape and a stroked outline; neither gets Data here.
        InfoToastGlyphFill = new Path { Name = "InfoToastGlyphFill" };
        InfoToastGlyphStroke = new Path { Name = "InfoToastGlyphStroke", StrokeThickness = 1.5 };
        // Both glyph paths are drawn in a 24-unit box, which the Viewbox scales into the column.
        InfoToastGlyph = new Viewbox
        {
            Name = "InfoToastGlyph",
            Child = WithChildren(new Grid { Width = 24, Height = 24 }, InfoToastGlyphFill, InfoToastGlyphStroke)
        };
        // Fits measures headlines with this block's font, a line height of 18 and wrapping.
        PresetToastTextBlock = ToastText("");
        PresetToastTextBlock.Name = "PresetToastTextBlock";
        PresetToastSubtext = ToastText("");
        PresetToastSubtext.Name = "PresetToastSubtext";
        PresetToastSubtext.Foreground = MutedText;
        // Null content leaves the button empty; left alignment keeps it only as wide as its
        // content.
        InfoToastActionBtn = CreateButton("InfoToastActionBtn", InfoToastActionBtn_Click, null);
        InfoToastActionBtn.HorizontalAlignment = HorizontalAlignment.Left;
        PresetSavedToast = CreatePersistentToast("PresetSavedToast",
            WithGlyph(InfoToastGlyph, WithChildren(new StackPanel(), PresetToastTextBlock, PresetToastSubtext, InfoToastActionBtn)));

        // A fixed-text card with no button; it closes only through the shared mouse-down handler
        // or code.
        AutoMuteToast = CreatePersistentToast("AutoMuteToast",
            ToastText("Preview audio muted"),
            ToastSubtext("The audience display is on, so only program is heard"));

        // The Background and BorderBrush bindings below come after CreatePersistentToast's own,
        // and a later SetBinding on the same property replaces the earlier one, so this card loses
        // the shared toast brushes.
        UnmuteDisplayToastBtn = CreateButton("UnmuteDisplayToastBtn", UnmuteDisplayToastBtn_Click, "Unmute");
        UnmuteDisplayToast = CreatePersistentToast("UnmuteDisplayToast", ToastText("Display is muted"), UnmuteDisplayToastBtn);
        // The display-mute card keeps its own colours, which the trigger panel tints with the rest.
        Bind(UnmuteDisplayToast, Border.BackgroundProperty, "DisplayMuteToastBackgroundBrush");
        Bind(UnmuteDisplayToast, Border.BorderBrushProperty, "DisplayMuteToastBorderBrush");

        SwitchToExtendBtn = CreateButton("SwitchToExtendBtn", SwitchToExtendBtn_Click, "Switch to Extend");
        // Text, subtext and the Switch to Extend button, stacked in that order.
        DuplicateModeToast = CreatePersistentToast("DuplicateModeToast",
            ToastText("Displays set to Duplicate"),
            ToastSubtext("The audience would see this window"),
            SwitchToExtendBtn);

        NoSecondaryToast = CreatePersistentToast("NoSecondaryToast",
            ToastText("No secondary monitor"),
            ToastSubtext("Connect the audience display to show program on it"));
        // A toast version of the loading message, separate from LoadingShowOverlay, which covers
        // the content area.
        LoadingShowToast = CreatePersistentToast("LoadingShowToast", ToastText("Loading show…"));

        CameraBlockedToastSubtext = ToastSubtext("");
        CameraBlockedToastSubtext.Name = "CameraBlockedToastSubtext";
        CameraBlockedToastAction = CreateButton("CameraBlockedToastAction", CameraBlockedToastAction_Click, "Open camera settings");
        CameraBlockedToastClose = CreateButton("CameraBlockedToastClose", CameraBlockedToastClose_Click, "✕");
        // Header with the close button, then the named subtext, left empty here, then the action
        // button.
        CameraBlockedToast = CreatePersistentToast("CameraBlockedToast",
            ToastHeader(ToastText("Windows is blocking the camera"), CameraBlockedToastClose),
            CameraBlockedToastSubtext,
            CameraBlockedToastAction);

        VolumeToastAction = CreateButton("VolumeToastAction", VolumeToastAction_Click, "Open sound settings");
        VolumeToastClose = CreateButton("VolumeToastClose", VolumeToastClose_Click, "✕");
        VolumeToast = CreatePersistentToast("VolumeToast",
            ToastHeader(ToastText("System sound is low or muted"), VolumeToastClose),
            VolumeToastAction);

        // StackPanel order is on-screen order, top to bottom: the trial ladder first, the volume
        // card last.
        ToastStack = WithChildren(new StackPanel { Name = "ToastStack" },
            TrialLadderToast,
            LicenceToast,
            MonitorStateToast,
            PresetSavedToast,
            AutoMuteToast,
            UnmuteDisplayToast,
            DuplicateModeToast,
            NoSecondaryToast,
            LoadingShowToast,
            CameraBlockedToast,
            VolumeToast);

        // Row 1 of RootGrid, aligned right and bottom so it covers only its own area. The vertical
        // bar appears only when the cards overflow; the horizontal bar is disabled, so the cards
        // are measured to the scroller's width.
        ToastScroller = At(new ScrollViewer
        {
            Name = "ToastScroller",
            Content = ToastStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 8, 30),
        }, 1, 0);
        // Wheel input reaches ToastScroller_PreviewMouseWheel in the tunnelling phase, before the
        // scroller's own scrolling.
        ToastScroller.ScrollChanged += ToastScroller_ScrollChanged;
        ToastScroller.PreviewMouseWheel += ToastScroller_PreviewMouseWheel;
        return ToastScroller;
    }

    /// <summary>
    /// Wraps the given elements in a StackPanel inside a named Border and wires the shared
    /// mouse-down handler. Each element may belong to only one toast, because a UIElement can have
    /// only one parent. The card is ToastWidth wide and starts collapsed; its colours follow the
    /// view model's toast brushes.
    /// </summary>
    private Border CreatePersistentToast(string name, params UIElement[] content)
    {
        // Horizontal padding is half of ToastPaddingH on each side, so the two sides together add
        // up to ToastPaddingH; the 3-pixel right margin and 6-pixel bottom margin separate the
        // cards.
        var toast = new Border
        {
            Name = name,
            Child = WithChildren(new StackPanel(), content),
            Margin = new Thickness(0, 0, 3, 6),
            Padding = new Thickness(ToastPaddingH / 2, 8, ToastPaddingH / 2, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Visibility = Visibility.Collapsed,
        };
        // A resource reference, not a one-time read: the card looks up "ToastWidth" in the
        // window's resources, which InitializeComponent sets before building, and any later change
        // to that entry resizes every card.
        toast.SetResourceReference(WidthProperty, "ToastWidth");
        Bind(toast, Border.BackgroundProperty, "ToastBackgroundBrush");
        Bind(toast, Border.BorderBrushProperty, "ToastBorderBrush");
        // Every card shares this handler, which receives the card through the event's sender.
        toast.MouseLeftButtonDown += PersistentToast_MouseLeftButtonDown;
        return toast;
    }

    /// <summary>
    /// Slider has no DragStarted or DragCompleted events of its own; the Thumb events bubble up
    /// from the slider's thumb, so AddHandler on the slider catches them. The two Preview mouse
    /// handlers run before the slider handles a click on its track.
    /// </summary>
    private void AttachPreviewScrubberHandlers(Slider scrubber)
    {
        scrubber.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(PreviewScrubber_DragStarted));
        scrubber.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(PreviewScrubber_DragCompleted));
        scrubber.PreviewMouseLeftButtonDown += PreviewScrubber_PreviewMouseLeftButtonDown;
        scrubber.PreviewMouseLeftButtonUp += PreviewScrubber_PreviewMouseLeftButtonUp;
    }

    /// <summary>
    /// The display twin of AttachPreviewScrubberHandlers, wiring the same four events to the
    /// display handlers.
    /// </summary>
    private void AttachDisplayScrubberHandlers(Slider scrubber)
    {
        scrubber.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(DisplayScrubber_DragStarted));
        scrubber.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(DisplayScrubber_DragCompleted));
        scrubber.PreviewMouseLeftButtonDown += DisplayScrubber_PreviewMouseLeftButtonDown;
        scrubber.PreviewMouseLeftButtonUp += DisplayScrubber_PreviewMouseLeftButtonUp;
    }

    /// <summary>
    /// Makes a button, setting its name, Click handler and content only when each is non-null.
    /// A null name leaves Name at its default, and a null handler attaches nothing. The button
    /// takes no keyboard focus, so Enter or Space never presses it again after a click.
    /// </summary>
    private static Button CreateButton(string? name, RoutedEventHandler? click, object? content = null)
    {
        // Content is set even when null; padding is 8 pixels left and right, 2 top and bottom.
        var button = new Button { Content = content, Padding = new Thickness(8, 2, 8, 2), Focusable = false };
        if (name is not null)
        {
            button.Name = name;
        }
        if (click is not null)
        {
            button.Click += click;
        }
        return button;
    }

    /// <summary>
    /// Adds the children in argument order and returns the same panel typed as it came in, so calls
    /// can nest. Later children draw over earlier ones in a shared cell; an empty list leaves the
    /// panel unchanged, and a child that already has a parent makes Add throw.
    /// </summary>
    private static TPanel WithChildren<TPanel>(TPanel panel, params UIElement[] children)
        where TPanel : System.Windows.Controls.Panel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }
}
