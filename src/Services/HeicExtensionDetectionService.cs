using System.Diagnostics;
using Windows.Management.Deployment;

namespace DralaFen.App.Services;

/// <summary>What the Microsoft Store extensions for HEIC photos and HEVC video look like on this machine.</summary>
public sealed record HeicExtensionStatus(bool HeifInstalled, bool HevcInstalled);

/// <summary>
/// Finds out whether the HEIF Image Extensions and the HEVC Video Extensions are installed for
/// this user. Asking the package store takes a moment, so the last answer is kept for the
/// synchronous first paint of a failed input (<see cref="LastKnownStatus"/>), and every async
/// ask goes to the store itself.
/// </summary>
public static class HeicExtensionDetectionService
{
    // Package names; the HEVC one also matches the device-manufacturer edition ("…Extensions").
    private const string HeifPackageName = "Microsoft.HEIFImageExtension";
    private const string HevcPackagePrefix = "Microsoft.HEVCVideoExtension";

    private static readonly object Gate = new();
    private static Task<HeicExtensionStatus>? _inFlight;

    /// <summary>The last answer the store gave, or null until one has.</summary>
    public static HeicExtensionStatus? LastKnownStatus { get; private set; }

    /// <summary>Asks the store, sharing a query that is already running.</summary>
    public static Task<HeicExtensionStatus> CheckInstalledAsync()
    {
        lock (Gate)
            return _inFlight ??= StartQuery("check");
    }

    /// <summary>
    /// Asks the store afresh, never joining a query started earlier: used after the operator
    /// may have installed something.
    /// </summary>
    public static Task<HeicExtensionStatus> RefreshAsync()
    {
        lock (Gate)
            return _inFlight = StartQuery("refresh");
    }

    private static Task<HeicExtensionStatus> StartQuery(string via)
    {
        Task<HeicExtensionStatus>? query = null;
        query = Task.Run(() =>
        {
            var status = QueryStore(via);
            lock (Gate)
            {
                if (ReferenceEquals(_inFlight, query))
                    _inFlight = null;
            }
            return status;
        });
        return query;
    }

    private static HeicExtensionStatus QueryStore(string via)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            bool heif = false, hevc = false;
            // An empty user id means the current user, which needs no elevation.
            foreach (var package in new PackageManager().FindPackagesForUser(string.Empty))
            {
                var name = package.Id.Name;
                heif |= string.Equals(name, HeifPackageName, StringComparison.OrdinalIgnoreCase);
                hevc |= name.StartsWith(HevcPackagePrefix, StringComparison.OrdinalIgnoreCase);
            }
            var status = new HeicExtensionStatus(heif, hevc);
            LastKnownStatus = status;
            Trace.WriteLine($"[VFAIL] extensions ({via}): heif={heif}, hevc={hevc} in {stopwatch.ElapsedMilliseconds}ms");
            return status;
        }
        catch (Exception ex)
        {
            // The cache keeps its last real answer; the caller gets the failure as a faulted task.
            Trace.WriteLine($"[VFAIL] extensions ({via}): package query FAILED ({ex.GetType().Name}: {ex.Message}) — cache unchanged");
            throw;
        }
    }
}
