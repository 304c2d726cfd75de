/*
 * Maps a camera failure to two short status lines for display.
 */
namespace DralaFen.App.Models;

internal static class CameraFailureText {
    /// <summary>
    /// The in-use case names the holder when it is non-empty; unlisted failures yield an empty
    /// string.
    /// </summary>
    internal static string Line1(CameraFailure failure, string holder) => failure switch {
        CameraFailure.NotConnected       => "Camera not connected",
        CameraFailure.InUseByAnotherApp  => !string.IsNullOrEmpty(holder)
                                              ? $"In use by {holder}"
                                              : "In use by another app",
        CameraFailure.HardwareLimit      => "USB limit reached",
        CameraFailure.BlockedByWindows   => "Blocked by Windows",
        CameraFailure.AudioDeviceLost    => "Audio device not found",
        _ => ""
    };
    /// <summary>
    /// Only the in-use case differs; every other value, including unlisted ones, returns the click
    /// prompt.
    /// </summary>
    internal static string Line2(CameraFailure failure) => failure switch {
        CameraFailure.InUseByAnotherApp => "Close it and try again",
        _ => "Click to fix"
    };
}
