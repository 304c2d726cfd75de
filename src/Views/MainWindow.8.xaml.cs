using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
    internal Grid TitlebarGrid;
    internal StackPanel LogoPanel;
    internal Border TrialPill;
    internal TextBlock TrialPillText;
    internal Grid TitlebarCentrePanel;
    internal StackPanel RightControlsPanel;
    internal Grid SaveButtonArea;
    internal Button SaveGlyphButton;
    internal Popup SaveDropdownPopup;
    internal Button SettingsButton;
    internal StackPanel WindowButtonsPanel;

    // ── Main body and tile strip ──
    internal Grid MainBodyGrid;
    internal Grid TileStripGrid;
    internal StackPanel TileStripLabelRow;
    internal ScrollBar TileStripScrollBar;
    internal ScrollViewer TileScrollViewer;
    internal Button AddButton;
    internal Button TrialLockedTile;
    internal Border MediaTypesInfoGlyph;
    internal Rectangle DragDropIndicator;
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
    internal TextBlock PreviewTimerOverlay;
    internal TextBlock PreviewSpeakerNotesOverlay;
    internal Button PreviewExpandBtn;
    internal Border PreviewControlBar;
    internal Grid PreviewControlStack;
    internal Grid PreviewPlaybackRow;
    internal Button PreviewSlideAutoAdvanceBtn;
    internal Button PreviewFolderAutoAdvanceBtn;
    internal Slider PreviewFolderVideoScrubber;
    internal Slider PreviewScrubber;
    internal Button PreviewWebBackBtn;
    internal Button PreviewWebForwardBtn;
    internal Button PreviewWebRefreshBtn;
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
    internal Grid DisplayFrameHost;
    internal Border DisplayPanelBorder;
    internal Grid DisplayHeaderGrid;
    internal Button DisplayRenameBtn;
    internal Grid ProgramBody;
    internal ContentControl ProgramContentControl;
    internal Grid ProgramTransitionCoverHost;
    internal TextBlock DisplayTimerOverlay;
    internal TextBlock DisplaySpeakerNotesOverlay;
    internal Button ExpandBtn;
    internal Border DisplayControlBarFrame;
    internal Border DisplayControlBar;
    internal Grid DisplayControlStack;
    internal Grid DisplayPlaybackRow;
    internal Button DisplayRestartBtn;
    internal Button DisplaySlideAutoAdvanceBtn;
    internal Button DisplayPrevBtn;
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
    internal Path DisplayFrameOutline;
    internal Grid DisplayControlsRow;
    internal ToggleButton FtbButton;
    internal TextBlock BugReportLink;
    internal TextBlock StatusBarToggleLink;
    internal Border StatusBarContainer;
    internal Border StatusBar;

    // ── Popups and overlays ──
    internal Popup AddPopup;
    internal Popup RenamePopup;
    internal TextBox RenameBox;
    internal Border LoadingShowOverlay;
    internal Border GateBlockOverlay;

    // ── Toasts ──
    internal ScrollViewer ToastScroller;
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
    /// elements; use the fields instead.
    /// </summary>
    private void InitializeComponent()
    {
        SizeChanged += Window_SizeChanged;
        Closing += Window_Closing;
        StateChanged += Window_StateChanged;
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;
        PreviewTextInput += Window_PreviewTextInput;
        Activated += Window_Activated;
        Deactivated += Window_Deactivated;

        LoadingShowOverlay = new Border { Name = "LoadingShowOverlay" };

        GateBlockOverlay = new Border { Name = "GateBlockOverlay" };
        GateBlockOverlay.DragOver += GateBlockOverlay_DragOver;
        GateBlockOverlay.Drop += GateBlockOverlay_Drop;

        RootGrid = WithChildren(new Grid { Name = "RootGrid" },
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
    /// Title bar: logo and trial pill on the left, an empty centre grid, then save and settings,
    /// then the window buttons. All four are children of one Grid and overlap unless positioned
    /// elsewhere.
    /// </summary>
    private Grid BuildTitlebar()
    {
        TrialPillText = new TextBlock { Name = "TrialPillText" };
        TrialPill = new Border { Name = "TrialPill", Child = TrialPillText };
        // A Border has no Click event, so MouseLeftButtonUp stands in as the click for the pill.
        TrialPill.MouseLeftButtonUp += TrialPill_Click;
        LogoPanel = WithChildren(new StackPanel { Name = "LogoPanel" }, TrialPill);

        TitlebarCentrePanel = new Grid { Name = "TitlebarCentrePanel" };

        SettingsButton = CreateButton("SettingsButton", SettingsButton_Click);
        RightControlsPanel = WithChildren(new StackPanel { Name = "RightControlsPanel" },
            BuildSaveButtonArea(),
            SettingsButton);

        // These window buttons have no names and are reachable only through
        // WindowButtonsPanel.Children, in the order minimize, maximize/restore, close.
        WindowButtonsPanel = WithChildren(new StackPanel { Name = "WindowButtonsPanel" },
            CreateButton(null, MinimizeButton_Click),
            CreateButton(null, MaximizeRestoreButton_Click),
            CreateButton(null, CloseButton_Click));

        TitlebarGrid = WithChildren(new Grid { Name = "TitlebarGrid" },
            LogoPanel,
            TitlebarCentrePanel,
            RightControlsPanel,
            WindowButtonsPanel);
        return TitlebarGrid;
    }

    /// <summary>
    /// Save button with a hover dropdown that offers Save and Save As.
    /// </summary>
    private Grid BuildSaveButtonArea()
    {
        SaveGlyphButton = CreateButton("SaveGlyphButton", SaveGlyphButton_Click);

        var saveItem = new Border();
        saveItem.MouseLeftButtonUp += SaveDropdown_Save_Click;
        var saveAsItem = new Border();
        saveAsItem.MouseLeftButtonUp += SaveDropdown_SaveAs_Click;

        var dropdownFrame = new Border { Child = WithChildren(new StackPanel(), saveItem, saveAsItem) };
        // The popup content is hosted in a separate window, so moving the pointer from the button
        // into the dropdown raises MouseLeave on SaveButtonArea. The same enter and leave handlers
        // are attached to both so a handler can tell the pointer is still within the save area.
        dropdownFrame.MouseEnter += SaveArea_MouseEnter;
        dropdownFrame.MouseLeave += SaveArea_MouseLeave;
        // A Popup is a legal child of the Grid. It takes no layout space there and shows its Child
        // only when opened.
        SaveDropdownPopup = new Popup { Name = "SaveDropdownPopup", Child = dropdownFrame };

        SaveButtonArea = WithChildren(new Grid { Name = "SaveButtonArea" }, SaveGlyphButton, SaveDropdownPopup);
        SaveButtonArea.MouseEnter += SaveArea_MouseEnter;
        SaveButtonArea.MouseLeave += SaveArea_MouseLeave;
        return SaveButtonArea;
    }

    /// <summary>
    /// The status bar is wrapped in a container Border, so the container and the bar can be shown,
    /// hidden or sized separately.
    /// </summary>
    private Grid BuildMainBody()
    {
        StatusBar = new Border { Name = "StatusBar" };
        StatusBarContainer = new Border { Name = "StatusBarContainer", Child = StatusBar };

        MainBodyGrid = WithChildren(new Grid { Name = "MainBodyGrid" },
            BuildTileStrip(),
            BuildPanelArea(),
            StatusBarContainer);
        return MainBodyGrid;
    }

    /// <summary>
    /// Tile strip: every child shares the grid, and drag feedback is handled at grid level.
    /// </summary>
    private Grid BuildTileStrip()
    {
        TileStripLabelRow = new StackPanel { Name = "TileStripLabelRow" };
        TileStripScrollBar = new ScrollBar { Name = "TileStripScrollBar" };
        TileScrollViewer = new ScrollViewer { Name = "TileScrollViewer" };
        AddButton = CreateButton("AddButton", AddButton_Click);
        TrialLockedTile = CreateButton("TrialLockedTile", TrialLockedTile_Click);
        MediaTypesInfoGlyph = new Border { Name = "MediaTypesInfoGlyph" };
        DragDropIndicator = new Rectangle { Name = "DragDropIndicator" };

        TileStripGrid = WithChildren(new Grid { Name = "TileStripGrid" },
            TileStripLabelRow,
            TileStripScrollBar,
            TileScrollViewer,
            AddButton,
            TrialLockedTile,
            MediaTypesInfoGlyph,
            DragDropIndicator);
        TileStripGrid.DragOver += TileStrip_DragOver;
        TileStripGrid.Drop += TileStrip_Drop;
        // DragLeave is wired with DragOver so the drop indicator can be cleared when a drag leaves
        // without a drop.
        TileStripGrid.DragLeave += TileStrip_DragLeave;
        return TileStripGrid;
    }

    private Grid BuildPanelArea()
    {
        PanelArea = WithChildren(new Grid { Name = "PanelArea" }, BuildPreviewColumn(), BuildDisplayColumn());
        // Panel sizing reacts to this grid's size, separately from the window's SizeChanged.
        PanelArea.SizeChanged += PanelArea_SizeChanged;
        return PanelArea;
    }

    private Grid BuildPreviewColumn()
    {
        PreviewRenameBtn = CreateButton("PreviewRenameBtn", PreviewRenameBtn_Click);
        PreviewHeaderGrid = WithChildren(new Grid { Name = "PreviewHeaderGrid" }, PreviewRenameBtn);

        PreviewContentControl = new ContentControl { Name = "PreviewContentControl" };
        PreviewTimerOverlay = new TextBlock { Name = "PreviewTimerOverlay" };
        PreviewSpeakerNotesOverlay = new TextBlock { Name = "PreviewSpeakerNotesOverlay" };
        // Built without CreateButton and with no Click handler; the expand button is driven only
        // by the raw mouse handlers below.
        PreviewExpandBtn = new Button { Name = "PreviewExpandBtn" };
        PreviewExpandBtn.PreviewMouseLeftButtonDown += PreviewExpandBtn_MouseDown;
        PreviewExpandBtn.PreviewMouseMove += PreviewExpandBtn_MouseMove;
        PreviewExpandBtn.PreviewMouseLeftButtonUp += PreviewExpandBtn_MouseUp;
        // LostMouseCapture is wired so that a press ending by losing capture rather than by a
        // button-up still reaches a handler. Without it, drag state could outlive the gesture.
        PreviewExpandBtn.LostMouseCapture += PreviewExpandBtn_LostMouseCapture;
        PreviewBody = WithChildren(new Grid { Name = "PreviewBody" },
            PreviewContentControl,
            PreviewTimerOverlay,
            PreviewSpeakerNotesOverlay,
            PreviewExpandBtn);
        // Tunnelling, so this fires even when the click lands on the content or an overlay inside
        // the body.
        PreviewBody.PreviewMouseLeftButtonDown += PreviewBody_MouseDown;

        PreviewControlBar = new Border { Name = "PreviewControlBar", Child = BuildPreviewControlStack() };

        PreviewPanelBorder = new Border
        {
            Name = "PreviewPanelBorder",
            Child = WithChildren(new Grid(), PreviewHeaderGrid, PreviewBody, PreviewControlBar)
        };
        PreviewPanelBorder.DragOver += PreviewPanel_DragOver;
        PreviewPanelBorder.Drop += PreviewPanel_Drop;

        PreviewBadge = new StackPanel { Name = "PreviewBadge" };
        PreviewPanelGroup = WithChildren(new StackPanel { Name = "PreviewPanelGroup" }, PreviewBadge, PreviewPanelBorder);

        AutoPlayToggle = new ToggleButton { Name = "AutoPlayToggle" };
        TransitionPanel = WithChildren(new StackPanel { Name = "TransitionPanel" }, AutoPlayToggle);

        PreviewColumnGrid = WithChildren(new Grid { Name = "PreviewColumnGrid" }, PreviewPanelGroup, TransitionPanel);
        return PreviewColumnGrid;
    }

    private Grid BuildPreviewControlStack()
    {
        // Both auto-advance buttons share one Click handler, which must use the sender to tell
        // slide mode from folder mode.
        PreviewSlideAutoAdvanceBtn = CreateButton("PreviewSlideAutoAdvanceBtn", PreviewAutoAdvanceBtn_Click);
        PreviewFolderAutoAdvanceBtn = CreateButton("PreviewFolderAutoAdvanceBtn", PreviewAutoAdvanceBtn_Click);
        PreviewFolderVideoScrubber = new Slider { Name = "PreviewFolderVideoScrubber" };
        // Both scrubbers get the same set of handlers, so those handlers must work with the sender
        // rather than assume PreviewScrubber.
        AttachPreviewScrubberHandlers(PreviewFolderVideoScrubber);
        PreviewScrubber = new Slider { Name = "PreviewScrubber" };
        AttachPreviewScrubberHandlers(PreviewScrubber);

        // The row holds three groups of unnamed restart, prev and next buttons that share the same
        // three handlers. They can be reached only by position in Children, so inserting a child
        // shifts every later index.
        PreviewPlaybackRow = WithChildren(new Grid { Name = "PreviewPlaybackRow" },
            CreateButton(null, PreviewRestartBtn_Click),
            PreviewSlideAutoAdvanceBtn,
            CreateButton(null, PreviewPrevBtn_Click),
            CreateButton(null, PreviewNextBtn_Click),
            CreateButton(null, PreviewRestartBtn_Click),
            PreviewFolderAutoAdvanceBtn,
            PreviewFolderVideoScrubber,
            CreateButton(null, PreviewPrevBtn_Click),
            CreateButton(null, PreviewNextBtn_Click),
            CreateButton(null, PreviewRestartBtn_Click),
            PreviewScrubber);

        // The web, loop, audio and timer buttons here get no Click handler in this method. Any
        // behaviour must be attached elsewhere.
        PreviewWebBackBtn = CreateButton("PreviewWebBackBtn", null);
        PreviewWebForwardBtn = CreateButton("PreviewWebForwardBtn", null);
        PreviewWebRefreshBtn = CreateButton("PreviewWebRefreshBtn", null);

        PreviewUrlBar = new TextBox { Name = "PreviewUrlBar" };
        PreviewUrlBar.GotFocus += PreviewUrlBar_GotFocus;
        PreviewUrlBar.LostFocus += PreviewUrlBar_LostFocus;
        PreviewUrlBar.KeyDown += PreviewUrlBar_KeyDown;
        // Tunnelling mouse-down on the URL bar runs before the TextBox handles the click, so it
        // can act before the caret is placed.
        PreviewUrlBar.PreviewMouseLeftButtonDown += PreviewUrlBar_PreviewMouseLeftButtonDown;

        PreviewLoopBtn = CreateButton("PreviewLoopBtn", null);
        PreviewAudioBtn = CreateButton("PreviewAudioBtn", null);

        PreviewVolumeSlider = new Slider { Name = "PreviewVolumeSlider" };
        PreviewVolumeSlider.ValueChanged += PreviewVolumeSlider_ValueChanged;

        // This timer box is local and kept in no field, so after construction it can be reached
        // only through PreviewControlStack.Children or the sender in its handlers. GotFocus is
        // shared with the display timer box, while KeyDown and LostFocus are specific to the
        // preview.
        var timerTextBox = new TextBox();
        timerTextBox.GotFocus += TimerTextBox_GotFocus;
        timerTextBox.KeyDown += PreviewTimerTextBox_KeyDown;
        timerTextBox.LostFocus += PreviewTimerTextBox_LostFocus;

        PreviewTimerPlayPauseBtn = CreateButton("PreviewTimerPlayPauseBtn", null);
        PreviewTimerBtn = CreateButton("PreviewTimerBtn", null);
        PreviewBackgroundBtn = CreateButton("PreviewBackgroundBtn", PreviewBackgroundBtn_Click);
        PreviewSettingsBtn = CreateButton("PreviewSettingsBtn", PreviewSettingsBtn_Click);

        PreviewControlStack = WithChildren(new Grid { Name = "PreviewControlStack" },
            PreviewPlaybackRow,
            PreviewWebBackBtn,
            PreviewWebForwardBtn,
            PreviewWebRefreshBtn,
            PreviewUrlBar,
            PreviewLoopBtn,
            PreviewAudioBtn,
            PreviewVolumeSlider,
            timerTextBox,
            PreviewTimerPlayPauseBtn,
            PreviewTimerBtn,
            PreviewBackgroundBtn,
            PreviewSettingsBtn);
        return PreviewControlStack;
    }

    /// <summary>
    /// Display column, mirroring the preview column plus a transition cover host and an outline
    /// path drawn over the panel.
    /// </summary>
    private Grid BuildDisplayColumn()
    {
        DisplayRenameBtn = CreateButton("DisplayRenameBtn", DisplayRenameBtn_Click);
        DisplayHeaderGrid = WithChildren(new Grid { Name = "DisplayHeaderGrid" }, DisplayRenameBtn);

        ProgramContentControl = new ContentControl { Name = "ProgramContentControl" };
        // This host sits after the program content in the same grid, so anything placed in it
        // covers the program content and stays under the overlays and the expand button.
        ProgramTransitionCoverHost = new Grid { Name = "ProgramTransitionCoverHost" };
        DisplayTimerOverlay = new TextBlock { Name = "DisplayTimerOverlay" };
        DisplaySpeakerNotesOverlay = new TextBlock { Name = "DisplaySpeakerNotesOverlay" };
        ExpandBtn = new Button { Name = "ExpandBtn" };
        ExpandBtn.PreviewMouseLeftButtonDown += ExpandBtn_MouseDown;
        ExpandBtn.PreviewMouseMove += ExpandBtn_MouseMove;
        ExpandBtn.PreviewMouseLeftButtonUp += ExpandBtn_MouseUp;
        ExpandBtn.LostMouseCapture += ExpandBtn_LostMouseCapture;
        ProgramBody = WithChildren(new Grid { Name = "ProgramBody" },
            ProgramContentControl,
            ProgramTransitionCoverHost,
            DisplayTimerOverlay,
            DisplaySpeakerNotesOverlay,
            ExpandBtn);
        ProgramBody.PreviewMouseLeftButtonDown += ProgramBody_MouseDown;

        DisplayControlBar = new Border { Name = "DisplayControlBar", Child = BuildDisplayControlStack() };
        DisplayControlBarFrame = new Border { Name = "DisplayControlBarFrame", Child = DisplayControlBar };

        DisplayPanelBorder = new Border
        {
            Name = "DisplayPanelBorder",
            Child = WithChildren(new Grid(), DisplayHeaderGrid, ProgramBody, DisplayControlBarFrame)
        };
        DisplayPanelBorder.DragOver += DisplayPanel_DragOver;
        DisplayPanelBorder.Drop += DisplayPanel_Drop;

        DisplayFrameOutline = new Path { Name = "DisplayFrameOutline" };
        // The outline is added after the panel border, so it draws on top of the panel.
        DisplayFrameHost = WithChildren(new Grid { Name = "DisplayFrameHost" }, DisplayPanelBorder, DisplayFrameOutline);

        DisplayBadge = new StackPanel { Name = "DisplayBadge" };
        DisplayPanelUnit = WithChildren(new StackPanel { Name = "DisplayPanelUnit" }, DisplayBadge, DisplayFrameHost);

        FtbButton = new ToggleButton { Name = "FtbButton" };
        BugReportLink = new TextBlock { Name = "BugReportLink" };
        // A TextBlock has no Click event, so mouse-down acts as the click for these links.
        BugReportLink.MouseLeftButtonDown += BugReportLink_Click;
        StatusBarToggleLink = new TextBlock { Name = "StatusBarToggleLink" };
        StatusBarToggleLink.MouseLeftButtonDown += StatusBarToggleLink_Click;
        DisplayControlsRow = WithChildren(new Grid { Name = "DisplayControlsRow" },
            FtbButton,
            BugReportLink,
            StatusBarToggleLink);

        DisplayColumnGrid = WithChildren(new Grid { Name = "DisplayColumnGrid" }, DisplayPanelUnit, DisplayControlsRow);
        return DisplayColumnGrid;
    }

    /// <summary>
    /// Display controls are split into three named rows, unlike the preview stack, which lays its
    /// controls directly into one grid.
    /// </summary>
    private Grid BuildDisplayControlStack()
    {
        // Most display buttons are created here with no Click handler. Only DisplaySettingsBtn
        // gets one in this method.
        DisplayRestartBtn = CreateButton("DisplayRestartBtn", null);
        DisplaySlideAutoAdvanceBtn = CreateButton("DisplaySlideAutoAdvanceBtn", null);
        DisplayPrevBtn = CreateButton("DisplayPrevBtn", null);
        DisplaySlideCounter = new TextBlock { Name = "DisplaySlideCounter" };
        DisplayNextBtn = CreateButton("DisplayNextBtn", null);
        DisplayFolderAutoAdvanceBtn = CreateButton("DisplayFolderAutoAdvanceBtn", null);
        DisplayFolderVideoScrubber = new Slider { Name = "DisplayFolderVideoScrubber" };
        AttachDisplayScrubberHandlers(DisplayFolderVideoScrubber);
        DisplayImageCounter = new TextBlock { Name = "DisplayImageCounter" };
        DisplayPlayPauseBtn = CreateButton("DisplayPlayPauseBtn", null);
        DisplayScrubber = new Slider { Name = "DisplayScrubber" };
        AttachDisplayScrubberHandlers(DisplayScrubber);

        DisplayPlaybackRow = WithChildren(new Grid { Name = "DisplayPlaybackRow" },
            DisplayRestartBtn,
            DisplaySlideAutoAdvanceBtn,
            DisplayPrevBtn,
            DisplaySlideCounter,
            DisplayNextBtn,
            DisplayFolderAutoAdvanceBtn,
            DisplayFolderVideoScrubber,
            DisplayImageCounter,
            DisplayPlayPauseBtn,
            DisplayScrubber);

        DisplayWebBackBtn = CreateButton("DisplayWebBackBtn", null);
        DisplayWebForwardBtn = CreateButton("DisplayWebForwardBtn", null);
        DisplayWebRefreshBtn = CreateButton("DisplayWebRefreshBtn", null);
        DisplayUrlBar = new TextBox { Name = "DisplayUrlBar" };
        DisplayUrlBar.GotFocus += DisplayUrlBar_GotFocus;
        DisplayUrlBar.LostFocus += DisplayUrlBar_LostFocus;
        DisplayUrlBar.KeyDown += DisplayUrlBar_KeyDown;
        DisplayUrlBar.PreviewMouseLeftButtonDown += DisplayUrlBar_PreviewMouseLeftButtonDown;
        DisplayUrlBarRow = WithChildren(new Grid { Name = "DisplayUrlBarRow" },
            DisplayWebBackBtn,
            DisplayWebForwardBtn,
            DisplayWebRefreshBtn,
            DisplayUrlBar);

        DisplayLoopBtn = CreateButton("DisplayLoopBtn", null);
        DisplayAudioBtn = CreateButton("DisplayAudioBtn", null);
        DisplayVolumeSlider = new Slider { Name = "DisplayVolumeSlider" };
        DisplayVolumeSlider.ValueChanged += DisplayVolumeSlider_ValueChanged;

        // A separate local timer box for the display side. It shares GotFocus with the preview box
        // but uses the display KeyDown and LostFocus handlers.
        var timerTextBox = new TextBox();
        timerTextBox.GotFocus += TimerTextBox_GotFocus;
        timerTextBox.KeyDown += TimerTextBox_KeyDown;
        timerTextBox.LostFocus += TimerTextBox_LostFocus;

        DisplayTimerPlayPauseBtn = CreateButton("DisplayTimerPlayPauseBtn", null);
        DisplayTimerBtn = CreateButton("DisplayTimerBtn", null);
        DisplayBackgroundBtn = CreateButton("DisplayBackgroundBtn", null);
        DisplaySettingsBtn = CreateButton("DisplaySettingsBtn", DisplaySettingsBtn_Click);
        DisplaySettingsRow = WithChildren(new Grid { Name = "DisplaySettingsRow" },
            DisplayLoopBtn,
            DisplayAudioBtn,
            DisplayVolumeSlider,
            timerTextBox,
            DisplayTimerPlayPauseBtn,
            DisplayTimerBtn,
            DisplayBackgroundBtn,
            DisplaySettingsBtn);

        DisplayControlStack = WithChildren(new Grid { Name = "DisplayControlStack" },
            DisplayPlaybackRow,
            DisplayUrlBarRow,
            DisplaySettingsRow);
        return DisplayControlStack;
    }

    /// <summary>
    /// The Add popup lists five unnamed source buttons in the order file, folder, colour, web
    /// browser, camera.
    /// </summary>
    private Popup BuildAddPopup()
    {
        AddPopup = new Popup
        {
            Name = "AddPopup",
            Child = WithChildren(new StackPanel(),
                CreateButton(null, PopupFile_Click),
                CreateButton(null, PopupFolder_Click),
                CreateButton(null, PopupColour_Click),
                CreateButton(null, PopupWebBrowser_Click),
                CreateButton(null, PopupCamera_Click))
        };
        return AddPopup;
    }

    private Popup BuildRenamePopup()
    {
        RenameBox = new TextBox { Name = "RenameBox" };
        // The rename box has both KeyDown and LostFocus wired, so leaving the box by focus change
        // reaches a handler as well as keys do.
        RenameBox.KeyDown += RenameBox_KeyDown;
        RenameBox.LostFocus += RenameBox_LostFocus;
        RenamePopup = new Popup { Name = "RenamePopup", Child = RenameBox };
        return RenamePopup;
    }

    /// <summary>
    /// Builds every toast up front in one StackPanel. The order of the list below is the order they
    /// stack on screen.
    /// </summary>
    private ScrollViewer BuildToastScroller()
    {
        TrialLadderToastAction = CreateButton("TrialLadderToastAction", TrialLadderToastAction_Click);
        TrialLadderToastClose = CreateButton("TrialLadderToastClose", TrialLadderToastClose_Click);
        // Every toast is built by CreatePersistentToast, so all of them share the same mouse-down
        // handler.
        TrialLadderToast = CreatePersistentToast("TrialLadderToast", TrialLadderToastAction, TrialLadderToastClose);

        LicenceToastIcon = new Path { Name = "LicenceToastIcon" };
        LicenceToastIconDot = new Path { Name = "LicenceToastIconDot" };
        LicenceToastTitle = new TextBlock { Name = "LicenceToastTitle" };
        LicenceToastBody = new TextBlock { Name = "LicenceToastBody" };
        LicenceToastAction = CreateButton("LicenceToastAction", LicenceToastAction_Click);
        LicenceToastClose = CreateButton("LicenceToastClose", LicenceToastClose_Click);
        LicenceToast = CreatePersistentToast("LicenceToast",
            LicenceToastIcon,
            LicenceToastIconDot,
            LicenceToastTitle,
            LicenceToastBody,
            LicenceToastAction,
            LicenceToastClose);

        MonitorStateToastGlyph = new Path { Name = "MonitorStateToastGlyph" };
        MonitorStateToastText = new TextBlock { Name = "MonitorStateToastText" };
        MonitorStateToastSubtext = new TextBlock { Name = "MonitorStateToastSubtext" };
        MonitorStateToast = CreatePersistentToast("MonitorStateToast",
            MonitorStateToastGlyph,
            MonitorStateToastText,
            MonitorStateToastSubtext);

        InfoToastGlyphFill = new Path { Name = "InfoToastGlyphFill" };
        InfoToastGlyphStroke = new Path { Name = "InfoToastGlyphStroke" };
        InfoToastGlyph = new Viewbox
        {
            Name = "InfoToastGlyph",
            Child = WithChildren(new Grid(), InfoToastGlyphFill, InfoToastGlyphStroke)
        };
        PresetToastTextBlock = new TextBlock { Name = "PresetToastTextBlock" };
        PresetToastSubtext = new TextBlock { Name = "PresetToastSubtext" };
        InfoToastActionBtn = CreateButton("InfoToastActionBtn", InfoToastActionBtn_Click);
        PresetSavedToast = CreatePersistentToast("PresetSavedToast",
            InfoToastGlyph,
            PresetToastTextBlock,
            PresetToastSubtext,
            InfoToastActionBtn);

        // Toasts built without content get an empty StackPanel as their child.
        AutoMuteToast = CreatePersistentToast("AutoMuteToast");

        UnmuteDisplayToastBtn = CreateButton("UnmuteDisplayToastBtn", UnmuteDisplayToastBtn_Click);
        UnmuteDisplayToast = CreatePersistentToast("UnmuteDisplayToast", UnmuteDisplayToastBtn);

        SwitchToExtendBtn = CreateButton("SwitchToExtendBtn", SwitchToExtendBtn_Click);
        DuplicateModeToast = CreatePersistentToast("DuplicateModeToast", SwitchToExtendBtn);

        NoSecondaryToast = CreatePersistentToast("NoSecondaryToast");
        LoadingShowToast = CreatePersistentToast("LoadingShowToast");

        CameraBlockedToastSubtext = new TextBlock { Name = "CameraBlockedToastSubtext" };
        CameraBlockedToastAction = CreateButton("CameraBlockedToastAction", CameraBlockedToastAction_Click);
        CameraBlockedToastClose = CreateButton("CameraBlockedToastClose", CameraBlockedToastClose_Click);
        CameraBlockedToast = CreatePersistentToast("CameraBlockedToast",
            CameraBlockedToastSubtext,
            CameraBlockedToastAction,
            CameraBlockedToastClose);

        VolumeToastAction = CreateButton("VolumeToastAction", VolumeToastAction_Click);
        VolumeToastClose = CreateButton("VolumeToastClose", VolumeToastClose_Click);
        VolumeToast = CreatePersistentToast("VolumeToast", VolumeToastAction, VolumeToastClose);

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

        ToastScroller = new ScrollViewer { Name = "ToastScroller", Content = ToastStack };
        ToastScroller.ScrollChanged += ToastScroller_ScrollChanged;
        // Mouse-wheel is caught in the tunnelling phase so the scroller's handler runs before any
        // nested control sees the wheel.
        ToastScroller.PreviewMouseWheel += ToastScroller_PreviewMouseWheel;
        return ToastScroller;
    }

    /// <summary>
    /// Wraps the given elements in a StackPanel inside a named Border and wires the shared
    /// mouse-down handler. Each element may belong to only one toast, because a UIElement can have
    /// only one parent.
    /// </summary>
    private Border CreatePersistentToast(string name, params UIElement[] content)
    {
        var toast = new Border { Name = name, Child = WithChildren(new StackPanel(), content) };
        toast.MouseLeftButtonDown += PersistentToast_MouseLeftButtonDown;
        return toast;
    }

    private void AttachPreviewScrubberHandlers(Slider scrubber)
    {
        // A Slider exposes no drag events of its own. DragStarted and DragCompleted bubble up from
        // the Thumb inside its template, so AddHandler on the slider is the way to catch them.
        scrubber.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(PreviewScrubber_DragStarted));
        scrubber.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(PreviewScrubber_DragCompleted));
        // Tunnelling button handlers cover clicks on the track, which move the value without
        // starting a thumb drag.
        scrubber.PreviewMouseLeftButtonDown += PreviewScrubber_PreviewMouseLeftButtonDown;
        scrubber.PreviewMouseLeftButtonUp += PreviewScrubber_PreviewMouseLeftButtonUp;
    }

    private void AttachDisplayScrubberHandlers(Slider scrubber)
    {
        scrubber.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(DisplayScrubber_DragStarted));
        scrubber.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(DisplayScrubber_DragCompleted));
        scrubber.PreviewMouseLeftButtonDown += DisplayScrubber_PreviewMouseLeftButtonDown;
        scrubber.PreviewMouseLeftButtonUp += DisplayScrubber_PreviewMouseLeftButtonUp;
    }

    /// <summary>
    /// Makes a button, setting its name and attaching its Click handler only when each is non-null.
    /// A null name leaves Name at its default, and a null handler attaches nothing.
    /// </summary>
    private static Button CreateButton(string? name, RoutedEventHandler? click)
    {
        var button = new Button();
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
    /// Adds the children in array order, so for overlapping children a later one draws on top.
    /// Adding an element that already has a parent throws, so no element may be passed here twice
    /// or into two panels. An empty array leaves the panel unchanged.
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
