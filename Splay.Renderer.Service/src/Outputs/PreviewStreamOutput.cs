using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Service;

/// <summary>
/// Streams a canvas to WebSocket subscribers: each rendered frame goes to every subscriber as one
/// binary message of raw RGB24, width × height × 3 bytes, rows top first.
/// </summary>
/// <remarks>
/// The render thread only copies the frame out (nothing while no one subscribes or a bake runs);
/// conversion and sending run on a task of their own, which takes the newest frame and drops
/// older ones, so a slow subscriber never holds up rendering. No GL object is kept, so Dispose
/// may run on any thread.
/// </remarks>
public sealed class PreviewStreamOutput : IOutputTarget
{
    private readonly record struct Frame(byte[] Pixels, int Width, int Height, PixelFormat Format, bool BottomFirst);

    private readonly ConcurrentDictionary<int, WebSocket> _subscribers = new();
    private readonly Channel<Frame> _frames;
    private readonly CancellationTokenSource _cts = new();
    private int _nextSubscriberId;
    private volatile bool _disposed;

    public PreviewStreamOutput()
    {
        _frames = Channel.CreateBounded<Frame>(
            new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true },
            dropped => ArrayPool<byte>.Shared.Return(dropped.Pixels));
        _ = Task.Run(SendLoopAsync);
    }

    public required string Id { get; init; }
    public OutputType Type => OutputType.Preview;
    public bool IsActive => !_disposed;
    public bool IsVisible => true;
    public int Priority => 0;
    public int RequestedWidth { get; init; }
    public int RequestedHeight { get; init; }

    /// <summary>While set, no frame is read back or sent.</summary>
    public bool SuspendDuringBake { get; set; }

    private bool Idle => _disposed || SuspendDuringBake || _subscribers.IsEmpty;

    public void Initialize()
    {
    }

    public int AddSubscriber(WebSocket socket)
    {
        var id = Interlocked.Increment(ref _nextSubscriberId);
        _subscribers[id] = socket;
        return id;
    }

    public void RemoveSubscriber(int id) => _subscribers.TryRemove(id, out _);

    public unsafe void ConsumeGlFbo(IGLContext gl, uint fboHandle, int width, int height)
    {
        if (Idle)
            return;

        var pixels = ArrayPool<byte>.Shared.Rent(width * height * 4);
        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.ReadFramebuffer, fboHandle);
        fixed (byte* p = pixels)
            gl.ReadPixels(0, 0, (uint)width, (uint)height, Silk.NET.OpenGL.PixelFormat.Rgba, Silk.NET.OpenGL.PixelType.UnsignedByte, p);
        Publish(new Frame(pixels, width, height, PixelFormat.RGBA, BottomFirst: true));
    }

    public void ConsumePixels(PixelFrame frame)
    {
        if (Idle || frame.Pixels.IsEmpty)
            return;

        var pixels = ArrayPool<byte>.Shared.Rent(frame.Pixels.Length);
        frame.Pixels.CopyTo(pixels);
        Publish(new Frame(pixels, frame.Width, frame.Height, frame.Format, BottomFirst: false));
    }

    private void Publish(Frame frame)
    {
        if (!_frames.Writer.TryWrite(frame))
            ArrayPool<byte>.Shared.Return(frame.Pixels);
    }

    private async Task SendLoopAsync()
    {
        byte[] rgb = [];
        try
        {
            await foreach (var frame in _frames.Reader.ReadAllAsync(_cts.Token))
            {
                var length = frame.Width * frame.Height * 3;
                if (rgb.Length != length)
                    rgb = new byte[length];
                ToRgb24TopFirst(frame, rgb);
                ArrayPool<byte>.Shared.Return(frame.Pixels);

                foreach (var (id, socket) in _subscribers)
                {
                    try
                    {
                        await socket.SendAsync(rgb, WebSocketMessageType.Binary, true, _cts.Token);
                    }
                    catch (Exception) when (!_cts.IsCancellationRequested)
                    {
                        // A subscriber that can no longer be written to is dropped.
                        RemoveSubscriber(id);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void ToRgb24TopFirst(Frame frame, byte[] rgb)
    {
        var bytesPerPixel = PixelFormatUtils.GetBytesPerPixel(frame.Format);
        var bgr = frame.Format is PixelFormat.BGRA or PixelFormat.BGR;
        var o = 0;
        for (var row = 0; row < frame.Height; row++)
        {
            var sourceRow = frame.BottomFirst ? frame.Height - 1 - row : row;
            var s = sourceRow * frame.Width * bytesPerPixel;
            for (var x = 0; x < frame.Width; x++, s += bytesPerPixel)
            {
                rgb[o++] = frame.Pixels[bgr ? s + 2 : s];
                rgb[o++] = frame.Pixels[s + 1];
                rgb[o++] = frame.Pixels[bgr ? s : s + 2];
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _subscribers.Clear();
        _frames.Writer.TryComplete();
        _cts.Cancel();
    }
}
