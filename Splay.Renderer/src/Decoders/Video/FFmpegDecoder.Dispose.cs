/*
 * Releases the decoder's native state under the write lock: scaler, frames, packet, codec context
 * and format context in turn, then the pixel buffer goes back to its pool.
 */
using FFmpeg.AutoGen;

namespace Splay.Renderer.Decoders.Video;

public sealed unsafe partial class FFmpegDecoder
{
    /// <summary>
    /// Frees every native object that was set. The write side of the dispose lock waits for a
    /// DecodeFrame in progress, so native state is never freed under it.
    /// </summary>
    public void Dispose()
    {
        // A second call returns here without taking the lock.
        if (_disposed)
            return;
        _disposed = true;

        _disposeLock.EnterWriteLock();
        try
        {
            if (_swsContext != null)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
                _swsContextInitialized = false;
            }

            // The free functions take the address of a pointer and null what it points to; copying
            // each field into a local gives them that address, and the fields are cleared
            // afterward.
            var frame = _frame;
            if (frame != null) ffmpeg.av_frame_free(&frame);
            var frameSw = _frameSw;
            if (frameSw != null) ffmpeg.av_frame_free(&frameSw);
            var frameRgba = _frameRgba;
            if (frameRgba != null) ffmpeg.av_frame_free(&frameRgba);
            _frame = _frameSw = _frameRgba = null;

            var packet = _packet;
            if (packet != null) ffmpeg.av_packet_free(&packet);
            _packet = null;

            var codecContext = _codecContext;
            if (codecContext != null) ffmpeg.avcodec_free_context(&codecContext);
            _codecContext = null;

            var formatContext = _formatContext;
            if (formatContext != null) ffmpeg.avformat_close_input(&formatContext);
            _formatContext = null;

            // Nulling after the return keeps the buffer from going back to the pool twice.
            if (_pixelBuffer != null)
            {
                _bufferPool.Return(_pixelBuffer);
                _pixelBuffer = null;
            }
        }
        finally
        {
            _disposeLock.ExitWriteLock();
        }
    }
}
