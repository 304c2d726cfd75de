/*
 * Declares fixed values for the main view model: time spans, a case-insensitive set of video file
 * extensions, the slot property names excluded from dirty tracking, a record pairing a slot with a
 * reason and paths, and the reason phrases for unavailable content.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DralaFen.App.Models;
using DralaFen.App.Services;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Five seconds, the same length as NotificationLoudHold.
    /// </summary>
    private static readonly TimeSpan AudioChangeLookback = TimeSpan.FromSeconds(5);

    /// <remarks>
    /// How long the loud monitor-lost hold stays up after the last
    /// observation — longer than <see cref="MonitorToastSettleDelay"/>.
    /// </remarks>
    private static readonly TimeSpan NotificationLoudHold = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Entries keep their leading dot and compare ignoring case, so ".MOV" matches but "mov" does
    /// not.
    /// </summary>
    private static readonly HashSet<string> _videoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v"
    };

    /// <summary>Slot properties whose changes never mark the show as dirty.</summary>
    private static readonly HashSet<string> _nonDirtyProps = new HashSet<string>(StringComparer.Ordinal)
    {
        "CurrentThumbnailSource", "LoadingProgress", "HasLoadFailed", "IsQueuedForLoad", "FailedSlideIndices",
        "WatchdogStatus", "CachedVideoWidth", "CachedVideoHeight", "CachedVideoDurationSeconds", "CachedVideoFrameRate",
        "IsMediaReady", "IsSeekable", "IsVideoPlaying", "VideoPosition", "VideoDurationSeconds", "VideoElapsedText",
        "VideoDurationText", "IsAutoAdvancing", "CurrentSlideIndex", "IsMissingFile", "WebViewUrl",
        "TimerRemainingSeconds", "TimerIsAtZero", "TimerDisplayText", "LiveAudioLevel", "MeterSnakeActive",
        "ScrubberMaximum", "IsLoading", "IsShowingFailedIndicator", "IsOverlayVisible", "FailedSlidesLabel",
        "TypeLabel", "SlideCounterText", "IsFolderVideoItem"
    };

    /// <summary>
    /// One second; keep it below NotificationLoudHold's five seconds so the relation stated there
    /// still holds.
    /// </summary>
    private static readonly TimeSpan MonitorToastSettleDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Record equality compares Paths by list reference, not by contents, so two warnings with
    /// equal path lists can still differ.
    /// </summary>
    private sealed record UnavailableWarning(InputSlot Slot, string Reason, List<string> Paths);

    /// <summary>
    /// Each phrase starts lowercase, so it continues a sentence rather than standing alone.
    /// </summary>
    internal static class UnavailableReasons
    {
        /// <summary>
        /// The deck-source variants add that the show still plays, unlike their plain file
        /// counterparts.
        /// </summary>
        internal const string DeckSourceMissing = "its source file can't be found — the show still plays, but it won't load next time";
        internal const string FileMissing = "its file can't be found (deleted, or its drive was removed)";
        internal const string DeckSourceOnline = "its source file is stored online — the show still plays, but it won't load next time";
        internal const string FileOnline = "it's stored online and isn't on this computer";
        internal const string FolderSlidesOnline = "some of its upcoming files are stored online and aren't on this computer";
    }
}
