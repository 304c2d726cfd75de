using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace DralaFen.App.Models;

/// <summary>
/// The saved preset document: its schema version, the build that wrote it,
/// when it was saved and its slots. Fields that no property maps are kept
/// in Extra so they survive a load-and-save cycle.
/// </summary>
public class Preset
{
    /// <summary>
    /// The preset schema version this build supports.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// The document's schema version.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Writing build's version - informational only.
    /// </summary>
    public string? AppVersion { get; set; }

    /// <summary>
    /// Set by whoever saves the preset; if the field is absent on load it deserializes to
    /// DateTime.MinValue.
    /// </summary>
    public DateTime SavedAt { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so an empty preset still serializes as an empty
    /// array.
    /// </summary>
    public List<PresetSlot> Slots { get; set; } = new();

    /// <summary>
    /// Unknown fields, preserved verbatim on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// One slot's saved content and settings.
/// </summary>
public class PresetSlot
{
    /// <summary>
    /// Optional stable id next to SlotIndex; a null value means the document did not record one.
    /// </summary>
    public string? SlotId { get; set; }

    /// <summary>
    /// The slot's index.
    /// </summary>
    public int SlotIndex { get; set; }
    /// <summary>
    /// Stored as a string, not an enum, so a type name this build does not know can still be loaded
    /// without failing. Defaults to "None".
    /// </summary>
    public string Type { get; set; } = "None";
    public string DisplayName { get; set; } = string.Empty;

    // --- Image ---
    public string? FilePath { get; set; }

    // --- Solid ---
    public string Color { get; set; } = string.Empty;
    /// <summary>
    /// Color is never null and defaults to empty, while SolidColourHex is nullable. Both are kept,
    /// so code that reads one must account for the other.
    /// </summary>
    public string? SolidColourHex { get; set; }

    // --- Monogram ---
    public List<string>? MonogramLines { get; set; }
    /// <summary>
    /// Older parallel lists of line text and fonts. MonogramLineData holds the full per-line
    /// settings.
    /// </summary>
    public List<string>? MonogramFonts { get; set; }

    /// <summary>
    /// The monogram lines with their text, font, size, position and
    /// alignment, one entry per line, in line order.
    /// </summary>
    public List<MonogramLine>? MonogramLineData { get; set; }

    /// <summary>
    /// The canvas size the lines were placed on; zero when not recorded.
    /// </summary>
    public int MonogramDesignCanvasW { get; set; }
    /// <summary>
    /// Pairs with the width; 0 by 0 means no design canvas size was saved.
    /// </summary>
    public int MonogramDesignCanvasH { get; set; }

    /// <summary>
    /// The monogram's background fill colour; absent when never set.
    /// </summary>
    public string? BackgroundFillHex { get; set; }
    /// <summary>
    /// Defaults to 16 when the key is absent from the document.
    /// </summary>
    public double MonogramSpacing { get; set; } = 16;

    /// <summary>
    /// Whether the monogram background is white, which is what an absent
    /// key means.
    /// </summary>
    public bool MonogramBackgroundWhite { get; set; } = true;

    // --- Adjust (applied per slot) ---
    public double ShiftH { get; set; }
    /// <summary>
    /// The shift, rotate and crop values all default to 0, so an absent key means no adjustment.
    /// </summary>
    public double ShiftV { get; set; }
    public double Rotate { get; set; }
    public double CropTop { get; set; }
    public double CropBottom { get; set; }
    public double CropLeft { get; set; }
    public double CropRight { get; set; }

    // --- Zoom / fit ---
    public double Zoom { get; set; } = 1;
    /// <summary>
    /// ZoomH and ZoomV default to 1 like Zoom, so a missing axis never scales the image to zero.
    /// </summary>
    public double ZoomH { get; set; } = 1;
    public double ZoomV { get; set; } = 1;
    public string FitMode { get; set; } = "Fit";

    // --- Video controls ---
    public bool LoopEnabled { get; set; }
    /// <summary>
    /// Absent means false, so audio and looping stay off for slots saved without these keys.
    /// </summary>
    public bool AudioEnabled { get; set; }

    // --- Office deck ---
    public int CurrentSlideIndex { get; set; }

    /// <summary>
    /// Whether the slot was live or in preview when saved.
    /// </summary>
    public bool IsLive { get; set; }
    /// <summary>
    /// Both flags are plain bools with nothing tying them together, so a document can set both or
    /// neither.
    /// </summary>
    public bool IsPreview { get; set; }

    /// <summary>
    /// The deck's slide count when it was saved.
    /// </summary>
    public int? SavedSlideCount { get; set; }

    /// <summary>
    /// The slide file names in slide order when the deck was saved.
    /// </summary>
    public List<string>? SavedFileNames { get; set; }

    /// <summary>
    /// A video slot's length and frame rate when the preset was saved.
    /// </summary>
    public double? RecoveredVideoDurationSeconds { get; set; }
    /// <summary>
    /// Nullable so that "not recorded" stays distinct from a real zero length or frame rate.
    /// </summary>
    public double? RecoveredVideoFrameRate { get; set; }

    // --- Camera ---
    /// <summary>
    /// The camera's device path, backend, name and format.
    /// </summary>
    public string? CameraDevicePath { get; set; }
    /// <summary>
    /// Backend, name and format label are stored beside the device path as text.
    /// </summary>
    public string? CameraBackend { get; set; }
    public string? CameraDeviceName { get; set; }
    public string? CameraFormatLabel { get; set; }

    /// <summary>
    /// The camera's audio endpoint id, with the device name as a fallback
    /// match.
    /// </summary>
    public string? CameraAudioEndpointId { get; set; }
    /// <summary>
    /// Used for matching by name when the endpoint id is absent or cannot be found.
    /// </summary>
    public string? CameraAudioDeviceName { get; set; }

    // --- Web ---
    public string? WebViewUrl { get; set; }
    /// <summary>
    /// 0 means no resolution was recorded.
    /// </summary>
    public int WebBrowserResolutionW { get; set; }
    public int WebBrowserResolutionH { get; set; }

    // --- Timer ---
    public bool TimerEnabled { get; set; }
    /// <summary>
    /// The total length is whole seconds, while the remaining time is fractional, so a paused
    /// countdown keeps sub-second progress.
    /// </summary>
    public int TimerDurationSeconds { get; set; }
    public double TimerRemainingSeconds { get; set; }
    public bool TimerIsPaused { get; set; }
    /// <summary>
    /// The timer position is given as a percentage, not in pixels.
    /// </summary>
    public double TimerPositionXPercent { get; set; }
    public double TimerPositionYPercent { get; set; }
    /// <summary>
    /// Defaults to true with a 5-second auto-advance, so old documents without these keys fade and
    /// advance.
    /// </summary>
    public bool UseFadeTransition { get; set; } = true;
    public int AutoAdvanceSeconds { get; set; } = 5;
    /// <summary>
    /// Defaults to 120 percent when the key is absent.
    /// </summary>
    public double WebViewZoomPercent { get; set; } = 120;
    public string TimerMode { get; set; } = "Countdown";
    /// <summary>
    /// Mode and colour are free-form strings, so unknown values load as text instead of failing.
    /// </summary>
    public string TimerTextColor { get; set; } = "White";
    public double TimerFontSizePercent { get; set; } = 20;
    public string TimerFontFamily { get; set; } = "Courier New";

    // --- Speaker notes ---
    public string SpeakerNotesText { get; set; } = string.Empty;
    /// <summary>
    /// The default vertical position of -25 percent is negative, so the value is not limited to 0
    /// to 100.
    /// </summary>
    public string SpeakerNotesFontFamily { get; set; } = "Palatino Linotype";
    public double SpeakerNotesFontSizePercent { get; set; } = 5;
    public double SpeakerNotesPositionYPercent { get; set; } = -25;

    /// <summary>The notes' horizontal position.</summary>
    public double SpeakerNotesPositionXPercent { get; set; }

    /// <summary>
    /// Unknown fields, preserved verbatim on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// One line of a monogram as the designer keeps it.
/// </summary>
public class MonogramLine
{
    /// <summary>
    /// Defaults give a centred white Segoe UI line at 36, so a line saved with only Text still
    /// renders.
    /// </summary>
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 36;
    public string TextColour { get; set; } = "#FFFFFF";
    public TextAlignment Alignment { get; set; } = TextAlignment.Center;

    /// <summary>
    /// Extra vertical space above this line.
    /// </summary>
    public double SpacingBefore { get; set; }

    /// <summary>
    /// Where the line was placed on the design canvas; absent until placed.
    /// </summary>
    public double? PosX { get; set; }
    /// <summary>
    /// Nullable so that a line never placed (null) is distinct from one placed at 0.
    /// </summary>
    public double? PosY { get; set; }

    /// <summary>
    /// Whether the line was sized by hand.
    /// </summary>
    public bool ManuallySized { get; set; }

    /// <summary>
    /// Unknown fields, preserved verbatim on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
