using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashCap;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Camera capture on FlashCap.
/// <list type="bullet">
/// <item>
/// One open <see cref="CaptureDevice"/> per device path; every input that picks the same device
/// gets its own handle on that one open.
/// </item>
/// <item>
/// Frames arrive on FlashCap's worker thread; each is decoded (WIC) and copied into a managed
/// pixel array before its buffer is released.
/// </item>
/// <item>
/// One <see cref="WriteableBitmap"/> per device, shared by every handle. Painting runs on the UI
/// dispatcher with an overwrite-latest coalescer: while a paint is pending, newer frames are
/// dropped rather than queued.
/// </item>
/// <item>
/// A one-second watchdog turns a device that stops delivering into a failure on its slots —
/// not connected, or in use by another application.
/// </item>
/// </list>
/// </summary>
internal static class CameraCaptureService
{
	private static readonly object _lock = new();

	/// <summary>Key: device path — one entry per physical device currently open.</summary>
	private static readonly Dictionary<string, DeviceEntry> _byPath = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Key: handle — one entry per user of a device.</summary>
	private static readonly Dictionary<Guid, HandleEntry> _byHandle = new();

	/// <summary>No frame within this long after an open → failure.</summary>
	private static readonly TimeSpan AddTimeout = TimeSpan.FromSeconds(5);

	/// <summary>No frame within this long after frames had been flowing → failure.</summary>
	private static readonly TimeSpan MidShowTimeout = TimeSpan.FromSeconds(10);

	/// <summary>Physical opens performed this session.</summary>
	private static long _physicalOpens;

	private static DispatcherTimer? _watchdog;

	/// <summary>Physical opens this session.</summary>
	internal static long PhysicalOpenCount => Interlocked.Read(ref _physicalOpens);

	/// <summary>Failure changed on a device shown in a slot.</summary>
	internal static event Action<InputSlot>? SlotFailureChanged;

	/// <summary>The full change as two values: slot, previous failure, new failure.</summary>
	internal static event Action<InputSlot, CameraFailure, CameraFailure>? SlotFailureTransition;

	/// <summary>A device's delivered size was observed on a slot — the format readout may have changed.</summary>
	internal static event Action<InputSlot>? SlotFormatObserved;

	/// <summary>
	/// Opens (or joins) the device named by <paramref name="info"/> and returns a handle. The
	/// device is opened at most once per device path: a second input at the same device becomes
	/// another handle on the same open. Pass null for <paramref name="slot"/> when there is no
	/// slot yet; <see cref="AttachSlot"/> takes it when the slot exists.
	/// </summary>
	/// <param name="info">The device to open.</param>
	/// <param name="slot">The input requesting it, if known at open time.</param>
	/// <param name="formatOverride">
	/// A format the operator chose instead of the ladder's pick — recorded on the device entry.
	/// Only used when this call actually opens the device.
	/// </param>
	internal static Guid Open(CameraDeviceInfo info, InputSlot? slot = null,
		FlashCap.VideoCharacteristics? formatOverride = null)
	{
		Guid handle = Guid.NewGuid();
		DeviceEntry entry;
		bool isNew;
		lock (_lock)
		{
			if (!_byPath.TryGetValue(info.DevicePath, out DeviceEntry? existing))
			{
				// The dictionary ignores case, so two path spellings that differ only in case
				// share one entry and one open.
				existing = new DeviceEntry { DevicePath = info.DevicePath, DeviceName = info.Name };
				// The operator's choice goes on the ENTRY, before it is registered under the path
				// and before OpenDeviceAsync can run — the opener reads formatOverride from here.
				existing.FormatOverride = formatOverride;
				_byPath[info.DevicePath] = existing;
				isNew = true;
			}
			else
			{
				isNew = false;
			}

			entry = existing;
			var h = new HandleEntry { Id = handle, Device = entry, Slot = slot };
			entry.Handles.Add(h);
			_byHandle[handle] = h;
		}

		Trace.WriteLine($"[CAMERA] Open: handle={handle} device='{info.Name}' " +
			$"handles={entry.Handles.Count} {(isNew ? "→ OPENING DEVICE" : "→ SHARING the existing open (6.1)")} path={info.DevicePath}");

		if (isNew)
		{
			// The physical open runs off the caller's thread and outside the lock. Later Opens for
			// the same path find the entry already registered and only add a handle.
			_ = Task.Run(() => OpenDeviceAsync(entry, info));
		}
		else if (entry.Bitmap is not null && slot is not null)
		{
			// The device is already painting; mark this input ready now rather than waiting
			// for the next frame to do it.
			SetReady(slot);
		}

		return handle;
	}

	/// <summary>
	/// The live bitmap this handle's device is painting — the same instance for every handle on
	/// the same device. Null before the device's first frame lands.
	/// </summary>
	internal static WriteableBitmap? GetWriteableBitmap(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h) ? h.Device.Bitmap : null;
		}
	}

	/// <summary>
	/// Called on the UI thread whenever the device's bitmap instance is REPLACED (first frame,
	/// or the source started delivering a different size) — rebind <see cref="ImageBrush.ImageSource"/>.
	/// A paint into the same instance needs no rebind (the bitmap is mutable).
	/// </summary>
	internal static void SetOnBitmapReplaced(Guid handle, Action? callback)
	{
		lock (_lock)
		{
			if (_byHandle.TryGetValue(handle, out var h))
			{
				h.BitmapReplaced = callback;
			}
		}
	}

	/// <summary>
	/// Binds the slot the handle's device is shown in. If the device has already painted, the
	/// slot becomes ready immediately; if the device is already in failure, the slot gets it.
	/// </summary>
	internal static void AttachSlot(Guid handle, InputSlot slot)
	{
		// State is read under the lock, but applied to the slot outside it.
		bool bitmapReady;
		CameraFailure failure;
		string? holder;
		lock (_lock)
		{
			if (!_byHandle.TryGetValue(handle, out var h))
			{
				return;
			}
			// The slot is stored under the lock, so a SetFailure or paint that starts after this
			// point includes it.
			h.Slot = slot;
			bitmapReady = h.Device.Bitmap is not null;
			failure = h.Device.CurrentFailure;
			holder = h.Device.CurrentHolder;
		}

		if (bitmapReady)
		{
			SetReady(slot);
		}

		Trace.WriteLine($"[CAMERA] AttachSlot: handle={handle} → slot={slot.SlotIndex + 1} (ready={bitmapReady})");

		// A device that failed before this slot existed hands its failure to the slot now.
		if (failure != CameraFailure.None)
		{
			Trace.WriteLine($"[CAMFAIL] slot {slot.SlotIndex + 1} attached to a device already in {failure} — applying it now (holder={holder ?? "(none)"})");
			ApplyFailureToSlot(slot, failure, holder);
		}
	}

	/// <summary>True if a device with this path is currently open.</summary>
	internal static bool IsDeviceOpen(string devicePath)
	{
		lock (_lock)
		{
			return _byPath.ContainsKey(devicePath);
		}
	}

	/// <summary>The size of the device's current bitmap for an open handle, or (0,0).</summary>
	internal static (int W, int H) GetArrivingSize(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h) ? (h.Device.BitmapW, h.Device.BitmapH) : (0, 0);
		}
	}

	/// <summary>The format the device was opened with, or null.</summary>
	internal static FlashCap.VideoCharacteristics? GetChosenFormat(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h) ? h.Device.Format : null;
		}
	}

	/// <summary>The device path behind a handle, or null.</summary>
	internal static string? GetDevicePath(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h) ? h.Device.DevicePath : null;
		}
	}

	/// <summary>
	/// Records <paramref name="format"/> as the operator's choice and restarts the device with it.
	/// Every handle sharing the device is interrupted.
	/// </summary>
	internal static void ChangeFormat(Guid handle, CameraDeviceInfo info, FlashCap.VideoCharacteristics format)
	{
		DeviceEntry entry;
		lock (_lock)
		{
			if (!_byHandle.TryGetValue(handle, out var h))
			{
				return;
			}
			entry = h.Device;
			entry.FormatOverride = format;
		}

		Trace.WriteLine($"[CAMERA] ChangeFormat: device='{entry.DeviceName}' → {CameraDeviceService.Describe(format)} " +
			$"(restarting; {entry.Handles.Count} handle(s) share this device — all of them are interrupted)");

		_ = Task.Run(() => RestartDeviceAsync(entry, info));
	}

	/// <summary>Disposes the entry's device, if it has one, and opens it again with <paramref name="info"/>.</summary>
	private static async Task RestartDeviceAsync(DeviceEntry entry, CameraDeviceInfo info)
	{
		// Device is set to null before disposing. The watchdog skips entries without a device,
		// so a restart is not reported as stalled, and a concurrent Close finds nothing to
		// dispose twice.
		CaptureDevice? old = entry.Device;
		entry.Device = null;
		if (old is not null)
		{
			await DisposeDeviceAsync(old);
		}
		await OpenDeviceAsync(entry, info);
	}

	/// <summary>
	/// Closes and reopens a device that is in failure. Returns false when the handle is unknown,
	/// the device is not failed, or it was never opened with device info.
	/// </summary>
	internal static bool ReopenIfFailed(Guid handle)
	{
		DeviceEntry entry;
		CameraDeviceInfo? info;
		lock (_lock)
		{
			if (!_byHandle.TryGetValue(handle, out var h))
			{
				return false;
			}
			entry = h.Device;
			if (entry.CurrentFailure == CameraFailure.None)
			{
				return false;
			}
			// Info is set only by OpenDeviceAsync, so a device whose open never started cannot be
			// redialled.
			info = entry.Info;
			if (info is null)
			{
				return false;
			}
			// Clearing the failure state and restarting LastFrameUtc gives the reopened device the
			// full 5-second add timeout before the watchdog may fail it again.
			entry.CurrentFailure = CameraFailure.None;
			entry.CurrentHolder = null;
			entry.FailureReported = false;
			entry.EverDelivered = false;
			entry.LastFrameUtc = DateTime.UtcNow;
		}

		SetFailure(entry, CameraFailure.None, null);

		Trace.WriteLine($"[CAMFAIL] REDIAL '{entry.DeviceName}': closing and reopening the device " +
			$"({entry.Handles.Count} handle(s) share it). Operator-initiated — this may take the " +
			$"camera back from another application.");

		_ = Task.Run(() => RestartDeviceAsync(entry, info));
		return true;
	}

	/// <summary>The device's current failure and the application holding it, if known.</summary>
	internal static (CameraFailure Failure, string? Holder) GetFailure(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h)
				? (h.Device.CurrentFailure, h.Device.CurrentHolder)
				: (CameraFailure.None, null);
		}
	}

	/// <summary>The label of the format the device is streaming, or null.</summary>
	internal static string? GetFormatLabel(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h) ? h.Device.FormatLabel : null;
		}
	}

	/// <summary>The listed format matching the delivered size, when it differs from the requested one; else null.</summary>
	internal static FlashCap.VideoCharacteristics? GetDeliveredFormat(Guid handle)
	{
		lock (_lock)
		{
			return _byHandle.TryGetValue(handle, out var h) ? h.Device.Delivered : null;
		}
	}

	/// <summary>Drops a handle; the device closes when its last handle is released.</summary>
	internal static void Release(Guid handle)
	{
		DeviceEntry? toClose = null;
		lock (_lock)
		{
			if (!_byHandle.TryGetValue(handle, out var h))
			{
				Trace.WriteLine($"[CAMERA] Release: handle={handle} not found (already released) — no-op");
				return;
			}
			_byHandle.Remove(handle);
			DeviceEntry entry = h.Device;
			entry.Handles.Remove(h);
			// Clearing the callback and slot stops a paint already queued for this device from
			// touching a released handle's slot.
			h.BitmapReplaced = null;
			h.Slot = null;
			Trace.WriteLine($"[CAMERA] Release: handle={handle} device='{entry.DeviceName}' handlesRemaining={entry.Handles.Count}");
			// The path is unregistered under the lock, so any Open after this creates a fresh
			// entry and a fresh physical open rather than joining one that is closing.
			if (entry.Handles.Count == 0)
			{
				_byPath.Remove(entry.DevicePath);
				toClose = entry;
			}
		}

		if (toClose is not null)
		{
			CloseDevice(toClose, "last handle released");
		}
	}

	/// <summary>Subscribes to device arrival/removal and starts the frame watchdog.</summary>
	internal static void StartWatching(nint mainWindowHandle)
	{
		CameraDeviceWatcher.DeviceRemoved += OnDeviceRemoved;
		CameraDeviceWatcher.DeviceArrived += OnDeviceArrived;
		CameraDeviceWatcher.Start(mainWindowHandle);

		_watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		_watchdog.Tick += (_, _) => CheckForStalledDevices();
		_watchdog.Start();
		Trace.WriteLine("[CAMFAIL] watchdog started (1 s tick; 5 s at add, 10 s mid-show)");
	}

	private static void OnDeviceRemoved(string key)
	{
		foreach (DeviceEntry entry in MatchingEntries(key))
		{
			// Setting FailureReported stops the watchdog from reporting this device again. It is
			// also the flag OnDeviceArrived looks for to decide what to reopen.
			entry.FailureReported = true;
			Trace.WriteLine($"[CAMFAIL] {DateTime.Now:HH:mm:ss.fff} F1 '{entry.DeviceName}' — device removed, reporting NOT CONNECTED immediately");
			SetFailure(entry, CameraFailure.NotConnected, null);
		}
	}

	private static void OnDeviceArrived(string key)
	{
		// Only devices that were reported failed are reopened. An arrival for a device that is
		// still streaming changes nothing.
		List<DeviceEntry> entries = MatchingEntries(key).Where(e => e.FailureReported).ToList();
		if (entries.Count == 0)
		{
			return;
		}

		Trace.WriteLine($"[CAMFAIL] {DateTime.Now:HH:mm:ss.fff} device returned — reopening {entries.Count} entr(y/ies) on the same path");

		_ = Task.Run(() =>
		{
			IReadOnlyList<CameraDeviceInfo> devices = CameraDeviceService.Enumerate();
			foreach (DeviceEntry entry in entries)
			{
				CameraDeviceInfo? info = devices.FirstOrDefault(d =>
					CameraDeviceWatcher.Normalise(d.DevicePath) == CameraDeviceWatcher.Normalise(entry.DevicePath));
				if (info is null)
				{
					Trace.WriteLine("[CAMFAIL] '" + entry.DeviceName + "' announced but not enumerable yet");
				}
				else
				{
					entry.FailureReported = false;
					entry.EverDelivered = false;
					// The silence clock restarts so the reopened device gets the add timeout,
					// counted from now.
					entry.LastFrameUtc = DateTime.UtcNow;
					SetFailure(entry, CameraFailure.None, null);
					// Not awaited: each entry reopens on its own while the loop moves on.
					_ = RestartDeviceAsync(entry, info);
				}
			}
		});
	}

	/// <summary>
	/// Watchdog tick: an open device whose frames stopped is either gone (not connected) or
	/// still listed (in use by another application).
	/// </summary>
	private static void CheckForStalledDevices()
	{
		List<DeviceEntry> stalled;
		lock (_lock)
		{
			// Stalled means a device object exists, no failure is reported yet, and it has been
			// silent past the timeout. The timeout is 5 s until the first frame and 10 s after
			// frames have flowed.
			stalled = _byPath.Values.Where(e => e.Device is not null && !e.FailureReported &&
				DateTime.UtcNow - e.LastFrameUtc > (e.EverDelivered ? MidShowTimeout : AddTimeout)).ToList();
		}

		if (stalled.Count == 0)
		{
			return;
		}

		// Marked on the UI thread before the background check, so the next one-second tick does
		// not pick the same entries again while enumeration is still running.
		foreach (DeviceEntry entry in stalled)
		{
			entry.FailureReported = true;
		}

		_ = Task.Run(() =>
		{
			// Enumeration may be slow, so it runs off the UI thread. A stalled device still in the
			// list is treated as taken by another application, and one missing from it as
			// unplugged.
			HashSet<string> listed = CameraDeviceService.Enumerate()
				.Select(d => CameraDeviceWatcher.Normalise(d.DevicePath))
				.ToHashSet();
			foreach (DeviceEntry stalledEntry in stalled)
			{
				bool stillListed = listed.Contains(CameraDeviceWatcher.Normalise(stalledEntry.DevicePath));
				double silentFor = (DateTime.UtcNow - stalledEntry.LastFrameUtc).TotalSeconds;
				if (!stillListed)
				{
					Trace.WriteLine($"[CAMFAIL] F1 '{stalledEntry.DeviceName}' — frames stopped {silentFor:F1}s ago AND the device is gone");
					SetFailure(stalledEntry, CameraFailure.NotConnected, null);
				}
				else
				{
					string? holder = CameraConsentService.FindHolder();
					Trace.WriteLine($"[CAMFAIL] F2 '{stalledEntry.DeviceName}' — no frames for {silentFor:F1}s but the device is still listed; holder={holder ?? "(unnamed)"}");
					SetFailure(stalledEntry, CameraFailure.InUseByAnotherApp, holder);
				}
			}
		});
	}

	private static List<DeviceEntry> MatchingEntries(string normalisedKey)
	{
		lock (_lock)
		{
			return _byPath.Values.Where(e => CameraDeviceWatcher.Normalise(e.DevicePath) == normalisedKey).ToList();
		}
	}

	/// <summary>Records the failure on the device and applies it to every attached slot on the UI thread.</summary>
	private static void SetFailure(DeviceEntry entry, CameraFailure failure, string? holder)
	{
		List<InputSlot> slots;
		lock (_lock)
		{
			entry.CurrentFailure = failure;
			entry.CurrentHolder = holder;
			// Only handles that already have a slot are collected. The failure is kept on the
			// entry so AttachSlot can apply it to a slot attached later.
			slots = entry.Handles.Select(h => h.Slot).Where(s => s is not null).Cast<InputSlot>().ToList();
		}

		if (slots.Count == 0)
		{
			Trace.WriteLine($"[CAMFAIL] '{entry.DeviceName}' is {failure} with no slot attached yet — " +
				$"recorded on the device; AttachSlot will hand it to the next slot");
		}

		var dispatcher = Application.Current?.Dispatcher;
		foreach (InputSlot slot in slots)
		{
			if (dispatcher is not null && !dispatcher.CheckAccess())
			{
				// Slot properties are UI-bound, so off-thread callers marshal the change, while
				// callers already on the UI thread apply it straight away.
				dispatcher.BeginInvoke(new Action(() => ApplyFailureToSlot(slot, failure, holder)));
			}
			else
			{
				ApplyFailureToSlot(slot, failure, holder);
			}
		}
	}

	/// <summary>Sets the slot's failure state and raises the failure events.</summary>
	internal static void ApplyFailureToSlot(InputSlot slot, CameraFailure failure, string? holder)
	{
		CameraFailure previous = slot.CameraFailure;
		slot.CameraFailure = failure;
		slot.CameraFailureHolder = holder;
		// AudioDeviceLost is recorded as a failure but does not mark the video load failed.
		slot.HasLoadFailed = failure != CameraFailure.None && failure != CameraFailure.AudioDeviceLost;
		if (failure == CameraFailure.None)
		{
			slot.IsMediaReady = true;
		}

		SlotFailureChanged?.Invoke(slot);
		// SlotFailureChanged fires on every apply; the transition event fires only when the value
		// actually changes.
		if (previous != failure)
		{
			SlotFailureTransition?.Invoke(slot, previous, failure);
		}
	}

	/// <summary>Closes every open device — app exit.</summary>
	internal static void Shutdown()
	{
		DeviceEntry[] entries;
		lock (_lock)
		{
			// Both maps are emptied first, so lookups on any handle return their empty defaults
			// while devices close.
			entries = _byPath.Values.ToArray();
			_byPath.Clear();
			_byHandle.Clear();
		}

		Trace.WriteLine($"[CAMERA] Shutdown: closing {entries.Length} open device(s)");
		foreach (DeviceEntry entry in entries)
		{
			CloseDevice(entry, "app exit");
		}
	}

	/// <summary>
	/// Picks the format (the operator's override, else the ladder's choice), opens the device and
	/// starts it. If every handle went away while the open was in flight, the device is closed again.
	/// </summary>
	private static async Task OpenDeviceAsync(DeviceEntry entry, CameraDeviceInfo info)
	{
		entry.Info = info;
		try
		{
			FlashCap.VideoCharacteristics? format = entry.FormatOverride;
			string rung = "operator";
			if (format is null)
			{
				format = CameraDeviceService.ChooseFormat(info.Formats, out rung);
			}

			if (format is null)
			{
				Trace.WriteLine("[CAMERA] ⚠️ '" + info.Name + "' reports NO formats — cannot open (F4 signature)");
				SetFailure(entry, CameraFailure.BlockedByWindows, null);
				FailAllHandles(entry, "no formats");
				return;
			}

			// Format, label and the size-observation state are reset together before the
			// generation bump, so the first frame of this open is compared with this format.
			entry.Format = format;
			entry.FormatLabel = CameraDeviceService.Describe(format);
			entry.SizeObserved = false;
			entry.Delivered = null;
			Interlocked.Increment(ref entry.OpenGeneration);

			Trace.WriteLine($"[CAMERA] Format ladder chose rung {rung} for '{info.Name}': {entry.FormatLabel} " +
				$"(from {info.Formats.Count} reported formats)");

			CaptureDevice device = await info.Descriptor.OpenAsync(format, TranscodeFormats.Auto, false, 1,
				scope => OnFrameArrived(entry, scope));

			// Handles can all be released while OpenAsync is awaited. Release then finds Device
			// still null and closes nothing, so the device opened here has to be disposed by this
			// method.
			bool orphaned;
			lock (_lock)
			{
				orphaned = entry.Handles.Count == 0;
				if (!orphaned)
				{
					// Device is published only under the lock and only while handles remain.
					// Release reads the handle count under the same lock, so one side always sees
					// the other.
					entry.Device = device;
				}
			}

			if (orphaned)
			{
				Trace.WriteLine("[CAMERA] '" + info.Name + "' opened but every handle had gone — closing immediately");
				await DisposeDeviceAsync(device);
				return;
			}

			// Counted only for opens that survive the orphan check, so PhysicalOpenCount matches
			// opens that actually went on to start.
			Interlocked.Increment(ref _physicalOpens);
			entry.OpenedUtc = DateTime.UtcNow;
			await device.StartAsync();
			Trace.WriteLine($"[CAMERA] {DateTime.Now:HH:mm:ss.fff} ✅ '{info.Name}' STARTED at {entry.FormatLabel}; physical opens this session={PhysicalOpenCount}");
		}
		catch (Exception ex)
		{
			Trace.WriteLine($"[CAMERA] ❌ Open FAILED for '{info.Name}': {ex.GetType().Name}: {ex.Message}");
			FailAllHandles(entry, ex.GetType().Name);
		}
	}

	// ------------------------------------------------------------------------
	// ARRIVAL CONTRACT
	//
	// * Frames arrive on FlashCap's worker thread, never the UI thread. Every return path
	//   MUST release the scope, or the device's capture buffer is held.
	// * The frame is decoded and copied into the entry's pixel array on that thread, before
	//   the release; the UI thread only ever sees the copy.
	// * Received / painted / dropped are counted per device and printed when it closes.
	// ------------------------------------------------------------------------

	/// <summary>
	/// Decodes and copies out the frame, releases the buffer, then hands the bitmap update to
	/// the UI thread with an overwrite-latest coalescer (at most one paint pending per device;
	/// frames arriving meanwhile are dropped and counted).
	/// </summary>
	private static void OnFrameArrived(DeviceEntry entry, PixelBufferScope scope)
	{
		int w;
		int h;
		byte[]? pixels;
		int stride;
		// LastFrameUtc and EverDelivered are written on the capture thread before the coalescing
		// check, so a frame that is dropped still counts as delivery and keeps the watchdog quiet.
		entry.LastFrameUtc = DateTime.UtcNow;
		entry.EverDelivered = true;

		Interlocked.Increment(ref entry.FramesReceived);

		// Coalesce: while a paint is still pending for this device, drop this frame and
		// release its buffer.
		if (entry.PaintInProgress)
		{
			Interlocked.Increment(ref entry.FramesDropped);
			scope.ReleaseNow();
			return;
		}
		// PaintInProgress stays true from here until the UI-thread paint finishes in its finally
		// block. That is what lets the shared PixelBuffer be reused: while a paint is pending, no
		// other frame gets past the check above to overwrite it.
		entry.PaintInProgress = true;

		// The generation in effect when this frame arrived — compared again before the size
		// observation, so a frame from before a reopen does not spend the new open's observation.
		int generation = Volatile.Read(ref entry.OpenGeneration);

		try
		{
			entry.DecodeThreadId = Environment.CurrentManagedThreadId; // reported by the Close trace
			// The buffer belongs to FlashCap and is only valid until ReleaseNow, so nothing may
			// keep a reference to image past the finally below.
			ArraySegment<byte> image = scope.Buffer!.ReferImage();
			// OnLoad: every pixel is read now, before the buffer is released.
			using var stream = new MemoryStream(image.Array!, image.Offset, image.Count, writable: false);
			// OnLoad is needed here: with a lazy cache option the decoder would read from the
			// stream after the scope had released the memory behind it.
			BitmapDecoder decoder = BitmapDecoder.Create(stream,
				BitmapCreateOptions.PreservePixelFormat,
				BitmapCacheOption.OnLoad);
			BitmapFrame frame0 = decoder.Frames[0];
			// The bitmap below is Bgra32; convert anything else.
			BitmapSource src = frame0.Format == System.Windows.Media.PixelFormats.Bgra32
				? frame0
				: new FormatConvertedBitmap(frame0, System.Windows.Media.PixelFormats.Bgra32, null, 0);
			w = src.PixelWidth;
			h = src.PixelHeight;
			// Example: a 1920×1080 frame gives a stride of 7680 bytes and needs 7680 × 1080 =
			// 8,294,400 bytes. The array is reallocated only when that total changes.
			stride = w * 4; // Bgra32 — the same 4 bytes/pixel assumption the bitmap below uses
			int needed = stride * h;
			if (entry.PixelBuffer is null || entry.PixelBuffer.Length != needed)
			{
				entry.PixelBuffer = new byte[needed];
			}
			src.CopyPixels(entry.PixelBuffer, stride, 0);
			pixels = entry.PixelBuffer;
		}
		catch (Exception ex)
		{
			Trace.WriteLine($"[CAMERA] decode error on '{entry.DeviceName}': {ex.GetType().Name}: {ex.Message}");
			// The paint flag must be cleared on this path, or every later frame would be dropped
			// as coalesced and the device would look frozen.
			entry.PaintInProgress = false;
			scope.ReleaseNow();
			return;
		}
		finally
		{
			scope.ReleaseNow();
		}

		// No application (shutting down) — nothing to paint into.
		var dispatcher = Application.Current?.Dispatcher;
		if (dispatcher is null)
		{
			// Cleared here as well, because no paint will run to clear it.
			entry.PaintInProgress = false;
			return;
		}

		// w, h, stride and pixels are captured by value for the closure. pixels is the entry's
		// shared array, protected by PaintInProgress as described above.
		dispatcher.InvokeAsync(() =>
		{
			try
			{
				bool sizeChanged = false;
				// A size change builds a new bitmap rather than resizing, since a WriteableBitmap
				// has fixed dimensions. Every handle is told through BitmapReplaced to rebind.
				if (entry.Bitmap is null || entry.BitmapW != w || entry.BitmapH != h)
				{
					// New size → new bitmap instance; handles rebind through BitmapReplaced.
					entry.BitmapW = w;
					entry.BitmapH = h;
					entry.Bitmap = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
					sizeChanged = true;
				}

				entry.Bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
				Interlocked.Increment(ref entry.FramesPainted);

				HandleEntry[] handles;
				if (sizeChanged)
				{
					Trace.WriteLine($"[CAMERA] bitmap replaced for '{entry.DeviceName}': {w}×{h}");
					HandleEntry[] toNotify;
					lock (_lock)
					{
						toNotify = entry.Handles.ToArray();
					}
					foreach (HandleEntry handleEntry in toNotify)
					{
						handleEntry.BitmapReplaced?.Invoke();
					}
				}

				// Mark EVERY handle's slot media-ready (two inputs may share one device). Only
				// reached when painting succeeded.
				lock (_lock)
				{
					handles = entry.Handles.ToArray();
				}
				foreach (HandleEntry handleEntry in handles)
				{
					if (handleEntry.Slot is { } slot)
					{
						SetReady(slot);
					}
				}

				// SizeObserved is reset by OpenDeviceAsync, so this runs once per open. It also
				// needs the generation to match the one captured when the frame arrived.
				if (!entry.SizeObserved && generation == Volatile.Read(ref entry.OpenGeneration))
				{
					ObserveDeliveredSize(entry, w, h, handles);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"[CAMERA] WritePixels error: {ex.Message}");
			}
			finally
			{
				// Always runs, so a failed WritePixels does not leave the coalescer stuck and drop
				// every later frame.
				entry.PaintInProgress = false;
			}
		}, System.Windows.Threading.DispatcherPriority.Render);
	}

	/// <summary>Marks the slot ready; no-op when it already is and has not failed.</summary>
	private static void SetReady(InputSlot slot)
	{
		// This sits on the per-frame path, so the common case (already ready, not failed)
		// must not touch the properties at all.
		if (slot.IsMediaReady && !slot.HasLoadFailed)
		{
			return;
		}
		slot.IsMediaReady = true;
		slot.HasLoadFailed = false;
	}

	/// <summary>
	/// The first painted frame's size, once per open: when it differs from the requested format
	/// and the device lists a format of that size, the format label follows the delivered one.
	/// <see cref="SlotFormatObserved"/> then fires for every slot on the device. Runs on the UI thread.
	/// </summary>
	private static void ObserveDeliveredSize(DeviceEntry entry, int w, int h, HandleEntry[] handles)
	{
		entry.SizeObserved = true;

		FlashCap.VideoCharacteristics? chosen = entry.Format;
		if (chosen is null)
		{
			return;
		}

		IReadOnlyList<FlashCap.VideoCharacteristics> reported = entry.Info?.Formats ?? Array.Empty<FlashCap.VideoCharacteristics>();
		// Case ① vs ②, decided by whether the enumerated list holds the delivered dimensions.
		bool sizeDiffers = chosen.Width != w || chosen.Height != h;
		FlashCap.VideoCharacteristics? match = !sizeDiffers ? null : CameraDeviceService.MatchDelivered(reported, chosen, w, h);
		if (!sizeDiffers)
		{
			Trace.WriteLine($"[CAMFORMAT] observed '{entry.DeviceName}': delivered {w}×{h} = requested — nothing moves");
		}
		else if (match is null)
		{
			Trace.WriteLine($"[CAMFORMAT] observed '{entry.DeviceName}': delivered {w}×{h} ≠ requested {CameraDeviceService.Describe(chosen)}, " +
				$"and the device does NOT list {w}×{h} — label left alone (case ①); the Dimensions row carries the truth");
		}
		else
		{
			entry.Delivered = match;
			entry.FormatLabel = CameraDeviceService.Describe(match);
			// Tested on the matched format's own aspect ratio.
			bool canonicalAspect = CameraDeviceService.AspectRank(match) <= 2;
			Trace.WriteLine($"[CAMFORMAT] observed '{entry.DeviceName}': delivered {w}×{h} ≠ requested " +
				$"{CameraDeviceService.Describe(chosen)} — label → '{entry.FormatLabel}'" +
				(canonicalAspect ? ", and it becomes the recommended row" : " — ⚠️ NON-STANDARD ASPECT: the readout tells the truth, the recommendation stays on the ladder (case ②)"));
		}

		// Notify EVERY slot — two inputs may share one device.
		foreach (HandleEntry handleEntry in handles)
		{
			if (handleEntry.Slot is { } slot)
			{
				SlotFormatObserved?.Invoke(slot);
			}
		}
	}

	private static void FailAllHandles(DeviceEntry entry, string why)
	{
		HandleEntry[] handles;
		lock (_lock)
		{
			handles = entry.Handles.ToArray();
		}
		var dispatcher = Application.Current?.Dispatcher;
		foreach (HandleEntry h in handles)
		{
			if (h.Slot is { } slot)
			{
				if (dispatcher is not null && !dispatcher.CheckAccess())
				{
					// The same UI-thread rule as SetFailure: the slot changes are queued when
					// called off-thread.
					_ = dispatcher.InvokeAsync(() => { slot.HasLoadFailed = true; slot.IsMediaReady = false; });
				}
				else
				{
					slot.HasLoadFailed = true;
					slot.IsMediaReady = false;
				}
			}
		}
		Trace.WriteLine($"[CAMERA] '{entry.DeviceName}' marked failed ({why}) on {handles.Length} handle(s)");
	}

	/// <summary>
	/// Stops and disposes the device, waiting at most 3 s, then prints the session's frame counts.
	/// </summary>
	private static void CloseDevice(DeviceEntry entry, string why)
	{
		// Device is null when the open is still in flight. In that case OpenDeviceAsync's orphan
		// check closes the device once it arrives.
		CaptureDevice? device = entry.Device;
		entry.Device = null;
		if (device is null)
		{
			Trace.WriteLine($"[CAMERA] Close '{entry.DeviceName}' ({why}): open had not completed — nothing to close yet");
			return;
		}

		Stopwatch sw = Stopwatch.StartNew();
		Task closing = Task.Run(async () =>
		{
			try
			{
				await device.StopAsync();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("[CAMERA] StopAsync: " + ex.Message);
			}
			await DisposeDeviceAsync(device);
		});
		// Waits synchronously for up to 3 s, so a call from the UI thread blocks it for that long
		// at most.
		bool released = closing.Wait(TimeSpan.FromSeconds(3));

		// Clamped to at least 1 ms to keep the frames-per-second divisions finite. For example,
		// 300 frames over 10 s reads as 30.00 fps.
		double openSeconds = Math.Max(0.001, (DateTime.UtcNow - entry.OpenedUtc).TotalSeconds);
		long received = Interlocked.Read(ref entry.FramesReceived);
		long painted = Interlocked.Read(ref entry.FramesPainted);
		long dropped = Interlocked.Read(ref entry.FramesDropped);

		Trace.WriteLine($"[CAMERA] Close '{entry.DeviceName}' ({why}): " +
			$"{(released ? "released" : "⚠️ TIMED OUT after 3 s — device may stay held")} " +
			$"in {sw.ElapsedMilliseconds} ms; open={openSeconds:F1}s " +
			$"received={received} ({received / openSeconds:F2} fps delivered) " +
			$"painted={painted} ({painted / openSeconds:F2} fps painted) " +
			$"dropped={dropped} ({(received > 0 ? dropped * 100.0 / received : 0.0):F1}%) " +
			$"decodeThread={entry.DecodeThreadId} " +
			$"uiThread={Application.Current?.Dispatcher.Thread.ManagedThreadId.ToString() ?? "n/a"}");
	}

	private static async Task DisposeDeviceAsync(CaptureDevice device)
	{
		try
		{
			await device.DisposeAsync();
		}
		catch (Exception ex)
		{
			Trace.WriteLine("[CAMERA] DisposeAsync: " + ex.Message);
		}
	}

	/// <summary>One physical device and everything known about its current open.</summary>
	private sealed class DeviceEntry
	{
		public bool SizeObserved;
		public FlashCap.VideoCharacteristics? Delivered;
		/// <summary>
		/// Written with Interlocked or Volatile because it is bumped on the open path and read from
		/// the capture thread and the UI thread.
		/// </summary>
		public int OpenGeneration;
		/// <summary>
		/// Volatile because it is set on the capture thread and cleared on the UI thread.
		/// </summary>
		public volatile bool PaintInProgress;
		public int DecodeThreadId;
		public bool EverDelivered;
		public bool FailureReported;
		public CameraFailure CurrentFailure;
		public string? CurrentHolder;
		public CameraDeviceInfo? Info;
		public long FramesReceived;
		public long FramesPainted;
		public long FramesDropped;

		public required string DevicePath { get; init; }
		public required string DeviceName { get; init; }
		public CaptureDevice? Device { get; set; }
		public FlashCap.VideoCharacteristics? Format { get; set; }
		public FlashCap.VideoCharacteristics? FormatOverride { get; set; }
		public string? FormatLabel { get; set; }
		public WriteableBitmap? Bitmap { get; set; }
		public int BitmapW { get; set; }
		public int BitmapH { get; set; }
		public byte[]? PixelBuffer { get; set; }

		public DateTime OpenedUtc = DateTime.UtcNow;
		public DateTime LastFrameUtc = DateTime.UtcNow;
		public readonly List<HandleEntry> Handles = new();
	}

	/// <summary>One user of a device.</summary>
	private sealed class HandleEntry
	{
		public required Guid Id { get; init; }
		public required DeviceEntry Device { get; init; }
		public InputSlot? Slot { get; set; }
		public Action? BitmapReplaced { get; set; }
	}
}
