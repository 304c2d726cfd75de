using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace DralaFen.App.Services;

/// <summary>
/// A capture endpoint (microphone) for the camera-audio picker: its MMDevice id, friendly
/// name and the device container it belongs to, if known.
/// </summary>
public sealed record AudioEndpointInfo(string Id, string Name, Guid? ContainerId)
{
    /// <summary>"No audio" — the soundless choice.</summary>
    public static readonly AudioEndpointInfo NoAudio = new("", "No audio", null);

    /// <summary>
    /// An empty Id marks the No-audio entry; real MMDevice ids are never empty.
    /// </summary>
    public bool IsNoAudio => Id.Length == 0;
    public override string ToString() => Name;
}

/// <summary>
/// Enumerates the machine's active capture endpoints and picks a camera's own microphone:
/// first by device container (PKEY_Device_ContainerId of the endpoint equal to the container
/// of the camera's device node), then by name, else "No audio".
/// </summary>
internal static class AudioCaptureDeviceService
{
    /// <summary>PKEY_Device_ContainerId = {8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c}, pid 2.</summary>
    private static readonly PropertyKey ContainerKey = new(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);

    /// <summary>The all-zero "container unknown" value some devices report.</summary>
    internal static readonly Guid NullContainerSentinel = new("00000000-0000-0000-ffff-ffffffffffff");

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string? pDeviceID, uint ulFlags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(
        uint dnDevInst, ref DEVPROPKEY key, out uint propertyType, byte[]? propertyBuffer, ref uint propertyBufferSize, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct DEVPROPKEY { public Guid fmtid; public uint pid; }

    /// <summary>
    /// Every active capture endpoint, in enumeration order, followed by the "No audio" entry.
    /// </summary>
    internal static IReadOnlyList<AudioEndpointInfo> Enumerate()
    {
        var all = new List<AudioEndpointInfo>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only active capture endpoints are listed, so unplugged or disabled microphones never
            // appear in the picker.
            foreach (var mm in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                Guid? container = null;
                try
                {
                    if (mm.Properties.Contains(ContainerKey))
                    {
                        var raw = mm.Properties[ContainerKey].Value?.ToString();
                        if (Guid.TryParse(raw, out var g)) container = g;
                    }
                }
                catch { /* property unreadable on some stacks — treat as unknown, never crash */ }
                all.Add(new AudioEndpointInfo(mm.ID, mm.FriendlyName, container));
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CAMAUDIO] Enumerate FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Appended even when enumeration failed, so the list always holds at least the No-audio
        // choice.
        all.Add(AudioEndpointInfo.NoAudio);
        Trace.WriteLine($"[CAMAUDIO] Enumerate: {all.Count - 1} capture endpoint(s) + No audio");
        foreach (var e in all.Where(e => !e.IsNoAudio))
            Trace.WriteLine($"[CAMAUDIO]   '{e.Name}' container={(e.ContainerId?.ToString() ?? "(none)")} id={e.Id}");
        return all;
    }

    /// <summary>
    /// The camera's own audio device: the endpoint sharing the camera's device container;
    /// otherwise, when <paramref name="cameraName"/> is given, the first endpoint whose name
    /// contains it; otherwise "No audio".
    /// </summary>
    internal static AudioEndpointInfo ChooseDefaultFor(string cameraDevicePath, string? cameraName,
        IReadOnlyList<AudioEndpointInfo> endpoints, out string how)
    {
        // Defaulting never falls back to an arbitrary real endpoint: no match → No audio.
        var real = endpoints.Where(e => !e.IsNoAudio).ToList();

        // The null-container sentinel means "container unknown": unrelated devices carrying it
        // would compare equal, so it joins no container group.
        var camContainer = GetCameraContainerId(cameraDevicePath);
        if (camContainer is Guid cg && cg != NullContainerSentinel)
        {
            // With several endpoints in the container, the first in enumeration order wins.
            var same = real.FirstOrDefault(e => e.ContainerId == cg);
            if (same is not null) { how = $"container {cg}"; return same; }
        }
        else if (camContainer is not null)
        {
            Trace.WriteLine("[CAMAUDIO] camera reports the NULL-CONTAINER SENTINEL — container matching skipped (it would pair this camera to whatever else Windows failed to group, e.g. the room mic array)");
        }
        if (!string.IsNullOrWhiteSpace(cameraName))
        {
            var byName = real.FirstOrDefault(e => NameLooksLikeSameDevice(e.Name, cameraName));
            if (byName is not null) { how = $"name '{cameraName}'"; return byName; }
        }

        how = "no match";
        return AudioEndpointInfo.NoAudio;
    }

    /// <summary>
    /// Case-insensitive containment of the trimmed camera name in the endpoint name —
    /// "Cam Link 4K" matches "Cam Link 4K (Cam Link 4K)".
    /// </summary>
    internal static bool NameLooksLikeSameDevice(string? endpointName, string? cameraName)
    {
        if (string.IsNullOrWhiteSpace(endpointName) || string.IsNullOrWhiteSpace(cameraName)) return false;
        // A name shorter than 4 trimmed chars ("Cam"/"USB"/"HD") is too generic to identify a device.
        if (cameraName.Trim().Length < 4) return false;
        return endpointName.IndexOf(cameraName.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Strip the device path to its instance ID, CM_Locate_DevNode, CM_Get_DevNode_Property(ContainerId).
    /// Null when the device tree can't answer.
    /// </summary>
    internal static Guid? GetCameraContainerId(string? directShowPath)
    {
        if (string.IsNullOrWhiteSpace(directShowPath)) return null;
        try
        {
            var instanceId = InstanceIdFromDevicePath(directShowPath);
            if (CM_Locate_DevNodeW(out var dn, instanceId, 0) != 0) // CR_SUCCESS == 0
            {
                Trace.WriteLine("[CAMAUDIO] CM_Locate_DevNode failed for '" + instanceId + "' — no container id");
                return null;
            }
            var key = new DEVPROPKEY { fmtid = ContainerKey.formatId, pid = (uint)ContainerKey.propertyId };
            // A GUID property is 16 bytes; a larger or differently typed value makes the call fail
            // and returns null rather than a partial GUID.
            uint size = 16, type;
            var buf = new byte[16];
            if (CM_Get_DevNode_PropertyW(dn, ref key, out type, buf, ref size, 0) != 0) return null;
            return new Guid(buf); // DEVPROPTYPE_GUID
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CAMAUDIO] container lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>"\\?\USB#VID_2BDF&PID_0003#20211006000373#{...}" → "USB\VID_2BDF&PID_0003\20211006000373".</summary>
    internal static string InstanceIdFromDevicePath(string path)
    {
        var s = path;
        if (s.StartsWith(@"\\?\", StringComparison.Ordinal)) s = s[4..];
        // Drops the trailing interface-class GUID, which is part of the device path but not of the
        // instance id.
        var guidTail = s.IndexOf("#{", StringComparison.Ordinal);
        if (guidTail >= 0) s = s[..guidTail];
        // For example "USB#VID_2BDF&PID_0003#2021#{…}" becomes "USB\VID_2BDF&PID_0003\2021";
        // instance ids are upper-case.
        return s.Replace('#', '\\').ToUpperInvariant();
    }
}
