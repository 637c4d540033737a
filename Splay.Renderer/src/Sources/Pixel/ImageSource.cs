using System.Threading.Channels;
using StbImageSharp;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;
using System.Buffers;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Sources.Pixel;

/// <summary>
/// Content source that loads and displays static images
/// Supports PNG, JPG, BMP, GIF (first frame only)
/// </summary>
public sealed class ImageSource : IPixelContentSource
{
    /// <summary>
    /// Unbounded, so TryWrite never fails while open; every load queues one notification until a
    /// reader drains it.
    /// </summary>
    private readonly Channel<IContentSource> _stateChangedChannel = Channel.CreateUnbounded<IContentSource>();
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    private byte[]? _pixelBuffer;
    private bool _disposed;

    public required string Id { get; init; }
    public required string Name { get; init; }
    public SourceType Type => SourceType.Image;
    public PipelineType PipelineType => PipelineType.Pixel;

    /// <summary>
    /// Path to image file
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Image width (available after initialization)
    /// </summary>
    public int Width { get; private set; }

    /// <summary>
    /// Image height (available after initialization)
    /// </summary>
    public int Height { get; private set; }

    /// <summary>
    /// Pixel format
    /// </summary>
    public PixelFormat Format { get; private set; }

    public ChannelReader<IContentSource> StateChanged => _stateChangedChannel.Reader;

    /// <summary>
    /// Loads the image file into memory as RGBA8888
    /// </summary>
    public void Initialize()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ImageSource));

        if (!File.Exists(FilePath))
            throw new FileNotFoundException($"Image file not found: {FilePath}", FilePath);

        // Load image using StbImageSharp
        using var stream = File.OpenRead(FilePath);
        var image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
        
        if (image.Data == null)
            throw new InvalidDataException($"Failed to decode image: {FilePath}");

        Width = image.Width;
        Height = image.Height;
        Format = PixelFormat.RGBA;

        // Rent buffer from pool and copy image data
        int requiredSize = Width * Height * RendererConstants.BytesPerPixelRgba;
        // ArrayPool may hand back a larger array than requested, so readers must slice to
        // Width*Height*4 rather than use the array length.
        _pixelBuffer = _bufferPool.Rent(requiredSize);
        // StbImageSharp returns exactly four bytes per pixel for RedGreenBlueAlpha, so Data.Length
        // equals requiredSize; e.g. 1920x1080 gives 8,294,400 bytes.
        Array.Copy(image.Data, _pixelBuffer, image.Data.Length);
        
        // Signals consumers only after the buffer and dimensions are set, so a reader reacting to
        // it sees a complete frame.
        _stateChangedChannel.Writer.TryWrite(this);
    }

    /// <summary>
    /// Images don't change over time, so update does nothing
    /// </summary>
    public void Update(double deltaTime)
    {
        // Static content - no per-frame updates needed
    }

    /// <summary>
    /// Returns the loaded image pixel data
    /// </summary>
    public PixelFrame GetCurrentFrame()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ImageSource));

        if (_pixelBuffer == null)
            throw new InvalidOperationException("Image not initialized");

        // Slicing is required because the rented array can be longer than the image; for a 100x50
        // image the span is 20,000 bytes.
        int requiredSize = Width * Height * RendererConstants.BytesPerPixelRgba;
        return new PixelFrame
        {
            Pixels = new ReadOnlySpan<byte>(_pixelBuffer, 0, requiredSize),
            Width = Width,
            Height = Height,
            Format = Format
        };
    }

    /// <summary>
    /// Reloads the image from disk (useful if file was updated)
    /// </summary>
    public void Reload()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ImageSource));

        if (_pixelBuffer != null)
        {
            // The buffer goes back to the shared pool before reloading so a second Initialize does
            // not leave the old rental unreturned.
            _bufferPool.Return(_pixelBuffer);
            _pixelBuffer = null;
        }

        // If decoding throws here, _pixelBuffer stays null and GetCurrentFrame reports "not
        // initialized" until a successful reload.
        Initialize();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        if (_pixelBuffer != null)
        {
            _bufferPool.Return(_pixelBuffer);
            _pixelBuffer = null;
        }

        // Completing the writer ends StateChanged for readers; it runs before _disposed is set,
        // and the early return above keeps a second Dispose from completing twice.
        _stateChangedChannel.Writer.Complete();
        _disposed = true;
    }
}
