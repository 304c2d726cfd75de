/*
 * Feeds the main view model's status bar once a second. Each CompositionTarget.Rendering event
 * counts a frame and adds the gap since the previous frame. The 1-second timer turns those totals
 * into frames per second and average frame time, reads total CPU, pushes the values, and resets
 * the counters. Stop detaches both sources.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using DralaFen.App.ViewModels;
namespace DralaFen.App.Services
{
    public class StatusBarService
    {
        private readonly MainViewModel _vm;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private readonly PerformanceCounter? _cpuCounter;
        private int _frameCount;
        private long _totalFrameMs;
        private int _stableSeconds;
        private int _lastLogFps;
        private int _lastLogMs;
        private DateTime _lastRenderTime = DateTime.MinValue;
        public StatusBarService(MainViewModel vm)
        {
            _vm = vm;
            try
            {
                // If the counter cannot be created it stays null, and CPU is then reported as 0.
                _cpuCounter = new("Processor", "% Processor Time", "_Total");
            }
            catch { }
            CompositionTarget.Rendering += OnRendering;
            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += OnTick;
            _timer.Start();
        }
        private void OnRendering(object? sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // The first frame after a reset only stamps the time. The cast drops each gap's
            // fractional milliseconds.
            if (_lastRenderTime != DateTime.MinValue)
                _totalFrameMs += (long)(now - _lastRenderTime).TotalMilliseconds;
            _lastRenderTime = now;
            _frameCount++;
        }
        private void OnTick(object? sender, EventArgs e)
        {
            var fps = _frameCount;
            // For example, 60 frames 16.7 ms apart add 59 gaps of 16 ms, which is 944. Dividing by
            // 60 gives 15.
            var renderMs = fps > 0 ? (int)(_totalFrameMs / fps) : 0;
            _frameCount = 0;
            _totalFrameMs = 0;
            _lastRenderTime = DateTime.MinValue;
            var cpu = 0;
            try
            {
                if (_cpuCounter != null)
                    cpu = (int)Math.Round(_cpuCounter.NextValue());
            }
            catch { }
            _vm.CurrentFps = fps;
            _vm.RenderTimeMs = renderMs;
            _vm.CpuPercent = cpu;
            _vm.TotalPercent = cpu;
            _vm.GpuMemoryPercent = 0;
            var stable = fps == _lastLogFps && renderMs == _lastLogMs;
            // Counts consecutive ticks whose fps and frame time both match the previous tick's,
            // and drops back to 0 on any change.
            _stableSeconds = stable ? _stableSeconds + 1 : 0;
            _lastLogFps = fps;
            _lastLogMs = renderMs;
        }
        public void Stop()
        {
            _timer.Stop();
            CompositionTarget.Rendering -= OnRendering;
        }
    }
}
