// Stand-in for the NDI wrapper (NewTek.NDIlib, NewTek.NDI). NDI sends video over the network to
// receivers; here no network is used. A sender counts one receiver, paces its sends at the
// frame's rate, and keeps a copy of the last frame sent under its name, so a test or a try can
// look at what a receiver would get.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace NewTek
{
    public static class NDIlib
    {
        public enum frame_format_type_e
        {
            frame_format_type_progressive = 1,
            frame_format_type_interleaved = 0,
            frame_format_type_field_0 = 2,
            frame_format_type_field_1 = 3
        }
    }
}

namespace NewTek.NDI
{
    public sealed class VideoFrame : IDisposable
    {
        public VideoFrame(int width, int height, float aspectRatio, int frameRateNumerator, int frameRateDenominator, NDIlib.frame_format_type_e format)
        {
            Width = width;
            Height = height;
            Stride = width * 4;
            FrameRateNumerator = frameRateNumerator;
            FrameRateDenominator = frameRateDenominator;
            BufferPtr = Marshal.AllocHGlobal(Stride * height);
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>Bytes a row: four a pixel, BGRA.</summary>
        public int Stride { get; }

        public int FrameRateNumerator { get; }

        public int FrameRateDenominator { get; }

        public IntPtr BufferPtr { get; private set; }

        public void Dispose()
        {
            Marshal.FreeHGlobal(BufferPtr);
            BufferPtr = IntPtr.Zero;
        }
    }

    /// <summary>A copy of a sent frame: BGRA rows of Stride bytes.</summary>
    public sealed record SentFrame(int Width, int Height, int Stride, byte[] Pixels, long Number);

    public sealed class Sender : IDisposable
    {
        private static readonly ConcurrentDictionary<string, SentFrame> _lastFrames = new();
        private readonly bool _clockVideo;
        private long _sent;

        public Sender(string sourceName, bool clockVideo = true, bool clockAudio = false, string[]? groups = null, string? failoverName = null)
        {
            Name = sourceName;
            _clockVideo = clockVideo;
        }

        public string Name { get; }

        public static SentFrame? LastFrame(string sourceName) => _lastFrames.TryGetValue(sourceName, out var frame) ? frame : null;

        public int GetConnections(int waitMs) => 1;

        public void Send(VideoFrame frame)
        {
            var pixels = new byte[frame.Stride * frame.Height];
            Marshal.Copy(frame.BufferPtr, pixels, 0, pixels.Length);
            _lastFrames[Name] = new SentFrame(frame.Width, frame.Height, frame.Stride, pixels, ++_sent);
            if (_clockVideo)
                Thread.Sleep(1000 * frame.FrameRateDenominator / frame.FrameRateNumerator);
        }

        public void Dispose()
        {
        }
    }
}
