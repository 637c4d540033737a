/*
 * Wraps an IVideoDecoder so that a dedicated background thread decodes frames ahead of a playback
 * clock, while the consumer pulls whichever frame is due at that clock. Initialize decodes frame
 * zero on the calling thread. Start launches the loop. AdvanceTime and Seek move the target time
 * and wake the loop. CopyLatestFrame drops overdue frames and copies the newest due one into a
 * caller buffer. State is split between two locks: _queueLock guards the frame queue and the last
 * shown frame, and _timeLock guards the target and seek times. A seek generation counter lets a
 * decode that began before a seek throw away its result instead of queueing a frame from the old
 * position.
 */
using System.Buffers;

namespace Splay.Renderer.Decoders.Video;

public sealed class AsyncVideoDecoder : IDisposable
{
    /// <summary>
    /// Upper limit on waiting frames; once the queue holds this many, ShouldDecodeMore stops
    /// further decoding.
    /// </summary>
    private const int MaxQueueSize = 6;
    /// <summary>
    /// Decoding continues until the newest queued frame is at least this far past the target time,
    /// which at 30 fps is about four or five frames.
    /// </summary>
    private const double TargetBufferAheadSeconds = 0.15;
    /// <summary>
    /// When the target time runs more than this many seconds ahead of the newest decoded frame, the
    /// loop seeks instead of decoding forward one frame at a time.
    /// </summary>
    private const double SeekThreshold = 0.3;
    /// <summary>
    /// Longest time a loop pass waits for a signal, so decoding keeps moving even when no caller
    /// wakes the loop.
    /// </summary>
    private const int DecodeLoopWaitMs = 2;
    private readonly IVideoDecoder _decoder;
    private readonly Thread _decodeThread;
    private readonly AutoResetEvent _decodeSignal = new(false);
    private readonly List<Models.DecodedFrame> _frameQueue = [];
    private readonly Lock _queueLock = new();
    private readonly object _timeLock = new();
    private volatile bool _isRunning;
    private volatile bool _disposed;
    /// <summary>
    /// Incremented by each Seek. Frames are tagged with the value read before decoding and are
    /// discarded if it has changed by the time they would be queued.
    /// </summary>
    private volatile int _seekGeneration;
    private volatile bool _isPaused;
    private volatile bool _needsSeek;
    private volatile bool _reachedEndOfFile;
    private double _targetTime;
    private double _seekTargetTime;
    /// <summary>
    /// Media time of the next frame to request. It moves forward one frame duration per decode
    /// attempt and is reset by a seek.
    /// </summary>
    private double _nextDecodeTime;
    /// <summary>
    /// Frame currently on screen, held outside the queue so it can be copied again when no newer
    /// frame is due; this class disposes it when it is replaced.
    /// </summary>
    private Models.DecodedFrame? _lastDisplayedFrame;
    private int _framesDecoded;
    private int _framesDropped;
    private int _queueUnderruns;
    /// <summary>
    /// Null until Initialize sets it, and while it is null DecodeNextFrame does nothing.
    /// </summary>
    public Models.VideoInfo? VideoInfo { get; private set; }
    public bool HasFrame
    {
        get
        {
            lock (_queueLock)
            {
                return _frameQueue.Count > 0 || _lastDisplayedFrame != null;
            }
        }
    }
    public int QueueDepth
    {
        get
        {
            lock (_queueLock)
            {
                return _frameQueue.Count;
            }
        }
    }
    /// <summary>
    /// Counts CopyLatestFrame calls that found no queued frame due, whether they reused the last
    /// shown frame or returned nothing.
    /// </summary>
    public int QueueUnderruns => _queueUnderruns;
    public AsyncVideoDecoder(IVideoDecoder decoder)
    {
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
        // The thread is only created here; Start runs it, and as a background thread it does not
        // keep the process alive.
        _decodeThread = new Thread(DecodeLoop)
        {
            Name = "VideoDecoder",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
    }
    /// <summary>
    /// Opens the file and decodes time zero synchronously, so a picture exists before Start. Each
    /// _disposed check stops the sequence if Dispose ran meanwhile.
    /// </summary>
    public void Initialize(string filePath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _decoder.Initialize(filePath);
        if (_disposed)
        {
            return;
        }
        VideoInfo = _decoder.GetVideoInfo();
        if (_disposed)
        {
            return;
        }
        Abstractions.PixelFrame firstFrame;
        try
        {
            firstFrame = _decoder.DecodeFrame(0);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        if (_disposed)
        {
            return;
        }
        // A zero-size or empty frame is not queued, and _nextDecodeTime then stays at 0, so the
        // loop requests time zero again.
        if (firstFrame.Width > 0 && firstFrame.Height > 0 && !firstFrame.Pixels.IsEmpty)
        {
            lock (_queueLock)
            {
                if (_disposed)
                {
                    return;
                }
                var decodedFrame = Models.DecodedFrame.FromPixelFrame(firstFrame, 0, _seekGeneration);
                _frameQueue.Add(decodedFrame);
            }
            // Next request is one frame after zero, for example 1/25 = 0.04 s for a 25 fps stream.
            _nextDecodeTime = GetFrameDuration();
            _framesDecoded = 1;
        }
    }
    public void Start()
    {
        if (_disposed)
        {
            return;
        }
        // Guards against a second Thread.Start on the same thread, which would throw.
        if (_isRunning)
        {
            return;
        }
        _isRunning = true;
        _decodeThread.Start();
    }
    public void Stop()
    {
        // Clearing the flag before signalling lets the woken loop see it and exit without waiting
        // out its timeout.
        _isRunning = false;
        _decodeSignal.Set();
    }
    public void Pause()
    {
        _isPaused = true;
    }
    public void Resume()
    {
        _isPaused = false;
        // Clearing end-of-file makes the loop try decoding again instead of idling.
        _reachedEndOfFile = false;
        _decodeSignal.Set();
    }
    public void AdvanceTime(double newTime)
    {
        lock (_timeLock)
        {
            _targetTime = newTime;
        }
        // Waking the loop makes it react at once to the new time, by decoding further ahead or
        // seeking.
        _decodeSignal.Set();
    }
    public void Seek(double timeSeconds)
    {
        if (_disposed)
        {
            return;
        }
        // The generation is bumped before the times change, so a decode already running on the
        // loop sees a new generation and drops its frame.
        Interlocked.Increment(ref _seekGeneration);
        lock (_timeLock)
        {
            _seekTargetTime = timeSeconds;
            // The actual decoder seek happens later, on the decode thread, in PerformSeek.
            _needsSeek = true;
            _targetTime = timeSeconds;
        }
        _reachedEndOfFile = false;
        _decodeSignal.Set();
    }
    /// <summary>
    /// Selects the last queued frame at or before targetTime, disposes every earlier one as
    /// dropped, and copies the selected frame's pixels into destBuffer. Example: with a queue of
    /// 0.00, 0.04 and 0.08 and a target of 0.05, it shows 0.04, drops 0.00 and keeps 0.08. When
    /// nothing is due it recopies the last shown frame, and with neither it returns false with zero
    /// size.
    /// </summary>
    public bool CopyLatestFrame(ref byte[]? destBuffer, out int width, out int height, out Models.PixelFormat format, double targetTime)
    {
        lock (_queueLock)
        {
            Models.DecodedFrame? frameToDisplay = null;
            int removeIndex = -1;
            // The queue is in presentation order, so the scan stops at the first frame that lies
            // in the future.
            for (int i = 0; i < _frameQueue.Count; i++)
            {
                var frame = _frameQueue[i];
                // The 1 ms allowance absorbs floating-point error when the frame time and the
                // target are meant to be equal.
                if (frame.PresentationTime <= targetTime + 0.001)
                {
                    frameToDisplay = frame;
                    removeIndex = i;
                }
                else
                {
                    break;
                }
            }
            // Only frames before the chosen one are disposed here; the chosen frame moves to index
            // 0 and is taken out after the copy.
            if (removeIndex > 0)
            {
                for (int i = 0; i < removeIndex; i++)
                {
                    _frameQueue[i].Dispose();
                    _framesDropped++;
                }
                _frameQueue.RemoveRange(0, removeIndex);
            }
            var frameToCopy = frameToDisplay ?? _lastDisplayedFrame;
            if (frameToCopy == null)
            {
                _queueUnderruns++;
                width = 0;
                height = 0;
                format = Models.PixelFormat.RGBA;
                return false;
            }
            // Reusing the previous frame still counts as an underrun, as does returning nothing.
            if (frameToDisplay == null && _lastDisplayedFrame != null)
            {
                _queueUnderruns++;
            }
            width = frameToCopy.Width;
            height = frameToCopy.Height;
            format = frameToCopy.Format;
            var totalBytes = frameToCopy.TotalBytes;
            // The caller's buffer is reused and only replaced when too small, so it may be longer
            // than the frame's TotalBytes.
            if (destBuffer == null || destBuffer.Length < totalBytes)
            {
                destBuffer = new byte[totalBytes];
            }
            Buffer.BlockCopy(frameToCopy.Pixels, 0, destBuffer, 0, totalBytes);
            if (frameToDisplay != null && frameToDisplay != _lastDisplayedFrame)
            {
                // After the RemoveRange above the chosen frame sits at index 0. It is removed from
                // the queue without disposal because it becomes _lastDisplayedFrame.
                if (_frameQueue.Count > 0 && _frameQueue[0] == frameToDisplay)
                {
                    _frameQueue.RemoveAt(0);
                }
                _lastDisplayedFrame?.Dispose();
                _lastDisplayedFrame = frameToDisplay;
            }
            return true;
        }
    }
    /// <summary>
    /// Same as the overload above, with the target taken from the current playback clock.
    /// </summary>
    public bool CopyLatestFrame(ref byte[]? destBuffer, out int width, out int height, out Models.PixelFormat format)
    {
        double targetTime;
        lock (_timeLock)
        {
            targetTime = _targetTime;
        }
        return CopyLatestFrame(ref destBuffer, out width, out height, out format, targetTime);
    }
    /// <summary>
    /// Each pass waits up to 2 ms for a signal and then, in order, handles a pending Seek, a gap
    /// larger than SeekThreshold, end of file, and finally decodes one frame if the buffer is
    /// short. ObjectDisposedException ends the loop; any other exception is swallowed so the next
    /// pass continues.
    /// </summary>
    private void DecodeLoop()
    {
        while (_isRunning)
        {
            try
            {
                _decodeSignal.WaitOne(DecodeLoopWaitMs);
                if (!_isRunning)
                {
                    break;
                }
                if (_isPaused)
                {
                    _decodeSignal.WaitOne(50);
                    continue;
                }
                bool needsSeek;
                double seekTo;
                lock (_timeLock)
                {
                    // Reading and clearing the flag together under the lock means a Seek that
                    // arrives after this point stays pending for the next pass.
                    needsSeek = _needsSeek;
                    seekTo = _seekTargetTime;
                    if (needsSeek)
                    {
                        _needsSeek = false;
                    }
                }
                if (needsSeek)
                {
                    PerformSeek(seekTo);
                    continue;
                }
                double targetTime;
                lock (_timeLock)
                {
                    targetTime = _targetTime;
                }
                var latestQueuedTime = GetLatestQueuedTime();
                // Example: with the clock at 5.0 s and the newest frame at 4.5 s, the gap of 0.5
                // exceeds 0.3, so the loop seeks to 5.0. A value of -1 means nothing has been
                // decoded yet and skips this check.
                if (latestQueuedTime >= 0 && targetTime - latestQueuedTime > SeekThreshold)
                {
                    PerformSeek(targetTime);
                    continue;
                }
                if (_reachedEndOfFile)
                {
                    _decodeSignal.WaitOne(50);
                    continue;
                }
                if (ShouldDecodeMore(targetTime))
                {
                    DecodeNextFrame();
                }
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception)
            {
            }
        }
    }
    /// <summary>
    /// Returns false when the queue is full, true when it is empty, and otherwise true while the
    /// newest frame is less than 0.15 s past the target. Example: target 2.00 and newest frame 2.10
    /// give 0.10, so decoding continues.
    /// </summary>
    private bool ShouldDecodeMore(double targetTime)
    {
        lock (_queueLock)
        {
            if (_frameQueue.Count >= MaxQueueSize)
            {
                return false;
            }
            if (_frameQueue.Count == 0)
            {
                return true;
            }
            var lastFrameTime = _frameQueue[^1].PresentationTime;
            return lastFrameTime - targetTime < TargetBufferAheadSeconds;
        }
    }
    private double GetLatestQueuedTime()
    {
        lock (_queueLock)
        {
            if (_frameQueue.Count > 0)
            {
                return _frameQueue[^1].PresentationTime;
            }
            if (_lastDisplayedFrame != null)
            {
                return _lastDisplayedFrame.PresentationTime;
            }
            // -1 marks that no frame has been queued or shown.
            return -1;
        }
    }
    /// <summary>
    /// Requests the frame at _nextDecodeTime and steps that time forward one frame, also after an
    /// empty result, so a spot that cannot be decoded is passed over. At or past the duration it
    /// flags end of file instead.
    /// </summary>
    private void DecodeNextFrame()
    {
        if (VideoInfo == null)
        {
            return;
        }
        var seekGen = _seekGeneration;
        var decodeTime = _nextDecodeTime;
        if (decodeTime >= VideoInfo.DurationSeconds)
        {
            _reachedEndOfFile = true;
            return;
        }
        try
        {
            var pixelFrame = _decoder.DecodeFrame(decodeTime);
            if (pixelFrame.Width == 0 || pixelFrame.Height == 0 || pixelFrame.Pixels.IsEmpty)
            {
                _nextDecodeTime += GetFrameDuration();
                return;
            }
            var frame = Models.DecodedFrame.FromPixelFrame(pixelFrame, decodeTime, seekGen);
            lock (_queueLock)
            {
                // A Seek ran during the decode, so this frame belongs to the old position. It is
                // disposed, and _nextDecodeTime is left for the pending PerformSeek to reset.
                if (seekGen != _seekGeneration)
                {
                    frame.Dispose();
                    return;
                }
                _frameQueue.Add(frame);
                _framesDecoded++;
            }
            _nextDecodeTime += GetFrameDuration();
        }
        catch (ObjectDisposedException)
        {
        }
    }
    /// <summary>
    /// Empties the queue, seeks the decoder and queues the frame decoded at the seek time, tagged
    /// with the generation read on entry. _lastDisplayedFrame is kept, so CopyLatestFrame still has
    /// something to show.
    /// </summary>
    private void PerformSeek(double seekTime)
    {
        var seekGen = _seekGeneration;
        lock (_queueLock)
        {
            foreach (var frame in _frameQueue)
            {
                frame.Dispose();
            }
            _frameQueue.Clear();
        }
        try
        {
            _decoder.Seek(seekTime);
            var pixelFrame = _decoder.DecodeFrame(seekTime);
            if (pixelFrame.Width > 0 && pixelFrame.Height > 0 && !pixelFrame.Pixels.IsEmpty)
            {
                var frame = Models.DecodedFrame.FromPixelFrame(pixelFrame, seekTime, seekGen);
                lock (_queueLock)
                {
                    if (seekGen == _seekGeneration)
                    {
                        _frameQueue.Add(frame);
                        _framesDecoded++;
                    }
                    else
                    {
                        frame.Dispose();
                    }
                }
            }
            // Example: a seek to 10.0 s at 30 fps sets the next request to about 10.033 s.
            _nextDecodeTime = seekTime + GetFrameDuration();
            _reachedEndOfFile = false;
        }
        catch (ObjectDisposedException)
        {
        }
    }
    private double GetFrameDuration()
    {
        // Falls back to 30 fps when no info exists or the reported rate is not positive.
        return VideoInfo != null && VideoInfo.FramesPerSecond > 0
            ? 1.0 / VideoInfo.FramesPerSecond
            : 1.0 / 30.0;
    }
    /// <summary>
    /// Signals the loop to stop and waits up to one second for it to exit. It then frees the queued
    /// frames, the last shown frame, the wrapped decoder and the signal; later calls return at
    /// once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _isRunning = false;
        _decodeSignal.Set();
        if (_decodeThread.IsAlive)
        {
            _decodeThread.Join(1000);
        }
        lock (_queueLock)
        {
            foreach (var frame in _frameQueue)
            {
                frame.Dispose();
            }
            _frameQueue.Clear();
            _lastDisplayedFrame?.Dispose();
            _lastDisplayedFrame = null;
        }
        _decoder.Dispose();
        _decodeSignal.Dispose();
    }
}
