/*
 * Tests drive a canvas's composition API and check the outcome on preview frames. The first test
 * covers setting layers, how they mix (Override, opacity, Additive, Mask), a spot, animated
 * effects, the Cycle colour mode and a Shader layer that hosts a scene. The second test keyframes
 * red from 0 to 1 over two seconds and steps the transport through pause, seek, stop and play.
 * FrameAsync waits for a frame that matches, so each check tolerates frames that were still
 * rendering from the previous change.
 */
using System.Net;

namespace Splay.Renderer.Tests;

[Collection("service")]
public sealed class CompositionServiceTests(ServiceFixture service)
{
    /// <summary>
    /// Channel values run from 0 to 1 and come out as 0 to 255 on the preview; mix defaults to
    /// Override and opacity defaults to 1.
    /// </summary>
    private static object Wash(double r, double g, double b, string mix = "Override", double opacity = 1) => new
    {
        type = "Wash",
        mix,
        opacity,
        properties = new { red = new { value = r }, green = new { value = g }, blue = new { value = b } },
    };

    /// <summary>
    /// Frames are packed RGB, three bytes per pixel, and every pixel must match exactly.
    /// </summary>
    private static bool All(byte[] frame, int r, int g, int b) =>
        Enumerable.Range(0, frame.Length / 3).All(p => frame[p * 3] == r && frame[p * 3 + 1] == g && frame[p * 3 + 2] == b);

    [Fact]
    public async Task LayersMixAndShowOnThePreview()
    {
        using var preview = await service.CanvasWithPreviewAsync("layers");
        // Patching before any composition has been set gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PatchAsync("/api/canvas/layers/composition", new { loop = false })).StatusCode);

        var set = await service.PostAsync("/api/canvas/layers/composition", new { definition = new { duration = 4, effects = new[] { Wash(1, 0, 0) } } });
        Assert.Equal(1, (await ServiceFixture.JsonAsync(set)).GetProperty("effectCount").GetInt32());
        await preview.FrameAsync(frame => All(frame, 255, 0, 0));
        // A scene type that can't be rendered leaves the composition in place.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/layers/scene", new { sceneType = "VideoScene" })).StatusCode);

        // The bottom layer mixes over black with its opacity.
        (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { Wash(1, 0, 0, opacity: 0.5) } })).EnsureSuccessStatusCode();
        // Half-opacity red over black is 127.5 of 255, so a rounding either way (127 or 128) is
        // accepted.
        await preview.FrameAsync(frame => Math.Abs(preview.At(frame, 3, 3).R - 128) <= 1 && preview.At(frame, 3, 3).G == 0);

        (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { Wash(1, 0, 0), Wash(0, 0, 1, "Additive") } })).EnsureSuccessStatusCode();
        // Blue added over full red gives (255, 0, 255) on every pixel.
        await preview.FrameAsync(frame => All(frame, 255, 0, 255));

        (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { Wash(1, 0, 0), Wash(0, 1, 0, "Mask") } })).EnsureSuccessStatusCode();
        // Red masked by a green wash comes out all black.
        await preview.FrameAsync(frame => All(frame, 0, 0, 0));

        // A round spot in the middle lights the centre and leaves the corners black.
        var spot = new { type = "Spot", properties = new { size = new { value = 0.2 } } };
        (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { spot } })).EnsureSuccessStatusCode();
        await preview.FrameAsync(frame => preview.At(frame, 8, 4) == (255, 255, 255) && preview.At(frame, 0, 0) == (0, 0, 0));

        // These effects are given only a type, so the check asks only that some frame lights
        // something.
        foreach (var type in new[] { "Chase", "Sparkle", "Strobe" })
        {
            (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { new { type } } })).EnsureSuccessStatusCode();
            await preview.FrameAsync(frame => frame.Any(b => b != 0));
        }

        // The palette colour mode lights each effect that has it.
        foreach (var type in new[] { "Wash", "Chase", "Spot", "Strobe" })
        {
            (await service.PatchAsync("/api/canvas/layers/composition", new { effects = Array.Empty<object>() })).EnsureSuccessStatusCode();
            await preview.FrameAsync(frame => All(frame, 0, 0, 0));
            (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { new { type, colorMode = "Cycle" } } })).EnsureSuccessStatusCode();
            await preview.FrameAsync(frame => preview.At(frame, 8, 4) != (0, 0, 0));
        }

        // A Shader layer hosts a scene: plasma is neither black nor one flat colour.
        var shader = new { type = "Shader", sceneType = "Plasma" };
        (await service.PatchAsync("/api/canvas/layers/composition", new { effects = new[] { shader } })).EnsureSuccessStatusCode();
        // More than 8 distinct byte values rules out a frame of one flat colour.
        await preview.FrameAsync(frame => frame.Any(b => b != 0) && frame.Distinct().Count() > 8);
    }

    [Fact]
    public async Task TransportDrivesKeyframedTime()
    {
        using var preview = await service.CanvasWithPreviewAsync("transport");
        // Transport actions before any composition has been set give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/transport/composition/transport", new { action = "play" })).StatusCode);

        // Red ramps from 0 at t=0 to 1 at t=2; blue is never set, and the stop check below expects
        // it to render as 0.
        var rampRed = new
        {
            type = "Wash",
            properties = new
            {
                red = new { value = 0, keyframes = new[] { new { time = 0, value = 0 }, new { time = 2, value = 1 } } },
                green = new { value = 0 },
            },
        };
        (await service.PostAsync("/api/canvas/transport/composition", new { definition = new { duration = 2, loop = false, effects = new[] { rampRed } } }))
            .EnsureSuccessStatusCode();

        async Task<(bool Playing, double Time)> Transport(string action, double? time = null)
        {
            var answer = await ServiceFixture.JsonAsync(await service.PostAsync("/api/canvas/transport/composition/transport", new { action, time }));
            return (answer.GetProperty("playing").GetBoolean(), answer.GetProperty("time").GetDouble());
        }

        Assert.False((await Transport("pause")).Playing);
        // Seeking to 1 s, halfway along the ramp, gives red ≈ 0.5 × 255 ≈ 128 while the
        // composition stays paused.
        Assert.Equal((false, 1.0), await Transport("seek", 1));
        await preview.FrameAsync(frame => Math.Abs(preview.At(frame, 3, 3).R - 128) <= 1);

        // Stop pauses and rewinds to 0, where the red keyframe is 0, so the frame is all black.
        Assert.Equal((false, 0.0), await Transport("stop"));
        await preview.FrameAsync(frame => All(frame, 0, 0, 0));

        Assert.True((await Transport("play")).Playing);
        // With loop off and a two-second duration, red rises past 20 once playback moves beyond
        // roughly 0.16 s.
        await preview.FrameAsync(frame => preview.At(frame, 3, 3).R > 20);

        // An action that isn't known gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/transport/composition/transport", new { action = "rewind" })).StatusCode);
    }
}
