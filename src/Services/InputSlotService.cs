using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// The rack of input slots. A slot exists only while it holds an input: taking a slot appends
/// it, clearing one removes it and shifts the later slots down, so a slot's
/// <see cref="InputSlot.SlotIndex"/> is always its place in <see cref="Slots"/>. The live and
/// preview indices are kept here and mirrored onto each slot's IsLive / IsPreview.
/// </summary>
public class InputSlotService
{
    public ObservableCollection<InputSlot> Slots { get; } = new();

    /// <summary>
    /// How many slots may exist. Moved only through <see cref="ApplyLicensedSlotCap"/>, which asks
    /// <see cref="LicensedCapacity.DecideCapChange"/> first.
    /// </summary>
    public int MaxSlots { get; private set; } = LicensedCapacity.DefaultMaxSlots;

    public int? LiveSlotIndex { get; private set; }

    public int? PreviewSlotIndex { get; private set; }

    // The first application is the one made while the view model is being built.
    private bool _capApplied;

    /// <summary>
    /// Applies the licensed slot cap when <see cref="LicensedCapacity.DecideCapChange"/> allows it.
    /// A lowered cap evicts nothing; slots past it stay until they are closed.
    /// </summary>
    public void ApplyLicensedSlotCap(int requested)
    {
        int occupied = Slots.Count(s => s.IsOccupied);
        var decision = LicensedCapacity.DecideCapChange(
            MaxSlots, requested, occupied, isFirstApplication: !_capApplied, LicensedCapacity.CameFromLicence);
        _capApplied = true;
        Trace.WriteLine($"[SLOTCAP] {(decision.Apply ? "APPLIED" : "not applied")}: {decision.Reason}" +
            (decision.LeavesSurplus ? $" {occupied - requested} slot(s) sit above the new cap until closed." : ""));
        if (decision.Apply)
            MaxSlots = requested;
    }

    /// <summary>The index the next input would take, or null when the rack is full.</summary>
    public int? GetNextFreeSlot() => Slots.Count < MaxSlots ? Slots.Count : null;

    /// <summary>
    /// Takes the next free slot for an input: index, colour, name, type and path are set, and an
    /// image or video gets its thumbnail started. Null when the rack is full.
    /// </summary>
    public InputSlot? OccupySlot(string displayName, InputType type, string? filePath = null)
    {
        if (GetNextFreeSlot() is not int index)
        {
            Trace.WriteLine($"[SLOTS] OccupySlot refused — rack full ({Slots.Count}/{MaxSlots}): '{displayName}'");
            return null;
        }

        var slot = new InputSlot
        {
            SlotIndex = index,
            Color = SlotColor.ForIndex(index),
            DisplayName = displayName,
            Type = type,
            FilePath = filePath ?? string.Empty,
            IsOccupied = true,
            // Media slots come in audible; the preview auto-mute and the unmute toast act on this.
            AudioEnabled = type is InputType.Video or InputType.Audio or InputType.ImageFolder,
        };
        Slots.Add(slot);
        Trace.WriteLine($"[SLOTS] Slot {index + 1} occupied: type={type}, name='{displayName}', colour={slot.Color}");

        // A missing file gets no thumbnail here; the slot is flagged missing by its caller.
        if (type == InputType.Image && System.IO.File.Exists(filePath))
            slot.CurrentThumbnailSource = ThumbnailHelper.LoadImageThumbnail(filePath, slot);
        else if (type == InputType.Video && System.IO.File.Exists(filePath))
            _ = ThumbnailHelper.LoadVideoThumbnailAsync(slot);
        return slot;
    }

    /// <summary>
    /// Takes a slot for a web page and creates its offscreen browser at the given size; the
    /// browser engine is set up on the first call. Null when the rack is full.
    /// </summary>
    public InputSlot? AddWebViewInput(int width, int height)
    {
        if (GetNextFreeSlot() is not int index) return null;
        CefSharpService.EnsureInitialized();
        var slot = OccupySlot($"Web Browser {index + 1}", InputType.WebView);
        if (slot is null) return null;
        slot.WebBrowserResolutionW = width;
        slot.WebBrowserResolutionH = height;
        slot.WebBrowserAspectRatio = height > 0 ? (double)width / height : 16.0 / 9.0;
        slot.WebBrowserInstanceId = CefSharpService.CreateBrowser(width, height);
        return slot;
    }

    /// <summary>
    /// Takes a slot for a camera, bound by device path; the capture itself is opened by the
    /// caller. Null when the rack is full.
    /// </summary>
    public InputSlot? AddCameraInput(string devicePath, CameraBackend backend, string deviceName,
        string? audioEndpointId, string? audioDeviceName)
    {
        var slot = OccupySlot(deviceName, InputType.Camera);
        if (slot is null) return null;
        slot.CameraDevicePath = devicePath;
        slot.CameraBackend = backend;
        slot.CameraDeviceName = deviceName;
        slot.CameraAudioEndpointId = audioEndpointId;
        slot.CameraAudioDeviceName = audioDeviceName;
        return slot;
    }

    /// <summary>
    /// Removes the slot at <paramref name="index"/>; later slots move down one place and the
    /// live and preview indices follow the slots they pointed at.
    /// </summary>
    public void ClearSlot(int index)
    {
        if (index < 0 || index >= Slots.Count) return;
        var slot = Slots[index];
        slot.IsLive = false;
        slot.IsPreview = false;
        slot.IsOccupied = false;
        Slots.RemoveAt(index);
        LiveSlotIndex = Shifted(LiveSlotIndex, index);
        PreviewSlotIndex = Shifted(PreviewSlotIndex, index);
        Renumber();
        Trace.WriteLine($"[SLOTS] Slot {index + 1} cleared ('{slot.DisplayName}'); {Slots.Count} slot(s) remain");
    }

    private static int? Shifted(int? held, int removed) =>
        held is not int i || i == removed ? null : i > removed ? i - 1 : i;

    /// <summary>
    /// Moves a slot from <paramref name="source"/> to <paramref name="target"/>; the slots in
    /// between shift by one, and live and preview stay with their slots.
    /// </summary>
    public void ReorderSlot(int source, int target)
    {
        if (source == target || source < 0 || target < 0 || source >= Slots.Count || target >= Slots.Count) return;
        var live = LiveSlot;
        var preview = PreviewSlot;
        Slots.Move(source, target);
        Renumber();
        LiveSlotIndex = live is null ? null : Slots.IndexOf(live);
        PreviewSlotIndex = preview is null ? null : Slots.IndexOf(preview);
        Trace.WriteLine($"[SLOTS] Slot moved {source + 1} → {target + 1}");
    }

    public void SetPreview(int index)
    {
        PreviewSlotIndex = index;
        SyncFlags();
    }

    public void SetLive(int index)
    {
        LiveSlotIndex = index;
        SyncFlags();
    }

    /// <summary>Swaps preview and program.</summary>
    public void SwitchMedia()
    {
        (LiveSlotIndex, PreviewSlotIndex) = (PreviewSlotIndex, LiveSlotIndex);
        SyncFlags();
    }

    private InputSlot? LiveSlot => LiveSlotIndex is int i ? Slots[i] : null;
    private InputSlot? PreviewSlot => PreviewSlotIndex is int i ? Slots[i] : null;

    private void Renumber()
    {
        for (int i = 0; i < Slots.Count; i++)
            Slots[i].SlotIndex = i;
    }

    private void SyncFlags()
    {
        for (int i = 0; i < Slots.Count; i++)
        {
            Slots[i].IsLive = LiveSlotIndex == i;
            Slots[i].IsPreview = PreviewSlotIndex == i;
        }
    }
}
