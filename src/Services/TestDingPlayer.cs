using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DralaFen.App.ViewModels;
#nullable disable
namespace DralaFen.App.Services
{
	/// <summary>
	/// Plays a short test ding on the default output device: the Windows default beep file when one
	/// can be found, otherwise a synthesised fallback. Playback goes through
	/// <c>WasapiOut(Shared, 50)</c>; <c>PlaybackStopped</c> disposes the output and the source.
	/// </summary>
	internal static class TestDingPlayer
	{
		/// <summary>The registry key whose .Current / .Default subkeys name the default beep file.</summary>
		private const string DefaultBeepKey = @"AppEvents\Schemes\Apps\.Default\.Default";

		/// <summary>The stock file used when the registry names nothing usable.</summary>
		private const string StockFile = @"C:\Windows\media\Windows Background.wav";
		private const int SampleRate = 48000;

		/// <summary>Length of the synthesised fallback, in seconds.</summary>
		private const double DurationSec = 0.60;

		/// <summary>Peak level of the synthesised fallback.</summary>
		private const double PeakDbfs = -9.0;
		private static byte[] _fallbackPcm;
		private static WasapiOut _current;

		/// <summary>Milliseconds per step of the last Play, for the trace line:
		/// (stopPrevious, resolve, open, outputCtor, init, play).</summary>
		private static (double StopPrevious, double Resolve, double Open, double OutputCtor, double Init, double Play) _split;
		private static double Ms(long from) => (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency;

		/// <summary>Play the host's current default beep; false on any failure.</summary>
		public static bool Play()
		{
			try
			{
				long t0 = Stopwatch.GetTimestamp();
				StopCurrent();
				// Each split is measured from t0 and minus the previous part, so the six parts add
				// up to about the total start time.
				_split.StopPrevious = Ms(t0);
				(string file, string what) = ResolveWindowsDing();
				_split.Resolve = Ms(t0) - _split.StopPrevious;
				if (file != null)
				{
					try
					{
						long t2 = Stopwatch.GetTimestamp();
						// If Start fails, it disposes this reader itself. The code then falls
						// through to the synthesised sound.
						AudioFileReader f = new AudioFileReader(file);
						_split.Open = Ms(t2);
						if (Start(f, t0, $"'{Path.GetFileName(file)}' ({what})"))
							return true;
					}
					catch (Exception fex)
					{
						Trace.WriteLine($"[AUDIOTEST] ding file '{file}' could not be opened "
							+ $"({fex.GetType().Name}: {fex.Message}) — using the synthesised fallback");
					}
				}
				// Synthesised fallback: interleaved stereo IeeeFloat through RawSourceWaveStream.
				if (_fallbackPcm == null)
					_fallbackPcm = SynthesizeFallback();
				MemoryStream pcmStream = new MemoryStream(_fallbackPcm, writable: false);
				// The format must match SynthesizeFallback: 48 kHz, two channels, 32-bit float.
				RawSourceWaveStream fallbackStream = new RawSourceWaveStream(pcmStream, WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2));
				return Start(fallbackStream, t0, "synthesised fallback — no Windows ding file found");
			}
			catch (Exception ex)
			{
				Trace.WriteLine("[AUDIOTEST] ding FAILED to play: " + ex.GetType().Name + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>Stop whatever is playing right now — a quick second click must not stack.</summary>
		public static void StopCurrent()
		{
			WasapiOut w = _current;
			// _current is cleared before Stop, so the PlaybackStopped handler's identity check
			// does not clear a newer player.
			_current = null;
			try
			{
				w?.Stop();
			}
			catch
			{
			}
		}
		private static bool Start(WaveStream source, long t0, string what)
		{
			WasapiOut w = null;
			try
			{
				long t1 = Stopwatch.GetTimestamp();
				w = new WasapiOut(AudioClientShareMode.Shared, latency: 50);
				_split.OutputCtor = Ms(t1);
				WasapiOut captured = w;
				// Disposal waits for PlaybackStopped, because the output and the source must stay
				// alive while the sound plays.
				w.PlaybackStopped += delegate
				{
					try
					{
						captured.Dispose();
					}
					catch
					{
					}
					try
					{
						source.Dispose();
					}
					catch
					{
					}
					// Clears _current only when it still points to this player, so a newer ding is
					// not forgotten.
					if (_current == captured)
						_current = null;
				};
				long t3 = Stopwatch.GetTimestamp();
				w.Init(source);
				_split.Init = Ms(t3);
				long t4 = Stopwatch.GetTimestamp();
				// Shared-mode render: Play() returns immediately and the sound starts shortly after.
				w.Play();
				_split.Play = Ms(t4);
				// Set only after Play succeeds, so a failed start never leaves a dead player for
				// StopCurrent.
				_current = w;
				Trace.WriteLine($"[AUDIOTEST] ding played: {what} ({Ms(t0):F1} ms to start) at "
					+ $"{DateTime.Now:HH:mm:ss.fff} — split: stopPrevious={_split.StopPrevious:F1} resolve={_split.Resolve:F1} "
					+ $"open={_split.Open:F1} outputCtor={_split.OutputCtor:F1} init={_split.Init:F1} "
					+ $"play={_split.Play:F1} ms");
				return true;
			}
			catch (Exception ex)
			{
				try
				{
					// This catch owns the source as well, so a failed start leaks neither the
					// stream nor the output.
					w?.Dispose();
				}
				catch
				{
				}
				try
				{
					source.Dispose();
				}
				catch
				{
				}
				Trace.WriteLine($"[AUDIOTEST] ding output FAILED for {what}: {ex.GetType().Name}: {ex.Message}");
				return false;
			}
		}

		private static (string File, string What) ResolveWindowsDing()
		{
			// Precedence:
			//   1. .Current  — the default beep this user's machine is configured to play;
			//   2. .Default  — the scheme's own default;
			//   3. Windows Background.wav — the stock fallback.
			// When none exists, the caller synthesises a fallback.
			try
			{
				using RegistryKey scheme = Registry.CurrentUser.OpenSubKey(DefaultBeepKey);
				foreach (var tier in new[]
{
					(Sub: ".Current", What: "the Default Beep this machine plays"),
					(Sub: ".Default", What: "the scheme's default — .Current is blank"),
				})
				{
					using RegistryKey k = scheme?.OpenSubKey(tier.Sub);
					// GetValue(null) reads the key's default value. Blank values and files that do
					// not exist fall through to the next tier.
					if (k?.GetValue(null) is string raw && !string.IsNullOrWhiteSpace(raw))
					{
						// Registry paths often contain %SystemRoot%, so they are expanded before
						// the existence check.
						string expanded = Environment.ExpandEnvironmentVariables(raw);
						if (File.Exists(expanded))
							return (expanded, tier.What);
					}
				}
			}
			catch
			{
			}
			if (File.Exists(StockFile))
				return (StockFile, "the stock Windows file — the registry named nothing usable");
			return (null, "");
		}
		/// <summary>0.6 s of three decaying partials (440/880/1320 Hz, τ=200 ms/120 ms/70 ms) with a
		/// 4 ms attack and a 20 ms fade-out, normalised to −9 dBFS peak, as interleaved stereo Float32.</summary>
		private static byte[] SynthesizeFallback()
		{
			// 0.6 s × 48000 = 28,800 mono samples.
			int n = (int)(DurationSec * SampleRate);
			float[] s = new float[n];
			double peak = 0.0;
			for (int i = 0; i < n; i++)
			{
				double t = (double)i / SampleRate;
				// Ramps linearly over 4 ms (192 samples) to avoid a click at onset.
				double attack = Math.Min(1.0, t / 0.004);
				// The constants are 2π × 440, 2π × 880 and 2π × 1320, in radians per second.
				double v = 1.000 * Math.Exp(-t / 0.200) * Math.Sin(2764.601535159018 * t)
						 + 0.450 * Math.Exp(-t / 0.120) * Math.Sin(5529.203070318036 * t)
						 + 0.200 * Math.Exp(-t / 0.070) * Math.Sin(8293.804605477053 * t);
				// Reaches 0 at the end of the buffer, so playback stops without a click.
				double fade = Math.Min(1.0, (DurationSec - t) / 0.020);
				s[i] = (float)(v * attack * fade);
				peak = Math.Max(peak, Math.Abs(s[i]));
			}
			// Scales the peak to 10^(−9/20) ≈ 0.355. This assumes peak > 0, which the 440 Hz
			// partial ensures.
			float gain = (float)(Math.Pow(10.0, PeakDbfs / 20.0) / peak);
			// Mono → interleaved stereo.
			byte[] pcm = new byte[n * 2 * 4];
			for (int i = 0; i < n; i++)
			{
				float v = s[i] * gain;
				byte[] b = BitConverter.GetBytes(v);
				// Each frame is 8 bytes: the same 4-byte float in the left slot and then in the
				// right.
				Buffer.BlockCopy(b, 0, pcm, i * 8, 4);
				Buffer.BlockCopy(b, 0, pcm, i * 8 + 4, 4);
			}
			return pcm;
		}
	}
}
