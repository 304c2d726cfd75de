using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Watches the file (or, for an image folder, the folder) each slot holds, and raises
/// <see cref="FileMissing"/> once when it is deleted, moved away or its drive goes. Watches are
/// keyed by slot index; the view model re-keys them when slots shift. Events arrive on a
/// thread-pool thread.
/// </summary>
public class FileWatchService : IDisposable
{
    /// <summary>Slot index and the path that went missing.</summary>
    public event Action<int, string>? FileMissing;

    private readonly Dictionary<int, FileSystemWatcher> _watchers = new();
    private readonly object _gate = new();

    public void WatchSlot(InputSlot slot)
    {
        UnwatchSlot(slot.SlotIndex);
        var path = slot.FilePath;
        // Web pages, cameras and colours hold no file.
        if (string.IsNullOrEmpty(path)) return;
        var isFolder = slot.Type == InputType.ImageFolder;
        if (isFolder ? !Directory.Exists(path) : !File.Exists(path)) return;

        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name)) return;

        int index = slot.SlotIndex;
        try
        {
            var watcher = new FileSystemWatcher(parent, name)
            {
                NotifyFilter = isFolder ? NotifyFilters.DirectoryName : NotifyFilters.FileName,
            };
            watcher.Deleted += (_, _) => Raise(index, path, watcher, "deleted");
            watcher.Renamed += (_, e) =>
            {
                if (string.Equals(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase))
                    Raise(index, path, watcher, "renamed to '" + e.Name + "'");
            };
            // A removed drive surfaces as a watcher error rather than a delete.
            watcher.Error += (_, e) =>
            {
                if (isFolder ? !Directory.Exists(path) : !File.Exists(path))
                    Raise(index, path, watcher, "watcher error: " + e.GetException().Message);
            };
            watcher.EnableRaisingEvents = true;
            lock (_gate) _watchers[index] = watcher;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[FILEWATCH] Slot {index + 1}: can't watch '{path}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void UnwatchSlot(int slotIndex)
    {
        FileSystemWatcher? watcher;
        lock (_gate)
        {
            if (!_watchers.Remove(slotIndex, out watcher)) return;
        }
        watcher.Dispose();
    }

    private void Raise(int index, string path, FileSystemWatcher watcher, string why)
    {
        lock (_gate)
        {
            // Only the watcher still registered for the slot reports, and only once.
            if (!_watchers.TryGetValue(index, out var current) || current != watcher) return;
            _watchers.Remove(index);
        }
        watcher.Dispose();
        Trace.WriteLine($"[FILEWATCH] Slot {index + 1}: '{path}' is missing ({why})");
        FileMissing?.Invoke(index, path);
    }

    public void Dispose()
    {
        List<FileSystemWatcher> all;
        lock (_gate)
        {
            all = new List<FileSystemWatcher>(_watchers.Values);
            _watchers.Clear();
        }
        foreach (var watcher in all)
            watcher.Dispose();
    }
}
