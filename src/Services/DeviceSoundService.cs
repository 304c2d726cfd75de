using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace DralaFen.App.Services;

/// <summary>
/// Silences the Windows device connect/disconnect/fail chimes for a session by setting each
/// event's <c>.Current</c> value to "" (what the Sound control panel writes for "(None)"), and
/// restores the prior values on clean exit.
///
/// <para>Silencing changes a user-wide setting, so <see cref="DisableForSession"/> first persists
/// the prior values through <see cref="AppSettingsService.MarkDeviceSoundsSilenced"/>, and
/// <see cref="RestoreForExit"/> clears that record. A later launch that finds the record restores
/// before silencing again, so a killed process cannot leave the chimes off for good.</para>
///
/// <para>Registry reads and writes are best-effort and never throw out. Only keys that already
/// exist are touched; a non-string value reads as absent.</para>
/// </summary>
internal static class DeviceSoundService
{
    private const string ConnectEvent = "DeviceConnect";
    private const string DisconnectEvent = "DeviceDisconnect";
    private const string FailEvent = "DeviceFail";
    /// <summary>
    /// An empty string differs from an absent value (null), and the two are recorded and restored
    /// differently.
    /// </summary>
    private const string Silent = ""; // REG_SZ "" — the value the Sound CPL writes for "(None)"

    private static string KeyPath(string ev) => $"AppEvents\\Schemes\\Apps\\.Default\\{ev}\\.Current";

    /// <summary>
    /// Sets the three events to silent for this session, after first restoring from a recovery
    /// record left by a prior run that never got to its cleanup.
    /// </summary>
    public static void DisableForSession(AppSettingsService settings)
    {
        // Restore first so the reads below see the real priors, not a left-behind silence.
        if (settings.DeviceSoundsSilencedByApp)
            RestoreFromRecord(settings, "startup recovery after unclean exit");

        string? priorConnect = ReadCurrent(ConnectEvent);
        string? priorDisconnect = ReadCurrent(DisconnectEvent);
        string? priorFail = ReadCurrent(FailEvent);

        // All three already silent: nothing to change and nothing to record.
        if (priorConnect == Silent && priorDisconnect == Silent && priorFail == Silent)
        {
            Trace.WriteLine("[DEVSOUND] All three device sounds are already silent — nothing changed, nothing recorded. The operator got there first.");
            return;
        }

        // Record first: if the recovery record cannot be confirmed on disk, this run stays unsilenced.
        if (!settings.MarkDeviceSoundsSilenced(priorConnect, priorDisconnect, priorFail))
        {
            Trace.WriteLine("[DEVSOUND] 🔴 REFUSING to silence: the recovery record could not be confirmed on disk, " +
                            "so a restore could not be guaranteed. The device chime will play this session; the " +
                            "operator's machine is untouched.");
            return;
        }

        // Each write is independent; a missing key or failed write leaves that event untouched and
        // logs false without stopping the others.
        bool connectOk = WriteCurrent(ConnectEvent, Silent);
        bool disconnectOk = WriteCurrent(DisconnectEvent, Silent);
        bool failOk = WriteCurrent(FailEvent, Silent);
        Trace.WriteLine($"[DEVSOUND] Device sounds silenced for session (connect={connectOk} " +
                        $"disconnect={disconnectOk} fail={failOk}; priors recorded: " +
                        $"connect='{Describe(priorConnect)}' disconnect='{Describe(priorDisconnect)}' " +
                        $"fail='{Describe(priorFail)}')");
    }

    /// <summary>Restores the pre-disable values on clean exit, if this app recorded silencing them.</summary>
    public static void RestoreForExit(AppSettingsService settings)
    {
        if (!settings.DeviceSoundsSilencedByApp)
        {
            Trace.WriteLine("[DEVSOUND] Nothing to restore — no record that this app silenced anything.");
            return;
        }
        RestoreFromRecord(settings, "clean exit");
    }

    /// <summary>One read of the three live values — the same reads as <see cref="DisableForSession"/>.</summary>
    public static (string? connect, string? disconnect, string? fail) ReadLive() =>
        (ReadCurrent(ConnectEvent), ReadCurrent(DisconnectEvent), ReadCurrent(FailEvent));

    // Writes the three recorded priors back and clears the record. Two callers: startup recovery,
    // and clean exit.
    private static void RestoreFromRecord(AppSettingsService settings, string via)
    {
        // The priors are read before the clear below, because clearing may drop them from
        // settings.
        string? priorConnect = settings.DeviceSoundPriorConnect;
        string? priorDisconnect = settings.DeviceSoundPriorDisconnect;
        string? priorFail = settings.DeviceSoundPriorFail;
        bool connectOk = RestoreOne(ConnectEvent, priorConnect);
        bool disconnectOk = RestoreOne(DisconnectEvent, priorDisconnect);
        bool failOk = RestoreOne(FailEvent, priorFail);
        // The record is cleared even when a restore fails, so one unrestorable event is not
        // retried on every launch.
        settings.ClearDeviceSoundsSilenced();
        Trace.WriteLine($"[DEVSOUND] Restored ({via}): connect='{Describe(priorConnect)}'({connectOk}) " +
                        $"disconnect='{Describe(priorDisconnect)}'({disconnectOk}) fail='{Describe(priorFail)}'({failOk}). " +
                        "Record cleared.");
    }

    // Writes a recorded prior back verbatim; a null prior (the value was absent) is restored by
    // deleting the value again.
    private static bool RestoreOne(string ev, string? prior) =>
        prior is not null ? WriteCurrent(ev, prior) : DeleteCurrent(ev);

    private static string? ReadCurrent(string ev)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(ev));
            // A value of another registry type reads as null, so it is recorded as absent and is
            // deleted on restore.
            return key?.GetValue(null) as string; // null if absent/non-string
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[DEVSOUND] Read '{ev}' FAILED: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static bool WriteCurrent(string ev, string value)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(ev), writable: true);
            if (key is null) { Trace.WriteLine($"[DEVSOUND] '{ev}' has no .Current key — not created, nothing written."); return false; }
            key.SetValue(null, value, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[DEVSOUND] Write '{ev}' FAILED: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Removes the default value of <c>.Current</c>. Returns false when the key does not
    /// exist or the delete fails.</summary>
    private static bool DeleteCurrent(string ev)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(ev), writable: true);
            if (key is null) return false; // no .Current key at all — leave it
            // The name "" addresses the key's default value, the same value GetValue(null) reads.
            key.DeleteValue("", throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[DEVSOUND] Delete '{ev}' FAILED: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static string Describe(string? v) => v is null ? "(absent)" : v.Length == 0 ? "(none)" : v;
}
