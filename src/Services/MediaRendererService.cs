/*
 * Turns an InputSlot into the WPF element shown for it. RenderSlot picks a builder by slot type
 * (colour or monogram, image, video, audio, image folder, slide deck, browser or camera), then
 * applies crop, fit mode and zoom/rotate/shift, in that order. Builders write their outcome back
 * onto the slot: the cached bitmap, the active MediaElement, readiness, and failure flags and
 * messages. Later renders read those fields, so a slot marked as failed gets a placeholder instead
 * of a new decode. The video builders wire MediaElement events that ignore any element no longer
 * the slot's ActiveMediaElement, and they send every playback failure through
 * ClassifyVideoFailure, whose callback can run a second time when a background probe revises the
 * first verdict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using DralaFen.App.Converters;
using DralaFen.App.Models;

namespace DralaFen.App.Services
{
    /// <summary>
    /// Builds the WPF element that displays an input slot.
    /// RenderSlot() is the single method that bridges slot data → WPF elements.
    /// </summary>
    public class MediaRendererService
    {
        /// <summary>
        /// Failure text for an HEVC verdict. SetStandaloneVideoFailureState uses it for standalone
        /// videos, and MakeImageFolder and MakeFolderVideo use it for folder items recorded as HEVC
        /// failures.
        /// </summary>
        internal const string HevcFailureMessage = "This video needs the HEVC Video Extensions to play";
        /// <summary>
        /// Failure text for a video whose failure is not classified as HEVC and which had not
        /// opened before it failed.
        /// </summary>
        private const string GenericVideoFailureMessage = "Video failed to load";
        /// <summary>
        /// Chosen when MediaFailed fires after MediaOpened. GenericVideoFailureMessageForSlot
        /// compares a slot's message against this constant, so both sides always use the same
        /// wording.
        /// </summary>
        internal const string PlayedThenFailedMessage = "Playback stopped — this input failed while playing. Try reloading it or switching to another input.";

        /// <summary>
        /// Extensions treated as video slides inside an image folder. The ignore-case comparer lets
        /// ".MP4" match without lower-casing it first. A folder entry with any other extension is
        /// decoded as an image.
        /// </summary>
        internal static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v" };

        /// <summary>
        /// HRESULTs Windows Media Foundation returns when the HEVC Video Extensions
        /// are missing.
        /// </summary>
        private static readonly int[] KnownHevcHResults = new[]
        {
            unchecked((int)0xC00D109B),
            unchecked((int)0xC00D5212),
        };

        /// <summary>
        /// Audience output size as (width, height). LoadCachedOrDecodeImage sizes its decode from
        /// it, and MakeSolidColour passes it as the monogram's monitor canvas. The image cache is
        /// keyed by path only, so changing this size does not re-decode a bitmap already cached on
        /// a slot.
        /// </summary>
        public (int Width, int Height) AudienceCanvasSize { get; set; } = (1920, 1080);

        /// <summary>
        /// Dark fallback used when there is nothing to render: a null slot, a missing file, an
        /// unknown type, or a solid colour that does not parse.
        /// </summary>
        private static System.Windows.Controls.Border MakeBlank()
        {
            return new PlaceholderBorder { Background = new SolidColorBrush(Color.FromRgb(17, 17, 17)) };
        }

        /// <summary>
        /// Paints a solid-colour slot. When the slot carries monogram lines, they are laid over
        /// that colour at the audience canvas size, using the slot's own design canvas and per-line
        /// colours.
        /// </summary>
        private UIElement MakeSolidColour(InputSlot slot)
        {
            // The try covers both the colour parse and the monogram build. An invalid hex value,
            // or an exception inside BuildMonogramElement, ends in the blank placeholder instead
            // of escaping RenderSlot.
            try
            {
                var bgColor = (Color)ColorConverter.ConvertFromString(slot.SolidColourHex);
                // The property pattern treats a null list and an empty list alike: both produce a
                // plain coloured Grid.
                if (slot.MonogramLines is { Count: > 0 })
                {
                    var (cw, ch) = AudienceCanvasSize;
                    var (dw, dh) = slot.MonogramDesignCanvas;
                    // usePerLineColor is true, so white is used only for lines whose TextColour
                    // fails to parse.
                    return BuildMonogramElement(slot.MonogramLines, bgColor, Colors.White, cw, ch, usePerLineColor: true, designW: dw, designH: dh);
                }
                return new System.Windows.Controls.Grid { Background = new SolidColorBrush(bgColor) };
            }
            catch
            {
                return MakeBlank();
            }
        }

        /// <summary>
        /// Canvas lines use PosX/PosY normalised to designW×designH.
        /// Flow lines stack vertically, each in a Viewbox that only shrinks it to fit.
        /// Pass usePerLineColor: true when lines carry their own text colour.
        /// </summary>
        internal static UIElement BuildMonogramElement(
            IReadOnlyList<MonogramLine> lines,
            Color bgColor,
            Color textColor,
            double canvasW,
            double canvasH,
            bool usePerLineColor = false,
            double designW = 1920,
            double designH = 1080)
        {
            // Both dimensions are reset together when either one is zero or negative, so a 0×600
            // design becomes 1920×1080 rather than a mixed size. This keeps positioned lines and
            // the side margin from collapsing to zero.
            if (designW <= 0 || designH <= 0) { designW = 1920; designH = 1080; }
            // Side margin scales with the design width: 16px at 1920 wide.
            double lineMargin = Math.Round(designW * 16.0 / 1920.0);

            // Design space: designW×designH. Flow lines stack in a centred panel;
            // positioned lines go on a canvas above it.
            var designGrid = new System.Windows.Controls.Grid { Width = designW, Height = designH };

            // Flow lines stack top to bottom, and the stack as a whole is centred vertically.
            // Horizontal stretch lets each line's TextAlignment act across the full width between
            // the side margins.
            var flowPanel = new StackPanel
            {
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin              = new Thickness(lineMargin, 0, lineMargin, 0),
            };
            // Created lazily, so a design with no positioned lines adds no canvas layer at all.
            System.Windows.Controls.Canvas? canvasPanel = null;

            foreach (var line in lines)
            {
                // Blank or whitespace-only lines are dropped entirely: they take no space, and
                // their SpacingBefore is not applied.
                if (string.IsNullOrWhiteSpace(line.Text)) continue;

                var lineColor = textColor;
                // If one line's TextColour does not parse, that line alone falls back to
                // textColor. The other lines keep their own colours.
                if (usePerLineColor)
                {
                    try { lineColor = (Color)ColorConverter.ConvertFromString(line.TextColour); }
                    catch { lineColor = textColor; }
                }

                // NoWrap keeps each line on one row. A flow line that is too wide is shrunk by its
                // Viewbox instead of breaking.
                var tb = new System.Windows.Controls.TextBlock
                {
                    Text = line.Text,
                    FontFamily = FontResolver.Resolve(line.FontFamily),
                    FontSize = line.FontSize,
                    Foreground = new SolidColorBrush(lineColor),
                    TextAlignment = line.Alignment,
                    TextWrapping = TextWrapping.NoWrap,
                };

                // A line is positioned only when PosX and PosY both have values. A line with just
                // one of them joins the flow stack.
                if (line.PosX is { } px && line.PosY is { } py)
                {
                    // ClipToBounds cuts off positioned text that runs past the design edges.
                    canvasPanel ??= new System.Windows.Controls.Canvas { Width = designW, Height = designH, ClipToBounds = true };
                    // PosX and PosY are fractions of the design size. PosX 0.25 on a 1920-wide
                    // design puts the line's left edge at 480, and PosY 0.5 on a 1080-high design
                    // puts its top at 540.
                    System.Windows.Controls.Canvas.SetLeft(tb, px * designW);
                    System.Windows.Controls.Canvas.SetTop(tb, py * designH);
                    canvasPanel.Children.Add(tb);
                }
                else
                {
                    var flowChildren = flowPanel.Children;
                    // DownOnly means a line is only ever shrunk to fit, never enlarged. A
                    // 2400-wide line in the 1888-wide column of a 1920 design (16 margin each
                    // side) is scaled to about 0.79, while a short line keeps its FontSize.
                    var vb = new System.Windows.Controls.Viewbox
                    {
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, line.SpacingBefore, 0, 0),
                        Child = tb
                    };
                    flowChildren.Add(vb);
                }
            }

            // The flow panel is added first, so positioned lines, which come later in the Grid's
            // child order, draw above it.
            designGrid.Children.Add(flowPanel);
            if (canvasPanel is not null) designGrid.Children.Add(canvasPanel);

            // Fit the design inside the monitor canvas preserving its ratio; the bg
            // paints the monitor area behind it. The outer Viewbox then scales the
            // whole monitor canvas to whatever hosts it.
            var monitorGrid = new System.Windows.Controls.Grid
            {
                Width   = canvasW,
                Height  = canvasH,
                Background = new SolidColorBrush(bgColor),
            };
            // Uniform stretch keeps the design's ratio, and the monitor grid's background shows
            // wherever that ratio differs from the canvas. A 1080×1080 design in a 1920×1080
            // canvas stays at scale 1, with 420-wide bands of bgColor on each side.
            monitorGrid.Children.Add(new System.Windows.Controls.Viewbox
            {
                Stretch             = System.Windows.Media.Stretch.Uniform,
                StretchDirection    = System.Windows.Controls.StretchDirection.Both,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                Child = designGrid,
            });
            // The outer Viewbox scales the whole monitor canvas uniformly into whatever size the
            // host offers. canvasW×canvasH therefore fixes only the aspect ratio and the inner
            // layout units, not the final on-screen size.
            var outer = new System.Windows.Controls.Viewbox
            {
                Stretch             = System.Windows.Media.Stretch.Uniform,
                StretchDirection    = System.Windows.Controls.StretchDirection.Both,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
                Child = monitorGrid,
            };

            return outer;
        }

        /// <summary>
        /// Builds a standalone image element from the slot's file, reusing any bitmap cached on the
        /// slot. It returns a text placeholder when the path is empty, the file is missing, or
        /// decoding throws.
        /// </summary>
        private UIElement MakeImage(InputSlot slot)
        {
            // A slot that already failed is never decoded again.
            if (slot.HasLoadFailed) return MakeFailedPlaceholder(slot.LoadFailureMessage);

            // File.Exists is checked before decoding, so a missing file reads "Image not found"
            // rather than the decode-error text. A missing file is not recorded as a load failure.
            if (string.IsNullOrEmpty(slot.FilePath) || !File.Exists(slot.FilePath))
                return MakePlaceholder("Image not found");

            try
            {
                var bmp = LoadCachedOrDecodeImage(slot, slot.FilePath);

                // NaN width and height, together with Stretch.Uniform, let the hosting layout size
                // the image while keeping the bitmap's aspect. RenderSlot then replaces this
                // Stretch through ApplyFitMode.
                return new Image
                {
                    Source = bmp,
                    Width = double.NaN,   // unset — size comes from layout
                    Height = double.NaN,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                };
            }
            catch
            {
                // Any decode exception lands here, including a failed HEIC decode. This path does
                // not record HasLoadFailed, so the next render tries the decode again.
                return MakePlaceholder("Image load error");
            }
        }

        /// <summary>
        /// Returns the slot's cached bitmap when it was decoded from the same path (compared
        /// ignoring case). Otherwise it decodes, stores the bitmap and path on the slot, and
        /// returns the new bitmap. The cache holds only one bitmap per slot, so decoding a
        /// different path replaces the previous entry.
        /// </summary>
        private BitmapSource LoadCachedOrDecodeImage(InputSlot slot, string path)
        {
            if (slot.CachedImageBitmap != null &&
                string.Equals(slot.CachedImagePath, path, StringComparison.OrdinalIgnoreCase))
                return slot.CachedImageBitmap;

            // Decode at audience resolution — audience is always the larger render target.
            var (aw, ah) = AudienceCanvasSize;
            // The decode size is the audience's longer side, with a floor of 1920. A 3840×2160
            // canvas gives 3840 and 1280×720 gives 1920. A 1080×1920 portrait canvas gives 1920,
            // applied to height.
            var decodeW = Math.Max(aw >= ah ? aw : ah, 1920);
            BitmapSource bmp;
            // Lower-cased because the HEIC pattern below compares against lower-case literals.
            var ext = Path.GetExtension(path).ToLowerInvariant();

            if (ext is ".heic" or ".heif")
            {
                // HEIC is decoded through ThumbnailHelper and needs the Microsoft
                // Store "HEVC Video Extensions" package.
                // Bound the scaled axis only (Stretch.Uniform handles aspect).
                // Portrait (h > w) → height-bound; landscape (w >= h) → width-bound.
                bmp = ah > aw
                    ? ThumbnailHelper.DecodeHeicFrame(path, pixelHeight: decodeW)
                    : ThumbnailHelper.DecodeHeicFrame(path, pixelWidth: decodeW);
            }
            else
            {
                var b = new BitmapImage();
                b.BeginInit();
                // An absolute URI needs a rooted path. A relative path throws here, and the
                // caller's catch turns that into its error placeholder.
                b.UriSource = new Uri(path, UriKind.Absolute);
                // Only one decode dimension is set, so WPF keeps the source aspect ratio. The
                // bound goes on the audience's longer axis, matching the HEIC branch above.
                if (aw >= ah)
                    b.DecodePixelWidth = decodeW;
                else
                    b.DecodePixelHeight = decodeW;
                b.CacheOption = BitmapCacheOption.OnLoad; // decode fully, release stream
                b.EndInit();
                // Freezing makes the bitmap immutable, so the one cached instance can be shared by
                // every element built from this slot and read from any thread.
                b.Freeze();
                bmp = b;
            }

            // The cache is written only after a successful decode. An exception above leaves any
            // previous cache entry as it was.
            slot.CachedImagePath = path;
            slot.CachedImageBitmap = bmp;
            return bmp;
        }

        /// <summary>
        /// Passes the slot to AudioPlaybackService.Open and returns a bare Border. The only visual
        /// is a background fill.
        /// </summary>
        private static UIElement MakeAudio(InputSlot slot)
        {
            AudioPlaybackService.Open(slot);
            var border = new System.Windows.Controls.Border();
            // Bound rather than set once, so the fill is recomputed through
            // BackgroundFillConverter from the slot's BackgroundFillHex each time the binding
            // updates.
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new Binding("BackgroundFillHex")
                {
                    Source = slot,
                    Converter = new BackgroundFillConverter()
                });
            return border;
        }

        /// <summary>
        /// Wording for a non-HEVC video load failure. Selects the "played then
        /// failed" copy when that wording is already stamped on the slot;
        /// otherwise the generic one.
        /// </summary>
        internal static string GenericVideoFailureMessageForSlot(InputSlot slot)
            => slot.LoadFailureMessage == PlayedThenFailedMessage
                ? PlayedThenFailedMessage
                : GenericVideoFailureMessage;

        /// <summary>Whether a video has been forced to fail for testing.</summary>
        internal static bool IsVideoFailForced()
            => Environment.GetEnvironmentVariable("DRALAFEN_FORCE_VIDEO_FAIL") == "1";

        /// <summary>
        /// Does the file still answer to its real path, and how big is it?
        /// </summary>
        /// <remarks>
        /// Bounded because a vanished network share makes the probe itself hang,
        /// and a diagnostic that freezes the UI is no diagnostic at all. When the
        /// wait runs out, "UNREACHABLE" stands in for any real answer.
        /// </remarks>
        private static string ProbeFileStillReadable(string path, int timeoutMs = 150)
        {
            // A null or empty path returns at once, without starting a task.
            if (string.IsNullOrEmpty(path))
                return "fileStillReadable=n/a(no path), lengthNow=n/a";
            try
            {
                // The probe runs on a pool thread, so the bounded wait below, not the file access
                // itself, decides how long the caller blocks.
                var t = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var fi = new FileInfo(path);
                        // Exists is checked before opening, so a vanished file reports "missing"
                        // rather than an exception type name.
                        if (!fi.Exists) return "fileStillReadable=False(missing), lengthNow=n/a";
                        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        fs.ReadByte(); // prove bytes actually come back, not just handle access
                        // ReadByte returns -1 on a zero-length file without throwing, so an empty
                        // file still reports True with lengthNow=0. The length comes from the
                        // FileInfo created before the open.
                        return $"fileStillReadable=True, lengthNow={fi.Length}";
                    }
                    catch (Exception ex)
                    {
                        // Any IO or access exception becomes part of the returned text. Only its
                        // type name is kept.
                        return $"fileStillReadable=False({ex.GetType().Name}), lengthNow=n/a";
                    }
                });
                // If the wait times out, the task keeps running and its eventual result is
                // discarded. The caller gets the UNREACHABLE text after at most timeoutMs, 150 ms
                // by default.
                return t.Wait(timeoutMs)
                    ? t.Result
                    : $"fileStillReadable=UNREACHABLE(no answer in {timeoutMs}ms — a dropped share behaves " +
                      $"exactly like this), lengthNow=n/a";
            }
            catch (Exception ex)
            {
                // Covers failures around starting or waiting on the task, so the diagnostic always
                // returns a string.
                return $"fileStillReadable=probe-threw({ex.GetType().Name}), lengthNow=n/a";
            }
        }

        /// <summary>
        /// The whole exception chain as one readable line — class and HResult for
        /// each layer, since the useful answer is deep inside InnerException.
        /// </summary>
        private static string DescribeExceptionChain(Exception? ex)
        {
            // A null exception yields "(none)", so the trace line still has a value.
            if (ex is null) return "(none)";
            var parts = new System.Collections.Generic.List<string>();
            // Walks at most six layers of InnerException, outermost first, joined with " <- " so
            // the deepest cause sits at the right-hand end. The HResult is cast to uint so a
            // negative value prints as eight hex digits.
            for (var i = 0; ex is not null && i < 6; ex = ex.InnerException, i++)
                parts.Add($"{ex.GetType().Name}(0x{(uint)ex.HResult:X8}): {ex.Message}");
            return string.Join(" <- ", parts);
        }

        /// <summary>
        /// Reads a user-supplied hex HRESULT (e.g. "0xC00D5212") from an environment
        /// variable; null when unset or unparseable. No hardcoded code — the numbers
        /// are whatever the caller places in the variable.
        /// </summary>
        internal static int? InjectedMediaFailedHResult()
            => ParseInjectedHResult("DRALAFEN_INJECT_MEDIAFAILED_HR");

        /// <summary>
        /// Reads DRALAFEN_INJECT_PROBE_HR with the same parsing rules as the media-failed variable.
        /// </summary>
        internal static int? InjectedProbeHResult()
            => ParseInjectedHResult("DRALAFEN_INJECT_PROBE_HR");

        private static int? ParseInjectedHResult(string variableName)
        {
            var raw = Environment.GetEnvironmentVariable(variableName);
            // An unset, empty or whitespace-only value means no injection.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Every "0x" or "0X" is stripped, the rest is parsed as unsigned hex, and the result
            // is reinterpreted as a signed int, the way Exception.HResult stores codes. "0x1234"
            // gives 4660; any value above 0x7FFFFFFF comes out negative. Text that still fails to
            // parse, such as "zz", gives null.
            return uint.TryParse(raw.Trim().Replace("0x", "").Replace("0X", ""),
                System.Globalization.NumberStyles.HexNumber, null, out var v) ? unchecked((int)v) : null;
        }

        /// <summary>
        /// Whether the failure's own HResult is one the HEVC decoder is known to
        /// return. Independent of the probe: this is what the failure ITSELF says.
        /// </summary>
        private static bool MatchesKnownHevcHResult(Exception? errorException)
        {
            // Checks every layer of the chain with no depth limit. A known code on an inner
            // exception counts as a match even when the outer exception carries a different
            // HResult.
            for (var ex = errorException; ex is not null; ex = ex.InnerException)
                if (Array.IndexOf(KnownHevcHResults, ex.HResult) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Container extensions the Store "HEVC Video Extensions" package decodes.
        /// This is a CANDIDATE test — it names files that could plausibly be HEVC —
        /// and deliberately says nothing about whether the file really is.
        /// </summary>
        private static readonly HashSet<string> HevcCapableExts = new(StringComparer.OrdinalIgnoreCase)
        { ".mov", ".mp4", ".mkv", ".m4v" };

        /// <summary>
        /// Decides whether a failed video load gets the "HEVC needs extensions"
        /// message, and owns the trace for that decision. Every video-open failure
        /// path funnels through here, so the conclusion is traced in exactly one
        /// place.
        ///
        ///   1. Test seam            — DRALAFEN_FORCE_VIDEO_FAIL=1.
        ///   2. Known codec HResult   — the failure ITSELF says "no codec"; a background
        ///                              probe withdraws the claim if the extension is present.
        ///   3. Extension + candidate — fallback for failures whose HResult is not on the
        ///                              known list; a cached probe result decides the first
        ///                              paint, a live probe flips to HEVC when it is absent.
        ///   4. Otherwise             — generic "Video failed to load".
        /// hasOpened suppresses steps 2 and 3 — a codec verdict is never truthful once
        /// the element has played. via names the failure path for the trace.
        /// </summary>
        internal static void ClassifyVideoFailure(string? filePath, Exception? errorException,
            Action<bool> apply, bool hasOpened = false, string via = "unknown")
        {
            // Read once, so the verdict, the trace and the early return below all see the same
            // value.
            var forced = IsVideoFailForced();
            var knownHevcHr = MatchesKnownHevcHResult(errorException);
            // Zero when there is no exception, which the trace prints as 0x00000000.
            var hr = errorException?.HResult ?? 0;
            // Forcing wins even after the element has opened. A known HResult counts only when the
            // element never opened.
            var isHevc = forced || (knownHevcHr && !hasOpened);
            // The extension fallback is considered only when no HEVC verdict exists yet, the
            // element never opened, and the path has an HEVC-capable container extension. A null
            // path, or an extension such as .avi, makes it ineligible.
            var capable = !isHevc && !hasOpened && filePath != null && HevcCapableExts.Contains(Path.GetExtension(filePath));
            // When the fallback is eligible, say whether the cached probe result can
            // answer it now.
            string cacheNote = "cache=n/a (fallback not eligible)";
            // With a cached detection status, the first verdict follows it directly: "not
            // installed" gives HEVC, "installed" gives generic. Without a cached status, the first
            // paint stays generic, and only the fallback probe below can change it.
            if (capable)
            {
                if (HeicExtensionDetectionService.LastKnownStatus is { } cached)
                {
                    // If this sets isHevc to true, execution takes the isHevc branch below. There
                    // the confirming probe, not the fallback probe, revisits the verdict.
                    isHevc = !cached.HevcInstalled;
                    cacheNote = $"cache=hit (hevcInstalled={cached.HevcInstalled}) → first paint " +
                                $"{(isHevc ? "HEVC, no second write" : "GENERIC, no second write")}";
                }
                else
                {
                    cacheNote = "cache=MISS (not asked yet) → optimistic first paint, async pass corrects";
                }
            }
            // One trace line records every input to the decision, so each classification can be
            // reconstructed from the log alone.
            System.Diagnostics.Trace.WriteLine(
                $"[VFAIL] classify: via={via}, " +
                $"file='{(filePath is null ? "null" : Path.GetFileName(filePath))}', " +
                $"hresult=0x{hr:X8}, matchedKnownList={knownHevcHr}, hasOpened={hasOpened}, " +
                $"forced={forced}, {cacheNote}, verdict={(isHevc ? "HEVC" : "GENERIC")}" +
                (knownHevcHr && hasOpened ? "  🔴 HEVC SUPPRESSED — this element had already opened" : ""));
            // apply runs synchronously with the first verdict. A caller's callback may later be
            // invoked a second time, on the dispatcher, with the opposite value.
            apply(isHevc);
            // A forced failure is final: no probe runs, and apply is not called again.
            if (forced) return;
            if (isHevc)
            {
                // A known codec HResult decides the first paint. The probe then
                // re-checks off the UI thread and withdraws the claim when the
                // extension turns out to be present.
                _ = ConfirmKnownHResultAsync();
                // Returning here keeps the fallback probe from also running for the same failure.
                // The confirming probe finishes later, after this method has returned.
                return;

                // A local function that closes over via, hr and apply, so its trace and any
                // correction refer to the same failure.
                async Task ConfirmKnownHResultAsync()
                {
                    // ConfigureAwait(false) lets the continuation run off the UI thread. That is
                    // why the correction below goes through the dispatcher instead of calling
                    // apply directly.
                    var probe = await HeicExtensionDetectionService.CheckInstalledAsync().ConfigureAwait(false);
                    System.Diagnostics.Trace.WriteLine(
                        $"[VFAIL] confirm: via={via}, hresult=0x{hr:X8} matched the known list, " +
                        $"hevcInstalled={probe.HevcInstalled} → " +
                        (probe.HevcInstalled ? "🔴 CLAIM WITHDRAWN — the extension is present, so this failure is not a missing codec" : "claim CONFIRMED — the extension really is absent"));
                    // Only a withdrawal needs a second call. When the extension really is absent,
                    // the first HEVC verdict already stands.
                    if (!probe.HevcInstalled) return;
                    // apply(false) switches the slot back to the generic wording. With no current
                    // Application, the correction is dropped.
                    Application.Current?.Dispatcher.BeginInvoke(() => apply(false));
                }
            }
            // Fallback (step 3): an HEVC-capable container whose HResult is not on the
            // known list is flipped to HEVC only when the live probe says it is absent.
            if (hasOpened)
            {
                System.Diagnostics.Trace.WriteLine("[VFAIL] fallback: SKIPPED — element had opened (played-then-failed), so a codec verdict is not available to this path; verdict stays GENERIC");
                // An element that played before failing keeps the generic verdict already applied,
                // and no probe runs.
                return;
            }
            // Repeats the eligibility test, because isHevc can be false here for another reason,
            // such as a cache hit saying the extension is installed.
            if (filePath is null || !HevcCapableExts.Contains(Path.GetExtension(filePath)))
            {
                System.Diagnostics.Trace.WriteLine($"[VFAIL] fallback: SKIPPED — ext='{(filePath == null ? "null" : Path.GetExtension(filePath))}' is not HEVC-capable; verdict stays GENERIC");
                return;
            }
            // The fallback probe runs even after a cache hit, so a cached status that no longer
            // matches the live query is caught.
            _ = RunFallbackProbeAsync();

            // Traces whether the first paint matched the live status, and corrects only towards
            // HEVC, never away from it.
            async Task RunFallbackProbeAsync()
            {
                var probe = await HeicExtensionDetectionService.CheckInstalledAsync().ConfigureAwait(false);
                System.Diagnostics.Trace.WriteLine(
                    $"[VFAIL] fallback: via={via}, ext='{Path.GetExtension(filePath)}', capable=True, " +
                    $"hevcInstalled={probe.HevcInstalled} → " +
                    (probe.HevcInstalled ? "verdict unchanged GENERIC" : "verdict flipped GENERIC→HEVC") +
                    (cacheNote.StartsWith("cache=hit", StringComparison.Ordinal)
                        ? (probe.HevcInstalled
                            ? "  (cache CONFIRMED — first paint was already correct)"
                            : "  🔴 CACHE WAS STALE — it said installed, the live query says absent; first paint is being corrected")
                        : string.Empty));
                // "Installed" means the generic verdict stands, so there is no second call.
                if (probe.HevcInstalled) return;
                // Posts apply(true) to the UI thread so the slot switches to the HEVC wording.
                // After a cache hit that said "installed", this corrects a stale cache; after a
                // cache miss, it completes the optimistic first paint.
                Application.Current?.Dispatcher.BeginInvoke(() => apply(true));
            }
        }

        /// <summary>
        /// Decode-failure state for a standalone video slot. hadOpened selects
        /// the accurate "played then failed" message (MediaOpened had already fired).
        /// </summary>
        private static void SetStandaloneVideoFailureState(InputSlot slot, bool isHevc, bool hadOpened = false)
        {
            // The HEVC flag is cleared as well as set, so a later generic verdict for the same
            // slot replaces an earlier HEVC one.
            slot.IsHevcCodecFailure = isHevc;
            // The message is chosen in this order: HEVC, then played-then-failed, then generic.
            // For example, isHevc false with hadOpened true gives PlayedThenFailedMessage.
            slot.LoadFailureMessage = isHevc
                ? HevcFailureMessage
                : hadOpened ? PlayedThenFailedMessage : GenericVideoFailureMessage;
            slot.HasLoadFailed = true;
            // Stop the loading overlay showing forever.
            slot.IsMediaReady = true;
            System.Diagnostics.Trace.WriteLine(
                $"[VFAIL] message: slot={slot.SlotIndex + 1}, isHevc={isHevc}, hadOpened={hadOpened}, " +
                $"LoadFailureMessage=\"{slot.LoadFailureMessage}\"");
        }

        /// <summary>
        /// Builds a fresh MediaElement for a standalone video slot on every render, after stopping
        /// any prior element. Its event handlers keep the slot's readiness, duration, position,
        /// playing flag and failure state in step. Each handler first checks that its element is
        /// still slot.ActiveMediaElement, because the slot may have been rendered again since.
        /// </summary>
        private static UIElement MakeVideo(InputSlot slot)
        {
            // A slot already marked failed gets its stored message and no new element. Readiness
            // is set so no loading overlay waits for an open that will never come.
            if (slot.HasLoadFailed)
            {
                // Already failed: return the resolved placeholder and decode nothing.
                slot.IsMediaReady = true;
                return MakeFailedPlaceholder(slot.LoadFailureMessage);
            }

            // A missing file is not recorded as a load failure, so the next render checks the disk
            // again.
            if (string.IsNullOrEmpty(slot.FilePath) || !File.Exists(slot.FilePath))
                return MakePlaceholder("Video not found");

            // Test seam: report a forced HEVC failure without creating a MediaElement.
            if (IsVideoFailForced())
            {
                // Schedule the failure event too, so a handler that consumes it
                // fires on this path as well. A no-op when nothing subscribes.
                SetStandaloneVideoFailureState(slot, isHevc: true);
                var forcedSlot = slot;
                // Posted rather than invoked, so OnMediaLoadFailed runs after this render has
                // returned. With no current Application, it is not raised at all.
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    forcedSlot.OnMediaLoadFailed?.Invoke();
                });
                return MakeFailedPlaceholder(slot.LoadFailureMessage);
            }

            // Cleared before the new element exists. MediaOpened sets it back to true, and the
            // Loaded handler reads it to tell a freshly opening element from one that is already
            // open.
            slot.IsMediaReady = false;

            // The previous element is stopped and its Source cleared before the replacement is
            // created, so this slot never has two elements decoding at once.
            var priorMe = slot.ActiveMediaElement;
            // A nullable hash used only to correlate trace lines. It prints empty when there was
            // no prior element.
            var priorId = priorMe?.GetHashCode();
            if (priorMe != null)
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{priorId:X} | surface=- | Stop(MakeVideo-replace) | pos={priorMe.Position.TotalSeconds:F3}");
                priorMe.Stop();
                priorMe.Source = null;
            }

            System.Diagnostics.Trace.WriteLine($"[ME-CREATE] MakeVideo: slot={slot.SlotIndex + 1}, path={slot.FilePath}");
            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=new | surface=- | ME-CREATE" +
                $" | priorId=#{priorId:X}, VideoPosition={slot.VideoPosition:F3}, file={Path.GetFileName(slot.FilePath)}");

            // Manual loaded and unloaded behaviour means the element never starts or stops itself
            // when it enters or leaves the tree; every Play, Pause and Stop comes from code.
            // ScrubbingEnabled makes a seek render its frame even while paused.
            var me = new System.Windows.Controls.MediaElement
            {
                Source              = new Uri(slot.FilePath, UriKind.Absolute),
                LoadedBehavior      = System.Windows.Controls.MediaState.Manual,
                UnloadedBehavior    = System.Windows.Controls.MediaState.Manual,
                ScrubbingEnabled    = true,
                Stretch             = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
                // WPF MediaElement does NOT auto-loop; looping is handled on
                // MediaEnded below.
            };
            // Hash codes identify elements in traces only; they are not unique keys.
            int meId = me.GetHashCode();

            // default(DateTime) means "not opened yet". MediaFailed uses it to choose between the
            // codec checks and the played-then-failed message.
            DateTime openedAtUtc = default(DateTime);
            // Counts MediaFailed events for this element only, for the trace.
            int failCount = 0;
            // Set by the Loaded handler when it starts a muted play just to get a frame decoded.
            // MediaOpened consumes it by pausing and restoring the mute setting.
            bool kickPlayPending = false;
            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | ME-INSTANCE-CREATED | priorId=#{priorId:X}");

            me.MediaOpened += (_, _) =>
            {
                // A replaced element leaves the slot untouched.
                if (slot.ActiveMediaElement != me) return;
                openedAtUtc = DateTime.UtcNow;
                // A stream with no known duration is marked not seekable.
                slot.IsSeekable = me.NaturalDuration.HasTimeSpan;
                // Cache the video's natural size.
                if (me.NaturalVideoWidth > 0) slot.CachedVideoWidth = me.NaturalVideoWidth;
                if (me.NaturalVideoHeight > 0) slot.CachedVideoHeight = me.NaturalVideoHeight;
                if (me.NaturalDuration.HasTimeSpan)
                {
                    slot.VideoDurationSeconds = me.NaturalDuration.TimeSpan.TotalSeconds;
                    slot.CachedVideoDurationSeconds = me.NaturalDuration.TimeSpan.TotalSeconds;
                    // WPF MediaElement duration is reliable — no container parse needed.
                }
                else
                {
                    // Container metadata is read only when the element gives no duration, no
                    // positive duration is cached, and the reader supports the extension.
                    // VideoDurationSeconds is set to 0 first, so it does not keep an earlier
                    // value.
                    var cachedDur = slot.CachedVideoDurationSeconds;
                    if (cachedDur is null or <= 0 && Mp4MetadataReader.IsSupportedExtension(slot.FilePath))
                    {
                        slot.VideoDurationSeconds = 0;
                        var meta = Mp4MetadataReader.Read(slot.FilePath);
                        // Recovered metadata fills only the cached fields. VideoDurationSeconds
                        // stays 0 and IsSeekable stays false for this element.
                        if (meta.IsReadable)
                        {
                            if (meta.FrameRate > 0) slot.CachedVideoFrameRate = meta.FrameRate;
                            slot.CachedVideoDurationSeconds = meta.DurationSeconds;
                            System.Diagnostics.Trace.WriteLine(
                                $"[MP4META] Recovered from container: slot={slot.SlotIndex + 1} | dur={meta.DurationSeconds:F3}s, fps={meta.FrameRate:F3} | file={Path.GetFileName(slot.FilePath)}");
                        }
                    }
                }
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | MediaOpened" +
                    $" | pos={me.Position.TotalSeconds:F3}, dur={slot.VideoDurationSeconds:F3}, VideoPosition={slot.VideoPosition:F3}");
                // Seek to the carried position so a swap or playhead transfer never
                // shows a frame at position 0.
                if (me.NaturalDuration.HasTimeSpan)
                {
                    var dur = me.NaturalDuration.TimeSpan;
                    // The carried position comes from the slot, so a new element for the same slot
                    // resumes where the last one stood.
                    var pos = TimeSpan.FromSeconds(slot.VideoPosition);
                    // A carried position at or past the end restarts at zero. With a 10 s video,
                    // both 12 s and exactly 10 s become 0.
                    if (pos >= dur) pos = TimeSpan.Zero;
                    var meCurrentPos = me.Position;
                    var seekNudged = false;
                    // When the target is within 1 ms of the element's current position, the write
                    // is moved by 1 ms so the value written always differs. A target of 0 with the
                    // element at 0 becomes 0.001 s; a target in the last millisecond moves back 1
                    // ms instead.
                    if (Math.Abs((pos - meCurrentPos).TotalMilliseconds) < 1)
                    {
                        var nudge = TimeSpan.FromMilliseconds(1);
                        pos = pos + nudge < dur ? pos + nudge : pos - nudge;
                        seekNudged = true;
                    }
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | SEEK-AT-OPENED" +
                        $" | currentPos={meCurrentPos.TotalSeconds:F3}, seekTo={pos.TotalSeconds:F3}, nudged={seekNudged}");
                    me.Position = pos;
                    VideoFailTraceService.NotePositionWrite(me, "SEEK-AT-OPENED", pos);
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | SEEK-AT-OPENED-done | posAfter={me.Position.TotalSeconds:F3}");
                }
                // Readiness is signalled only after the carried-position seek has been written.
                slot.IsMediaReady = true;
                // Finishes the kick-start begun in Loaded: the muted play is paused on the first
                // open, and the mute state returns to the slot's AudioEnabled setting.
                if (kickPlayPending)
                {
                    kickPlayPending = false;
                    me.Pause();
                    me.IsMuted = !slot.AudioEnabled;
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | KICK-PAUSE(paused-open) | pos={me.Position.TotalSeconds:F3}, muted={me.IsMuted}");
                }
            };
            me.MediaFailed += (_, ex) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | MediaFailed [DIAGNOSTIC]" +
                    $" | error={ex.ErrorException?.Message ?? "null"} | HResult=0x{(uint)(ex.ErrorException?.HResult ?? 0):X8}");
                // A handler for a prior element can fire after the ME was replaced.
                // Stale instances must not classify or repaint the slot.
                if (slot.ActiveMediaElement != me)
                {
                    VideoFailTraceService.NoteStaleFailure("MakeVideo.MediaFailed", slot, me, ex.ErrorException);
                    return;
                }

                // Counts failures of the current element only; stale elements have already
                // returned.
                failCount++;
                // Snapshot before classification changes the slot state.
                var hadOpened = openedAtUtc != default(DateTime);
                var wasAlreadyFailed = slot.HasLoadFailed;
                VideoFailTraceService.NoteFailed(me);
                VideoFailTraceService.BeginIncident("MediaFailed(MakeVideo)", slot, meId);
                var failure = ex.ErrorException;
                // When DRALAFEN_INJECT_MEDIAFAILED_HR holds a parsable hex value, classification
                // sees a COMException carrying that code instead of the real error. The chain
                // trace below still prints the real exception.
                if (InjectedMediaFailedHResult() is int injectedHr)
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[VFAIL] INJECTED: real hresult=0x{failure?.HResult ?? 0:X8} replaced with " +
                        $"0x{injectedHr:X8} (DRALAFEN_INJECT_MEDIAFAILED_HR). The failure itself is real; " +
                        $"only its code is substituted.");
                    failure = new System.Runtime.InteropServices.COMException(
                        $"injected 0x{injectedHr:X8}", injectedHr);
                }
                // Gathers slot, element, memory and render-tier figures into one line; Tier keeps
                // the rendering tier in its high word, hence the shift. The bounded file probe
                // inside can hold this UI-thread handler for up to 150 ms.
                System.Diagnostics.Trace.WriteLine(
                    $"[VFAIL] state: id=#{meId:X}, slot={slot.SlotIndex + 1}, " +
                    $"file='{Path.GetFileName(slot.FilePath) ?? "null"}', " +
                    $"hadOpened={hadOpened}, openForSec={(hadOpened ? (DateTime.UtcNow - openedAtUtc).TotalSeconds : -1):F1}, " +
                    $"durSec={slot.VideoDurationSeconds:F3}, " +
                    $"posSec={me.Position.TotalSeconds:F3}, seeks={slot.SeekCount}, " +
                    $"failCountForThisElement={failCount}, " +
                    $"isSeekable={slot.IsSeekable}, audioEnabled={slot.AudioEnabled}, " +
                    $"isVideoPlaying={slot.IsVideoPlaying}, " +
                    $"renderTier={System.Windows.Media.RenderCapability.Tier >> 16}, " +
                    $"workingSetMB={Environment.WorkingSet / 1048576}, gcHeapMB={GC.GetTotalMemory(false) / 1048576}, " +
                    $"{ProbeFileStillReadable(slot.FilePath)}, " +
                    VideoFailTraceService.DescribeContext(me, slot, wasAlreadyFailed));
                System.Diagnostics.Trace.WriteLine(
                    $"[VFAIL] chain: id=#{meId:X}, {DescribeExceptionChain(ex.ErrorException)}");
                // Uses the snapshotted hadOpened, so a failure after a successful open skips the
                // codec checks and gets the played-then-failed text. If a probe revises the
                // verdict, the callback runs again, rewriting the failure state and raising
                // OnMediaLoadFailed again.
                ClassifyVideoFailure(slot.FilePath, failure, isHevc =>
                {
                    SetStandaloneVideoFailureState(slot, isHevc: isHevc, hadOpened: hadOpened);
                    slot.OnMediaLoadFailed?.Invoke();
                }, hasOpened: hadOpened, via: "MakeVideo.MediaFailed");
            };
            me.Loaded += (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | Loaded" +
                    $" | isActive={slot.ActiveMediaElement == me}, pos={me.Position.TotalSeconds:F3}, AutoPlayOnLoad={slot.AutoPlayOnLoad}, IsVideoPlaying={slot.IsVideoPlaying}");
                // Stale closure from a previous ME of the same slot (fast-switch path
                // creates a new ME each navigation).
                if (slot.ActiveMediaElement != me) return;
                // The mute state follows AudioEnabled each time the element loads, including after
                // a reparent.
                me.IsMuted = !slot.AudioEnabled;
                // AutoPlayOnLoad is a one-shot request from the slot. It takes precedence over
                // both the playing-flag reconcile and the frame kick-start below.
                if (slot.AutoPlayOnLoad)
                {
                    var carryPos = slot.VideoPosition;
                    var freshlyOpened = !slot.IsMediaReady; // IsMediaReady reset=false at ME creation, set=true by MediaOpened
                    // Within 250 ms of the end, playback restarts from zero. A 30 s clip at 29.8 s
                    // is rewound, and the carried position is dropped so it is not re-applied
                    // after Play.
                    if (me.NaturalDuration.HasTimeSpan && me.Position >= me.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(250))
                    {
                        System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | SEEK-zero(near-end,AutoPlayOnLoad)" +
                            $" | posBefore={me.Position.TotalSeconds:F3}, dur={me.NaturalDuration.TimeSpan.TotalSeconds:F3}, carryPos={carryPos:F3}");
                        me.Position = TimeSpan.Zero;
                        VideoFailTraceService.NotePositionWrite(me, "SEEK-zero(near-end,AutoPlayOnLoad)", TimeSpan.Zero);
                        carryPos = 0;
                    }
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | Play(AutoPlayOnLoad) | posBefore={me.Position.TotalSeconds:F3}, carryPos={carryPos:F3}, freshlyOpened={freshlyOpened}");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(AutoPlayOnLoad)", slot, me);
                    me.Play();
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | Play(AutoPlayOnLoad)-done | posAfter={me.Position.TotalSeconds:F3}");
                    // Re-assert the carried position after Play().
                    // Only when the ME is freshly opened.
                    if (freshlyOpened && carryPos > 0 && me.NaturalDuration.HasTimeSpan)
                    {
                        // Applied only when the carried position lies inside the duration. A
                        // carried position of 0 never gets here, because the condition above
                        // requires a positive value.
                        var target = TimeSpan.FromSeconds(carryPos);
                        if (target < me.NaturalDuration.TimeSpan)
                        {
                            me.Position = target;
                            VideoFailTraceService.NotePositionWrite(me, "SEEK-AFTER-PLAY(AutoPlayOnLoad)", target);
                            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | SEEK-AFTER-PLAY(AutoPlayOnLoad) | seekTo={carryPos:F3}, posAfterSeek={me.Position.TotalSeconds:F3}");
                        }
                    }
                    slot.IsVideoPlaying = true; // AutoPlayOnLoad played the media: keep state truthful.
                    slot.AutoPlayOnLoad = false; // consume the one-shot flag
                }
                else if (slot.IsVideoPlaying)
                {
                    // ME was recreated mid-play (fast navigation) — restart playback
                    // so the new ME doesn't sit idle.
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | Play(reconcile-IsVideoPlaying) | posBefore={me.Position.TotalSeconds:F3}");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(reconcile-IsVideoPlaying)", slot, me);
                    me.Play();
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | Play(reconcile)-done | posAfter={me.Position.TotalSeconds:F3}");
                    System.Diagnostics.Trace.WriteLine($"[PREVIEW] Video ME loaded: slot={slot.SlotIndex + 1}, IsVideoPlaying=true → Play() applied to new ME");
                }
                else if (!slot.IsMediaReady)
                {
                    // Kick-start a frame decode: some machines decode a frame only while
                    // Play is asserted. Play muted now; MediaOpened pauses and restores
                    // the operator's audio setting.
                    kickPlayPending = true;
                    // Muted so the kick-start play is silent. MediaOpened restores the operator's
                    // audio setting when it pauses.
                    me.IsMuted = true;
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | KICK-PLAY(paused-open) | muted; pause+restore at MediaOpened");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "KICK-PLAY(paused-open)", slot, me);
                    me.Play();
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine($"[PREVIEW] Video ME loaded: slot={slot.SlotIndex + 1}, IsVideoPlaying=false → paused (already ready)");
                }
            };
            me.Unloaded += (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | Unloaded" +
                    $" | isActive={slot.ActiveMediaElement == me}, pos={me.Position.TotalSeconds:F3}");
                // Do NOT reset IsVideoPlaying here — a reparent also raises Unloaded.
            };
            // Explicit loop handling — WPF MediaElement doesn't auto-loop.
            // When LoopEnabled is set, restart from zero; otherwise stay on the
            // last frame.
            me.MediaEnded += (_, _) =>
            {
                // Looping happens here because the element does not repeat on its own: rewind to
                // zero, then Play again. The playing flag is left set.
                if (slot.LoopEnabled)
                {
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | MediaEnded(loop) | posBefore={me.Position.TotalSeconds:F3}");
                    me.Position = TimeSpan.Zero;
                    VideoFailTraceService.NoteLoop(me);
                    VideoFailTraceService.NotePositionWrite(me, "MediaEnded(loop)", TimeSpan.Zero);
                    VideoFailTraceService.NoteTransportOnFailed("Play", "MediaEnded(loop)", slot, me);
                    me.Play();
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | MediaEnded(loop)-done | posAfter={me.Position.TotalSeconds:F3}");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | MediaEnded(stop) | pos={me.Position.TotalSeconds:F3}");
                    // Non-looping end: reset IsVideoPlaying so a subsequent Play
                    // actually restarts playback. The ME itself stays on its final frame.
                    slot.IsVideoPlaying = false;
                }
            };
            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Video | id=#{meId:X} | surface=- | ME-ACTIVE-ASSIGN | oldId=#{priorId:X} → newId=#{meId:X}");
            slot.ActiveMediaElement = me;
            System.Diagnostics.Trace.WriteLine($"[ME-ACTIVE] ActiveMediaElement assigned: slot={slot.SlotIndex + 1}, type=Video");
            return me;
        }

        /// <summary>
        /// Renders the current entry of an image-folder slot: an image through the slot's bitmap
        /// cache, or a video through MakeFolderVideo unless that slide is recorded as failed. Every
        /// terminal placeholder sets IsMediaReady, so the slot never looks stuck loading.
        /// </summary>
        private UIElement MakeImageFolder(InputSlot slot)
        {
            // See MakeImage: a source already lost is not re-decoded.
            if (slot.HasLoadFailed)
            {
                slot.IsMediaReady = true; // resolved, not loading
                return MakeFailedPlaceholder(slot.LoadFailureMessage);
            }

            var paths = slot.SlideImagePaths;
            if (paths == null || paths.Count == 0)
            {
                slot.IsMediaReady = true; // no slide can ever open
                // Distinguishes a folder that is gone from one that exists but yielded no slide
                // paths.
                return MakePlaceholder(
                    string.IsNullOrEmpty(slot.FilePath) || !Directory.Exists(slot.FilePath)
                        ? "Folder not found"
                        : "No images in folder");
            }

            // The index is clamped: with 5 paths, an index of 7 shows slide 5 (index 4), and -1
            // shows slide 1.
            var index = Math.Clamp(slot.CurrentSlideIndex, 0, paths.Count - 1);
            var currentPath = paths[index];

            if (!File.Exists(currentPath))
            {
                slot.IsMediaReady = true; // missing file resolved
                return MakePlaceholder("File not found");
            }

            // The raw extension is used, since VideoExts ignores case.
            var ext = Path.GetExtension(currentPath);

            // Video slide within the folder — reuse the slot-level ME pattern.
            if (VideoExts.Contains(ext))
            {
                // The failed-slide collections store 1-based slide numbers, so index 0 is checked
                // as 1.
                int slideNum = index + 1;
                if (slot.FailedSlideIndices?.Contains(slideNum) == true)
                {
                    // Any element still holding an earlier slide is torn down before the
                    // placeholder replaces it.
                    DisposeFolderMediaElement(slot);
                    slot.IsMediaReady = true; // this slide's placeholder IS the resolved paint
                    // Membership in the HEVC set decides the wording. A slide that failed for
                    // another reason shows the generic text, even if it had played first.
                    return MakeFailedPlaceholder(
                        slot.HevcFailedSlideIndices.Contains(slideNum)
                            ? HevcFailureMessage
                            : GenericVideoFailureMessage);
                }
                return MakeFolderVideo(slot, currentPath);
            }

            // Image slide: tear down any prior folder video ME before displaying the image.
            DisposeFolderMediaElement(slot);

            try
            {
                // Shares MakeImage's one-entry cache. Stepping to another slide replaces the
                // entry, and stepping back decodes again.
                var bmp = LoadCachedOrDecodeImage(slot, currentPath);
                slot.IsMediaReady = true;

                // This Stretch is only a default; RenderSlot's ApplyFitMode sets the slot's fit
                // mode afterwards.
                return new Image
                {
                    Source = bmp,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                };
            }
            catch
            {
                slot.IsMediaReady = true; // terminal paint either way; not a loading state
                // HEIC needs the HEVC Video Extensions; a decode failure must not
                // read as a corrupt file.
                var imgExt = Path.GetExtension(currentPath).ToLowerInvariant();
                // The test runs on a lower-cased extension, so .HEIC and .heic both get the
                // HEIC-specific message. This path does not set HasLoadFailed.
                return imgExt is ".heic" or ".heif"
                    ? MakeFailedPlaceholder("HEIC needs Microsoft Store extensions")
                    : MakePlaceholder("Image load error");
            }
        }

        /// <summary>
        /// Tears down a folder-video slot ME: Stop() first, then clear its Source.
        /// </summary>
        private static void DisposeFolderMediaElement(InputSlot slot)
        {
            // Acts only when the slot has an element. With none, the playing flag and the folder
            // notification are left alone.
            if (slot.ActiveMediaElement != null)
            {
                var meId = slot.ActiveMediaElement.GetHashCode();
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | DISPOSE(DisposeFolderMediaElement)" +
                    $" | pos={slot.ActiveMediaElement.Position.TotalSeconds:F3}");
                // Stop comes before clearing Source. The slot reference is dropped last, after the
                // playing flag is reset.
                slot.ActiveMediaElement.Stop();
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | DISPOSE-Stop-done | Source=null-next");
                slot.ActiveMediaElement.Source = null;
                slot.IsVideoPlaying = false;
                slot.ActiveMediaElement = null;
                slot.NotifyFolderVideoItemChanged();
            }
        }

        /// <summary>
        /// Marks the slide currently shown. The MediaFailed path uses the explicit overload
        /// instead, with a number captured at failure time, because a deferred verdict can arrive
        /// after the slot has moved to another slide.
        /// </summary>
        private static void SetFolderVideoItemFailureState(InputSlot slot, bool isHevc)
            => SetFolderVideoItemFailureState(slot, isHevc, slot.CurrentSlideIndex + 1);

        private static void SetFolderVideoItemFailureState(InputSlot slot, bool isHevc, int slideNum)
        {
            // The HEVC set is updated in both directions, so a later generic verdict for the same
            // slide takes it out of the HEVC set.
            if (isHevc)
            {
                slot.HevcFailedSlideIndices.Add(slideNum);
            }
            else
            {
                slot.HevcFailedSlideIndices.Remove(slideNum);
            }
            // A slide number already present is not added twice. Otherwise a new sorted list
            // replaces the old one: [2, 5] plus 3 gives [2, 3, 5].
            if (!slot.FailedSlideIndices.Contains(slideNum))
            {
                var updated = new List<int>(slot.FailedSlideIndices) { slideNum };
                updated.Sort();
                slot.FailedSlideIndices = updated;
            }
            slot.IsMediaReady = true;
        }

        /// <summary>
        /// Builds a folder-video slide with its own ME. Source mirrors the
        /// standalone video path - stays assigned during playback.
        /// </summary>
        private static UIElement MakeFolderVideo(InputSlot slot, string path)
        {
            // A forced test failure records the slide as an HEVC failure without creating an
            // element. It then posts the failure notification and, during auto-advance, the ended
            // notification, so playback moves past the slide.
            if (IsVideoFailForced())
            {
                DisposeFolderMediaElement(slot);
                // Forced-failure result for a FOLDER ITEM: reflect it into the same
                // FailedSlideIndices the real decode-failure MediaFailed handler writes,
                // so every failed-item surface (placeholder + thumbnail counts/border)
                // sees it.
                SetFolderVideoItemFailureState(slot, isHevc: true);
                var forcedSlot = slot;
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // Schedule the failure event so a handler that consumes it fires
                    // on this path too. A no-op when nothing subscribes.
                    forcedSlot.OnMediaLoadFailed?.Invoke();
                    // Mirrors the folder-video MediaFailed callback: skip and keep going.
                    if (forcedSlot.IsAutoAdvancing) forcedSlot.OnFolderVideoEnded?.Invoke();
                });
                return MakeFailedPlaceholder(HevcFailureMessage);
            }

            // Unlike MakeVideo, the prior element keeps running until the new one has been
            // assigned; it is stopped at the end of this method.
            var priorMe = slot.ActiveMediaElement;
            var priorId = priorMe?.GetHashCode();
            // Reset so the Loaded handler can tell a freshly opening element from one that is
            // already open.
            slot.IsMediaReady = false;
            System.Diagnostics.Trace.WriteLine($"[ME-CREATE] MakeFolderVideo: slot={slot.SlotIndex + 1}, path={path}");
            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=new | surface=- | ME-CREATE" +
                $" | priorId=#{priorId:X}, VideoPosition={slot.VideoPosition:F3}, file={Path.GetFileName(path)}");

            var me = new System.Windows.Controls.MediaElement
            {
                Source              = new Uri(path, UriKind.Absolute),
                LoadedBehavior      = System.Windows.Controls.MediaState.Manual,
                UnloadedBehavior    = System.Windows.Controls.MediaState.Manual,
                ScrubbingEnabled    = true,
                Stretch             = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
            };

            int meId = me.GetHashCode();

            // Same kick-start handshake between Loaded and MediaOpened as the standalone video.
            bool kickPlayPending = false;
            DateTime folderOpenedAtUtc = default(DateTime);
            int folderFailCount = 0;
            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | ME-INSTANCE-CREATED | priorId=#{priorId:X}");

            me.MediaOpened += (_, _) =>
            {
                if (slot.ActiveMediaElement != me) return;
                folderOpenedAtUtc = DateTime.UtcNow;
                // No container-metadata fallback is tried here; an unknown duration is stored as
                // 0.
                slot.VideoDurationSeconds = me.NaturalDuration.HasTimeSpan
                    ? me.NaturalDuration.TimeSpan.TotalSeconds
                    : 0;
                slot.IsSeekable = me.NaturalDuration.HasTimeSpan;
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | MediaOpened" +
                    $" | pos={me.Position.TotalSeconds:F3}, dur={slot.VideoDurationSeconds:F3}, VideoPosition={slot.VideoPosition:F3}");
                // Seek to the carried position so the output never receives a
                // frame at 0 after a swap or playhead transfer.
                if (me.NaturalDuration.HasTimeSpan)
                {
                    var dur = me.NaturalDuration.TimeSpan;
                    // Same clamp and 1 ms nudge as the standalone video: a carried position at or
                    // past the end becomes 0, and a target within 1 ms of the current position
                    // moves by 1 ms.
                    var pos = TimeSpan.FromSeconds(slot.VideoPosition);
                    if (pos >= dur) pos = TimeSpan.Zero;
                    var meCurrentPos = me.Position;
                    var seekNudged = false;
                    if (Math.Abs((pos - meCurrentPos).TotalMilliseconds) < 1)
                    {
                        var nudge = TimeSpan.FromMilliseconds(1);
                        pos = pos + nudge < dur ? pos + nudge : pos - nudge;
                        seekNudged = true;
                    }
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | SEEK-AT-OPENED" +
                        $" | currentPos={meCurrentPos.TotalSeconds:F3}, seekTo={pos.TotalSeconds:F3}, nudged={seekNudged}");
                    me.Position = pos;
                    VideoFailTraceService.NotePositionWrite(me, "SEEK-AT-OPENED(folder)", pos);
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | SEEK-AT-OPENED-done | posAfter={me.Position.TotalSeconds:F3}");
                }
                slot.IsMediaReady = true;
                // Ends the muted kick-start begun in Loaded.
                if (kickPlayPending)
                {
                    kickPlayPending = false;
                    me.Pause();
                    me.IsMuted = !slot.AudioEnabled;
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | KICK-PAUSE(paused-open) | pos={me.Position.TotalSeconds:F3}, muted={me.IsMuted}");
                }
            };
            me.MediaFailed += (_, ex) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | MediaFailed [DIAGNOSTIC]" +
                    $" | error={ex.ErrorException?.Message ?? "null"} | HResult=0x{(uint)(ex.ErrorException?.HResult ?? 0):X8}");
                // A stale element is only traced; it never marks a slide as failed.
                if (slot.ActiveMediaElement != me)
                {
                    VideoFailTraceService.NoteStaleFailure("MakeFolderVideo.MediaFailed", slot, me, ex.ErrorException);
                    return;
                }

                folderFailCount++;
                // Captured now because the classification callback can run later, after the slot's
                // state has changed.
                var stateHadOpened = folderOpenedAtUtc != default(DateTime);
                // A 1-based slide number taken at failure time. The callback records this number
                // even if the slot has since moved to another slide.
                var stateSlideIndex = slot.CurrentSlideIndex + 1;
                var stateAlreadyFailed = slot.FailedSlideIndices?.Contains(stateSlideIndex) == true;
                VideoFailTraceService.NoteFailed(me);
                VideoFailTraceService.BeginIncident("MediaFailed(MakeFolderVideo)", slot, meId);
                System.Diagnostics.Trace.WriteLine(
                    $"[VFAIL] folder-state: id=#{meId:X}, slot={slot.SlotIndex + 1}, slide={stateSlideIndex}, " +
                    $"file='{Path.GetFileName(path) ?? "null"}', hadOpened={stateHadOpened}, " +
                    $"openForSec={(stateHadOpened ? (DateTime.UtcNow - folderOpenedAtUtc).TotalSeconds : -1):F1}, " +
                    $"durSec={slot.VideoDurationSeconds:F3}, posSec={me.Position.TotalSeconds:F3}, seeks={slot.SeekCount}, " +
                    $"failCountForThisElement={folderFailCount}, isSeekable={slot.IsSeekable}, " +
                    $"audioEnabled={slot.AudioEnabled}, isVideoPlaying={slot.IsVideoPlaying}, isAutoAdvancing={slot.IsAutoAdvancing}, " +
                    $"slideAlreadyFailed={stateAlreadyFailed}, " +
                    $"renderTier={System.Windows.Media.RenderCapability.Tier >> 16}, workingSetMB={Environment.WorkingSet / 1048576}, gcHeapMB={GC.GetTotalMemory(false) / 1048576}, " +
                    $"{ProbeFileStillReadable(path)}, " +
                    VideoFailTraceService.DescribeContext(me, slot, slot.HasLoadFailed));
                System.Diagnostics.Trace.WriteLine(
                    $"[VFAIL] chain: id=#{meId:X}, {DescribeExceptionChain(ex.ErrorException)}");

                // Classifies the real exception, with no injection step. hasOpened keeps its
                // default of false, so the codec checks still run for an item that had already
                // played.
                ClassifyVideoFailure(path, ex.ErrorException, isHevc =>
                {
                    SetFolderVideoItemFailureState(slot, isHevc, stateSlideIndex);
                    slot.OnMediaLoadFailed?.Invoke();
                    // During auto-advance, a failed item raises the ended notification so the
                    // slideshow moves on to the next entry.
                    if (slot.IsAutoAdvancing) slot.OnFolderVideoEnded?.Invoke(); // skip and keep going
                }, via: "MakeFolderVideo.MediaFailed");
            };
            me.Loaded += (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Loaded" +
                    $" | isActive={slot.ActiveMediaElement == me}, pos={me.Position.TotalSeconds:F3}, AutoPlayOnLoad={slot.AutoPlayOnLoad}, IsVideoPlaying={slot.IsVideoPlaying}");
                // Stale closure guard - mirrors the standalone video path.
                if (slot.ActiveMediaElement != me) return;
                me.IsMuted = !slot.AudioEnabled;
                if (slot.AutoPlayOnLoad)
                {
                    var carryPos = slot.VideoPosition;
                    // False readiness here means MediaOpened has not yet run for this element.
                    var freshlyOpened = !slot.IsMediaReady;
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Play(AutoPlayOnLoad) | posBefore={me.Position.TotalSeconds:F3}, carryPos={carryPos:F3}, freshlyOpened={freshlyOpened}");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(AutoPlayOnLoad,folder)", slot, me);
                    me.Play();
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Play(AutoPlayOnLoad)-done | posAfter={me.Position.TotalSeconds:F3}");
                    // Re-assert after Play() — same as the standalone video path.
                    if (freshlyOpened && carryPos > 0 && me.NaturalDuration.HasTimeSpan)
                    {
                        var target = TimeSpan.FromSeconds(carryPos);
                        // The re-seek happens only for an element that had not opened when Loaded
                        // ran, and only when the carried position is positive and before the end.
                        if (target < me.NaturalDuration.TimeSpan) { me.Position = target; VideoFailTraceService.NotePositionWrite(me, "SEEK-AFTER-PLAY(AutoPlayOnLoad,folder)", target); System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | SEEK-AFTER-PLAY(AutoPlayOnLoad) | seekTo={carryPos:F3}, posAfterSeek={me.Position.TotalSeconds:F3}"); }
                    }
                    slot.IsVideoPlaying = true;
                    slot.AutoPlayOnLoad = false;
                }
                else if (slot.IsVideoPlaying && !slot.IsPreview)
                {
                    // ME was recreated mid-play (fast navigation between folder slides).
                    // Restart playback so the new ME is driving output — not idle.
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Play(reconcile-IsVideoPlaying,FolderVideo) | posBefore={me.Position.TotalSeconds:F3}");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(reconcile-IsVideoPlaying,folder)", slot, me);
                    me.Play();
                    System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Play(reconcile-IsVideoPlaying,FolderVideo)-done | posAfter={me.Position.TotalSeconds:F3}");
                }
                else
                {
                    // Reached when AutoPlayOnLoad is off and the slot is either not playing or is
                    // a preview. In the preview case the playing flag is forced off below, so the
                    // preview stays paused.
                    if (slot.IsVideoPlaying)
                    {
                        // Preview rebuild during playback: re-create ME at current playhead
                        // but do NOT Play() — single-click preview must stay paused.
                        System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Play-SUPPRESSED(reconcile-preview)" +
                            $" | IsVideoPlaying=true→false, IsPreview=true, decode preserved via SEEK-ON-LOADED below, VP={slot.VideoPosition:F3}");
                    }
                    // The playing flag is cleared on every path through this branch.
                    slot.IsVideoPlaying = false;
                    // Before the element has opened, a muted kick-start is used. After it has
                    // opened, as with a reparented element whose Loaded fires again, it seeks back
                    // to the carried position instead.
                    if (!slot.IsMediaReady)
                    {
                        // Muted kick-start for a frame decode; MediaOpened pauses and
                        // restores the audio setting.
                        kickPlayPending = true;
                        me.IsMuted = true;
                        System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | KICK-PLAY(paused-open) | muted; pause+restore at MediaOpened");
                        VideoFailTraceService.NoteTransportOnFailed("Play", "KICK-PLAY(paused-open,folder)", slot, me);
                        me.Play();
                    }
                    else if (me.NaturalDuration.HasTimeSpan)
                    {
                        var dur = me.NaturalDuration.TimeSpan;
                        var pos = TimeSpan.FromSeconds(slot.VideoPosition);
                        // Same clamp and nudge as at MediaOpened. With VideoPosition at 4.2 s and
                        // the element already at 4.2 s, the write is 4.201 s.
                        if (pos >= dur) pos = TimeSpan.Zero;
                        var meCurrentPos = me.Position;
                        var seekNudged = false;
                        if (Math.Abs((pos - meCurrentPos).TotalMilliseconds) < 1)
                        {
                            var nudge = TimeSpan.FromMilliseconds(1);
                            pos = pos + nudge < dur ? pos + nudge : pos - nudge;
                            seekNudged = true;
                        }
                        System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | SEEK-ON-LOADED(reparent)" +
                            $" | currentPos={meCurrentPos.TotalSeconds:F3}, seekTo={pos.TotalSeconds:F3}, VP={slot.VideoPosition:F3}, nudged={seekNudged}");
                        me.Position = pos;
                        VideoFailTraceService.NotePositionWrite(me, "SEEK-ON-LOADED(reparent,folder)", pos);
                        System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | SEEK-ON-LOADED(reparent)-done | posAfter={me.Position.TotalSeconds:F3}");
                    }
                }
            };
            me.Unloaded += (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | Unloaded" +
                    $" | isActive={slot.ActiveMediaElement == me}, pos={me.Position.TotalSeconds:F3}");
            };
            // Folder videos never loop here, whatever LoopEnabled says. The end clears the playing
            // flag and hands control to OnFolderVideoEnded.
            me.MediaEnded += (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | MediaEnded | pos={me.Position.TotalSeconds:F3}");
                slot.IsVideoPlaying = false;
                slot.OnFolderVideoEnded?.Invoke();
            };

            System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{meId:X} | surface=- | ME-ACTIVE-ASSIGN | oldId=#{priorId:X} → newId=#{meId:X}");
            // Assigned before the prior element is stopped, so any event the old element raises
            // while stopping is treated as stale by its own handlers.
            slot.ActiveMediaElement = me;
            System.Diagnostics.Trace.WriteLine($"[ME-ACTIVE] ActiveMediaElement assigned: slot={slot.SlotIndex + 1}, type=FolderVideo");

            // Raised after the assignment, so listeners see the new element.
            slot.NotifyFolderVideoItemChanged();

            // Tear down the prior folder ME now that the new one is active.
            if (priorMe != null)
            {
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{priorId:X} | surface=- | DISPOSE-ORPHAN-Stop | pos={priorMe.Position.TotalSeconds:F3}");
                priorMe.Stop();
                System.Diagnostics.Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{priorId:X} | surface=- | DISPOSE-ORPHAN-Source=null");
                priorMe.Source = null;
                System.Diagnostics.Trace.WriteLine($"[DISPOSE] Orphaned folder ME torn down: slot={slot.SlotIndex + 1}");
            }

            return me;
        }

        /// <summary>
        /// Shows one pre-rendered slide image for a PowerPoint or PDF slot. Until SlideImagePaths
        /// has entries, it shows a queued or loading placeholder.
        /// </summary>
        private static UIElement MakePowerPoint(InputSlot slot)
        {
            // Load-failed sources are never decoded or converted again — see MakeImage.
            if (slot.HasLoadFailed) return MakeFailedPlaceholder(slot.LoadFailureMessage);

            var paths = slot.SlideImagePaths;
            // A null or empty slide list gives the loading placeholder, which binds to
            // LoadingProgress unless the slot is queued.
            if (paths == null || paths.Count == 0)
                return MakePptxLoadingPlaceholder(slot);

            // Clamped like the image folder; the failed-slide numbers are 1-based. A failed slide
            // gets its own placeholder, distinct from "Slide not found".
            var index = Math.Clamp(slot.CurrentSlideIndex, 0, paths.Count - 1);
            if (slot.FailedSlideIndices?.Contains(index + 1) == true)
                return MakeSlideLoadErrorPlaceholder();
            var path = paths[index];

            if (!File.Exists(path))
                return MakePlaceholder("Slide not found");

            // Read the slide PNG at full resolution, frozen.
            try
            {
                // No decode size is set, so the slide is decoded at its stored pixel size, unlike
                // images sized to the audience canvas.
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the file completely during EndInit, and Freeze below makes the
                // bitmap immutable.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                return new System.Windows.Controls.Image
                {
                    Source              = bmp,
                    Stretch             = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
                };
            }
            catch
            {
                return MakePlaceholder("Slide load error");
            }
        }

        /// <summary>
        /// Shows a browser instance's off-screen bitmap and forwards mouse, wheel, focus and key
        /// input from the image to that instance. Pointer positions are scaled from image space to
        /// browser pixels.
        /// </summary>
        private static UIElement MakeWebView(InputSlot slot)
        {
            if (slot.WebBrowserInstanceId is not { } id)
                return MakePlaceholder("No browser instance");

            var bitmap = CefSharpService.GetWriteableBitmap(id);
            // A null bitmap means the instance has none yet. Nothing here waits for it, so the
            // placeholder stays until the slot is rendered again.
            if (bitmap == null)
                return MakePlaceholder("Browser not ready");

            var img = new System.Windows.Controls.Image
            {
                Source              = bitmap,
                Stretch             = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
            };

            // Focusable so keyboard input can reach the browser. GotFocus and LostFocus below
            // mirror focus to the instance.
            img.Focusable = true;

            img.MouseLeftButtonDown += (_, e) =>
            {
                img.Focus();
                // Captures the mouse so the matching button-up still reaches this image when the
                // pointer is released outside it.
                img.CaptureMouse();
                var (x, y) = ScaleToWebView(e.GetPosition(img), img, id);
                CefSharpService.SendMouseClick(id, x, y, false, false, 1);
            };
            img.MouseLeftButtonUp += (_, e) =>
            {
                img.ReleaseMouseCapture();
                var (x, y) = ScaleToWebView(e.GetPosition(img), img, id);
                CefSharpService.SendMouseClick(id, x, y, false, true, 1);
            };
            img.MouseRightButtonDown += (_, e) =>
            {
                img.Focus();
                var (x, y) = ScaleToWebView(e.GetPosition(img), img, id);
                CefSharpService.SendMouseClick(id, x, y, true, false, 1);
            };
            img.MouseRightButtonUp += (_, e) =>
            {
                var (x, y) = ScaleToWebView(e.GetPosition(img), img, id);
                CefSharpService.SendMouseClick(id, x, y, true, true, 1);
            };
            img.MouseMove += (_, e) =>
            {
                var (x, y) = ScaleToWebView(e.GetPosition(img), img, id);
                CefSharpService.SendMouseMove(id, x, y);
            };
            img.MouseWheel += (_, e) =>
            {
                var (x, y) = ScaleToWebView(e.GetPosition(img), img, id);
                CefSharpService.SendMouseWheel(id, x, y, e.Delta);
            };
            img.GotFocus += (_, _) => CefSharpService.SetFocus(id, true);
            img.LostFocus += (_, _) => CefSharpService.SetFocus(id, false);
            // Keys are converted to virtual-key codes and sent with no modifier flags, on the
            // preview phase, before other key handlers in the tree.
            img.PreviewKeyDown += (_, e) => CefSharpService.SendKey(id, System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key), true, CefSharp.CefEventFlags.None);
            img.PreviewKeyUp += (_, e) => CefSharpService.SendKey(id, System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key), false, CefSharp.CefEventFlags.None);

            return img;
        }

        private static System.Windows.Controls.Border MakeCameraFailedBlack()
        {
            return new PlaceholderBorder { Background = new SolidColorBrush(Colors.Black) };
        }

        /// <summary>
        /// Camera thumbnails show solid black when the feed failed to activate.
        /// </summary>
        private static UIElement MakeCamera(InputSlot slot)
        {
            // A failed camera shows plain black rather than the failed-load text.
            if (slot.HasLoadFailed)
                return MakeCameraFailedBlack();

            if (slot.CameraInstanceId is not { } id)
                return MakePlaceholder("No camera instance");

            var bitmap = CameraCaptureService.GetWriteableBitmap(id);
            if (bitmap == null)
                return MakePlaceholder("Starting camera…");

            var img = new System.Windows.Controls.Image
            {
                Source              = bitmap,
                Stretch             = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
            };
            // Not focusable: the camera image takes no input.
            img.Focusable = false;
            return img;
        }

        /// <summary>
        /// Maps a point in the image's layout space to browser pixels, using the ratio of browser
        /// size to the image's actual size. A 1280×720 browser shown at 640×360 maps (100, 50) to
        /// (200, 100). With no laid-out size the ratio is 1, and the results are truncated toward
        /// zero.
        /// </summary>
        private static (int X, int Y) ScaleToWebView(System.Windows.Point pt, System.Windows.Controls.Image img, Guid id)
        {
            var (bw, bh) = CefSharpService.GetBrowserDimensions(id);
            var sx = img.ActualWidth  > 0 ? bw / img.ActualWidth  : 1;
            var sy = img.ActualHeight > 0 ? bh / img.ActualHeight : 1;
            return ((int)(pt.X * sx), (int)(pt.Y * sy));
        }

        private static System.Windows.Controls.Border MakePptxLoadingPlaceholder(InputSlot slot)
        {
            // A queued slot shows static text. Otherwise the label tracks LoadingProgress through
            // a binding.
            if (slot.IsQueuedForLoad) return MakePlaceholder("Queued…");

            // Alpha 64 of 255 gives the same faint white as MakePlaceholder.
            var label = new System.Windows.Controls.TextBlock
            {
                Foreground          = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                FontSize            = 13,
            };
            label.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                new Binding("LoadingProgress") { Source = slot });

            return new PlaceholderBorder
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                Child      = label,
            };
        }

        /// <summary>
        /// Terminal-result placeholder for a failed load. It reads differently
        /// from a loading or missing-file placeholder, and shows the slot's own
        /// failure message when there is one.
        /// </summary>
        private static System.Windows.Controls.Border MakeFailedPlaceholder(string? message = null)
        {
            var stack = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text                = "Failed to load",
                Foreground          = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C)),
                FontWeight          = FontWeights.SemiBold,
                FontSize            = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            // A null message falls back to advice to remove and re-add the input.
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text                = message ?? "Remove input and re-add",
                Foreground          = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontSize            = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextWrapping        = TextWrapping.Wrap,
                TextAlignment       = TextAlignment.Center,
                MaxWidth            = 280,
                Margin              = new Thickness(0, 4, 0, 0),
            });

            return new PlaceholderBorder
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                Child      = stack,
            };
        }

        /// <summary>
        /// Rendered where a slide image is on disk but cannot be decoded. It
        /// must read differently to a genuinely missing file, otherwise a
        /// corrupt PNG cannot be told apart from one never written.
        /// </summary>
        private static System.Windows.Controls.Border MakeSlideLoadErrorPlaceholder()
        {
            return new PlaceholderBorder
            {
                Background = new SolidColorBrush(Color.FromRgb(13, 13, 13)),
                Child      = new System.Windows.Controls.TextBlock
                {
                    Text                = "Slide could not load",
                    Foreground          = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                    FontSize            = 13,
                },
            };
        }

        /// <summary>
        /// Neutral text placeholder for states that are not recorded failures, such as a missing
        /// file or a browser that is not ready. It uses the same dark background as the failed
        /// placeholder, but fainter text and no heading.
        /// </summary>
        private static System.Windows.Controls.Border MakePlaceholder(string text)
        {
            return new PlaceholderBorder
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                Child      = new System.Windows.Controls.TextBlock
                {
                    Text                = text,
                    Foreground          = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                    FontSize            = 13,
                },
            };
        }

        /// <summary>
        /// Creates a SECOND UIElement for capture use without touching the slot's
        /// presenter state. A standalone video slot, or a folder slot whose live
        /// ActiveMediaElement holds its current slide, gets a rectangle painted by a
        /// VisualBrush of that element (null until it has a size); every other case
        /// goes through RenderSlot.
        /// </summary>
        public UIElement RenderSlotForCapture(InputSlot slot)
        {
            // Nothing is captured for an empty or failed slot.
            if (!slot.IsOccupied || slot.HasLoadFailed) return null;

            // A standalone video always mirrors its element. A folder slot mirrors its element
            // only while it holds the current slide, so a video left from an earlier slide is not
            // captured.
            if (slot.Type == InputType.Video ||
                (slot.Type == InputType.ImageFolder && slot.ActiveMediaElement is { } folderMe && MeHoldsCurrentItem(slot, folderMe)))
            {
                var me = slot.ActiveMediaElement;
                if (me is null) return null;
                // The size is read once. The rectangle does not follow later resizes, and an
                // element not yet laid out yields null.
                int width = (int)me.ActualWidth;
                int height = (int)me.ActualHeight;
                if (width <= 0 || height <= 0) return null;

                // The slot's ME is never touched (Source/Stop/Play unchanged).
                var rect = new System.Windows.Shapes.Rectangle { Width = width, Height = height };
                // With AutoLayoutContent false, the brush draws the element at its existing layout
                // size, and Fill maps it onto a rectangle of that same size.
                rect.Fill = new System.Windows.Media.VisualBrush(me)
                {
                    AutoLayoutContent = false,
                    Stretch           = System.Windows.Media.Stretch.Fill,
                };
                return rect;
            }
            // Every other case builds a new element through the full RenderSlot path, including
            // its effects on the slot.
            return RenderSlot(slot);
        }

        /// <summary>
        /// Re-applies fit, crop and transforms to the slot's live MediaElement.
        /// False when the slot has no ME holding its current item.
        /// </summary>
        public bool UpdateSlotTransforms(InputSlot slot)
        {
            var me = slot.ActiveMediaElement;
            if (me is null) return false;

            // A folder element counts only while its Source is the current slide's file, compared
            // ignoring case; this is the same rule as MeHoldsCurrentItem.
            if (slot.Type == InputType.ImageFolder)
            {
                // A folder ME only counts while it shows the current slide.
                var paths = slot.SlideImagePaths;
                var currentPath = paths != null && paths.Count > 0
                    ? paths[Math.Clamp(slot.CurrentSlideIndex, 0, paths.Count - 1)]
                    : null;
                if (me.Source == null || currentPath == null ||
                    !string.Equals(me.Source.LocalPath, currentPath, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            else if (slot.Type != InputType.Video)
            {
                return false;
            }

            System.Diagnostics.Trace.WriteLine($"[SHIFT] UpdateSlotTransforms called for slot {slot.SlotIndex + 1}, current slot.ShiftH={slot.ShiftH:F1}, ShiftV={slot.ShiftV:F1}");
            // Same FitMode mapping as ApplyFitMode, applied to the live element instead of a new
            // one.
            me.Stretch = slot.FitMode switch
            {
                SlotFitMode.Fill    => Stretch.UniformToFill,
                SlotFitMode.Stretch => Stretch.Fill,
                SlotFitMode.Centre  => Stretch.None,
                _                   => Stretch.Uniform,
            };
            // Captured only so the trace can show that re-applying crop and transforms leaves the
            // playhead where it was.
            var positionBefore = me.Position;
            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer rendering slot {slot.SlotIndex + 1}: input type = {slot.Type}, " +
                $"element = MediaElement, element.ActualWidth = {me.ActualWidth:F1}, element.ActualHeight = {me.ActualHeight:F1}");
            if (me.NaturalVideoWidth > 0)
            {
                var (contentW, contentH) = ComputeContentSize(me);
                System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer video natural size: {me.NaturalVideoWidth}x{me.NaturalVideoHeight}, " +
                    $"computed contentW = {contentW:F1}, contentH = {contentH:F1}");
            }
            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] OK clicked on video slot {slot.SlotIndex + 1}, ActiveMediaElement exists = true");
            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Applying transform to existing MediaElement, position before = {positionBefore:g}, IsPlaying = {slot.IsVideoPlaying}, " +
                $"me.ActualWidth={me.ActualWidth:F0}, me.ActualHeight={me.ActualHeight:F0}");
            // Crop, then transforms, matching RenderSlot's order; the fit step was done inline
            // above.
            ApplyCrop(me, slot);
            ApplyTransforms(me, slot);
            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Applying transform to existing MediaElement, position after = {me.Position:g}, IsPlaying = {slot.IsVideoPlaying}");
            return true;
        }

        public UIElement RenderSlot(InputSlot slot)
        {
            // A null slot, or a slot whose file is missing, renders the blank placeholder without
            // reaching any builder.
            if (slot is null) return MakeBlank();
            if (slot.IsMissingFile) return MakeBlank();

            System.Diagnostics.Trace.WriteLine($"[PIPELINE] RenderSlot entry: slot={slot.SlotIndex + 1}, type={slot.Type}, {DescribeSlotTransforms(slot)}, " +
                $"prevActiveMediaElement={(slot.ActiveMediaElement != null ? "exists" : "null")}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");

            // PDF slots share the PowerPoint builder, since both show slide images. Unknown types
            // render blank.
            UIElement element = slot.Type switch
            {
                InputType.SolidColour => MakeSolidColour(slot),
                InputType.Image       => MakeImage(slot),
                InputType.Video       => MakeVideo(slot),
                InputType.Audio       => MakeAudio(slot),
                InputType.ImageFolder => MakeImageFolder(slot),
                InputType.PowerPoint  => MakePowerPoint(slot),
                InputType.Pdf         => MakePowerPoint(slot),
                InputType.WebView     => MakeWebView(slot),
                InputType.Camera      => MakeCamera(slot),
                _                     => MakeBlank(),
            };

            System.Diagnostics.Trace.WriteLine($"[PIPELINE] RenderSlot element created: slot={slot.SlotIndex + 1}, " +
                $"elementType={element.GetType().Name}(#{element.GetHashCode():X}), " +
                $"priorTransform={DescribeTransform(element)}, " +
                $"priorStretch={DescribeStretch(element)}, " +
                $"priorClip={DescribeClip(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            // Applied to whatever the builder returned, including placeholders. Fit mode only
            // affects Image and MediaElement, while the clip and shift are computed from laid-out
            // sizes and recomputed on SizeChanged.
            ApplyCrop(element, slot);
            ApplyFitMode(element, slot);
            ApplyTransforms(element, slot);
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] RenderSlot exit: slot={slot.SlotIndex + 1}, " +
                $"element={element.GetType().Name}(#{element.GetHashCode():X}), " +
                $"finalTransform={DescribeTransform(element)}, " +
                $"finalStretch={DescribeStretch(element)}, " +
                $"finalClip={DescribeClip(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            return element;
        }

        /// <summary>
        /// Builds a cover for the outgoing slot during a switch: a live mirror of
        /// its video, browser or camera when available, otherwise a frozen
        /// snapshot of the surface. Null means cut without a cover.
        /// </summary>
        public UIElement BuildSwitchCover(InputSlot? outgoing, FrameworkElement surface, bool forOutput)
        {
            if (outgoing is null) return null;

            var me = outgoing.ActiveMediaElement;
            // A live mirror is used only while the outgoing element still holds the slot's current
            // item, so the cover shows what was on screen.
            if (me != null && (outgoing.Type is InputType.Video or InputType.ImageFolder) && MeHoldsCurrentItem(outgoing, me))
            {
                var rect = new System.Windows.Shapes.Rectangle();
                rect.Fill = new VisualBrush { Visual = me, Stretch = Stretch.Uniform };
                // Output covers get transforms only, through ApplyVideoOutputTransforms. Preview
                // covers get crop and transforms. Neither gets fit mode, which has no effect on a
                // Rectangle.
                if (forOutput)
                {
                    ApplyVideoOutputTransforms(rect, outgoing);
                }
                else
                {
                    ApplyCrop(rect, outgoing);
                    ApplyTransforms(rect, outgoing);
                }
                System.Diagnostics.Trace.WriteLine($"[TRANS] cover built: slot={outgoing.SlotIndex + 1}, type={outgoing.Type}, " +
                    $"kind=live-video-mirror, ME=#{me.GetHashCode():X}, forOutput={forOutput}");
                return WrapInHostBlack(rect);
            }

            // Browser and camera covers mirror the same writeable bitmap as the live view, but
            // attach no input handlers.
            if (outgoing.Type == InputType.WebView && outgoing.WebBrowserInstanceId is { } browserId)
            {
                var browserBitmap = CefSharpService.GetWriteableBitmap(browserId);
                if (browserBitmap != null)
                {
                    var img = new Image
                    {
                        Source = browserBitmap,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    };
                    ApplyCrop(img, outgoing);
                    ApplyFitMode(img, outgoing);
                    ApplyTransforms(img, outgoing);
                    System.Diagnostics.Trace.WriteLine($"[TRANS] cover built: slot={outgoing.SlotIndex + 1}, type=WebView, " +
                        $"kind=live-bitmap-mirror (no input handlers), forOutput={forOutput}");
                    return WrapInHostBlack(img);
                }
            }

            // A failed camera gets no cover at all, so the switch cuts.
            if (outgoing.Type == InputType.Camera && outgoing.HasLoadFailed) return null;

            if (outgoing.Type == InputType.Camera && outgoing.CameraInstanceId is { } cameraId)
            {
                var cameraBitmap = CameraCaptureService.GetWriteableBitmap(cameraId);
                if (cameraBitmap != null)
                {
                    var img = new Image
                    {
                        Source = cameraBitmap,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    };
                    ApplyCrop(img, outgoing);
                    ApplyFitMode(img, outgoing);
                    ApplyTransforms(img, outgoing);
                    System.Diagnostics.Trace.WriteLine($"[TRANS] cover built: slot={outgoing.SlotIndex + 1}, type=Camera, " +
                        $"kind=live-bitmap-mirror (no input handlers), forOutput={forOutput}");
                    return WrapInHostBlack(img);
                }
            }

            // The frozen snapshot needs a laid-out surface. Without one there is no cover, and the
            // switch cuts.
            if (surface is null || surface.ActualWidth <= 0 || surface.ActualHeight <= 0)
            {
                System.Diagnostics.Trace.WriteLine($"[TRANS] cover built: slot={outgoing.SlotIndex + 1}, type={outgoing.Type}, " +
                    $"kind=none (surface unavailable) → cut, forOutput={forOutput}");
                return null;
            }

            // The pixel size follows the monitor DPI so the snapshot stays sharp. An 800×450
            // surface at 150% renders 1200×675 pixels at 144 DPI, which still lays out as 800×450.
            var dpi = VisualTreeHelper.GetDpi(surface);
            var snapshot = new RenderTargetBitmap(
                (int)Math.Ceiling(surface.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(surface.ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX,
                96 * dpi.DpiScaleY,
                PixelFormats.Pbgra32);
            snapshot.Render(surface);
            snapshot.Freeze();
            System.Diagnostics.Trace.WriteLine($"[TRANS] cover built: slot={outgoing.SlotIndex + 1}, type={outgoing.Type}, " +
                $"kind=frozen-snapshot {snapshot.PixelWidth}×{snapshot.PixelHeight}, forOutput={forOutput}");
            // Width and height fix the cover to the surface's layout size, and Fill maps the
            // snapshot onto exactly that box.
            return WrapInHostBlack(new Image
            {
                Source = snapshot,
                Width = surface.ActualWidth,
                Height = surface.ActualHeight,
                Stretch = Stretch.Fill,
            });
        }

        /// <summary>
        /// A black backing sits behind every cover, so transparent or letterboxed areas do not show
        /// what is underneath.
        /// </summary>
        private static System.Windows.Controls.Grid WrapInHostBlack(UIElement cover)
        {
            return new System.Windows.Controls.Grid { Background = Brushes.Black, Children = { cover } };
        }

        /// <summary>
        /// A video slot's element always counts as current. A folder element counts only when its
        /// Source path equals the current slide's path, ignoring case; a null Source or an empty
        /// slide list gives false.
        /// </summary>
        private static bool MeHoldsCurrentItem(InputSlot slot, System.Windows.Controls.MediaElement me)
        {
            if (slot.Type == InputType.Video) return true;
            var paths = slot.SlideImagePaths;
            var currentPath = paths != null && paths.Count > 0
                ? paths[Math.Clamp(slot.CurrentSlideIndex, 0, paths.Count - 1)]
                : null;
            return me.Source != null && currentPath != null &&
                   string.Equals(me.Source.LocalPath, currentPath, StringComparison.OrdinalIgnoreCase);
        }

        private static (double, double) ComputeContentSize(FrameworkElement fe)
            => ComputeContentSize(fe, fe.ActualWidth, fe.ActualHeight);

        /// <summary>
        /// Size of the uniformly fitted content inside a container of the given size.
        /// </summary>
        private static (double, double) ComputeContentSize(FrameworkElement fe, double containerW, double containerH)
        {
            // A container with no size has no content.
            if (containerW <= 0 || containerH <= 0) return (0, 0);

            double naturalW = 0;
            double naturalH = 0;
            if (fe is System.Windows.Controls.MediaElement me && me.NaturalVideoWidth > 0)
            {
                naturalW = me.NaturalVideoWidth;
                naturalH = me.NaturalVideoHeight;
            }
            else if (fe is Image img && img.Source is BitmapSource bmp)
            {
                naturalW = bmp.PixelWidth;
                naturalH = bmp.PixelHeight;
            }

            // With no natural size (neither an opened MediaElement nor an Image with a bitmap
            // source), the whole container counts as content.
            if (naturalW <= 0 || naturalH <= 0) return (containerW, containerH);

            // Uniform fit: content narrower than the container fills its height; otherwise it
            // fills the width. For 1920×1080 in a 1000×1000 container, 1.78 > 1.0, so the result
            // is 1000×562.5.
            double contentAspect = naturalW / naturalH;
            double containerAspect = containerW / containerH;
            return contentAspect < containerAspect
                ? (containerH * contentAspect, containerH)
                : (containerW, containerW / contentAspect);
        }

        /// <summary>
        /// Walks up the visual tree to the first ancestor that clips to its bounds. The walk stops
        /// at the root, or at a parent that is not a FrameworkElement, and returns null in either
        /// case.
        /// </summary>
        private static FrameworkElement FindClipContainer(FrameworkElement fe)
        {
            for (var parent = VisualTreeHelper.GetParent(fe) as FrameworkElement;
                 parent != null;
                 parent = VisualTreeHelper.GetParent(parent) as FrameworkElement)
            {
                if (parent.ClipToBounds) return parent;
            }
            return null;
        }

        private static void ApplyFitMode(UIElement element, InputSlot slot)
        {
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyFitMode entry: slot={slot.SlotIndex + 1}, " +
                $"fitMode={slot.FitMode}, prevStretch={DescribeStretch(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            // The default (Fit, or any unlisted mode) is Uniform. Centre shows the content at its
            // natural size.
            var stretch = slot.FitMode switch
            {
                SlotFitMode.Fill    => Stretch.UniformToFill,
                SlotFitMode.Stretch => Stretch.Fill,
                SlotFitMode.Centre  => Stretch.None,
                _                   => Stretch.Uniform,
            };
            // Elements other than Image and MediaElement, such as placeholders or monogram
            // viewboxes, keep their own stretch.
            if (element is Image img)
                img.Stretch = stretch;
            else if (element is System.Windows.Controls.MediaElement me)
                me.Stretch = stretch;
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyFitMode exit: slot={slot.SlotIndex + 1}, " +
                $"newStretch={DescribeStretch(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] ApplyFitMode slot {slot.SlotIndex + 1}: fitMode={slot.FitMode} → stretch={stretch}");
        }

        private static void ApplyCrop(UIElement element, InputSlot slot)
        {
            // Crop values are percentages per edge. A clip is built only when at least one edge is
            // positive.
            bool hasCrop = slot.CropTop > 0 || slot.CropBottom > 0 || slot.CropLeft > 0 || slot.CropRight > 0;
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyCrop entry: slot={slot.SlotIndex + 1}, " +
                $"T={slot.CropTop:F0}% B={slot.CropBottom:F0}% L={slot.CropLeft:F0}% R={slot.CropRight:F0}, " +
                $"hasCrop={hasCrop}, currentClip={DescribeClip(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            if (!hasCrop)
            {
                // Clearing here removes a clip left by an earlier call on the same element.
                element.Clip = null;
                System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyCrop exit (no crop): slot={slot.SlotIndex + 1}, clip=none; " +
                    $"timestamp={DateTime.Now:HH:mm:ss.fff}");
                return;
            }

            // The first computation may see a zero size before layout and skip. The handlers below
            // redo it once sizes are known.
            UpdateClip();
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyCrop exit: slot={slot.SlotIndex + 1}, clip={DescribeClip(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            if (element is FrameworkElement fe)
            {
                // The clip depends on the element's size and, for video, its natural size.
                fe.SizeChanged += (_, _) => UpdateClip();
                // A video that has not opened yet has a natural size of 0, so the clip is
                // recomputed at MediaOpened as well.
                if (fe is System.Windows.Controls.MediaElement me && me.NaturalVideoWidth == 0)
                    me.MediaOpened += (_, _) => UpdateClip();
            }

            // The clip is placed around the uniformly fitted content, then cut by each edge's
            // percentage of that content. For a 1000×1000 element showing 1920×1080 video, the
            // content is 1000×562.5 at y offset 218.75. CropLeft 10 and CropTop 10 give clip x =
            // 100 and y = 218.75 + 56.25 = 275. Opposing crops summing to 100% or more give zero
            // width or height.
            void UpdateClip()
            {
                if (element is not FrameworkElement target) return;
                double w = target.ActualWidth;
                double h = target.ActualHeight;
                if (w <= 0 || h <= 0) return;

                var (contentW, contentH) = ComputeContentSize(target, w, h);
                double offsetX = (w - contentW) / 2;
                double offsetY = (h - contentH) / 2;
                double clipX = offsetX + slot.CropLeft / 100 * contentW;
                double clipY = offsetY + slot.CropTop / 100 * contentH;
                double clipW = Math.Max(0, contentW * (1 - (slot.CropLeft + slot.CropRight) / 100));
                double clipH = Math.Max(0, contentH * (1 - (slot.CropTop + slot.CropBottom) / 100));
                element.Clip = new RectangleGeometry(new Rect(clipX, clipY, clipW, clipH));
                System.Diagnostics.Trace.WriteLine($"[TRANSFORM] ApplyCrop slot {slot.SlotIndex + 1}: " +
                    $"T={slot.CropTop:F0}% B={slot.CropBottom:F0}% L={slot.CropLeft:F0}% R={slot.CropRight:F0}%, " +
                    $"content={contentW:F1}×{contentH:F1} at ({offsetX:F1},{offsetY:F1}), " +
                    $"clip=({clipX:F1},{clipY:F1},{clipW:F1},{clipH:F1})");
            }
        }

        private static void ApplyTransforms(UIElement element, InputSlot slot)
        {
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyTransforms entry: slot={slot.SlotIndex + 1}, {DescribeSlotTransforms(slot)}, " +
                $"currentTransform={DescribeTransform(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            // Identity values (zoom 1, rotation 0, no shift) clear RenderTransform, removing any
            // transform from an earlier call.
            bool hasZoom = slot.Zoom != 1 || slot.ZoomH != 1 || slot.ZoomV != 1;
            bool hasRotate = slot.Rotate != 0;
            bool hasShift = slot.ShiftH != 0 || slot.ShiftV != 0;
            if (!hasZoom && !hasRotate && !hasShift)
            {
                element.RenderTransform = null;
                System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyTransforms exit (no transforms): slot={slot.SlotIndex + 1}; " +
                    $"timestamp={DateTime.Now:HH:mm:ss.fff}");
                return;
            }

            // Scale and rotation pivot on the element's centre.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            var group = new TransformGroup();
            // The overall zoom multiplies each axis factor: Zoom 1.5 with ZoomH 2 and ZoomV 1
            // scales 3× wide and 1.5× tall.
            group.Children.Add(new ScaleTransform(slot.Zoom * slot.ZoomH, slot.Zoom * slot.ZoomV));
            group.Children.Add(new RotateTransform(slot.Rotate));
            if (hasShift)
            {
                // The translation is appended after scale and rotation, so a shift moves the
                // element along screen axes even when it is rotated.
                var translate = new TranslateTransform();
                double shiftH = slot.ShiftH;
                double shiftV = slot.ShiftV;
                if (element is FrameworkElement fe)
                {
                    // Shift is a percentage of half the container plus half the
                    // content, so 100% moves the content just out of view.
                    var container = FindClipContainer(fe);
                    // Falls back to the element's own size when no clipping ancestor exists or the
                    // ancestor has no size yet.
                    double containerW = container != null && container.ActualWidth > 0 ? container.ActualWidth : fe.ActualWidth;
                    double containerH = container != null && container.ActualHeight > 0 ? container.ActualHeight : fe.ActualHeight;
                    var (contentW, contentH) = ComputeContentSize(fe, containerW, containerH);
                    // Worked example: a 1000-wide container with 1000-wide content moves 1000 px
                    // at ShiftH 100, and 500 px at 50. Before layout, both sizes can be 0, giving
                    // a zero shift until SizeChanged recomputes it.
                    translate.X = (containerW + contentW) / 2 * shiftH / 100;
                    translate.Y = (containerH + contentH) / 2 * shiftV / 100;
                    System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer rendering slot {slot.SlotIndex + 1}: input type = {slot.Type}, " +
                        $"element = {element.GetType().Name}, element.ActualWidth = {fe.ActualWidth:F1}, element.ActualHeight = {fe.ActualHeight:F1}, " +
                        $"containerW = {containerW:F1}, containerH = {containerH:F1}");
                    if (fe is System.Windows.Controls.MediaElement videoMe && videoMe.NaturalVideoWidth > 0)
                    {
                        System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer video natural size: {videoMe.NaturalVideoWidth}x{videoMe.NaturalVideoHeight}, " +
                            $"computed contentW = {contentW:F1}, contentH = {contentH:F1}");
                    }
                    System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer applying shift: ShiftH = {shiftH:F1}%, ShiftV = {shiftV:F1}%, " +
                        $"translate X = {translate.X:F1}px, translate Y = {translate.Y:F1}px, " +
                        $"derived from containerW={containerW:F1} contentW={contentW:F1}");
                    // Size changes update the same TranslateTransform instance, so the group
                    // already assigned to RenderTransform changes in place.
                    fe.SizeChanged += (_, _) =>
                    {
                        var c = FindClipContainer(fe);
                        double w = c != null && c.ActualWidth > 0 ? c.ActualWidth : fe.ActualWidth;
                        double h = c != null && c.ActualHeight > 0 ? c.ActualHeight : fe.ActualHeight;
                        var (cw, ch) = ComputeContentSize(fe, w, h);
                        translate.X = (w + cw) / 2 * shiftH / 100;
                        translate.Y = (h + ch) / 2 * shiftV / 100;
                        System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer SizeChanged recalc: containerW={w:F1} contentW={cw:F1} → translateX={translate.X:F1}px");
                    };
                    // Before the video opens, its natural size is unknown and the whole container
                    // counts as content, so the shift is recomputed once the video opens.
                    if (fe is System.Windows.Controls.MediaElement meNew && meNew.NaturalVideoWidth == 0)
                    {
                        meNew.MediaOpened += (_, _) =>
                        {
                            var c = FindClipContainer(meNew);
                            double w = c != null && c.ActualWidth > 0 ? c.ActualWidth : meNew.ActualWidth;
                            double h = c != null && c.ActualHeight > 0 ? c.ActualHeight : meNew.ActualHeight;
                            var (cw, ch) = ComputeContentSize(meNew, w, h);
                            translate.X = (w + cw) / 2 * shiftH / 100;
                            translate.Y = (h + ch) / 2 * shiftV / 100;
                            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] Renderer MediaOpened recalc: naturalSize={meNew.NaturalVideoWidth}x{meNew.NaturalVideoHeight}, " +
                                $"containerW={w:F1} contentW={cw:F1} → translateX={translate.X:F1}px");
                        };
                    }
                    System.Diagnostics.Trace.WriteLine($"[SHIFT] MediaRenderer transform built: slot.ShiftH={shiftH:F1}%, slot.ShiftV={shiftV:F1}%, " +
                        $"containerW={containerW:F1}, contentW={contentW:F1}, " +
                        $"computed translateX={translate.X:F1}px, translateY={translate.Y:F1}px");
                    System.Diagnostics.Trace.WriteLine($"[TRANSFORM] RenderSlot for slot {slot.SlotIndex + 1}, reading ShiftH={shiftH:F1}, ShiftV={shiftV:F1}, " +
                        $"applying translate X={translate.X:F1}px Y={translate.Y:F1}px (containerW={containerW:F0}x{containerH:F0})");
                }
                group.Children.Add(translate);
            }
            element.RenderTransform = group;
            System.Diagnostics.Trace.WriteLine($"[PIPELINE] ApplyTransforms exit: slot={slot.SlotIndex + 1}, " +
                $"newTransform={DescribeTransform(element)}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            System.Diagnostics.Trace.WriteLine($"[TRANSFORM] ApplyTransforms: slot={slot.SlotIndex + 1}, " +
                $"scale=({slot.Zoom * slot.ZoomH:F2},{slot.Zoom * slot.ZoomV:F2}), " +
                $"rotate={slot.Rotate:F1}, shift=({slot.ShiftH:F1}%,{slot.ShiftV:F1}%)");
        }

        /// <summary>
        /// Renders the current RenderTransform as one trace-friendly string, listing group members
        /// in order.
        /// </summary>
        private static string DescribeTransform(UIElement element)
        {
            var transform = element.RenderTransform;
            if (transform is null || transform == Transform.Identity) return "none";
            if (transform is TransformGroup group)
            {
                var sb = new System.Text.StringBuilder("TransformGroup[");
                for (int i = 0; i < group.Children.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(group.Children[i] switch
                    {
                        ScaleTransform s     => $"Scale({s.ScaleX:F2},{s.ScaleY:F2})",
                        RotateTransform r    => $"Rotate({r.Angle:F1})",
                        TranslateTransform t => $"Translate({t.X:F1},{t.Y:F1})",
                        var other            => other.GetType().Name,
                    });
                }
                sb.Append(']');
                return sb.ToString();
            }
            return transform.GetType().Name;
        }

        private static string DescribeStretch(UIElement element)
            => element switch
            {
                Image img => img.Stretch.ToString(),
                System.Windows.Controls.MediaElement me => me.Stretch.ToString(),
                _ => "N/A",
            };

        private static string DescribeClip(UIElement element)
        {
            if (element.Clip is null) return "none";
            if (element.Clip is RectangleGeometry rect)
                return $"Rect({rect.Rect.X:F1},{rect.Rect.Y:F1},{rect.Rect.Width:F1}x{rect.Rect.Height:F1})";
            return element.Clip.GetType().Name;
        }

        /// <summary>
        /// One-line summary of every per-slot adjustment, used at the start of the RenderSlot and
        /// ApplyTransforms traces.
        /// </summary>
        internal static string DescribeSlotTransforms(InputSlot slot)
            => $"Zoom={slot.Zoom:F2}/H={slot.ZoomH:F2}/V={slot.ZoomV:F2}, " +
               $"ShiftH={slot.ShiftH:F1} ShiftV={slot.ShiftV:F1}, " +
               $"Rotate={slot.Rotate:F1}, " +
               $"Crop=T{slot.CropTop:F0}/B{slot.CropBottom:F0}/L{slot.CropLeft:F0}/R{slot.CropRight:F0}, " +
               $"FitMode={slot.FitMode}";

        /// <summary>
        /// Applies zoom, rotation and shift only, without crop or fit mode. BuildSwitchCover uses
        /// it for output covers.
        /// </summary>
        public void ApplyVideoOutputTransforms(UIElement element, InputSlot slot)
        {
            ApplyTransforms(element, slot);
        }
    }
}
