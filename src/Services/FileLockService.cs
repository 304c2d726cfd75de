using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using DralaFen.App.Models;
using Microsoft.Win32.SafeHandles;

namespace DralaFen.App.Services;

/// <summary>
/// Holds a read handle on the file each slot uses (for an image folder, on the folder), so it
/// can still be read by everyone but can't be deleted, renamed or overwritten mid-show. Locks are
/// keyed by slot index; the view model re-keys them when slots shift.
/// </summary>
public class FileLockService : IDisposable
{
    private readonly Dictionary<int, SafeFileHandle> _locks = new();

    public void LockSlot(InputSlot slot)
    {
        UnlockSlot(slot.SlotIndex);
        var path = slot.FilePath;
        // Web pages, cameras, colours and missing files have nothing to hold.
        if (string.IsNullOrEmpty(path) || slot.IsMissingFile) return;
        try
        {
            var handle = slot.Type == InputType.ImageFolder
                ? OpenFolder(path)
                : File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _locks[slot.SlotIndex] = handle;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[FILELOCK] Slot {slot.SlotIndex + 1}: can't lock '{path}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void UnlockSlot(int slotIndex)
    {
        if (_locks.Remove(slotIndex, out var handle))
            handle.Dispose();
    }

    public void Dispose()
    {
        foreach (var handle in _locks.Values)
            handle.Dispose();
        _locks.Clear();
    }

    // A folder can only be opened through CreateFile with backup semantics. Sharing read and
    // write (not delete) lets files inside change while the folder itself can't be removed.
    private static SafeFileHandle OpenFolder(string path)
    {
        var handle = CreateFileW(path, GenericRead, FileShareRead | FileShareWrite, IntPtr.Zero,
            OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new IOException($"CreateFile failed ({Marshal.GetLastWin32Error()})");
        return handle;
    }

    private const uint GenericRead = 0x80000000;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
}
