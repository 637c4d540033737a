using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Core;
using Splay.Renderer.Models;

namespace Splay.Renderer.Tests;

/// <summary>
/// Test output: reads each rendered canvas frame back as RGBA, rows bottom first, as GL lays them.
/// </summary>
public sealed class GlCapture : IOutputTarget
{
    private readonly object _lock = new();
    private byte[]? _rgba;
    private int _frames;

    public string Id { get; init; } = "capture";
    public OutputType Type => OutputType.Preview;
    public bool IsActive => true;
    public bool IsVisible => false;
    public int Priority => 0;
    public int RequestedWidth { get; init; } = 64;
    public int RequestedHeight { get; init; } = 64;
    public int Width { get; private set; }

    public void Initialize() { }

    public unsafe void ConsumeGlFbo(IGLContext gl, uint fboHandle, int width, int height)
    {
        var pixels = new byte[width * height * 4];
        gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, fboHandle);
        fixed (byte* p = pixels)
            gl.ReadPixels(0, 0, (uint)width, (uint)height, Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, p);
        Store(pixels, width);
    }

    public void ConsumePixels(PixelFrame frame) => Store(frame.Pixels.ToArray(), frame.Width);

    private void Store(byte[] pixels, int width)
    {
        lock (_lock)
        {
            _rgba = pixels;
            Width = width;
            _frames++;
        }
    }

    /// <summary>
    /// Waits for a frame rendered after this call and returns it; awaits between polls, so the
    /// wait never holds the render thread that completed an engine task.
    /// </summary>
    public async Task<byte[]> NextFrameAsync(int skip = 2)
    {
        int start;
        lock (_lock) start = _frames;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            lock (_lock)
                if (_frames > start + skip && _rgba != null)
                    return _rgba;
            await Task.Delay(5);
        }
        throw new TimeoutException("No frame rendered");
    }

    public void Dispose() { }
}

/// <summary>One running engine (one GL context) for the whole test run.</summary>
public sealed class EngineFixture : IDisposable
{
    public CanvasRenderEngine Engine { get; } = new();

    public EngineFixture()
    {
        Engine.Initialize();
        Engine.Start();
    }

    public async Task<(CanvasRenderState Canvas, GlCapture Capture)> AddCanvasAsync(string id, IContentSource source, int width = 64, int height = 64)
    {
        var canvas = await Engine.AddCanvasAsync(id, id, new RenderConfiguration { Width = width, Height = height });
        var capture = new GlCapture { RequestedWidth = width, RequestedHeight = height };
        canvas.AddOutput(capture);
        await Engine.QueueSourceChangeAsync(canvas, source);
        return (canvas, capture);
    }

    public void Dispose() => Engine.Dispose();
}

[CollectionDefinition("engine")]
public sealed class EngineCollection : ICollectionFixture<EngineFixture>;
