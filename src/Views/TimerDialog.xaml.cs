/*
 * Lets the user design a slot timer and its optional speaker notes; the caller then reads the
 * results back through the public properties. The caller fills the dialog with SetValues and
 * SetSlotSnapshot. On Loaded, the preview is fitted to the audience aspect ratio, the font lists
 * are built and both elements are placed. Positions are held as percent offsets from the canvas
 * center, and font sizes as raw pixels against a 480-pixel reference height, so both survive
 * canvas resizes. Drag and corner-resize handlers work in canvas pixels and convert back to
 * percent on mouse-up. Every time-field or notes edit re-checks whether OK is armed, and CommitOk
 * normalizes the time fields before closing with a true result.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DralaFen.App.Views
{
    /// <summary>
    /// Timer design dialog: duration, mode, text color, font and on-canvas
    /// placement of a slot timer, plus optional speaker notes with their own
    /// font, size and placement. OK is armed only when it would apply something;
    /// Cancel discards.
    /// </summary>
    public partial class TimerDialog : Window
    {
        /// <summary>Countdown target (hh mm ss). Meaningless unless Mode=Countdown.</summary>
        public int TotalSeconds
        {
            get
            {
                // Each field is parsed and clamped on its own: hours to 0–99, minutes and seconds
                // to 0–59. Text that does not parse counts as 0. Example: 01 : 30 : 05 gives 3600
                // + 1800 + 5 = 5405.
                return ParseBox(HoursBox, 99) * 3600
                     + ParseBox(MinutesBox, 59) * 60
                     + ParseBox(SecondsBox, 59);
            }
        }

        // True when the slot already had a timer as this dialog opened — OK then
        // stays armed even with a zero duration and no notes.
        public bool HadTimerAtOpen { get; set; }

        /// <summary>Timer X position in preview percent from center.</summary>
        public double PositionXPercent { get { return _currentPosXPercent; } }

        /// <summary>Timer Y position in preview percent from center.</summary>
        public double PositionYPercent { get { return _currentPosYPercent; } }

        /// <summary>Timer font family.</summary>
        public string TimerFontFamily { get { return _timerFontFamily; } }

        /// <summary>Timer font size as percent of preview height.</summary>
        public double TimerFontSizePercent { get { return _timerRawSize / ReferenceHeight * 100.0; } }

        /// <summary>
        /// Only "White" or "Black". It is written solely by SetTextColor, and SetValues maps any
        /// other caller value to "White".
        /// </summary>
        public string SelectedTextColor { get; private set; } = "White";

        /// <summary>
        /// Only "Countdown" or "CountUp". It is written solely by SetMode, and SetValues maps
        /// anything other than "CountUp" to "Countdown".
        /// </summary>
        public string SelectedMode { get; private set; } = "Countdown";

        // Canvas position in preview percent, defaulting to center.
        private double _currentPosXPercent = 0;
        private double _currentPosYPercent = 0;

        // Canvas drag with snap guides. The snap threshold applies to both axes.
        private Point _dragStart;              // mouse position at drag start
        private Point _elementStart;           // element Canvas.Left/Top at drag start
        private bool _isDragging;
        /// <summary>
        /// Measured in preview canvas pixels, not percent, so the snap band is the same 10 pixels
        /// whatever the preview size. The comparison is strict, so a center exactly 10 pixels off
        /// does not snap.
        /// </summary>
        private const double SnapThreshold = 10.0;
        /// <summary>
        /// The speaker notes state mirrors the timer's: a percent offset from center, plus its own
        /// drag flag and start points, so the two elements drag independently.
        /// </summary>
        private double _snPosXPercent = 0;
        /// <summary>
        /// -25 puts the notes center a quarter of the canvas height above the canvas center.
        /// </summary>
        private double _snPosYPercent = -25; // default above timer
        private bool _snIsDragging;
        private Point _snDragStartMouse;
        private Point _snDragStartElem;

        /// <summary>
        /// Smallest timer preview font in canvas pixels. It is the lower bound of a resize and the
        /// floor in UpdateCanvasFontSize; the notes preview uses its own floor of 6.
        /// </summary>
        private const double MinResizeFontPx = 8;

        // The four corner handles of the timer element and of the speaker notes
        // element (separate handle sets).
        private System.Windows.Shapes.Rectangle[] _timerHandles;
        private System.Windows.Shapes.Rectangle[] _snHandles;
        // Corner drag: anchored at the opposite corner so the element grows/
        // shrinks around it; font size = start preview font × (live distance /
        // drag-start distance). Start distance floored at 1 so grabbing a
        // handle can never divide by ~0.
        private bool _isResizing;
        /// <summary>
        /// _resizeIsTimer picks which element and raw size a resize targets. _resizeCorner is the
        /// handle index 0 to 3: top-left, top-right, bottom-left, bottom-right, matching
        /// CreateResizeHandles.
        /// </summary>
        private bool _resizeIsTimer;
        private int _resizeCorner;
        /// <summary>
        /// Canvas point of the corner opposite the grabbed handle. It is captured at mouse-down and
        /// stays fixed for the whole gesture.
        /// </summary>
        private Point _resizeAnchor;
        private double _resizeStartDist;
        /// <summary>
        /// Raw reference-height size at mouse-down. Every move scales from it rather than from the
        /// last step, so rounding does not build up.
        /// </summary>
        private double _resizeStartRaw;
        /// <summary>
        /// The handle holding mouse capture, kept so mouse-up can release it, since the up handler
        /// receives only the event args.
        /// </summary>
        private System.Windows.Shapes.Rectangle _resizeHandle;

        // Optional speaker notes text
        /// <summary>Speaker notes text. Empty string if not set.</summary>
        public string SpeakerNotesText
        {
            // SpeakerNotesBox can be null if this is read before the XAML is built, hence the
            // null-conditional and the empty fallback.
            get { return SpeakerNotesBox?.Text ?? string.Empty; }
        }

        /// <summary>Speaker notes font family.</summary>
        public string SpeakerNotesFontFamily { get { return _snFontFamily; } }

        /// <summary>Speaker notes font size as percent of preview height.</summary>
        public double SpeakerNotesFontSizePercent { get { return _snRawSize / ReferenceHeight * 100.0; } }

        /// <summary>Speaker notes X position in preview percent (-50 to 50).</summary>
        public double SpeakerNotesPositionXPercent { get { return _snPosXPercent; } }

        /// <summary>Speaker notes Y position in preview percent (-50 to 50).</summary>
        public double SpeakerNotesPositionYPercent { get { return _snPosYPercent; } }

        // ── Aspect-fitted preview canvas support ────────────────────
        // Font sizes are kept as raw pixels against this reference height and
        // scaled to the preview canvas height when rendered.
        private const double ReferenceHeight = 480.0;
        private double _audienceAspectRatio = 16.0 / 9.0;

        // Snapshot of the slot taken when the dialog opened, used as the
        // preview background. Null falls back to a black background.
        private BitmapSource _slotSnapshot;

        // Font selector.
        private string _timerFontFamily = "Segoe UI";
        /// <summary>
        /// The choices shown in both font dropdowns, in display order. A caller-supplied family
        /// that is not in this list still applies, but no entry shows as selected.
        /// </summary>
        private static readonly string[] FontOptions = new[]
        {
            "Edwardian Script ITC", "Palatino Linotype", "Courier New",
            "Great Vibes", "Segoe UI", "Georgia", "Times New Roman", "Brush Script MT"
        };

        // Timer preview element sizing
        private int _timerRawSize = 96;
        /// <summary>
        /// Notes default to 24 raw pixels, which is 5 percent of the reference height; the timer's
        /// 96 is 20 percent.
        /// </summary>
        private string _snFontFamily = "Segoe UI";
        private int _snRawSize = 24;

        /// <summary>
        /// Which preview element shows its border and resize handles; None hides both sets.
        /// </summary>
        enum PreviewElement
        {
            None,
            Timer,
            Notes,
        }

        /// <summary>
        /// Starts on the timer; OnCanvasLoaded selects it again once the canvas exists.
        /// </summary>
        private PreviewElement _selectedElement = PreviewElement.Timer;

        // OK goes armed only when it would apply something: the slot had a
        // timer at open, a duration is set, or speaker notes are entered.
        private static readonly Color OkArmedFill = Color.FromRgb(0x27, 0xAE, 0x60);
        /// <summary>
        /// A disarmed OK uses the dead fill for both background and border, and the dimmed label
        /// color for its text; see RefreshOkState.
        /// </summary>
        private static readonly Color OkDeadFill = Color.FromRgb(0x1B, 0x44, 0x30);
        private static readonly Color OkDeadLabel = Color.FromRgb(0x5E, 0x7E, 0x6B);

        private bool IsOkArmed
        {
            get
            {
                // Notes that are only whitespace do not arm OK. With all fields at zero, no notes
                // and no timer at open, OK stays disarmed.
                return HadTimerAtOpen || TotalSeconds > 0 || !string.IsNullOrWhiteSpace(SpeakerNotesBox?.Text);
            }
        }

        /// <summary>
        /// Re-evaluates IsOkArmed and restyles OK. It is called from the constructor, SetValues,
        /// Reset, NormalizeTime and both text-change handlers.
        /// </summary>
        private void RefreshOkState()
        {
            if (OkBtn == null) return; // handlers can fire mid-construction
            bool armed = IsOkArmed;
            OkBtn.IsEnabled = armed;
            // Fresh brushes on each call; armed and disarmed states differ in fill, border and
            // label color.
            OkBtn.Background = new SolidColorBrush(armed ? OkArmedFill : OkDeadFill);
            OkBtn.BorderBrush = new SolidColorBrush(armed ? OkArmedFill : OkDeadFill);
            OkBtn.Foreground = new SolidColorBrush(armed ? Colors.White : OkDeadLabel);
        }

        // IsEnabled alone is not a real guard — Return on the window also reaches
        // here, so the armed state is checked again.
        private void CommitOk()
        {
            NormalizeTime(); // also the safety net for keyboard pathways
                             // (Return moves focus without firing LostFocus).
            if (!IsOkArmed)
            {
                Trace.WriteLine("[TIMER] OK refused — nothing would be added: no duration, no speaker notes, and the slot carried no timer when the dialog opened.");
                return;
            }
            // Setting DialogResult on the modal window closes it and reports true to the caller.
            DialogResult = true;
        }

        public TimerDialog()
        {
            InitializeComponent();

            // The handles are built after InitializeComponent because they are added as children
            // of the wrapper grids declared in XAML.
            _timerHandles = CreateResizeHandles(TimerTextElement, isTimer: true);
            _snHandles = CreateResizeHandles(SpeakerNotesElement, isTimer: false);

            // Gives OK its starting style from the initial field contents, before any caller
            // values arrive.
            RefreshOkState();
            // Canvas work waits for Loaded because it needs real ActualWidth and ActualHeight.
            Loaded += OnCanvasLoaded;
        }

        // Set values from caller
        public void SetValues(int durationSeconds, string textColor, string mode = "Countdown", double posXPercent = 0, double posYPercent = 0,
            double fontSizePercent = 20, string timerFontFamily = "Segoe UI",
            string speakerNotesText = "", string speakerNotesFontFamily = "Segoe UI", double speakerNotesFontSizePercent = 5,
            double speakerNotesXPercent = 0, double speakerNotesYPercent = -25)
        {
            // A zero or negative duration leaves the time fields as they are. Example: 3725 splits
            // into 1 h, 2 min and 5 s, shown as 01 02 05.
            if (durationSeconds > 0)
            {
                int h = durationSeconds / 3600;
                int m = (durationSeconds % 3600) / 60;
                int s = durationSeconds % 60;
                HoursBox.Text = h.ToString("D2");
                MinutesBox.Text = m.ToString("D2");
                SecondsBox.Text = s.ToString("D2");
            }
            // Any color other than "Black" and any mode other than "CountUp" fall back to the
            // defaults.
            SetTextColor(textColor == "Black" ? "Black" : "White");
            SetMode(mode == "CountUp" ? "CountUp" : "Countdown");
            _currentPosXPercent = posXPercent;
            _currentPosYPercent = posYPercent;
            // Font family and size come from the caller; empty families fall
            // back to the default, for both the timer and the speaker notes.
            _timerFontFamily = string.IsNullOrEmpty(timerFontFamily) ? "Segoe UI" : timerFontFamily;
            // Percent of height becomes raw reference pixels: 20 percent × 480 = 96. The result is
            // rounded and clamped to 8–480, so a percent above 100 still caps at the full
            // reference height.
            _timerRawSize = Math.Clamp((int)Math.Round(fontSizePercent / 100.0 * ReferenceHeight), 8, 480);
            _snFontFamily = string.IsNullOrEmpty(speakerNotesFontFamily) ? "Segoe UI" : speakerNotesFontFamily;
            Trace.WriteLine($"[TIMER] Speaker notes initial font: font={_snFontFamily}, isNewTimer={string.IsNullOrEmpty(speakerNotesFontFamily)}");
            // The same conversion for notes: 5 percent × 480 = 24 raw pixels.
            _snRawSize = Math.Clamp((int)Math.Round(speakerNotesFontSizePercent / 100.0 * ReferenceHeight), 8, 480);
            // Positions are stored as given, without clamping. The Position methods keep each
            // element inside the canvas when drawing it.
            _snPosXPercent = speakerNotesXPercent;
            _snPosYPercent = speakerNotesYPercent;

            // OnCanvasLoaded writes these labels again from the same fields, so the values set
            // here also hold at first render.
            if (TimerFontLabel != null)
            {
                TimerFontLabel.Text = _timerFontFamily;
                TimerFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_timerFontFamily);
            }

            if (SpeakerNotesBox != null)
            {
                // A null notes text is stored as empty.
                SpeakerNotesBox.Text = speakerNotesText ?? string.Empty;
                SnFontLabel.Text = _snFontFamily;
                SnFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_snFontFamily);
            }

            RefreshOkState();
        }

        // Set slot snapshot
        public void SetSlotSnapshot(BitmapSource snapshot)
        {
            // Only stored here. OnCanvasLoaded applies it, so it must be set before the window
            // loads to show as the background.
            _slotSnapshot = snapshot;
        }

        private void OnCanvasLoaded(object sender, RoutedEventArgs e)
        {
            // The preview canvas follows the audience aspect ratio; Follow pushes
            // the current value and every later change.
            AudienceRatio.Follow(this, ratio =>
            {
                // Each pushed ratio is saved and the preview is refitted to it.
                _audienceAspectRatio = ratio;
                FitPreviewToDialog(ratio);
            });

            // Slot snapshot becomes the preview background once, when the dialog opens.
            if (_slotSnapshot != null)
            {
                PreviewBackgroundImage.Source = _slotSnapshot;
                Trace.WriteLine($"[TIMER] Canvas opened: snapshot applied, " +
                    $"size={_slotSnapshot.PixelWidth}×{_slotSnapshot.PixelHeight}");
            }
            else
            {
                Trace.WriteLine("[TIMER] Canvas opened: no snapshot — black background fallback");
            }

            // Initialize font selector labels
            TimerFontLabel.Text = _timerFontFamily;
            TimerFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_timerFontFamily);
            SnFontLabel.Text = _snFontFamily;
            SnFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_snFontFamily);

            // Build the font lists with the current selections highlighted.
            BuildFontList(TimerFontListPanel, FontOptions, _timerFontFamily,
                font => SelectTimerFont(font));
            BuildFontList(SnFontListPanel, FontOptions, _snFontFamily,
                font => SelectSpeakerNotesFont(font));
            Trace.WriteLine($"[TIMER] Default font assigned on open: timerFont={_timerFontFamily}, notesFont={_snFontFamily}");

            // UpdateCanvasFontSize sets the preview text FontSize from the canvas
            // ActualHeight. The element Canvas.Left/Top are set by
            // PositionPreviewElement after the element has its real size.
            UpdateCanvasFontSize();
            // The preview text and notes content are filled in before the deferred positioning
            // pass, because positioning reads their measured sizes.
            UpdatePreviewText();
            UpdateSpeakerNotesCanvasElement();

            // Shows the timer's border and handles when the dialog opens.
            SelectPreviewElement(PreviewElement.Timer);

            // SizeChanged re-lays out the canvas children after window resize;
            // during a corner resize the element stays pinned to its anchor.
            TimerPreviewCanvas.SizeChanged += (_, _) =>
            {
                // Font sizes are recomputed first because they change element sizes, and
                // positioning depends on those sizes.
                UpdateCanvasFontSize();
                UpdateSpeakerNotesCanvasFontSize();
                PositionPreviewElement();
                PositionSpeakerNotesElement();
            };
            TimerTextElement.SizeChanged += (_, _) =>
            {
                // While this element is being corner-resized, a size change re-pins it to the
                // anchor instead of re-placing it from the stored percent.
                if (_isResizing && _resizeIsTimer) { AnchorResizedElement(TimerTextElement); return; }
                PositionPreviewElement();
            };
            SpeakerNotesElement.SizeChanged += (_, _) =>
            {
                if (_isResizing && !_resizeIsTimer) { AnchorResizedElement(SpeakerNotesElement); return; }
                PositionSpeakerNotesElement();
            };

            // Initial position after the Canvas has a real size — deferred so
            // ActualWidth/Height are populated by the time PositionPreviewElement
            // reads them.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                PositionPreviewElement();
                PositionSpeakerNotesElement();
            }));
        }

        // Sizes the preview to the given aspect ratio at full width, then shrinks
        // it (keeping the ratio) when the dialog would not fit the available height.
        private void FitPreviewToDialog(double ratio)
        {
            // Clear any earlier width so the full available width is measured.
            TimerPreviewBorder.Width = double.NaN;
            // Forces a layout pass so ActualWidth reflects the cleared Width rather than the last
            // fitted value.
            UpdateLayout();
            double full = TimerPreviewBorder.ActualWidth;
            // Before the border has a width there is nothing to fit, so nothing is changed.
            if (full <= 0) return;
            double fullH = full / ratio;
            TimerPreviewBorder.Height = fullH;
            double avail = DialogFit.AvailableHeight(this);
            double needed = DialogFit.NeededHeight(this);
            // over is how far the dialog's needed height exceeds the available height with the
            // preview at full size. Example: a full width of 800 at 16:9 gives 450; if needed is
            // 90 over, the preview becomes 360 high and 640 wide.
            double over = needed - avail;
            if (over > 0)
            {
                // Floored at 1 so a dialog that is far too tall never gets a zero or negative
                // preview size.
                double h = Math.Max(1, fullH - over);
                TimerPreviewBorder.Height = h;
                TimerPreviewBorder.Width = Math.Max(1, h * ratio);
            }
            // Width stays NaN when no shrink was needed, so the log falls back to the measured
            // full width.
            Trace.WriteLine($"[ASPECT] TimerDialog preview sized: {(double.IsNaN(TimerPreviewBorder.Width) ? full : TimerPreviewBorder.Width):F0}×{TimerPreviewBorder.Height:F0} " +
                $"of full {full:F0}×{fullH:F0}, ratio={ratio:F4}, available={avail:F0}, over={over:F0}");
        }

        // ── Title bar drag ───────────────────────────────────────────────

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowDragHelper.BeginDrag(this, e);
        }

        // ── Window keys ──────────────────────────────────────────────────

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                DialogResult = false;   // Esc = Cancel

            // Return commits when no text box holds focus; inside a time field
            // TimeInput_KeyDown handles Return itself.
            if (e.Key == Key.Return && !(FocusManager.GetFocusedElement(this) is TextBox))
            {
                CommitOk();
            }
        }

        // A click landing outside the focused text box releases it: the time
        // fields normalize first, then focus clears.
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only while a TextBox holds logical focus in this window.
            if (FocusManager.GetFocusedElement(this) is not TextBox held) return;
            // IsChildOf walks up the visual tree from the clicked element, so clicks anywhere
            // inside the box's own template count as the same field.
            if (e.OriginalSource is DependencyObject src && IsChildOf(held, src)) return; // same field — native caret placement
            // Normalizes before focus is cleared. The LostFocus handler may run it again, which
            // leaves already-normalized fields unchanged.
            if (held == HoursBox || held == MinutesBox || held == SecondsBox) NormalizeTime();
            // Clears both logical focus in the box's scope and keyboard focus, so the box neither
            // shows a caret nor keeps focus.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(held), null);
            Keyboard.ClearFocus();
        }

        // ── Button handlers ───────────────────────────────────────────────

        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        private void OK_Click(object sender, RoutedEventArgs e) => CommitOk();

        private void CountdownPill_Click(object sender, RoutedEventArgs e)
        {
            SetMode("Countdown");
        }

        private void CountUpPill_Click(object sender, RoutedEventArgs e)
        {
            SetMode("CountUp");
        }

        private void WhiteColorBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTextColor("White");
        }

        private void BlackColorBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTextColor("Black");
        }

        // Reset restores every field of the timer and the speaker notes to its default.
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            HoursBox.Text = "00";
            MinutesBox.Text = "00";
            SecondsBox.Text = "00";
            SetMode("Countdown");
            SetTextColor("White");
            _currentPosXPercent = 0;
            _currentPosYPercent = 0;
            _timerFontFamily = "Segoe UI";
            // 96 raw pixels is 20 percent of the reference height, matching the SetValues default.
            _timerRawSize = 96;
            TimerFontLabel.Text = _timerFontFamily;
            TimerFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_timerFontFamily);
            // The list is rebuilt so the highlighted entry matches the reset font.
            BuildFontList(TimerFontListPanel, FontOptions, _timerFontFamily,
                font => SelectTimerFont(font));
            UpdateCanvasFontSize();
            // Reset also clears the speaker notes text and position
            SpeakerNotesBox.Text = string.Empty;
            _snFontFamily = "Segoe UI";
            _snRawSize = 24;
            _snPosXPercent = 0;
            _snPosYPercent = -25;
            SnFontLabel.Text = _snFontFamily;
            SnFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_snFontFamily);
            BuildFontList(SnFontListPanel, FontOptions, _snFontFamily,
                font => SelectSpeakerNotesFont(font));
            Trace.WriteLine($"[TIMER] Reset all: timerFont={_timerFontFamily}, notesFont={_snFontFamily}");
            RefreshOkState();
            if (OkBtn.IsEnabled) OkBtn.Focus();   // never strand focus on a disabled button
            else HoursBox.Focus();
            UpdatePreviewText();
            UpdateSpeakerNotesCanvasElement();
            // Positioning is deferred until layout has measured the reset text and font sizes,
            // because it reads the elements' ActualWidth and ActualHeight.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                PositionPreviewElement();
                PositionSpeakerNotesElement();
            }));
        }

        // ── Time input handlers ───────────────────────────────────────────

        private void TimeInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting on focus lets a typed digit replace the whole two-digit value.
            if (sender is TextBox tb) tb.SelectAll();
        }

        private void TimeInput_PreviewTextInput(object sender,
            TextCompositionEventArgs e)
        {
            // Each text input must be exactly one digit; anything else is marked handled and never
            // reaches the box. Keys such as Backspace are not text input, so they still work.
            e.Handled = !Regex.IsMatch(e.Text, "^\\d$");
        }

        private void TimeInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Marked handled before focus moves. Once OK has focus, this bubbling Return would
            // otherwise reach Window_KeyDown with no text box focused and commit at once.
            e.Handled = true;
            NormalizeTime();
            // Return walks from hours to minutes to seconds, then to OK.
            if (sender == HoursBox) MinutesBox.Focus();
            else if (sender == MinutesBox) SecondsBox.Focus();
            else if (sender == SecondsBox)
            {
                OkBtn.Focus();
            }
        }

        private void TimeInput_LostFocus(object sender, RoutedEventArgs e)
        {
            NormalizeTime();
        }

        private void TimeInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Runs on every keystroke, so OK arms as soon as any field holds a nonzero value,
            // before normalization.
            RefreshOkState();
            if (TimerPreviewText == null) return; // XAML not ready yet during construction
            UpdatePreviewText();
        }

        // Carries overflowing seconds into minutes and minutes into hours
        // (hours capped at 99) and writes the fields back as two digits.
        private void NormalizeTime()
        {
            // Negative values and text that does not parse become 0 before carrying.
            int hours = int.TryParse(HoursBox.Text, out var hv) ? Math.Max(0, hv) : 0;
            int minutes = int.TryParse(MinutesBox.Text, out var mv) ? Math.Max(0, mv) : 0;
            int seconds = int.TryParse(SecondsBox.Text, out var sv) ? Math.Max(0, sv) : 0;
            string before = $"{hours:D2}:{minutes:D2}:{seconds:D2}";

            // Example: 00 75 90 becomes minutes 76 and seconds 30, then hours 1 and minutes 16,
            // shown as 01:16:30.
            minutes += seconds / 60;
            seconds %= 60;
            hours += minutes / 60;
            minutes %= 60;
            // The hour cap drops the excess instead of carrying it further; minutes and seconds
            // keep their remainders.
            hours = Math.Min(hours, 99);

            // Always written back as two digits, so 5 becomes 05.
            HoursBox.Text = hours.ToString("D2");
            MinutesBox.Text = minutes.ToString("D2");
            SecondsBox.Text = seconds.ToString("D2");

            string after = $"{hours:D2}:{minutes:D2}:{seconds:D2}";
            // Logged only when carrying or the cap actually changed a value. Padding differences
            // such as 5 versus 05 do not count, because before is already formatted from the
            // parsed numbers.
            if (before != after)
                Trace.WriteLine($"[TIMER] Duration normalized: {before} → {after}");
            RefreshOkState();
        }

        private static int ParseBox(TextBox box, int max)
        {
            // Clamps rather than carries, so TotalSeconds reads in-range values even between
            // normalizations.
            return int.TryParse(box.Text, out var value) ? Math.Clamp(value, 0, max) : 0;
        }

        // ── Timer preview canvas drag handlers ────────────────────────
        // Drag with snap-to-center guides.

        private void TimerText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the timer selects it before the drag starts, so its border shows during the
            // move.
            SelectPreviewElement(PreviewElement.Timer);
            _isDragging = true;
            _dragStart = e.GetPosition(TimerPreviewCanvas);
            // Start points are kept so each move works from the total mouse offset, not from small
            // steps added up.
            _elementStart = new Point(
                Canvas.GetLeft(TimerTextElement),
                Canvas.GetTop(TimerTextElement));
            // Capture keeps MouseMove and MouseLeftButtonUp arriving at the element while the
            // cursor is outside it.
            bool captured = TimerTextElement.CaptureMouse();
            Trace.WriteLine($"[TIMER] Canvas drag attempted: element=TimerTextElement, " +
                $"MouseDown received=true, capture acquired={captured}, " +
                $"startPos=({_dragStart.X:F1},{_dragStart.Y:F1}), " +
                $"elemPos=({_elementStart.X:F1},{_elementStart.Y:F1}), " +
                $"posX={_currentPosXPercent:F1}%, posY={_currentPosYPercent:F1}%");
            // Handled so the press does not travel on to parent handlers.
            e.Handled = true;
        }

        private void TimerText_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            double canvasW = TimerPreviewCanvas.ActualWidth;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            double elW = TimerTextElement.ActualWidth;
            double elH = TimerTextElement.ActualHeight;
            // Without layout there are no sizes to clamp against, so the move is ignored.
            if (canvasW <= 0 || elW <= 0) return;

            Point currentPos = e.GetPosition(TimerPreviewCanvas);
            // Example: the element started at left 100 and the mouse moved +30, giving newLeft 130
            // before clamping.
            double newLeft = _elementStart.X + (currentPos.X - _dragStart.X);
            double newTop = _elementStart.Y + (currentPos.Y - _dragStart.Y);
            Trace.WriteLine($"[TIMER] Drag move: cursor=({currentPos.X:F1},{currentPos.Y:F1}), " +
                $"elemPos=({newLeft:F1},{newTop:F1})");

            // Clamp within canvas.
            newLeft = Math.Clamp(newLeft, 0, Math.Max(0, canvasW - elW));
            // The clamp keeps the whole element inside the canvas. If the element is larger than
            // the canvas, the upper bound becomes 0 and it sits at the top or left edge.
            newTop = Math.Clamp(newTop, 0, Math.Max(0, canvasH - elH));

            // Snap check: element center distance to canvas center axes.
            double elCenterX = newLeft + elW / 2.0;
            double elCenterY = newTop + elH / 2.0;
            double canCenterX = canvasW / 2.0;
            double canCenterY = canvasH / 2.0;
            // The previous guide visibility shows whether a snap is new, so the log fires only
            // when a snap engages, not on every move.
            bool wasShowingH = HSnapGuide.Visibility == Visibility.Visible;
            bool wasShowingV = VSnapGuide.Visibility == Visibility.Visible;
            // snapH means the element's vertical center is near the horizontal center line; snapV
            // means its horizontal center is near the vertical line. Example: canvas height 300,
            // center 150, element center 144 — within 10, so it snaps to exactly 150.
            bool snapH = Math.Abs(elCenterY - canCenterY) < SnapThreshold;
            bool snapV = Math.Abs(elCenterX - canCenterX) < SnapThreshold;

            // Snap to center only.
            if (snapH) newTop = canCenterY - elH / 2.0;
            if (snapV) newLeft = canCenterX - elW / 2.0;

            if ((snapH && !wasShowingH) || (snapV && !wasShowingV))
            {
                string axes = snapH && snapV ? "both" : (snapH ? "horizontal" : "vertical");
                Trace.WriteLine($"[TIMER] Snap engaged: axis={axes}");
            }

            Canvas.SetLeft(TimerTextElement, newLeft);
            Canvas.SetTop(TimerTextElement, newTop);
            UpdateSnapGuides(snapH, snapV, canvasW, canvasH, canCenterX, canCenterY);
            e.Handled = true;
        }

        private void TimerText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            TimerTextElement.ReleaseMouseCapture();
            HSnapGuide.Visibility = Visibility.Collapsed;
            VSnapGuide.Visibility = Visibility.Collapsed;
            // The pixel position becomes the stored percent only at drop; during the drag the
            // stored percent keeps its old value.
            UpdateCurrentPositionPercents();
            Trace.WriteLine($"[TIMER] Canvas drag ended: " +
                $"posX={_currentPosXPercent:F1}%, posY={_currentPosYPercent:F1}%");
            e.Handled = true;
        }

        /// <summary>Click on the empty canvas clears the selection.</summary>
        private void PreviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press whose original source is the canvas itself clears the selection;
            // presses that originate in any child element do not.
            if (e.OriginalSource == TimerPreviewCanvas)
            {
                SelectPreviewElement(PreviewElement.None);
            }
        }

        // ── Resize handles ────────────────────────────────────────────
        // Grab a corner handle, drag away from the opposite corner to grow,
        // toward it to shrink.

        private void BeginResize(bool isTimer, int corner, System.Windows.Shapes.Rectangle handle,
            MouseButtonEventArgs e)
        {
            // Chosen by flag, so the timer and the notes share one resize path.
            FrameworkElement el = isTimer ? TimerTextElement : SpeakerNotesElement;
            double left = Canvas.GetLeft(el);
            double top = Canvas.GetTop(el);
            if (double.IsNaN(left) || double.IsNaN(top)) return; // not laid out yet
            // Grabbing a handle SELECTS its element the same way a click does.
            SelectPreviewElement(isTimer ? PreviewElement.Timer : PreviewElement.Notes);
            double w = el.ActualWidth, h = el.ActualHeight;
            // The anchor is the corner opposite the grabbed one: corner 0 (top-left) anchors
            // bottom-right, 1 (top-right) bottom-left, 2 (bottom-left) top-right, and 3
            // (bottom-right) top-left.
            _resizeAnchor = corner switch { 0 => new Point(left + w, top + h), 1 => new Point(left, top + h),
                2 => new Point(left + w, top), _ => new Point(left, top) };
            _resizeIsTimer = isTimer; _resizeCorner = corner;
            _resizeStartDist = Math.Max(1, Distance(e.GetPosition(TimerPreviewCanvas), _resizeAnchor));
            _resizeStartRaw = isTimer ? _timerRawSize : _snRawSize;
            // While _isResizing is set, the Position method for the target element returns early,
            // and its SizeChanged handler pins it to the anchor instead.
            _isResizing = true;
            _resizeHandle = handle;
            // Capture goes to the handle, whose MouseMove and MouseLeftButtonUp forward to the
            // resize methods.
            handle.CaptureMouse();
            Trace.WriteLine($"[TIMER] Resize started: target={(isTimer ? "timer" : "speaker notes")}, " +
                $"corner={corner}, startSize={_resizeStartRaw}");
            e.Handled = true;
        }

        private void Resize_MouseMove(MouseEventArgs e)
        {
            if (!_isResizing) return;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            if (canvasH <= 0) return;
            // Example: canvas height 240 and raw size 96 give a starting preview font of 48 px.
            // With the cursor twice as far from the anchor, the font becomes 96 px, and raw
            // becomes 96 / 240 × 480 = 192.
            double ratio = Distance(e.GetPosition(TimerPreviewCanvas), _resizeAnchor) / _resizeStartDist;
            double startPreviewFontPx = _resizeStartRaw * canvasH / ReferenceHeight;
            // The preview size is clamped between 8 px and the full canvas height, so raw size
            // cannot exceed 480. The 8 px floor maps to a raw value that depends on canvas height:
            // 16 on a 240-high canvas.
            double newPx = Math.Clamp(startPreviewFontPx * ratio, MinResizeFontPx, canvasH);
            int newRaw = Math.Max(1, (int)Math.Round(newPx / canvasH * ReferenceHeight));
            if (_resizeIsTimer)
            {
                // An unchanged rounded size skips the font update and the layout work it would
                // cause.
                if (newRaw == _timerRawSize) { e.Handled = true; return; }
                _timerRawSize = newRaw;
                // The font change resizes the element, and its SizeChanged handler then re-pins
                // the anchored corner.
                UpdateCanvasFontSize();
            }
            else
            {
                if (newRaw == _snRawSize) { e.Handled = true; return; }
                _snRawSize = newRaw;
                UpdateSpeakerNotesCanvasFontSize();
            }
            e.Handled = true;
        }

        private void Resize_MouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_isResizing) return;
            _isResizing = false;
            // Capture is released from the stored handle because the mouse-up args carry no
            // reference to it here.
            _resizeHandle?.ReleaseMouseCapture();
            _resizeHandle = null;
            if (_resizeIsTimer)
            {
                // After a resize the element's new center is saved as percent, because anchoring
                // moved it.
                UpdateCurrentPositionPercents();
                Trace.WriteLine($"[TIMER] Resize ended: target=timer, size={_timerRawSize}, " +
                    $"posX={_currentPosXPercent:F1}%, posY={_currentPosYPercent:F1}%");
            }
            else
            {
                UpdateSpeakerNotesCurrentPositionPercents();
                Trace.WriteLine($"[TIMER] Resize ended: target=speaker notes, size={_snRawSize}, " +
                    $"posX={_snPosXPercent:F1}%, posY={_snPosYPercent:F1}%");
            }
            e.Handled = true;
        }

        // ── Mode/color toggles ────────────────────────────────────────

        private void SetMode(string mode)
        {
            // Both pills are styled in one pass, so exactly one shows as active.
            SelectedMode = mode;
            var green = Color.FromRgb(0x27, 0xAE, 0x60);
            var dark = Color.FromRgb(0x1E, 0x1E, 0x1E);
            CountdownPill.Background = new SolidColorBrush(mode == "Countdown" ? green : dark);
            CountdownPill.Foreground = new SolidColorBrush(mode == "Countdown" ? Colors.White : Color.FromRgb(0x80, 0x80, 0x80));
            CountUpPill.Background = new SolidColorBrush(mode == "CountUp" ? green : dark);
            CountUpPill.Foreground = new SolidColorBrush(mode == "CountUp" ? Colors.White : Color.FromRgb(0x80, 0x80, 0x80));
        }

        private void SetTextColor(string color)
        {
            SelectedTextColor = color;
            var blue = Color.FromRgb(0x29, 0x80, 0xB9);
            var dark = Color.FromRgb(0x1E, 0x1E, 0x1E);
            WhiteColorBtn.Background = new SolidColorBrush(color == "White" ? blue : dark);
            BlackColorBtn.Background = new SolidColorBrush(color == "Black" ? blue : dark);
            // The preview color follows the choice; this step is skipped while the preview text
            // does not yet exist.
            if (TimerPreviewText != null) UpdatePreviewText();
        }

        /// <summary>Updates the preview FontSize from the preview canvas height.
        /// FontSize is set imperatively (not bound) so drag-resize can write it
        /// and the canvas-height recalc keeps it stable across window resize.</summary>
        private void UpdateCanvasFontSize()
        {
            double canvasH = TimerPreviewCanvas.ActualHeight;
            if (canvasH <= 0) return;
            // Raw reference pixels become preview pixels: raw 96 is 20 percent, which is 48 px on
            // a 240-high canvas.
            double fontPct = _timerRawSize / ReferenceHeight * 100.0;
            TimerPreviewText.FontSize = Math.Max(MinResizeFontPx, canvasH * fontPct / 100.0);
            TimerPreviewText.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_timerFontFamily);
        }

        private void UpdateSpeakerNotesCanvasFontSize()
        {
            double canvasH = TimerPreviewCanvas.ActualHeight;
            if (canvasH <= 0) return;
            double fontPct = _snRawSize / ReferenceHeight * 100.0;
            // The notes preview floor is 6 px, below the timer's 8.
            SpeakerNotesPreviewText.FontSize = Math.Max(6, canvasH * fontPct / 100.0);
            SpeakerNotesPreviewText.FontFamily = DralaFen.App.Services.FontResolver.Resolve(_snFontFamily);
        }

        private void UpdatePreviewText()
        {
            // Unlike TotalSeconds, these values are not clamped, so the preview shows the carried
            // total at once: 00 90 00 previews as 01:30:00.
            int h = int.TryParse(HoursBox?.Text, out var hv) ? hv : 0;
            int m = int.TryParse(MinutesBox?.Text, out var mv) ? mv : 0;
            int s = int.TryParse(SecondsBox?.Text, out var sv) ? sv : 0;
            int total = h * 3600 + m * 60 + s;
            // Zero or less shows 0:00. Under an hour shows MM:SS (90 becomes 01:30). An hour or
            // more shows HH:MM:SS (3725 becomes 01:02:05).
            TimerPreviewText.Text = total <= 0 ? "0:00"
                : total >= 3600
                    ? $"{total / 3600:D2}:{(total % 3600) / 60:D2}:{total % 60:D2}"
                    : $"{total / 60:D2}:{total % 60:D2}";
            // One text color is shared by the timer and the notes preview.
            var brush = SelectedTextColor == "Black" ? Brushes.Black : Brushes.White;
            TimerPreviewText.Foreground = brush;
            if (SpeakerNotesPreviewText != null) SpeakerNotesPreviewText.Foreground = brush;
        }


        private void UpdateSpeakerNotesCanvasElement()
        {
            // Notes that are only whitespace keep the element collapsed, matching the rule in
            // IsOkArmed.
            bool has = !string.IsNullOrWhiteSpace(SpeakerNotesBox?.Text);
            SpeakerNotesElement.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // Collapsed notes keep their old preview text and size until text appears again.
            if (!has) return;
            SpeakerNotesPreviewText.Text = SpeakerNotesBox.Text;
            UpdateSpeakerNotesCanvasFontSize();
        }

        private void PositionSpeakerNotesElement()
        {
            // Skipped while the notes are being dragged or corner-resized, so the live pixel
            // position is not overwritten from the older stored percent.
            if (_snIsDragging || (_isResizing && !_resizeIsTimer)) return;
            double canvasW = TimerPreviewCanvas.ActualWidth;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            double elW = SpeakerNotesElement.ActualWidth;
            double elH = SpeakerNotesElement.ActualHeight;
            if (canvasW <= 0 || elW <= 0) return;
            double canvasCenterX = canvasW / 2.0;
            double canvasCenterY = canvasH / 2.0;
            // Percent is a share of the canvas size measured from center: on a 400×300 canvas, Y
            // −25 puts the center at 150 − 75 = 75.
            double elCenterX = canvasCenterX + canvasW * _snPosXPercent / 100.0;
            double elCenterY = canvasCenterY + canvasH * _snPosYPercent / 100.0;
            // The clamp keeps the element inside the canvas, so a stored percent near ±50 still
            // draws fully visible.
            double newLeft = Math.Clamp(elCenterX - elW / 2.0, 0, Math.Max(0, canvasW - elW));
            double newTop = Math.Clamp(elCenterY - elH / 2.0, 0, Math.Max(0, canvasH - elH));
            Canvas.SetLeft(SpeakerNotesElement, newLeft);
            Canvas.SetTop(SpeakerNotesElement, newTop);
        }

        private void UpdateSpeakerNotesCurrentPositionPercents()
        {
            double canvasW = TimerPreviewCanvas.ActualWidth;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            double elW = SpeakerNotesElement.ActualWidth;
            double elH = SpeakerNotesElement.ActualHeight;
            if (canvasW <= 0 || elW <= 0) return;
            double elCenterX = Canvas.GetLeft(SpeakerNotesElement) + elW / 2.0;
            double elCenterY = Canvas.GetTop(SpeakerNotesElement) + elH / 2.0;
            // The inverse of PositionSpeakerNotesElement. Because drags clamp first, the stored
            // percent reflects the clamped position.
            _snPosXPercent = (elCenterX - canvasW / 2.0) / canvasW * 100.0;
            _snPosYPercent = (elCenterY - canvasH / 2.0) / canvasH * 100.0;
        }

        private void PositionPreviewElement()
        {
            // Same guard as for the notes: an active timer drag or timer resize owns the pixel
            // position.
            if (_isDragging || (_isResizing && _resizeIsTimer)) return;
            double canvasW = TimerPreviewCanvas.ActualWidth;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            double elW = TimerTextElement.ActualWidth;
            double elH = TimerTextElement.ActualHeight;
            if (canvasW <= 0 || elW <= 0) return;

            double canvasCenterX = canvasW / 2.0;
            double canvasCenterY = canvasH / 2.0;
            // Example: canvas 400 wide and X at 10 percent give center 200 + 40 = 240, so a
            // 100-wide element gets left 190.
            double elCenterX = canvasCenterX + canvasW * _currentPosXPercent / 100.0;
            double elCenterY = canvasCenterY + canvasH * _currentPosYPercent / 100.0;

            double newLeft = Math.Clamp(elCenterX - elW / 2.0, 0,
                Math.Max(0, canvasW - elW));
            double newTop = Math.Clamp(elCenterY - elH / 2.0, 0,
                Math.Max(0, canvasH - elH));

            Canvas.SetLeft(TimerTextElement, newLeft);
            Canvas.SetTop(TimerTextElement, newTop);
        }

        private void UpdateCurrentPositionPercents()
        {
            double canvasW = TimerPreviewCanvas.ActualWidth;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            double elW = TimerTextElement.ActualWidth;
            double elH = TimerTextElement.ActualHeight;
            if (canvasW <= 0 || elW <= 0) return;

            double elCenterX = Canvas.GetLeft(TimerTextElement) + elW / 2.0;
            double elCenterY = Canvas.GetTop(TimerTextElement) + elH / 2.0;

            // The inverse: center 240 on a 400-wide canvas gives (240 − 200) / 400 × 100 = 10
            // percent.
            _currentPosXPercent = (elCenterX - canvasW / 2.0) / canvasW * 100.0;
            _currentPosYPercent = (elCenterY - canvasH / 2.0) / canvasH * 100.0;
        }

        private void UpdateSnapGuides(bool snapH, bool snapV,
            double canvasW, double canvasH, double cx, double cy)
        {
            // Both elements share these guides. The horizontal one spans the full width at the
            // center Y, the vertical one the full height at the center X, and each hides when its
            // axis did not snap.
            if (snapH)
            {
                HSnapGuide.X1 = 0; HSnapGuide.Y1 = cy;
                HSnapGuide.X2 = canvasW; HSnapGuide.Y2 = cy;
                HSnapGuide.Visibility = Visibility.Visible;
            }
            else HSnapGuide.Visibility = Visibility.Collapsed;

            if (snapV)
            {
                VSnapGuide.X1 = cx; VSnapGuide.Y1 = 0;
                VSnapGuide.X2 = cx; VSnapGuide.Y2 = canvasH;
                VSnapGuide.Visibility = Visibility.Visible;
            }
            else VSnapGuide.Visibility = Visibility.Collapsed;
        }

        // Build one element's four corner handles into (and over) its wrapper.
        // Collapsed until selected.
        private System.Windows.Shapes.Rectangle[] CreateResizeHandles(Grid wrapper, bool isTimer)
        {
            // Each handle is 8×8 with a −4 margin, so its center sits on the wrapper's corner.
            var stroke = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
            System.Windows.Shapes.Rectangle[] handles = new System.Windows.Shapes.Rectangle[4];
            // The corner index encodes position: 0 and 2 align left, 0 and 1 align top, and 0 and
            // 3 get the NW–SE cursor.
            for (int corner = 0; corner < 4; corner++)
            {
                var handle = new System.Windows.Shapes.Rectangle
                {
                    Width = 8, Height = 8,
                    Fill = Brushes.White,
                    Stroke = stroke,
                    StrokeThickness = 1,
                    Margin = new Thickness(-4),
                    HorizontalAlignment = (corner == 0 || corner == 2) ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    VerticalAlignment = corner <= 1 ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                    Cursor = (corner == 0 || corner == 3) ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW,
                    Visibility = Visibility.Collapsed
                };
                // The loop variable is copied so each handler keeps its own corner.
                int c = corner;
                handle.MouseLeftButtonDown += (h, e) => BeginResize(isTimer, c, (System.Windows.Shapes.Rectangle)h, e);
                handle.MouseMove += (_, e) => Resize_MouseMove(e);
                handle.MouseLeftButtonUp += (_, e) => Resize_MouseLeftButtonUp(e);
                handles[corner] = handle;
                // The handles live inside the wrapper grid, so they follow the element's position
                // and size without being positioned themselves.
                wrapper.Children.Add(handle);
            }
            return handles;
        }

        private void SelectPreviewElement(PreviewElement element)
        {
            // Notes can be selected only while the notes element is visible; otherwise the timer
            // is selected instead.
            if (element == PreviewElement.Notes && SpeakerNotesElement.Visibility != Visibility.Visible)
                element = PreviewElement.Timer;
            _selectedElement = element;
            var timerVis = element == PreviewElement.Timer ? Visibility.Visible : Visibility.Collapsed;
            var snVis = element == PreviewElement.Notes ? Visibility.Visible : Visibility.Collapsed;
            TimerTextBorderRect.Visibility = timerVis;
            SpeakerNotesBorderRect.Visibility = snVis;
            // Each handle set shows or hides together with the border rectangle of the same
            // element.
            foreach (var handle in _timerHandles) handle.Visibility = timerVis;
            foreach (var handle in _snHandles) handle.Visibility = snVis;
        }

        // Keep the anchor corner pinned as the box grows/shrinks — the element
        // extends away from the anchor only.
        private void AnchorResizedElement(FrameworkElement el)
        {
            double w = el.ActualWidth, h = el.ActualHeight;
            // Left-side handles (0, 2) keep the right edge on the anchor; top handles (0, 1) keep
            // the bottom edge. Example: corner 0, anchor (300, 200) and new size 120×50 give left
            // 180 and top 150.
            Canvas.SetLeft(el, _resizeCorner is 0 or 2 ? _resizeAnchor.X - w : _resizeAnchor.X);
            Canvas.SetTop(el, _resizeCorner <= 1 ? _resizeAnchor.Y - h : _resizeAnchor.Y);
        }

        private static double Distance(Point a, Point b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        private static bool IsChildOf(DependencyObject parent, DependencyObject child)
        {
            // Walks from the child up through its visual parents to the root. It returns true when
            // the parent is met, including when both are the same object.
            for (DependencyObject o = child; o != null; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
                if (o == parent) return true;
            return false;
        }

        private void BuildFontList(StackPanel panel, string[] fonts, string selectedFont, Action<string> onSelect)
        {
            // Rebuilt from scratch each time, so the highlight matches selectedFont and the old
            // items are replaced.
            panel.Children.Clear();
            var selectedBrush = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
            var normalBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x25));
            var hoverBrush = new SolidColorBrush(Color.FromRgb(0x38, 0x38, 0x38));
            foreach (var font in fonts)
            {
                bool isSelected = font == selectedFont;
                var item = new Border
                {
                    Background = isSelected ? selectedBrush : normalBrush,
                    Padding = new Thickness(8, 5, 8, 5),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                item.Child = new TextBlock
                {
                    Text = font,
                    FontFamily = DralaFen.App.Services.FontResolver.Resolve(font),
                    Foreground = Brushes.White,
                    FontSize = 13
                };
                string capturedFont = font;
                // Selection fires when the button is released over the item.
                item.MouseLeftButtonUp += (_, _) => onSelect(capturedFont);
                // Hover and leave compare against the current family field for this panel, not the
                // selectedFont argument, so the selected entry never takes the hover color.
                item.MouseEnter += (_, _) => { if (capturedFont != (panel == TimerFontListPanel ? _timerFontFamily : _snFontFamily)) item.Background = hoverBrush; };
                item.MouseLeave += (_, _) => item.Background = capturedFont == (panel == TimerFontListPanel ? _timerFontFamily : _snFontFamily) ? selectedBrush : normalBrush;
                panel.Children.Add(item);
            }
        }

        private void SelectTimerFont(string font)
        {
            _timerFontFamily = font;
            TimerFontLabel.Text = font;
            TimerFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(font);
            // Selecting closes the popup, rebuilds the list with the new highlight and applies the
            // font to the preview.
            TimerFontPopup.IsOpen = false;
            BuildFontList(TimerFontListPanel, FontOptions, font, f => SelectTimerFont(f));
            // UpdateCanvasFontSize also sets the preview FontFamily; it does nothing until the
            // canvas has a height.
            UpdateCanvasFontSize();
            Trace.WriteLine($"[TIMER] Font selected: target=timer, font={font}");
        }

        private void SelectSpeakerNotesFont(string font)
        {
            _snFontFamily = font;
            SnFontLabel.Text = font;
            SnFontLabel.FontFamily = DralaFen.App.Services.FontResolver.Resolve(font);
            SpeakerNotesFontPopup.IsOpen = false;
            BuildFontList(SnFontListPanel, FontOptions, font, f => SelectSpeakerNotesFont(f));
            UpdateSpeakerNotesCanvasFontSize();
            Trace.WriteLine($"[TIMER] Font selected: target=speaker-notes, font={font}");
        }

        // Timer font dropdown click
        private void TimerFontDropBtn_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt before toggling, so the highlight reflects the current family even after
            // Reset or SetValues changed it.
            BuildFontList(TimerFontListPanel, FontOptions, _timerFontFamily,
                font => SelectTimerFont(font));
            // A second click on the button closes the popup.
            TimerFontPopup.IsOpen = !TimerFontPopup.IsOpen;
        }

        private void SpeakerNotesBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshOkState();
            UpdateSpeakerNotesCanvasElement();
            // Positioning waits for layout, so the notes element's newly measured size is used.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(PositionSpeakerNotesElement));
            // Non-empty notes select the notes element; clearing them while the
            // notes are selected hands the selection back to the timer.
            string text = SpeakerNotesBox?.Text ?? string.Empty;
            bool nonempty = !string.IsNullOrWhiteSpace(text);
            if (nonempty)
            {
                SelectPreviewElement(PreviewElement.Notes);
            }
            else if (_selectedElement == PreviewElement.Notes)
            {
                SelectPreviewElement(PreviewElement.Timer);
            }
            // The log shows at most the first 30 characters, followed by an ellipsis when cut.
            Trace.WriteLine($"[TIMER] Speaker notes text changed: text='{(text.Length > 30 ? text.Substring(0, 30) + "..." : text)}', visible={nonempty}");
        }

        private void SpeakerNotesFontBtn_Click(object sender, RoutedEventArgs e)
        {
            BuildFontList(SnFontListPanel, FontOptions, _snFontFamily,
                font => SelectSpeakerNotesFont(font));
            SpeakerNotesFontPopup.IsOpen = !SpeakerNotesFontPopup.IsOpen;
        }

        private void SpeakerNotesClear_Click(object sender, RoutedEventArgs e)
        {
            SpeakerNotesBox.Text = string.Empty;
        }

        // ── Speaker notes canvas drag handlers ─────────────────────────

        private void SpeakerNotes_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Notes get their own drag state, but they reuse the shared snap guides.
            SelectPreviewElement(PreviewElement.Notes);
            _snIsDragging = true;
            _snDragStartMouse = e.GetPosition(TimerPreviewCanvas);
            _snDragStartElem = new Point(Canvas.GetLeft(SpeakerNotesElement), Canvas.GetTop(SpeakerNotesElement));
            SpeakerNotesElement.CaptureMouse();
            Trace.WriteLine($"[TIMER] Speaker notes drag start: pos=({_snDragStartMouse.X:F1},{_snDragStartMouse.Y:F1})");
            e.Handled = true;
        }

        private void SpeakerNotes_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_snIsDragging) return;
            double canvasW = TimerPreviewCanvas.ActualWidth;
            double canvasH = TimerPreviewCanvas.ActualHeight;
            double elW = SpeakerNotesElement.ActualWidth;
            double elH = SpeakerNotesElement.ActualHeight;
            if (canvasW <= 0 || elW <= 0) return;

            var currentPos = e.GetPosition(TimerPreviewCanvas);
            // Same offset, clamp and snap steps as the timer drag, without the snap-engaged log.
            double newLeft = _snDragStartElem.X + (currentPos.X - _snDragStartMouse.X);
            double newTop = _snDragStartElem.Y + (currentPos.Y - _snDragStartMouse.Y);
            newLeft = Math.Clamp(newLeft, 0, Math.Max(0, canvasW - elW));
            newTop = Math.Clamp(newTop, 0, Math.Max(0, canvasH - elH));

            double elCenterX = newLeft + elW / 2.0;
            double elCenterY = newTop + elH / 2.0;
            double canCenterX = canvasW / 2.0;
            double canCenterY = canvasH / 2.0;
            bool snapH = Math.Abs(elCenterY - canCenterY) < SnapThreshold;
            bool snapV = Math.Abs(elCenterX - canCenterX) < SnapThreshold;
            if (snapH) newTop = canCenterY - elH / 2.0;
            if (snapV) newLeft = canCenterX - elW / 2.0;

            Canvas.SetLeft(SpeakerNotesElement, newLeft);
            Canvas.SetTop(SpeakerNotesElement, newTop);
            UpdateSnapGuides(snapH, snapV, canvasW, canvasH, canCenterX, canCenterY);
            e.Handled = true;
        }

        private void SpeakerNotes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_snIsDragging) return;
            _snIsDragging = false;
            SpeakerNotesElement.ReleaseMouseCapture();
            HSnapGuide.Visibility = Visibility.Collapsed;
            VSnapGuide.Visibility = Visibility.Collapsed;
            // Converted to percent only on drop, as for the timer.
            UpdateSpeakerNotesCurrentPositionPercents();
            Trace.WriteLine($"[TIMER] Speaker notes drag ended: posX={_snPosXPercent:F1}%, posY={_snPosYPercent:F1}%");
            e.Handled = true;
        }
    }
}
