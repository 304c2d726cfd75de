/*
 * Plain settable holder of taskbar auto-hide flags, a string-keyed wallpaper path map and
 * wallpaper style strings, with a UTC timestamp; it has no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace DralaFen.App.Services;

/// <summary>
/// Stores the original wallpaper and taskbar settings for restoration on exit.
/// </summary>
public class WallpaperRevertState
{
    public bool OriginalTaskbarAutoHide { get; set; }
    public bool OriginalPrimaryTaskbarAutoHide { get; set; }
    public bool OriginalSecondaryTaskbarsAutoHide { get; set; }
    public bool HasValidOriginalPaths { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can add entries without a null check.
    /// </summary>
    public Dictionary<string, string> MonitorWallpapers { get; set; } = new();
    public string OriginalWallpaperPath { get; set; } = "";
    public string OriginalWallpaperStyle { get; set; } = "10";
    public string OriginalTileWallpaper { get; set; } = "0";
    public string OriginalBackgroundColor { get; set; } = "#000000";
    /// <summary>
    /// Set to UTC when the object is built, not when a setting changes, unless a caller assigns it.
    /// </summary>
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
}
