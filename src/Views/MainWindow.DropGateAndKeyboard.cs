using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using Cursors = System.Windows.Input.Cursors;
using System.Windows.Shell;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

/// <summary>
/// Main application window with custom title bar.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Drag-and-drop from desktop — import multiple files into consecutive slots.
    /// Also handles internal slot reorder drops.
    /// </summary>
    private void Tile_Drop(object sender, DragEventArgs e)
    {
        DragDropIndicator.Visibility = Visibility.Collapsed;

        // A file drop from the desktop is handled first; reordering is tried only when the payload
        // is not a file list.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            var vm = (MainViewModel)DataContext;
            vm.ImportMultipleFiles(files);
            e.Handled = true;
            return;
        }

        // Internal slot reorder
        var sourceSlot = e.Data.GetData(typeof(InputSlot)) as InputSlot;
        // A drag of any other type is ignored here without marking it handled.
        if (sourceSlot is null) return;
        if (sender is Border border && border.DataContext is InputSlot targetSlot)
        {
            var vm = (MainViewModel)DataContext;
            int sourceIdx = vm.Slots.IndexOf(sourceSlot);
            int targetIdx = vm.Slots.IndexOf(targetSlot);
            System.Diagnostics.Trace.WriteLine($"[DROP] Drop on slot target index={targetIdx}, source index={sourceIdx}, sourceHash={sourceSlot.GetHashCode()}, targetHash={targetSlot.GetHashCode()}, payloadSlotIndex={sourceSlot.SlotIndex}");
            // IndexOf returns -1 when the dragged or target object is no longer in Slots, e.g.
            // after the rack was rebuilt mid-drag; the drop is then marked handled but changes
            // nothing.
            if (sourceIdx < 0 || targetIdx < 0)
            {
                // The drag payload names a slot object that is no
                // longer in Slots. Report it instead of silently doing nothing.
                System.Diagnostics.Trace.WriteLine(
                    $"[DROP] Reorder ignored — {(sourceIdx < 0 ? "source" : "target")} slot is no " +
                    $"longer in the rack (sourceIdx={sourceIdx}, targetIdx={targetIdx}, " +
                    $"count={vm.Slots.Count}). Stale drag payload; nothing to reorder.");
                e.Handled = true;
                return;
            }
            // Dropping a slot on itself is not marked handled and issues no reorder command.
            if (sourceIdx == targetIdx) return;
            vm.ReorderSlotCommand.Execute(new ReorderArgs(sourceIdx, targetIdx));
            e.Handled = true;
        }
    }

    private void TileStrip_DragLeave(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(InputSlot)) is not InputSlot) return;
        var pos = e.GetPosition(TileStripGrid);
        // DragLeave also fires when moving between child elements; the indicator is hidden only
        // when the pointer has really left the strip's bounds.
        if (pos.X < 0 || pos.X > TileStripGrid.ActualWidth
            || pos.Y < 0 || pos.Y > TileStripGrid.ActualHeight)
        {
            DragDropIndicator.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Drag-and-drop from rack to Preview panel (load, no cut).
    /// A blocked slot ignores the drop — no preview load. An unblocked slot
    /// loads normally.</summary>
    private void PreviewPanel_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetData(typeof(InputSlot)) is InputSlot
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void PreviewPanel_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(InputSlot)) is not InputSlot fromSlot) return;
        var vm = (MainViewModel)DataContext;
        var slotIndex = vm.Slots.IndexOf(fromSlot);
        if (slotIndex < 0)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[DROP] Preview load ignored — dragged slot is no longer in " +
                $"the rack (hash={fromSlot.GetHashCode()}, stale SlotIndex={fromSlot.SlotIndex}, count={vm.Slots.Count}).");
            e.Handled = true;
            return;
        }
        // A blocked slot may not be loaded into the workspace at all.
        if (!vm.TryBlockExtensionsFailure(slotIndex))
        {
            vm.LoadPreviewCommand.Execute(slotIndex);
        }
        e.Handled = true;
    }

    /// <summary>Drag-and-drop from rack to Program panel (load/cut).
    /// A blocked slot ignores the drop entirely — no load, no cut.
    /// A slot dropped on Program while it is the Preview source cuts (hard switch).</summary>
    private void DisplayPanel_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetData(typeof(InputSlot)) is InputSlot
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void DisplayPanel_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(InputSlot)) is not InputSlot fromSlot) return;
        var vm = (MainViewModel)DataContext;
        var slotIndex = vm.Slots.IndexOf(fromSlot);
        if (slotIndex < 0)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[DROP] Program load ignored — dragged slot is no longer in " +
                $"the rack (hash={fromSlot.GetHashCode()}, stale SlotIndex={fromSlot.SlotIndex}, count={vm.Slots.Count}).");
            e.Handled = true;
            return;
        }
        // Dragging the LIVE slot onto Program is a no-op:
        // the source is already live, and loading it again would bounce the media.
        if (fromSlot.IsLive)
        {
            e.Handled = true;
            return;
        }
        // A blocked slot may never reach Program.
        if (vm.TryBlockExtensionsFailure(slotIndex))
        {
            e.Handled = true;
            return;
        }
        // Dropping the slot that is CURRENTLY the Preview source on
        // Program is a HARD CUT — the same effect as the switch hotkey while it is in Preview.
        if (fromSlot.IsPreview)
        {
            vm.SwitchMediaCommand.Execute(null);
        }
        else
        {
            vm.LoadProgramCommand.Execute(slotIndex);
        }
        e.Handled = true;
    }

    // ── Licence-gate locking of the whole MainWindow ──────────────────
    // These members lock the whole window while a licence gate is open over it, and
    // route MainWindow's own close through the gate's ordinary quit instead of
    // tearing the gate down with it.

    /// <summary>The licence gate open over this window, or null.</summary>
    private KeyGateWindow? _gateOverThisWindow;
    /// <summary>The chrome's resize border as it was before the gate zeroed it.</summary>
    private Thickness _resizeBorderBeforeGate;
    /// <summary>True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE (a caption drag or edge resize).</summary>
    private bool _inSizeMoveLoop;

    /// <summary>True while a licence gate is open over this window.</summary>
    internal bool IsGateOpen => _gateOverThisWindow is not null;

    /// <summary>Called when a licence gate opens over this window. Locks this
    /// window — body overlay, keyboard, drops, edge resize, title-bar controls — but
    /// leaves drag / minimise / maximise / ✕ live.</summary>
    internal void EnterGatedState(KeyGateWindow gate)
    {
        _gateOverThisWindow = gate;
        ApplyGateLock(gated: true);
        Trace.WriteLine("[GATELOCK] ON — body overlay up, keyboard blocked, drops refused, edge resize off, " +
                        "bar controls disabled. Drag / minimise / maximise / ✕ stay live (FIX-38).");
    }

    /// <summary>Called when the gate over this window has gone. Restores this window as
    /// fully interactive.</summary>
    internal void ExitGatedState()
    {
        _gateOverThisWindow = null;
        ApplyGateLock(gated: false);
        Trace.WriteLine("[GATELOCK] OFF — the window is fully live again.");
    }

    /// <summary>Apply or remove the gate's lock: the overlay covering the content area,
    /// edge-resize disabling (WindowChrome.ResizeBorderThickness to 0) and the title-bar
    /// lock handled by ApplyTitleBarLock below.</summary>
    private void ApplyGateLock(bool gated)
    {
        // The overlay covers the content area and catches mouse and drag input; keyboard input is
        // blocked separately in the Preview key and text handlers.
        GateBlockOverlay.Visibility = gated ? Visibility.Visible : Visibility.Collapsed;

        // A keyboard event raised while gated is swallowed rather than handled by
        // SwitchMediaCommand / ToggleFtbCommand / … — see Window_PreviewKeyDown /
        // Window_PreviewKeyUp / Window_PreviewTextInput.

        var chrome = WindowChrome.GetWindowChrome(this);
        if (chrome is not null)
        {
            if (gated)
            {
                // The current thickness is saved before it is zeroed, so unlocking restores the
                // real border and not a fixed value.
                _resizeBorderBeforeGate = chrome.ResizeBorderThickness;
                chrome.ResizeBorderThickness = new Thickness(0);
            }
            else if (_resizeBorderBeforeGate != default)
            {
                chrome.ResizeBorderThickness = _resizeBorderBeforeGate;
            }
        }

        ApplyTitleBarLock(gated);
    }

    /// <summary>While gated, disables every title-bar element
    /// except the minimise/maximise/close window buttons (the group hosted in
    /// WindowButtonsPanel), which stay enabled as an escape hatch. Unlocking restores
    /// exactly the enablement each element had before.</summary>
    private void ApplyTitleBarLock(bool gated)
    {
        if (gated)
        {
            // Record what was enabled before the change, then disable every title-bar
            // element except the window buttons themselves.
            _barEnabledBeforeGate.Clear();
            // RightControlsPanel is skipped at this level and entered below, so only the
            // WindowButtonsPanel inside it stays enabled.
            foreach (UIElement child in TitlebarGrid.Children)
            {
                if (ReferenceEquals(child, RightControlsPanel))
                    continue;
                DisableForGate(child);
            }
            foreach (UIElement child in RightControlsPanel.Children)
            {
                if (ReferenceEquals(child, WindowButtonsPanel))
                    continue;
                DisableForGate(child);
            }
        }
        else
        {
            // Restore exactly the per-element enablement captured above.
            foreach (var pair in _barEnabledBeforeGate)
                pair.Key.IsEnabled = pair.Value;
            // Cleared after restoring, so a later lock captures fresh states and does not keep
            // references to old elements.
            _barEnabledBeforeGate.Clear();
        }
    }

    private void DisableForGate(UIElement element)
    {
        // Records the state before disabling; calling this twice for one element while locked
        // would record false and lose its real state.
        _barEnabledBeforeGate[element] = element.IsEnabled;
        element.IsEnabled = false;
    }

    /// <summary>The overlay that covers the content area refuses every
    /// drag and drop while a licence gate is open.</summary>
    private void GateBlockOverlay_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void GateBlockOverlay_Drop(object sender, DragEventArgs e)
    {
        Trace.WriteLine("[GATELOCK] Drop refused — a licence gate is open.");
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Hands keyboard focus back to the open gate at the next
    /// Input-priority dispatcher pass, unless the window is in a size/move loop or the
    /// gate has changed meanwhile.</summary>
    internal void ReturnFocusToGate(string via)
    {
        // The gate is captured now, so the deferred callback can tell whether the same gate is
        // still open.
        var gate = _gateOverThisWindow;
        if (gate is null) return;
        // A grab from inside a live size/move loop ENDS that loop.
        if (_inSizeMoveLoop) return;
        // Deferred to Input priority, so the pending activation change settles before focus is
        // taken back.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Does nothing if the gate closed or another gate replaced it before this callback
            // ran.
            if (!ReferenceEquals(_gateOverThisWindow, gate)) return;
            if (_inSizeMoveLoop) return;
            gate.Activate();
            gate.FocusKeyField();
            Trace.WriteLine("[GATELOCK] Focus returned to the gate (" + via + ").");
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>MainWindow's own title-bar ✕ must route through the gate's
    /// ordinary quit while a gate is open, instead of closing MainWindow out from under
    /// the gate.</summary>
    private bool TryCloseThroughGate()
    {
        var gate = _gateOverThisWindow;
        if (gate is null) return false;
        Trace.WriteLine("[GATELOCK] MainWindow close requested while gated — routing to " +
                        "the gate's own quit; no ConfirmCloseDialog (FIX-38).");
        // Returns true so the caller stops its own close; the gate's quit decides what happens
        // after that.
        gate.QuitFromOwner("MainWindow ✕");
        return true;
    }

    // ── Keyboard Forwarding to CefSharp ──────────────────────────────

    /// <summary>The panel whose web page takes the keyboard, or None.</summary>
    private WebFocusPanel _webFocusTarget = WebFocusPanel.None;
    /// <summary>The slots the panels showed before their latest change, so a browser that has left
    /// a panel can still be blurred.</summary>
    private InputSlot? _lastSeenPreviewSlot;
    private InputSlot? _lastSeenLiveSlot;

    internal static char? GetCharFromKey(Key key)
    {
        // Filled by GetKeyboardState with the live state of all 256 virtual keys, so ToUnicode
        // applies the current Shift and Caps state.
        var state = new byte[256];
        if (!GetKeyboardState(state)) return null;

        uint virtualKeyCode = (uint)KeyInterop.VirtualKeyFromKey(key);
        var sb = new System.Text.StringBuilder(2);
        int result = ToUnicode(virtualKeyCode, 0, state, sb, 2, 0);

        // A negative result (dead key) or 0 (no translation) yields null; only the first of up to
        // two UTF-16 units is used.
        if (result >= 1) return sb[0];
        return null;
    }

    internal static CefSharp.CefEventFlags GetCefModifiers()
    {
        var flags = CefSharp.CefEventFlags.None;
        var mods = Keyboard.Modifiers;

        if (mods.HasFlag(ModifierKeys.Shift)) flags |= CefSharp.CefEventFlags.ShiftDown;
        if (mods.HasFlag(ModifierKeys.Control)) flags |= CefSharp.CefEventFlags.ControlDown;
        if (mods.HasFlag(ModifierKeys.Alt)) flags |= CefSharp.CefEventFlags.AltDown;
        if (Keyboard.GetKeyStates(Key.CapsLock).HasFlag(KeyStates.Toggled)) flags |= CefSharp.CefEventFlags.CapsLockOn;

        return flags;
    }

    // ── Remappable app-level action clicker keys ──────────────
    // Switch / Fade to black / Play-Pause / Next / Back, driven from
    // preview_key_down (tunneling) so they also reach the Preview/Program
    // panels. Bindings live in AppSettings.

    /// <summary>Executes the clicker command bound to this key (any position
    /// in its binding). Returns true when the key was consumed as a clicker
    /// action.</summary>
    private bool TryHandleActionHotkey(Key key)
    {
        if (DataContext is not MainViewModel vm) return false;
        var settings = App.AppSettings;
        var name = KeyNames.Display(key);
        // Bindings are checked in a fixed order, so a key bound to two actions runs only the first
        // of them: Switch, then Fade, then Play/Pause, then Next, then Back.
        if (KeyNames.BindingContains(settings.EffectiveHotkeySwitch, key))
        {
            vm.SwitchMediaCommand.Execute(null);
        }
        else if (KeyNames.BindingContains(settings.EffectiveHotkeyFadeToBlack, key))
        {
            System.Diagnostics.Trace.WriteLine($"[CLICKER] {name} → Fade to black (IsFtbActive {vm.IsFtbActive}→{!vm.IsFtbActive})");
            vm.ToggleFtbCommand.Execute(null);
        }
        else if (KeyNames.BindingContains(settings.EffectiveHotkeyPlayPause, key))
        {
            var live = vm.LiveSlot;
            // Play/Pause acts only on the live slot and only when its command allows it; the key
            // still counts as consumed even when nothing happens.
            if (live is not null && vm.TogglePlayPauseCommand.CanExecute(live.SlotIndex))
                vm.TogglePlayPauseCommand.Execute(live.SlotIndex);
        }
        else if (KeyNames.BindingContains(settings.EffectiveHotkeyNext, key))
        {
            return HandleClickerAdvance(vm, name, forward: true);
        }
        else if (KeyNames.BindingContains(settings.EffectiveHotkeyBack, key))
        {
            return HandleClickerAdvance(vm, name, forward: false);
        }
        else
        {
            // An unbound key returns false, so it goes on to WebView forwarding and Space
            // handling.
            return false;
        }
        return true;
    }

    /// <summary>The clicker Next / Back action against the LIVE slot.
    /// A live WebView slot receives a PageDown / PageUp key press directly in the
    /// browser; any other slot steps its own next / previous slide. Never targets
    /// the Preview slot.</summary>
    private bool HandleClickerAdvance(MainViewModel vm, string keyName, bool forward)
    {
        var live = vm.LiveSlot;
        if (live is null)
        {
            System.Diagnostics.Trace.WriteLine($"[CLICKER] {keyName} → {(forward ? "Next" : "Back")}: no live slot, ignored");
            // Returns true even with nothing live, so a clicker Next/Back key is still consumed
            // and never reaches a browser or a button.
            return true;
        }
        if (live.Type == InputType.WebView && live.WebBrowserInstanceId is { } guid)
        {
            // The live WebView receives a real PageDown (Next) / PageUp
            // (Back) KeyDown + KeyUp, after its browser is given focus.
            var key = forward ? Key.PageDown : Key.PageUp;
            var vk = KeyInterop.VirtualKeyFromKey(key);
            // The browser is given focus first, so the synthetic PageDown/PageUp reaches the
            // page's own key handling.
            CefSharpService.SetFocus(guid, true);
            CefSharpService.SendKey(guid, vk, true, GetCefModifiers());
            CefSharpService.SendKey(guid, vk, false, GetCefModifiers());
            System.Diagnostics.Trace.WriteLine(
                $"[CLICKER] {keyName} → live WebView slot={live.SlotIndex + 1}: sent {KeyNames.Display(key)} " +
                $"(vk=0x{vk:X2}) to guid={guid}; preview never targeted, Eco ignored");
            return true;
        }
        // Recorded only for the trace, to show the slide change the command produced.
        var before = live.CurrentSlideIndex;
        if (forward) vm.NextSlideCommand.Execute(live.SlotIndex);
        else vm.PrevSlideCommand.Execute(live.SlotIndex);
        System.Diagnostics.Trace.WriteLine(
            $"[CLICKER] {keyName} → {(forward ? "Next" : "Back")}: live slot={live.SlotIndex + 1} type={live.Type}, " +
            $"slide {before}→{live.CurrentSlideIndex} (count={live.SlideImagePaths?.Count ?? 0})");
        return true;
    }

    private void Window_Activated(object sender, EventArgs e)
    {
        TraceActivation("ACTIVATED");
        // Hands focus straight back to the gate, so a click on the locked window does not keep
        // keyboard focus there.
        if (IsGateOpen)
        {
            // Symmetric with KeyGateWindow.Window_Activated's own pull-back: a
            // focus race decided while both windows are overlapping should not
            // stand until the next user action.
            ReturnFocusToGate("owner activated");
        }
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
        TraceActivation("DEACTIVATED");

        if (IsLoaded)
        {
            // Deferred until after the deactivation finishes; skipped before load, when the
            // handlers that follow up may not be ready.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(OnDeactivatedFollowUp));
        }
    }

    /// <summary>
    /// Runs once the deactivation has settled, when the window that took the activation can be
    /// told: web focus is kept for this app's own windows and released for any other application.
    /// </summary>
    private void OnDeactivatedFollowUp() => OnWindowDeactivated(this, EventArgs.Empty);

    private void TraceActivation(string what)
    {
        var foreground = GetForegroundWindow();
        var taker = "outside this app";
        // Matches the foreground handle against this app's own windows to name the window that
        // took focus, for the trace.
        foreach (Window w in Application.Current.Windows)
        {
            if (new WindowInteropHelper(w).Handle == foreground) { taker = w.GetType().Name; break; }
        }
        DralaFen.App.Services.VideoFailTraceService.NoteActivation(what == "ACTIVATED", taker);
        Trace.WriteLine($"[FOCUSCENSUS] MainWindow {what}: foregroundHwnd=0x{foreground.ToInt64():X}, taker={taker}, " +
                        $"webFocusTarget={_webFocusTarget}, " +
                        $"keyboardFocus={Keyboard.FocusedElement?.GetType().Name ?? "null"}, " +
                        $"IsActive={IsActive}, IsEnabled={IsEnabled}");
    }

    private bool WillForwardKeyToWebView(Key key, out InputSlot? target)
    {
        target = null;
        if (_webFocusTarget == WebFocusPanel.None) return false;
        // A focused text box always keeps its keys, even while a web panel holds web focus.
        if (Keyboard.FocusedElement is TextBox) return false;
        if (DataContext is not MainViewModel vm) return false;

        // Space on a live video/audio slot is not forwarded to the
        // browser, so the window's own play/pause toggle handles it.
        if (key == Key.Space)
        {
            var liveType = vm.LiveSlot?.Type;
            if (liveType == InputType.Video || liveType == InputType.Audio)
            {
                return false;
            }
        }

        // Any target other than Preview is read as the live slot.
        var slot = _webFocusTarget == WebFocusPanel.Preview
            ? vm.PreviewSlot
            : vm.LiveSlot;
        // A slot with no browser instance id, i.e. one that is not a web page, is never a
        // forwarding target.
        if (slot?.WebBrowserInstanceId == null) return false;
        target = slot;
        return true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a gate is open the whole window is locked — swallow every key
        // before it reaches the clicker hotkeys or a forwarded WebView key. System keys
        // (Alt combinations) are the one exception and pass through.
        if (IsGateOpen)
        {
            // Alt combinations arrive as Key.System and are left unhandled, so system keys such as
            // Alt+F4 and Alt+Space still reach the window while everything else is swallowed.
            if (e.Key != Key.System)
                e.Handled = true;
            return;
        }

        Trace.WriteLine($"[WEBVIEW] Global key event received: key={e.Key}, modifiers={Keyboard.Modifiers}, _webFocusTarget={_webFocusTarget}");
        // Ctrl+S saves/Save-As the current preset — even while a
        // browser or a text box holds focus.
        // Wired before the WebView forwarding branch and before the text-box skip.
        if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            var smv = (MainViewModel)DataContext;
            Trace.WriteLine("[PRESET] Ctrl+S triggered: CurrentPresetFilePath=" + (smv.CurrentPresetFilePath ?? "null"));
            // With no preset file loaded, the key opens Save As; otherwise it overwrites the
            // loaded file without prompting.
            if (string.IsNullOrEmpty(smv.CurrentPresetFilePath))
            {
                Trace.WriteLine("[PRESET] Ctrl+S → Save As (no file loaded)");
                smv.SaveAsPresetCommand.Execute(null);
            }
            else
            {
                Trace.WriteLine("[PRESET] Ctrl+S → silent save");
                smv.SavePresetCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }
        // Remappable app-level action clicker keys. Driven from
        // preview_key_down so they consume the key before any WebView forwarding
        // and also reach the Preview/Program panels.
        if (Keyboard.FocusedElement is not TextBox)
        {
            // A key the focused WebView will take is not offered to the clicker bindings, so a
            // browser keeps its own keys (e.g. Space in a page) even when they are also bound as
            // clicker actions.
            if (!WillForwardKeyToWebView(e.Key, out _) && TryHandleActionHotkey(e.Key))
            {
                e.Handled = true;
                return;
            }
        }
        // Reached only when no clicker binding consumed the key, or when the key is being
        // forwarded; WillForwardKeyToWebView is evaluated again here because the first call
        // discarded its target.
        if (WillForwardKeyToWebView(e.Key, out var slot))
        {
            // Both null-forgiving operators rest on WillForwardKeyToWebView returning true only
            // after it has checked the slot and its browser id for null.
            var browserInstanceId = slot!.WebBrowserInstanceId!.Value;
            var vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key);
            var mods = GetCefModifiers();
            // Esc is sent as a KeyDown only, with no Char event, and then also leaves browser
            // fullscreen; the KeyUp still arrives through Window_PreviewKeyUp.
            if (e.Key == Key.Escape)
            {
                Trace.WriteLine($"[WEBVIEW] Esc KeyDown received: target={_webFocusTarget}, slotGuid={browserInstanceId}");
                CefSharpService.SendKey(browserInstanceId, vk, true, mods);
                Trace.WriteLine($"[WEBVIEW] Esc KeyDown forwarded: target={_webFocusTarget}, vk=0x{vk:X2}, type=RawKeyDown, modifiers={mods}");
                CefSharpService.ExitFullscreenIfActive(browserInstanceId);
                e.Handled = true;
                return;
            }

            Trace.WriteLine($"[WEBVIEW] Modifier state: shift={Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)}, " +
                            $"ctrl={Keyboard.Modifiers.HasFlag(ModifierKeys.Control)}, " +
                            $"alt={Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)}, " +
                            $"caps={Keyboard.GetKeyStates(Key.CapsLock).HasFlag(KeyStates.Toggled)}");
            // A printable key is sent as RawKeyDown followed by Char, with the same modifier
            // flags, so the page sees both the key and the typed character.
            CefSharpService.SendKey(browserInstanceId, vk, true, mods);
            // The character is looked up from the live keyboard state, so Shift and Caps Lock give
            // the shifted character; dead keys and non-printable keys give null and skip the Char
            // event.
            var ch = GetCharFromKey(e.Key);
            if (ch.HasValue)
            {
                CefSharpService.SendChar(browserInstanceId, ch.Value, mods);
                Trace.WriteLine($"[WEBVIEW] Key forwarded → CefSharp: guid={browserInstanceId}, key={e.Key}, vk={vk}, char='{ch.Value}' (0x{(int)ch.Value:X2}), events=RawKeyDown+Char");
            }
            else
            {
                Trace.WriteLine($"[WEBVIEW] Key forwarded → CefSharp: guid={browserInstanceId}, key={e.Key}, vk={vk}, events=RawKeyDown (non-printable, Char skipped)");
            }

            e.Handled = true;
            return;
        }
        if (_webFocusTarget != WebFocusPanel.None && Keyboard.FocusedElement is not TextBox)
        {
            Trace.WriteLine($"[WEBVIEW] Key not forwarded: key={e.Key}, modifiers={Keyboard.Modifiers}, target={_webFocusTarget}, reason=WillForwardKeyToWebView declined (video Space, or no browser id)");
        }

        // Intercept Space before WPF button-activation fires.
        // Space on a live video/audio slot toggles play/pause here.
        if (e.Key != Key.Space) return;
        if (Keyboard.FocusedElement is TextBox) return;

        if (DataContext is not MainViewModel vm2) return;
        var live = vm2.LiveSlot;
        if (live is null) return;

        if (live.Type == InputType.Video || live.Type == InputType.Audio)
        {
            if (vm2.TogglePlayPauseCommand.CanExecute(live.SlotIndex))
                vm2.TogglePlayPauseCommand.Execute(live.SlotIndex);
            // Handled even when CanExecute refuses, so Space never falls through to button
            // activation while video or audio is live.
            e.Handled = true;
        }
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // While a gate is open the whole window is locked — swallow every key
        // before it reaches a forwarded WebView key.
        if (IsGateOpen)
        {
            e.Handled = true;
            return;
        }

        if (!WillForwardKeyToWebView(e.Key, out var slot) || slot?.WebBrowserInstanceId is not { } browserInstanceId)
        {
            return;
        }

        var vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key);

        if (e.Key == Key.Escape)
        {
            Trace.WriteLine($"[WEBVIEW] Esc KeyUp received: target={_webFocusTarget}, slotGuid={browserInstanceId}");
        }

        // The KeyUp carries no modifier flags, unlike the KeyDown, which sends the current
        // modifiers.
        CefSharpService.SendKey(browserInstanceId, vk, false, CefSharp.CefEventFlags.None);

        if (e.Key == Key.Escape)
        {
            Trace.WriteLine($"[WEBVIEW] Esc KeyUp forwarded: target={_webFocusTarget}, vk=0x{vk:X2}, type=KeyUp");
        }
        else
        {
            Trace.WriteLine($"[WEBVIEW] KeyUp forwarded → CefSharp: guid={browserInstanceId}, key={e.Key}, vk={vk}");
        }

        // Handled only after forwarding, so WPF never acts on a key the browser already received.
        e.Handled = true;
    }

    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // While a gate is open the whole window is locked — swallow every
        // character before it reaches a forwarded WebView.
        if (IsGateOpen)
        {
            // Text input is swallowed as well as key events, because characters arrive through a
            // separate routed event that would otherwise still reach a browser.
            e.Handled = true;
            return;
        }

        if (_webFocusTarget == WebFocusPanel.None) return;
        if (Keyboard.FocusedElement is TextBox) return;

        var vm = DataContext as MainViewModel;
        var slot = _webFocusTarget == WebFocusPanel.Preview
            ? vm?.PreviewSlot
            : vm?.LiveSlot;
        if (slot?.WebBrowserInstanceId is not { } browserInstanceId) return;

        // Every character in the composition is sent, so a composed text of more than one
        // character reaches the page whole.
        foreach (var ch in e.Text)
        {
            CefSharpService.SendChar(browserInstanceId, ch, CefSharp.CefEventFlags.None);
            Trace.WriteLine($"[WEBVIEW] Char forwarded → CefSharp: guid={browserInstanceId}, char='{ch}'");
        }

        e.Handled = true;
    }

    private void Workspace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click on the window outside the WebView image commits a focused
        // text box and releases web focus.
        if (Keyboard.FocusedElement is TextBox keyboardTextBox)
        {
            // The binding source is updated before focus is cleared, so the text just typed is
            // committed rather than lost.
            keyboardTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Keyboard.ClearFocus();
        }
        ReleaseWebFocus("click outside the WebView image");
    }

    internal void ReleaseWebFocus(string reason)
    {
        var vm = DataContext as MainViewModel;
        var blurred = new HashSet<Guid>();

        // Blur every browser which could still hold keyboard focus, including
        // the last seen Preview and live slots.
        foreach (InputSlot? slotToBlur in new[] { vm?.PreviewSlot, vm?.LiveSlot, _lastSeenPreviewSlot, _lastSeenLiveSlot })
        {
            if (slotToBlur?.WebBrowserInstanceId is Guid id && blurred.Add(id))
                CefSharpService.SetFocus(id, false);
        }

        var previousTarget = _webFocusTarget;
        _webFocusTarget = WebFocusPanel.None;
        // Park keyboard focus on RootGrid (focusable, but never a tab stop) so no
        // TextBox or browser is left focused.
        RootGrid.Focusable = true;
        KeyboardNavigation.SetIsTabStop(RootGrid, false);
        Keyboard.Focus(RootGrid);
        Trace.WriteLine($"[WEBVIEW] Web focus released ({reason}): previous={previousTarget}, blurred={blurred.Count} browser(s), " +
                        $"previewGuid={vm?.PreviewSlot?.WebBrowserInstanceId?.ToString() ?? "none"}, " +
                        $"liveGuid={vm?.LiveSlot?.WebBrowserInstanceId?.ToString() ?? "none"}, " +
                        $"keyboardFocus={Keyboard.FocusedElement?.GetType().Name ?? "null"}, IsKeyboardFocusWithin={IsKeyboardFocusWithin}");
    }

    // Tunnelling mouse-down on a panel body. Workspace_MouseLeftButtonDown has just released web
    // focus; a press on the body of a panel showing a web page hands the keyboard to that page.
    private void PreviewBody_MouseDown(object sender, MouseButtonEventArgs e) =>
        ArmWebFocus(WebFocusPanel.Preview);

    private void ProgramBody_MouseDown(object sender, MouseButtonEventArgs e) =>
        ArmWebFocus(WebFocusPanel.Display);

    private void ArmWebFocus(WebFocusPanel panel)
    {
        if (IsGateOpen || DataContext is not MainViewModel vm) return;
        // The expand button sits over the page but is not part of it.
        var expandBtn = panel == WebFocusPanel.Preview ? PreviewExpandBtn : ExpandBtn;
        if (expandBtn.IsMouseOver) return;
        var slot = panel == WebFocusPanel.Preview ? vm.PreviewSlot : vm.LiveSlot;
        if (slot?.WebBrowserInstanceId is not { } id) return;

        _webFocusTarget = panel;
        CefSharpService.SetFocus(id, true);
        // The press is left unhandled: the page's image forwards the click itself.
        Trace.WriteLine($"[WEBVIEW] Web focus armed: target={panel}, slot={slot.SlotIndex + 1}, guid={id}");
    }

    /// <summary>
    /// The view model changed the slot in the preview or the display panel. A web page holding the
    /// keyboard that has left its panel loses it, and the timer and notes overlays take the new
    /// slot's font sizes.
    /// </summary>
    private void OnPanelSlotsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel vm) return;
        if (e.PropertyName == nameof(MainViewModel.PreviewSlot))
        {
            if (ReferenceEquals(vm.PreviewSlot, _lastSeenPreviewSlot)) return;
            if (_webFocusTarget == WebFocusPanel.Preview)
                ReleaseWebFocus("the preview slot changed");
            _lastSeenPreviewSlot = vm.PreviewSlot;
        }
        else if (e.PropertyName == nameof(MainViewModel.LiveSlot))
        {
            if (ReferenceEquals(vm.LiveSlot, _lastSeenLiveSlot)) return;
            if (_webFocusTarget == WebFocusPanel.Display)
                ReleaseWebFocus("the live slot changed");
            _lastSeenLiveSlot = vm.LiveSlot;
        }
        else
        {
            return;
        }
        RefreshTimerFontSizes();
    }
}
