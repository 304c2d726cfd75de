/*
 * Handles three jobs for the main window: scrub-bar drags that pause and then seek the preview and
 * live slots, the start-up fly-in that carries a ghost of the switch pill from the splash logo
 * onto the real pill, and the confirmation step before the window closes. The fly-in runs in a
 * chain: PlayStartupFlyIn starts a timer in WaitForSettledPillThenFly, the timer hands the settled
 * target to BuildAndRunFlyIn, and the finished animation calls OnSplitSettleCompleted; any missing
 * rect or exception drops into BailOutOfFlyIn instead. Both endings reach CompleteStartupSequence,
 * and both try the deferred command-line preset, which stays pending while the gate hold is set.
 * Window_Closing cancels the first close, asks the user, and then re-issues Close once
 * _closeConfirmed is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;
using Path = System.Windows.Shapes.Path;

namespace DralaFen.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Raised at most once; CompleteStartupSequence clears the subscriber list before invoking
        /// it.
        /// </summary>
        internal event Action? StartupSequenceCompleted;

        /// <summary>The fly-in samples the switch pill this often (ms) while it waits for the layout to settle.</summary>
        private const int PillSampleIntervalMs = 50;

        /// <summary>
        /// While true, RunPendingStartupPreset logs and returns without consuming
        /// _pendingStartupPreset, so the path survives until ReleaseStartupPreset clears this and
        /// retries.
        /// </summary>
        private bool _holdPresetForGate;
        /// <summary>A show path from the command line, run once the fly-in has started (or bailed).</summary>
        private string? _pendingStartupPreset;
        /// <summary>
        /// Guards CompleteStartupSequence so the bail path and the settle path cannot both raise
        /// the completion event.
        /// </summary>
        private bool _startupSequenceCompleted;
        /// <summary>The fly-in's ghost overlay while it animates; removed when it settles.</summary>
        private Canvas? _capturedOverlay;
        /// <summary>Set once the close was confirmed (or confirmation suppressed), so the next Closing passes.</summary>
        private bool _closeConfirmed;

        /// <summary>
        /// The display scrubber's begin and end are reached from both the Thumb drag events and the
        /// preview mouse-button events. This flag turns the second Begin or the second End of a
        /// pair into a no-op.
        /// </summary>
        private bool _isScrubberDragging;
        /// <summary>
        /// The preview scrubber's counterpart of _isScrubberDragging, with the same double-entry
        /// guard.
        /// </summary>
        private bool _isPreviewScrubberDragging;
        /// <summary>
        /// The live slot's IsVideoPlaying as read in BeginScrub; EndScrub uses it to decide whether
        /// to resume playback and what to write back.
        /// </summary>
        private bool _wasPlayingBeforeScrub;
        /// <summary>
        /// The preview slot's playing state as read in BeginPreviewScrub, which EndPreviewScrub
        /// restores.
        /// </summary>
        private bool _wasPreviewPlayingBeforeScrub;

        /// <summary>
        /// Setting this to false does not run the held preset. ReleaseStartupPreset clears the hold
        /// and runs the preset in one call.
        /// </summary>
        internal bool HoldStartupPresetForGate
        {
            get => _holdPresetForGate;
            set => _holdPresetForGate = value;
        }

        /// <summary>
        /// When cardGoverns is false, each border strokes three sides and leaves the side they
        /// share unstroked, so the seam has no double line. When it is true, a single Path outline
        /// replaces both borders.
        /// </summary>
        private void UpdateDisplayFrameOutline(bool cardGoverns)
        {
            if (!cardGoverns)
            {
                // Plain rectangular frame: the panels' own borders, no traced outline.
                DisplayFrameOutline.Visibility = Visibility.Collapsed;
                DisplayPanelBorder.BorderThickness = new Thickness(DisplayColumnShare, DisplayColumnShare, DisplayColumnShare, 0);
                DisplayControlBarFrame.BorderThickness = new Thickness(DisplayColumnShare, 0, DisplayColumnShare, DisplayColumnShare);
                return;
            }

            // The borders go strokeless and one continuous closed path traces the live panel on top of the
            // wider control panel, with rounded corners on the control panel.
            double liveW = DisplayPanelBorder.ActualWidth;
            double liveH = DisplayPanelBorder.ActualHeight;
            double controlW = DisplayControlBarFrame.ActualWidth;
            double controlH = DisplayControlBarFrame.ActualHeight;
            // Before the first layout pass ActualWidth/Height are 0, so the method returns and
            // leaves the borders and the outline as they were.
            if (liveW <= 0 || liveH <= 0 || controlW <= 0 || controlH <= 0)
            {
                return; // not measurable yet — keep whatever it was
            }

            const double cardClipPad = 4;
            double xRight = cardClipPad + controlW; // control panel's right
            // The live panel is centred over the control panel. For example, with controlW=400 and
            // liveW=300: x0=4+50=54, x1=354, xRight=404 and shoulderRun=50.
            double x0 = cardClipPad + (controlW - liveW) / 2; // live panel's left
            double x1 = x0 + liveW; // live panel's right
            double yTop = 0;
            double yEdge = liveH; // live panel's bottom / control panel's top
            double yBottom = liveH + controlH; // control panel's bottom
            double shoulderRun = Math.Max(0, x0 - cardClipPad); // the shoulders' run
            // Fillet radius, capped to fit under half the control panel's height and the shoulder run, floored at 0.5.
            double r = Math.Min(7.25, Math.Min(controlH / 2 - 0.75, shoulderRun));
            // With controlH=40 and shoulderRun=50, r=min(7.25, min(19.25, 50))=7.25. If the panels
            // are the same width, shoulderRun is 0 and r would be 0; the floor keeps every fillet
            // at a nonzero radius.
            if (r < 0.5)
            {
                r = 0.5;
            }

            // Stroke centre on an even 0.75 inset.
            double xControlLeft = cardClipPad + 0.75;
            // Every x edge and the outer top and bottom move inward by 0.75, but yEdge, the shared
            // seam, is not inset.
            double xControlRight = xRight - 0.75;
            double xLiveLeft = x0 + 0.75;
            double xLiveRight = x1 - 0.75;
            // yTop is 0, so this is the top edge inset by 0.75.
            double yT = yTop + 0.75;
            double yB = yBottom - 0.75;
            var data = new StreamGeometry();
            using (StreamGeometryContext ctx = data.Open())
            {
                // The figure starts at the live panel's top-left corner and runs clockwise, so
                // each ArcTo uses SweepDirection.Clockwise.
                ctx.BeginFigure(new Point(xLiveLeft, yT), isFilled: false, isClosed: true);
                ctx.LineTo(new Point(xLiveRight, yT), isStroked: true, isSmoothJoin: false);              // live panel's top edge
                ctx.LineTo(new Point(xLiveRight, yEdge), isStroked: true, isSmoothJoin: false);           // live panel's right edge
                ctx.LineTo(new Point(xControlRight - r, yEdge), isStroked: true, isSmoothJoin: false);    // right shoulder
                Arc(ctx, new Point(xControlRight, yEdge + r), r, SweepDirection.Clockwise);
                ctx.LineTo(new Point(xControlRight, yB - r), isStroked: true, isSmoothJoin: false);       // control panel's right edge
                Arc(ctx, new Point(xControlRight - r, yB), r, SweepDirection.Clockwise);
                ctx.LineTo(new Point(xControlLeft + r, yB), isStroked: true, isSmoothJoin: false);        // control panel's bottom edge
                Arc(ctx, new Point(xControlLeft, yB - r), r, SweepDirection.Clockwise);
                ctx.LineTo(new Point(xControlLeft, yEdge + r), isStroked: true, isSmoothJoin: false);     // control panel's left edge
                // This last fillet ends on the shared edge at xControlLeft+r, so the left shoulder line
                // continues straight to the live panel's left edge.
                Arc(ctx, new Point(xControlLeft + r, yEdge), r, SweepDirection.Clockwise);
                ctx.LineTo(new Point(xLiveLeft, yEdge), isStroked: true, isSmoothJoin: false);            // left shoulder
                ctx.LineTo(new Point(xLiveLeft, yT), isStroked: true, isSmoothJoin: false);               // live panel's left edge
            }
            // A frozen geometry is immutable, so WPF can render it without tracking changes.
            data.Freeze();
            DisplayFrameOutline.Data = data;
            DisplayFrameOutline.Visibility = Visibility.Visible;

            // The border strokes are zeroed only after the outline is visible, so one of the two
            // is always drawing the frame.
            DisplayPanelBorder.BorderThickness = new Thickness(0);
            DisplayControlBarFrame.BorderThickness = new Thickness(0);

            Trace.WriteLine($"[LAYOUT] Live-ring outline: regime=CARD panel={liveW:F0}×{liveH:F0} card={controlW:F0}×{controlH:F0} " +
                            $"shoulderRun={shoulderRun:F1} radius={r:F2} (borders strokeless, Path drawing)");
        }

        // One fillet: an arc of radius r to the given point, laid after the LineTo that reaches the arc's start.
        private static void Arc(StreamGeometryContext c, Point to, double r, SweepDirection sweep) =>
            c.ArcTo(to, new Size(r, r), 0, isLargeArc: false, sweep, isStroked: true, isSmoothJoin: false);

        // ------------------------------------------------------------------
        // Scrub bars — drag to seek the preview and display timelines.
        // ------------------------------------------------------------------
        private bool IsPreviewSlotSeekable()
        {
            // A null slot counts as seekable. The handlers then reach Begin/End, which check for
            // null themselves. The cast throws if DataContext is not a MainViewModel.
            var vm = (MainViewModel)DataContext;
            var preview = vm.PreviewSlot;
            return preview == null || preview.IsSeekable;
        }

        private bool IsLiveSlotSeekable()
        {
            var vm = (MainViewModel)DataContext;
            var live = vm.LiveSlot;
            return live == null || live.IsSeekable;
        }

        /// <summary>
        /// This handler and the mouse-down handler both fire for a single drag;
        /// _isPreviewScrubberDragging makes sure only the first call acts.
        /// </summary>
        private void PreviewScrubber_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (!IsPreviewSlotSeekable()) return;
            BeginPreviewScrub();
        }

        private void PreviewScrubber_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!IsPreviewSlotSeekable()) return;
            EndPreviewScrub();
        }

        /// <summary>
        /// Handling the tunnelling mouse-down on a non-seekable slot stops the slider from seeing
        /// the click, so the thumb does not jump.
        /// </summary>
        private void PreviewScrubber_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsPreviewSlotSeekable())
            {
                e.Handled = true;
                return;
            }

            BeginPreviewScrub();
        }

        private void PreviewScrubber_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsPreviewSlotSeekable())
            {
                e.Handled = true;
                return;
            }

            EndPreviewScrub();
        }

        private void BeginPreviewScrub()
        {
            // The flag goes true before the null check, so with no preview slot the matching End
            // still clears it.
            if (_isPreviewScrubberDragging) return;
            _isPreviewScrubberDragging = true;

            var vm = (MainViewModel)DataContext;
            var preview = vm.PreviewSlot;
            if (preview == null) return;

            preview.IsScrubberDragging = true;
            // The state is read before pausing so that EndPreviewScrub can restore what the user
            // had.
            _wasPreviewPlayingBeforeScrub = preview.IsVideoPlaying;

            // Audio slots are driven through AudioPlaybackService; video slots are driven through
            // their active MediaElement. If that element is null, nothing is paused.
            if (preview.Type == InputType.Audio)
            {
                AudioPlaybackService.Pause(preview);
            }
            else
            {
                preview.ActiveMediaElement?.Pause();
            }

            Trace.WriteLine($"[PREVIEW] Scrub begin: slot={preview.SlotIndex + 1}, wasPlaying={_wasPreviewPlayingBeforeScrub}");
        }

        private void EndPreviewScrub()
        {
            // The flag is cleared before the null check, so a missing slot cannot leave the
            // scrubber stuck in the dragging state.
            if (!_isPreviewScrubberDragging) return;

            _isPreviewScrubberDragging = false;
            var vm = (MainViewModel)DataContext;
            var preview = vm.PreviewSlot;
            if (preview == null) return;

            preview.IsScrubberDragging = false;

            if (preview.Type == InputType.Audio)
            {
                // Seeks to VideoPosition converted to a TimeSpan; for example, 12.5 becomes
                // 00:00:12.5. Playback resumes only if it was playing at the start of the drag.
                AudioPlaybackService.Seek(preview, TimeSpan.FromSeconds(preview.VideoPosition));
                if (_wasPreviewPlayingBeforeScrub)
                {
                    AudioPlaybackService.Play(preview);
                }
                // Written in both cases, so a slot that was paused before the drag stays marked
                // paused.
                preview.IsVideoPlaying = _wasPreviewPlayingBeforeScrub;
            }
            else
            {
                var me = preview.ActiveMediaElement;
                // With no MediaElement, this returns before IsVideoPlaying is restored and before
                // the end-of-scrub trace line.
                if (me == null) return;

                me.Position = TimeSpan.FromSeconds(preview.VideoPosition);
                // The position write is recorded before Play, so the trace shows the seek first
                // and the transport call after it.
                VideoFailTraceService.NotePositionWrite(me, "Scrubber(preview drag end)", TimeSpan.FromSeconds(preview.VideoPosition));
                if (_wasPreviewPlayingBeforeScrub)
                {
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Scrubber(preview drag end)", preview, me);
                    me.Play();
                }
                preview.IsVideoPlaying = _wasPreviewPlayingBeforeScrub;
            }

            Trace.WriteLine($"[PREVIEW] Scrub end: slot={preview.SlotIndex + 1}, seekTo={preview.VideoPosition:F1}s, resumed={_wasPreviewPlayingBeforeScrub}");
        }

        private void DisplayScrubber_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (!IsLiveSlotSeekable()) return;
            BeginScrub();
        }

        private void DisplayScrubber_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!IsLiveSlotSeekable()) return;
            EndScrub();
        }

        private void DisplayScrubber_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsLiveSlotSeekable())
            {
                e.Handled = true;
                return;
            }

            BeginScrub();
        }

        private void DisplayScrubber_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsLiveSlotSeekable())
            {
                e.Handled = true;
                return;
            }

            EndScrub();
        }

        private void BeginScrub()
        {
            if (_isScrubberDragging) return;
            _isScrubberDragging = true;

            var vm = (MainViewModel)DataContext;
            // Only the display scrubber marks the whole view model as dragging. This happens
            // before the live-slot null check, so it is set even when no slot is live.
            vm.IsScrubberDragging = true;
            var live = vm.LiveSlot;
            if (live == null) return;

            live.IsScrubberDragging = true;
            _wasPlayingBeforeScrub = live.IsVideoPlaying;

            if (live.Type == InputType.Audio)
            {
                AudioPlaybackService.Pause(live);
            }
            else
            {
                live.ActiveMediaElement?.Pause();
            }

            Trace.WriteLine($"[DISPLAY] Scrub begin: slot={live.SlotIndex + 1}, wasPlaying={_wasPlayingBeforeScrub}");
        }

        private void EndScrub()
        {
            if (!_isScrubberDragging) return;
            _isScrubberDragging = false;

            var vm = (MainViewModel)DataContext;
            // Cleared before the null check, mirroring BeginScrub, so the view model never stays
            // in the dragging state.
            vm.IsScrubberDragging = false;
            var live = vm.LiveSlot;
            if (live == null) return;

            live.IsScrubberDragging = false;

            if (live.Type == InputType.Audio)
            {
                AudioPlaybackService.Seek(live, TimeSpan.FromSeconds(live.VideoPosition));
                if (_wasPlayingBeforeScrub)
                {
                    AudioPlaybackService.Play(live);
                }
                live.IsVideoPlaying = _wasPlayingBeforeScrub;

                Trace.WriteLine($"[DISPLAY] Scrub end: slot={live.SlotIndex + 1}, seekTo={live.VideoPosition:F1}s, resumed={_wasPlayingBeforeScrub}, path=audio");
                // The audio path ends here with its own trace line; the video path follows.
                return;
            }

            var me = live.ActiveMediaElement;
            if (me == null) return;

            me.Position = TimeSpan.FromSeconds(live.VideoPosition);
            VideoFailTraceService.NotePositionWrite(me, "Scrubber(display drag end)", TimeSpan.FromSeconds(live.VideoPosition));
            if (_wasPlayingBeforeScrub)
            {
                VideoFailTraceService.NoteTransportOnFailed("Play", "Scrubber(display drag end)", live, me);
                me.Play();
            }
            live.IsVideoPlaying = _wasPlayingBeforeScrub;

            Trace.WriteLine($"[DISPLAY] Scrub end: slot={live.SlotIndex + 1}, seekTo={live.VideoPosition:F1}s, resumed={_wasPlayingBeforeScrub}, path=video");
        }

        /// <summary>
        /// Close raises Closing synchronously, so Window_Closing has already shown its dialog by
        /// the time this returns. The result is true only if confirmation was recorded during that
        /// call; the actual close then follows through the dispatcher.
        /// </summary>
        internal bool RequestCloseWithPrompt()
        {
            Close();
            return _closeConfirmed;
        }

        /// <summary>
        /// The hold has to be cleared first, or RunPendingStartupPreset would log the hold and
        /// return again.
        /// </summary>
        internal void ReleaseStartupPreset()
        {
            _holdPresetForGate = false;
            RunPendingStartupPreset();
        }

        /// <summary>
        /// The handler is copied and then cleared before invoking, so each subscriber runs once and
        /// the event cannot fire a second time.
        /// </summary>
        private void CompleteStartupSequence()
        {
            if (_startupSequenceCompleted) return;
            _startupSequenceCompleted = true;
            Trace.WriteLine("[SPLASH] Startup sequence complete — fly-in finished or bailed.");
            var handler = StartupSequenceCompleted;
            StartupSequenceCompleted = null;
            handler?.Invoke();
        }

        // Bailing just runs the deferred preset and finishes the sequence.
        private void BailOutOfFlyIn()
        {
            // The preset is queued before completion is announced, so subscribers to
            // StartupSequenceCompleted see the preset load already attempted or held.
            RunPendingStartupPreset();
            CompleteStartupSequence();
        }

        // Animates from the splash logo onto the switch pill; any failure or missing rect degrades to BailOutOfFlyIn.
        public void PlayStartupFlyIn(Rect? splashLogoScreenRect)
        {
            // Only synchronous failures are caught here; exceptions raised later in the timer tick
            // are caught inside that lambda.
            try
            {
                if (!splashLogoScreenRect.HasValue)
                {
                    BailOutOfFlyIn();
                    return;
                }

                WaitForSettledPillThenFly(splashLogoScreenRect.Value);
            }
            catch (Exception)
            {
                BailOutOfFlyIn();
            }
        }

        // Re-samples the pill on every timer tick and captures its target only after HeightFloorEvaluatedOnce is true
        // and the rect has held steady for two consecutive samples; 16 ticks is the hard cap.
        private void WaitForSettledPillThenFly(Rect splashLogoScreenRect)
        {
            // These locals are captured by the Tick lambda and keep their values from one tick to
            // the next.
            Rect? lastRect = null;
            int stable = 0;
            int ticks = 0;
            bool sawClamp = false; // the height-floor evaluation has happened since we began watching
            // Render priority lets each tick sample after layout work. At 50 ms with a 16-tick
            // cap, the wait lasts about 800 ms at most.
            var timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(PillSampleIntervalMs)
            };
            timer.Tick += (_, _) =>
            {
                try
                {
                    ticks++;
                    Rect? rect = MeasureSwitchPillRect();
                    // Once the height-floor evaluation shows up, any stability counted before it
                    // is dropped, because those rects may predate the clamp.
                    if (!sawClamp && HeightFloorEvaluatedOnce)
                    {
                        sawClamp = true;
                        stable = 0; // rect may be pre-clamp — restart stability
                    }
                    // A tick with a null rect resets stable to 0 but keeps lastRect. Example,
                    // after the clamp: A, A, A gives stable 0, 1, 2, and it is settled on the
                    // third sample. Because the reset at 409 is read here, a clamp arriving
                    // mid-run restarts the count from 1.
                    stable = rect.HasValue && lastRect.HasValue && RectsClose(lastRect.Value, rect.Value, 0.5) ? stable + 1 : 0;
                    if (rect.HasValue)
                    {
                        lastRect = rect; // keep the freshest reading
                    }

                    bool settled = sawClamp && stable >= 2 && lastRect.HasValue;
                    // On the cap, the last rect seen is used even if it never settled; only a run
                    // with no rect at all bails.
                    bool capped = ticks >= 16;
                    if (!settled && !capped)
                    {
                        return;
                    }

                    timer.Stop();
                    if (lastRect is not { } endRect)
                    {
                        BailOutOfFlyIn();
                        return;
                    }

                    // The window rect is gathered only for the trace line below.
                    var windowRect = new Rect(Left, Top, ActualWidth, ActualHeight);
                    Trace.WriteLine($"[FLYIN] target captured on tick {ticks} " +
                                    $"({(settled ? "settled after the height-floor evaluation" : "TICK CAP")}, " +
                                    $"clamp={(sawClamp ? "arrived" : "absent")}): " +
                                    $"pill=({endRect.X:F1},{endRect.Y:F1}) {endRect.Width:F1}×{endRect.Height:F1} " +
                                    $"window={windowRect.Width:F1}×{windowRect.Height:F1} at ({windowRect.X:F1},{windowRect.Y:F1}) " +
                                    $"state={WindowState}");

                    BuildAndRunFlyIn(splashLogoScreenRect, endRect);
                }
                catch (Exception)
                {
                    timer.Stop();
                    BailOutOfFlyIn();
                }
            };
            timer.Start();
        }

        // Builds a two-tone ghost of the pill over the splash logo's rect and animates it onto the pill,
        // while the logo fades in; the deferred preset is queued behind it.
        private void BuildAndRunFlyIn(Rect splashLogoScreenRect, Rect endRect)
        {
            // Kept as a local so the catch block can remove the overlay even if the failure comes
            // before _capturedOverlay is assigned.
            Canvas? capturedOverlay = null;
            // The first child of LogoPanel is treated as the logo that fades in; an empty panel
            // means no fade.
            UIElement? logoElement = LogoPanel.Children.Count > 0 ? LogoPanel.Children[0] : null;
            try
            {
                // Converts the splash rect from screen coordinates into RootGrid space, the same
                // space that MeasureSwitchPillRect returns endRect in.
                Rect splashInApp = new(
                    RootGrid.PointFromScreen(splashLogoScreenRect.TopLeft),
                    RootGrid.PointFromScreen(splashLogoScreenRect.BottomRight));
                // A zero-size source or target would give an infinite or zero scale below, so the
                // fly-in is abandoned.
                if (endRect.Width <= 0 || endRect.Height <= 0 || splashInApp.Width <= 0 || splashInApp.Height <= 0)
                {
                    BailOutOfFlyIn();
                    return;
                }

                double w = endRect.Width;
                double h = endRect.Height;

                // Half-tiles: green left / orange right, outer corners rounded, thin divider between.
                var green = (Color)ColorConverter.ConvertFromString(InfoToastGreenAccent);
                var orange = (Color)ColorConverter.ConvertFromString("#E0903A");
                var rest = (Color)ColorConverter.ConvertFromString("#2A2A2A");
                var darkStroke = (Color)ColorConverter.ConvertFromString("#1A1A1A");
                var greenBrush = new SolidColorBrush(green);
                var orangeBrush = new SolidColorBrush(orange);

                var leftArrow = new Path { Fill = Brushes.White, Data = Geometry.Parse("M 6,0 L 6,9 L 0,4.5 Z"), Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var rightArrow = new Path { Fill = Brushes.White, Data = Geometry.Parse("M 0,0 L 0,9 L 6,4.5 Z"), Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

                // Each half is w/2 wide. The 1.2-wide divider is placed at w/2-0.6, which centres
                // it on the seam.
                var greenHalf = new Border { Background = greenBrush, CornerRadius = new CornerRadius(6, 0, 0, 6), Width = w / 2, Height = h, Child = leftArrow };
                var orangeHalf = new Border { Background = orangeBrush, CornerRadius = new CornerRadius(0, 6, 6, 0), Width = w / 2, Height = h, Child = rightArrow };
                var divider = new Rectangle { Width = 1.2, Height = h, Fill = new SolidColorBrush(darkStroke) };

                Canvas.SetLeft(greenHalf, 0);
                Canvas.SetTop(greenHalf, 0);
                Canvas.SetLeft(orangeHalf, w / 2);
                Canvas.SetTop(orangeHalf, 0);
                Canvas.SetLeft(divider, w / 2 - 0.6);
                Canvas.SetTop(divider, 0);

                var innerInk = new Canvas { Width = w, Height = h };
                innerInk.Children.Add(greenHalf);
                innerInk.Children.Add(orangeHalf);
                innerInk.Children.Add(divider);

                // Start the ink scaled and translated over the splash logo's rect; the animations bring it to the pill.
                var settleScale = new ScaleTransform(splashInApp.Width / w, splashInApp.Height / h);
                // Scale is applied first, about the ink's top-left corner, which sits at endRect;
                // the translate then moves that corner onto the splash rect. Example: pill at
                // (500,20) 60×24 and splash at (300,200) 120×48 give scale (2,2) and translate
                // (-200,180).
                var settleTranslate = new TranslateTransform(splashInApp.X - endRect.X, splashInApp.Y - endRect.Y);
                var transform = new TransformGroup();
                transform.Children.Add(settleScale);
                transform.Children.Add(settleTranslate);
                innerInk.RenderTransform = transform;
                Canvas.SetLeft(innerInk, endRect.X);
                Canvas.SetTop(innerInk, endRect.Y);

                // The overlay ignores hit-testing so clicks reach the real controls. It spans both
                // grid rows and sits at ZIndex 1000, above the rest of the window.
                capturedOverlay = new Canvas { IsHitTestVisible = false };
                capturedOverlay.Children.Add(innerInk);
                Grid.SetRow(capturedOverlay, 0);
                Grid.SetRowSpan(capturedOverlay, 2);
                Panel.SetZIndex(capturedOverlay, 1000);
                RootGrid.Children.Add(capturedOverlay);

                if (logoElement != null)
                {
                    // The logo is hidden before the fade-in, so it appears only as the ghost
                    // arrives.
                    logoElement.Opacity = 0;
                }

                var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
                var easeInOut = new CubicEase { EasingMode = EasingMode.EaseInOut };
                // The transforms and the fade all begin at 200 ms and run for 700 ms, so the ghost
                // lands at about 900 ms.
                TimeSpan settleDuration = TimeSpan.FromMilliseconds(700);
                TimeSpan settleBegin = TimeSpan.FromMilliseconds(300);
                TimeSpan pillSettleDuration = TimeSpan.FromMilliseconds(260);
                TimeSpan pillFadeBegin = TimeSpan.FromMilliseconds(200);
                _capturedOverlay = capturedOverlay;

                // One animation per ScaleX / Y, one per X / Y.
                var scaleXAnimation = new DoubleAnimation(1, settleDuration)
                {
                    EasingFunction = easeOut,
                    BeginTime = pillFadeBegin
                };
                var scaleYAnimation = new DoubleAnimation(1, settleDuration)
                {
                    EasingFunction = easeOut,
                    BeginTime = pillFadeBegin
                };
                var translateXAnimation = new DoubleAnimation(0, settleDuration)
                {
                    EasingFunction = easeOut,
                    BeginTime = pillFadeBegin
                };
                var translateYAnimation = new DoubleAnimation(0, settleDuration)
                {
                    EasingFunction = easeOut,
                    BeginTime = pillFadeBegin
                };

                // Only ScaleX's Completed is hooked. All four animations share the same begin time
                // and duration, so it marks the end of the whole settle.
                scaleXAnimation.Completed += OnSplitSettleCompleted;
                settleScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
                settleScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
                settleTranslate.BeginAnimation(TranslateTransform.XProperty, translateXAnimation);
                settleTranslate.BeginAnimation(TranslateTransform.YProperty, translateYAnimation);

                if (logoElement != null)
                {
                    logoElement.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(0, 1, settleDuration) { EasingFunction = easeOut, BeginTime = pillFadeBegin });
                }

                // The preset load is queued at Background priority, so it runs after pending
                // render and input work, while the animation plays.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RunPendingStartupPreset));
            }
            catch (Exception)
            {
                // On failure the half-built overlay is removed and the logo made visible again
                // before falling back to the bail path.
                if (capturedOverlay != null)
                {
                    RootGrid.Children.Remove(capturedOverlay);
                }

                if (logoElement != null) logoElement.Opacity = 1;
                BailOutOfFlyIn();
            }
        }

        /// <summary>
        /// The ghost has landed on the switch pill: the overlay goes and the start-up sequence ends.
        /// </summary>
        private void OnSplitSettleCompleted(object? sender, EventArgs e)
        {
            // Removes the ghost that BuildAndRunFlyIn stored and clears the field, so a second
            // call finds nothing to remove.
            if (_capturedOverlay != null)
            {
                RootGrid.Children.Remove(_capturedOverlay);
                _capturedOverlay = null;
            }
            Trace.WriteLine("[FLYIN] Settle complete — ghost removed, the pill and logo stand alone.");
            CompleteStartupSequence();
        }

        /// <summary>
        /// Inclusive tolerance on all four values; a 0.5 shift in any one of them still counts as
        /// unchanged.
        /// </summary>
        private static bool RectsClose(Rect a, Rect b, double eps) =>
            Math.Abs(a.X - b.X) <= eps && Math.Abs(a.Y - b.Y) <= eps &&
            Math.Abs(a.Width - b.Width) <= eps && Math.Abs(a.Height - b.Height) <= eps;

        // The pill's rect in RootGrid coordinates. Null if the switch pill isn't up yet or can't be measured.
        private Rect? MeasureSwitchPillRect()
        {
            try
            {
                Border? pillBorder = FindSwitchPill();
                if (pillBorder == null) return null;
                // RenderSize is zero until the pill has been laid out, which the settle loop
                // treats as not measured yet.
                Size size = pillBorder.RenderSize;
                if (size.Width <= 0 || size.Height <= 0) return null;
                // TransformToVisual throws when the pill and RootGrid share no visual tree; the
                // catch turns that into null.
                Point topLeft = pillBorder.TransformToVisual(RootGrid).Transform(new Point(0, 0));
                return new Rect(topLeft, size);
            }
            catch
            {
                return null;
            }
        }

        private void RunPendingStartupPreset()
        {
            // The pending path is left in place, so ReleaseStartupPreset can run it later.
            if (_holdPresetForGate)
            {
                Trace.WriteLine("[PRESET] Deferred command-line preset HELD behind the Key-Gate — the rack stays empty until the gate is satisfied. See App.RunStartupGate → MainWindow.ReleaseStartupPreset.");
                return;
            }
            string? preset = _pendingStartupPreset;
            if (string.IsNullOrEmpty(preset)) return;

            // The path is cleared before loading, so the fly-in's queued call and the bail path
            // cannot load it twice, even if the load throws.
            _pendingStartupPreset = null;
            Trace.WriteLine($"[PRESET] Running deferred command-line preset load: '{preset}'");
            var vm = (MainViewModel)DataContext;
            vm.LoadPresetFromFile(preset);
        }

        /// <summary>
        /// The first Border child of TransitionPanel is taken as the switch pill; other child types
        /// are skipped.
        /// </summary>
        private Border? FindSwitchPill()
        {
            foreach (object child in TransitionPanel.Children)
            {
                if (child is Border b) return b;
            }

            return null;
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // After confirmation, the re-issued Close passes through here untouched.
            if (_closeConfirmed) return;
            if (IsGateOpen)
            {
                e.Cancel = true;
                TryCloseThroughGate();
                return;
            }

            // Cancelling before the modal dialog means any early return below leaves the window
            // open.
            e.Cancel = true; // always cancel first, show dialog, then decide

            BringToForeground(null);

            var vm = (MainViewModel)DataContext;
            Trace.WriteLine($"[PRESET] ConfirmCloseDialog opening: IsPresetDirty={vm.IsPresetDirty}, " +
                            $"IsDisplayActive={vm.IsDisplayActive}, " +
                            $"wallpaperChanged={vm.WallpaperChangedThisSession}, " +
                            $"taskbarChanged={vm.TaskbarChangedThisSession}");

            var dlg = new ConfirmCloseDialog(vm.IsDisplayActive, vm.WallpaperChangedThisSession, vm.TaskbarChangedThisSession, vm.IsPresetDirty)
                { Owner = this };
            // A dismissed or cancelled dialog leaves the close cancelled.
            if (dlg.ShowDialog() != true) return;

            // If the save fails or is declined, the window stays open and no clean-up runs.
            if (dlg.Action == ConfirmCloseAction.SaveAndClose && !TrySavePresetForClose(vm))
            {
                return;
            }

            // SystemEvents is static, so leaving this handler subscribed would keep the window
            // referenced after it closes.
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            ApplyRevertOnClose(dlg);
            // Set before the deferred Close, so that call passes straight through the check at the
            // top.
            _closeConfirmed = true;
            AspectHarness.CloseIfOpen();
            vm.CancelContentLoadsForShutdown();
            vm.CleanupOutput();
            // WPF does not allow Close to be called while a window is already closing, so the real
            // close is queued on the dispatcher until this handler has returned.
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
