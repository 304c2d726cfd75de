// Stand-in for FlashCap (camera capture), which this machine can't have: the types and members the
// app calls, doing nothing a real capture library would. No device is ever found, so no descriptor,
// device or frame is ever produced.

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FlashCap
{
    public sealed class CaptureDevices
    {
        /// <summary>The devices present: none, here.</summary>
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => Array.Empty<CaptureDeviceDescriptor>();
    }

    public sealed class CaptureDeviceDescriptor
    {
        // No device is ever found, so no descriptor is ever made.
        private CaptureDeviceDescriptor() { }

        public DeviceTypes DeviceType { get; }
        public object? Identity { get; }
        public string Name { get; } = string.Empty;
        public VideoCharacteristics[] Characteristics { get; } = Array.Empty<VideoCharacteristics>();

        public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, TranscodeFormats transcodeFormat,
            bool isScattering, int maxQueuingFrames, PixelBufferArrivedDelegate pixelBufferArrived)
            => throw new NotSupportedException("No camera can be opened: FlashCap is a stand-in on this machine.");
    }

    public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

    public sealed class CaptureDevice : IAsyncDisposable
    {
        // No device is ever opened, so none is ever made.
        private CaptureDevice() { }

        public Task StartAsync() => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    public sealed class PixelBufferScope
    {
        // No frame ever arrives, so no scope is ever made.
        private PixelBufferScope() { }

        public PixelBuffer? Buffer { get; }

        public void ReleaseNow() { }
    }

    public sealed class PixelBuffer
    {
        private PixelBuffer() { }

        public ArraySegment<byte> ReferImage() => ArraySegment<byte>.Empty;
    }

    /// <summary>One capture mode a device offers: pixel format, size and frame rate.</summary>
    public sealed class VideoCharacteristics
    {
        public VideoCharacteristics(PixelFormats pixelFormat, int width, int height, Fraction framesPerSecond)
        {
            PixelFormat = pixelFormat;
            Width = width;
            Height = height;
            FramesPerSecond = framesPerSecond;
        }

        public PixelFormats PixelFormat { get; }
        public int Width { get; }
        public int Height { get; }
        public Fraction FramesPerSecond { get; }
    }

    /// <summary>A rate as numerator / denominator (e.g. 30000 / 1001 for 29.97), read as a double by a cast.</summary>
    public readonly struct Fraction
    {
        private readonly int _numerator;
        private readonly int _denominator;

        public Fraction(int numerator, int denominator)
        {
            _numerator = numerator;
            _denominator = denominator;
        }

        public static explicit operator double(Fraction fraction) => (double)fraction._numerator / fraction._denominator;
    }

    public enum PixelFormats
    {
        JPEG,
    }

    public enum DeviceTypes
    {
        DirectShow,
    }

    public enum TranscodeFormats
    {
        Auto,
    }
}
