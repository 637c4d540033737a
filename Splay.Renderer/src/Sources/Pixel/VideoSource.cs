using Splay.Renderer.Abstractions;
using System.Threading.Channels;
using Splay.Renderer.Decoders.Video;
using Splay.Renderer.Models;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Sources.Pixel;

/// <summary>
/// Content source that decodes and plays video files
/// </summary>
public sealed class VideoSource : IPixelContentSource
{
    private readonly Channel<IContentSource> _stateChangedChannel = Channel.CreateUnbounded<IContentSource>();
    
    // Decoded frame data
    private byte[] _currentFramePixels = Array.Empty<byte>();
    private int _currentFrameWidth;
    private int _currentFrameHeight;
    private PixelFormat _currentFrameFormat;
    private double _currentTimeSeconds;
    private bool _disposed;
    private bool _firstFrameReady;
    private AsyncVideoDecoder? _decoder;

    public required string Id { get; init; }
    public required string Name { get; init; }
    public SourceType Type => SourceType.Video;
    public PipelineType PipelineType => PipelineType.Pixel;
    public ChannelReader<IContentSource> StateChanged => _stateChangedChannel.Reader;

    /// <summary>
    /// Path to video file
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Whether to loop the video when it ends
    /// </summary>
    public bool Loop { get; set; }

    /// <summary>
    /// Whether the video is currently playing
    /// </summary>
    public bool IsPlaying { get; set; } = true;

    /// <summary>
    /// Playback speed multiplier (1.0 = normal speed)
    /// </summary>
    public double PlaybackSpeed { get; set; } = 1.0;

    /// <summary>
    /// Current playback time in seconds (from start)
    /// </summary>
    public double CurrentTimeSeconds
    {
        get => _currentTimeSeconds;
        private set => _currentTimeSeconds = value;
    }

    /// <summary>
    /// Total duration in seconds (available after initialization)
    /// </summary>
    public double DurationSeconds { get; private set; }

    /// <summary>
    /// Video width (available after initialization)
    /// </summary>
    public int Width { get; private set; }

    /// <summary>
    /// Video height (available after initialization)
    /// </summary>
    public int Height { get; private set; }

    /// <summary>
    /// Frame rate (available after initialization)
    /// </summary>
    public double FramesPerSecond { get; private set; }

    /// <summary>
    /// Whether the first frame has been decoded
    /// </summary>
    public bool FirstFrameReady => _firstFrameReady;

    /// <summary>
    /// Fired when the first frame is decoded
    /// </summary>
    public event Action? OnFirstFrameReady;

    /// <summary>
    /// Opens the video file and prepares for playback
    /// </summary>
    public void Initialize()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(VideoSource));

        // The platform's decoder, prefetching on a thread of its own; Initialize decodes the
        // first frame.
        var decoder = new AsyncVideoDecoder(VideoDecoderFactory.Create());
        try
        {
            decoder.Initialize(FilePath);
        }
        catch
        {
            decoder.Dispose();
            throw;
        }

        _decoder = decoder;
        var info = decoder.VideoInfo!;
        Width = info.Width;
        Height = info.Height;
        DurationSeconds = info.DurationSeconds;
        FramesPerSecond = info.FramesPerSecond;
        decoder.Start();

        if (CopyDueFrame() && !_firstFrameReady)
        {
            _firstFrameReady = true;
            OnFirstFrameReady?.Invoke();
        }
    }

    /// <summary>
    /// Makes the newest frame due at the current time the current frame.
    /// </summary>
    private bool CopyDueFrame()
    {
        byte[]? buffer = _currentFramePixels;
        if (_decoder is null || !_decoder.CopyLatestFrame(ref buffer, out var width, out var height, out var format, CurrentTimeSeconds))
            return false;

        _currentFramePixels = buffer!;
        _currentFrameWidth = width;
        _currentFrameHeight = height;
        _currentFrameFormat = format;
        return true;
    }

    /// <summary>
    /// Updates playback time and decodes the next frame if needed
    /// </summary>
    public void Update(double deltaTime)
    {
        // Time only advances once a first frame exists, so a paused or never-started video keeps
        // its position.
        if (_disposed || !_firstFrameReady || !IsPlaying)
            return;

        // Update playback time
        CurrentTimeSeconds += deltaTime * PlaybackSpeed;

        // Handle end of video
        if (CurrentTimeSeconds >= DurationSeconds)
        {
            // Looping resets to zero rather than carrying the overshoot, so a 0.03 s overrun past
            // the end restarts at exactly 0.
            if (Loop)
            {
                CurrentTimeSeconds = 0;
                _decoder?.Seek(0);
            }
            else
            {
                // Pinning to DurationSeconds keeps the position at the end, which Play relies on
                // to detect a finished video and rewind.
                CurrentTimeSeconds = DurationSeconds;
                IsPlaying = false;
                return;
            }
        }

        // The decoder follows the playback time; the newest due frame becomes current.
        _decoder?.AdvanceTime(CurrentTimeSeconds);
        CopyDueFrame();

        // Signal that we need a new frame
        _stateChangedChannel.Writer.TryWrite(this);
    }

    /// <summary>
    /// Returns the currently decoded frame (pixel data)
    /// Returns empty frame if decoding hasn't started yet
    /// </summary>
    public PixelFrame GetCurrentFrame()
    {
        // An empty array means no frame has been decoded yet, and callers receive a default
        // PixelFrame instead of zero-sized pixel data.
        if (_currentFramePixels.Length == 0)
            return default;

        return new PixelFrame
        {
            Pixels = _currentFramePixels.AsSpan(0, PixelFormatUtils.GetBufferSize(_currentFrameWidth, _currentFrameHeight, _currentFrameFormat)),
            Width = _currentFrameWidth,
            Height = _currentFrameHeight,
            Format = _currentFrameFormat
        };
    }

    /// <summary>
    /// Seeks to a specific time in the video
    /// </summary>
    public void Seek(double timeSeconds)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(VideoSource));

        // Clamping keeps the position inside [0, DurationSeconds]; before initialization the
        // duration is 0, so any seek lands on 0.
        timeSeconds = Math.Clamp(timeSeconds, 0, DurationSeconds);
        CurrentTimeSeconds = timeSeconds;
        _decoder?.Seek(timeSeconds);

        // Signal that we need to decode a frame at this position
        _stateChangedChannel.Writer.TryWrite(this);
    }

    /// <summary>
    /// Starts or resumes playback
    /// </summary>
    public void Play()
    {
        // Playing a finished video restarts from the beginning instead of immediately stopping
        // again at the end check in Update.
        if (CurrentTimeSeconds >= DurationSeconds)
            Seek(0);
        
        IsPlaying = true;
    }

    /// <summary>
    /// Pauses playback
    /// </summary>
    public void Pause()
    {
        IsPlaying = false;
    }

    /// <summary>
    /// Stops playback and returns to the start
    /// </summary>
    public void Stop()
    {
        IsPlaying = false;
        // IsPlaying is cleared first, so the seek to zero leaves the source paused at the start.
        Seek(0);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before the channel completes so that a concurrent Update returns early
        // instead of writing to a closed channel.
        _disposed = true;
        _decoder?.Dispose();
        _decoder = null;
        _currentFramePixels = Array.Empty<byte>();
        _stateChangedChannel.Writer.Complete();
    }
}
