using Splay.Renderer.Decoders.Video;
using Splay.Renderer.Sources.Pixel;

namespace Splay.Renderer.Tests;

/// <summary>
/// Data/grey-steps.mp4: 32x24, 10 frames at 10 fps, frame N a grey of luma N × 25, made with
/// ffmpeg -f lavfi -i color=c=black:s=32x24:r=10:d=1 -vf geq=lum='N*25':cb=128:cr=128
/// -c:v mpeg4 -g 1 -q:v 2 -pix_fmt yuv420p grey-steps.mp4; Data/grey-steps.m4v: the same frames as a
/// raw stream that reports no duration, made with ffmpeg -i grey-steps.mp4 -c copy -bsf:v dump_extra -f m4v grey-steps.m4v
/// </summary>
[Collection("engine")]
public sealed class VideoTests(EngineFixture fixture)
{
    private static readonly string GreySteps = Path.Combine(AppContext.BaseDirectory, "Data", "grey-steps.mp4");

    private static byte Grey(VideoSource video)
    {
        var frame = video.GetCurrentFrame();
        Assert.Equal(32 * 24 * 4, frame.Pixels.Length);
        return frame.Pixels[0];
    }

    /// <summary>Plays on in small steps, giving the decoder thread time to keep up.</summary>
    private static void Play(VideoSource video, double seconds)
    {
        for (var t = 0.0; t < seconds - 1e-9; t += 0.05)
        {
            video.Update(0.05);
            Thread.Sleep(10);
        }
    }

    private static byte SettledGrey(VideoSource video, Func<byte, bool> until)
    {
        for (var i = 0; i < 200 && !until(Grey(video)); i++)
        {
            Thread.Sleep(10);
            video.Update(0);
        }
        return Grey(video);
    }

    [Fact]
    public void VideoFramesAdvanceLoopAndStopAtTheEnd()
    {
        using var video = new VideoSource { Id = "video", Name = "video", FilePath = GreySteps, Loop = true };
        var announced = 0;
        video.OnFirstFrameReady += () => announced++;
        video.Initialize();
        Assert.Equal(1, announced);
        Assert.Equal((32, 24, 1.0, 10.0), (video.Width, video.Height, video.DurationSeconds, video.FramesPerSecond));

        var start = Grey(video);
        Play(video, 0.45);
        var middle = SettledGrey(video, g => g > start + 80);
        Play(video, 0.4);
        SettledGrey(video, g => g > middle + 80);

        // Past the end, a looping video starts over.
        Play(video, 0.3);
        Assert.True(video.CurrentTimeSeconds < 0.5);
        SettledGrey(video, g => g < start + 30);

        video.Loop = false;
        Play(video, 1.2);
        Assert.False(video.IsPlaying);
        Assert.Equal(1.0, video.CurrentTimeSeconds);
        var last = Grey(video);
        Assert.True(last > middle, $"last frame {last}, middle {middle}");
        Play(video, 0.5);
        Assert.Equal(last, Grey(video));
    }

    [Fact]
    public async Task VideoIsACanvasSourceAndItsDecoderDescribesIt()
    {
        using (var decoder = VideoDecoderFactory.Create())
        {
            decoder.Initialize(GreySteps);
            var info = decoder.GetVideoInfo();
            Assert.Equal((32, 24, 1.0, 10.0, "mpeg4"), (info.Width, info.Height, info.DurationSeconds, info.FramesPerSecond, info.Codec));
        }

        var video = new VideoSource { Id = "canvas-video", Name = "canvas-video", FilePath = GreySteps, Loop = true };
        var (_, capture) = await fixture.AddCanvasAsync("video", video);
        var first = await capture.NextFrameAsync();
        Assert.Equal((32, 32 * 24 * 4), (capture.Width, first.Length));
        var later = first;
        for (var i = 0; i < 100 && later[0] <= first[0] + 50; i++)
            later = await capture.NextFrameAsync(0);
        Assert.True(later[0] > first[0] + 50);

        using var missing = new VideoSource { Id = "missing", Name = "missing", FilePath = GreySteps + ".none" };
        Assert.Throws<InvalidOperationException>(missing.Initialize);
    }

    [Fact]
    public void AStreamWithoutADurationStillDecodes()
    {
        using var decoder = VideoDecoderFactory.Create();
        decoder.Initialize(Path.ChangeExtension(GreySteps, ".m4v"));
        Assert.Equal(0.0, decoder.GetVideoInfo().DurationSeconds);
        Assert.Equal(32 * 24 * 4, decoder.DecodeFrame(0.5).Pixels.Length);
    }
}
