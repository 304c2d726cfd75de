using System.Collections.Generic;
using System.Linq;
using DralaFen.App.Models;

namespace DralaFen.App.Views;

/// <summary>
/// The set of key-gate surfaces that can be put on the gate for preview:
/// every gate state on its own, plus the message surfaces.
/// </summary>
internal static class KeyGateSurfaces
{
    /// <summary>
    /// One gate surface: a bare state, or a state shown with a message
    /// (Label, Note, Message, Icon and Colour set).
    /// </summary>
    internal sealed record Surface(
        KeyGateState State,
        string Label = "",
        string Note = "",
        string? Message = null,
        string? Icon = null,
        string? Colour = null);

    /// <summary>
    /// All surfaces, in order: one per state from KeyGatePresentation.AllStates,
    /// then the three message surfaces.
    /// </summary>
    internal static readonly Surface[] All;

    static KeyGateSurfaces()
    {
        var all = new List<Surface>();
        // Bare states come first, one per entry in KeyGatePresentation.AllStates, so the message
        // surfaces always sit at the end of All.
        all.AddRange(KeyGatePresentation.AllStates.Select(s => new Surface(s)));

        // A message surface reuses a state already in the list; only its Message being set tells
        // it apart from the bare one.
        all.Add(new Surface(KeyGateState.B2LicenceExpired,
            Label: "B2-msg", Note: "licence run out + no internet",
            Message: "No internet. Turn on wi-fi and try again.",
            Icon: "WifiOff", Colour: "#c0c0c5"));
        all.Add(new Surface(KeyGateState.B3LicenceCancelled,
            Label: "B3-msg", Note: "cancelled + service down",
            Message: "We're having trouble right now. Try again in a few minutes.",
            Icon: "AlertTriangle", Colour: "#f5c542"));
        all.Add(new Surface(KeyGateState.B4SeatsInUse,
            Label: "B4-msg", Note: "seats in use + no internet",
            Message: "No internet. Turn on wi-fi and try again.",
            Icon: "WifiOff", Colour: "#c0c0c5"));

        All = all.ToArray();
    }

    /// <summary>
    /// A message surface takes its id and name from its own Label and Note, since the state's
    /// presentation id would clash with the bare surface of that state.
    /// </summary>
    internal static string IdOf(Surface s) => s.Message != null
        ? s.Label : KeyGatePresentation.Describe(s.State).Id;

    internal static string NameOf(Surface s) => s.Message != null
        ? s.Note : KeyGatePresentation.Describe(s.State).DisplayName;

    /// <summary>
    /// Puts one surface on the live gate: sets its state, fills in the sample
    /// key for the states that show a key (empty otherwise), and shows the
    /// message if the surface has one.
    /// </summary>
    internal static void Apply(KeyGateWindow gate, Surface s)
    {
        gate.State = s.State;
        // Only the listed states get the sample key; every other state gets an empty key, which
        // clears one left by a previously applied surface.
        gate.SetKeyText(s.State is KeyGateState.A1Empty or KeyGateState.A2LicenceNone
                            or KeyGateState.A3LicenceInvalid or KeyGateState.A4LicenceExpired
                            or KeyGateState.A7SeatsInUse or KeyGateState.B2LicenceExpired
                            or KeyGateState.B3LicenceCancelled or KeyGateState.B4SeatsInUse
                ? SampleKey : "");
        // Message surfaces set Icon and Colour alongside Message, so the null-forgiving reads hold
        // for every surface in All. A bare surface leaves any earlier message in place.
        if (s.Message != null)
            gate.SetMessage(s.Icon!, s.Message, s.Colour!);
    }

    /// <summary>Sample key shown on the states that display a key.</summary>
    internal const string SampleKey = "ABCDEF-123456-7890AB-CDEF01-234567-V3";
}
