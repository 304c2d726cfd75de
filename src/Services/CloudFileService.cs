/*
 * Classifies a path as missing, local, or an online-only placeholder by testing its file
 * attributes against the three mask bits. A null or empty path, or a not-found error, means
 * missing; any other lookup failure is logged and reported as local.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DralaFen.App.Services;

internal static class CloudFileService
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes CloudPlaceholderMask =
        RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;

    public static FileState Probe(string path)
    {
        if (string.IsNullOrEmpty(path)) return FileState.Missing;
        try
        {
            FileAttributes fa = File.GetAttributes(path);
            // Any single mask bit is enough, so a file carrying only Offline counts as
            // online-only.
            return (fa & CloudPlaceholderMask) != 0 ? FileState.OnlineOnly : FileState.Local;
        }
        catch (FileNotFoundException)
        {
            return FileState.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return FileState.Missing;
        }
        catch (Exception ex)
        {
            // Other errors, such as access denial, fall back to local rather than missing.
            Trace.WriteLine($"[CLOUD] Probe failed for '{path}' ({ex.GetType().Name}: {ex.Message}) — treating as local");
            return FileState.Local;
        }
    }

    public static bool IsOnlineOnly(string path) => Probe(path) == FileState.OnlineOnly;
}
