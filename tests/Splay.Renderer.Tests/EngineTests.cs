/*
 * Drives the shared canvas render engine through shader scenes and compares RGBA frames read back
 * by a GlCapture before and after a change to parameters, time, phase or canvas size. Every test
 * in the "engine" collection shares one engine and GL context, so each canvas gets its own id.
 * Frames come back in RGBA order, so the red channel sits at every index divisible by 4 and alpha
 * at every index where i % 4 == 3. NextFrameAsync waits for frames stored after its call, so a
 * change made before it shows in the frame it returns.
 */
using Splay.Renderer.Core;
using Splay.Renderer.Models;
using Splay.Renderer.Sources.Gl.Scenes;

namespace Splay.Renderer.Tests;

[Collection("engine")]
public sealed class EngineTests(EngineFixture fixture)
{
    [Fact]
    public async Task SceneRendersIntoCanvasAndParametersChangeIt()
    {
        var scene = new PlasmaScene { Id = "plasma", Name = "Plasma" };
        var (_, capture) = await fixture.AddCanvasAsync("scene", scene);

        var first = await capture.NextFrameAsync();
        // Some byte must be neither 0 nor 255, so a blank frame fails this check and so does one
        // with only fully saturated bytes.
        Assert.Contains(first, b => b != 0 && b != 255);

        // Specular is zeroed along with red and green before the test asserts that red is zero
        // across the whole frame.
        scene.ApplyParameters(new Dictionary<string, byte> { ["ColorRed"] = 0, ["ColorGreen"] = 0, ["Specular"] = 0 });
        var tinted = await capture.NextFrameAsync();
        Assert.NotEqual(first, tinted);
        // Stepping by 4 from index 0 visits only the red byte of each pixel.
        for (var i = 0; i < tinted.Length; i += 4)
            Assert.Equal(0, tinted[i]);
    }

    /// <summary>A scene on a paused canvas: it renders every frame, but its time stands still.</summary>
    private async Task<GlCapture> PausedAsync(BaseShaderScene scene)
    {
        // A 32x32 canvas keeps readback small, and the "paused-" prefix keeps the id apart from
        // the other canvases on the shared engine.
        var (canvas, capture) = await fixture.AddCanvasAsync("paused-" + scene.Id, scene, 32, 32);
        canvas.SetPlaybackMode(PlaybackMode.ManualPause);
        // This waits for frames rendered after the mode change, so the returned capture already
        // reflects the paused state.
        await capture.NextFrameAsync();
        return capture;
    }

    [Fact]
    public async Task SpeedPacesTimeWithoutMovingAPausedScene()
    {
        BaseShaderScene[] scenes =
        [
            new PlasmaScene { Id = "plasma-speed", Name = "Plasma" },
            new AurorasScene { Id = "auroras-speed", Name = "Auroras" },
            new ParticlesPartyScene { Id = "particles-speed", Name = "Particles" },
        ];
        foreach (var scene in scenes)
        {
            var capture = await PausedAsync(scene);
            // Time is pinned at a known non-zero value. While paused, a new Speed must leave the
            // next frame identical, byte for byte.
            scene.ElapsedTime = 5;
            var before = await capture.NextFrameAsync();
            scene.ApplyParameters(new Dictionary<string, byte> { ["Speed"] = 200 });
            Assert.Equal(before, await capture.NextFrameAsync());
        }
    }

    [Fact]
    public async Task PhaseLoopsEndWhereTheyStartAndTheWaveLeavesFully()
    {
        BaseShaderScene[] looping =
        [
            new RainfallScene { Id = "rainfall-loop", Name = "Rainfall" },
            new RotatingSpokesScene { Id = "spokes-loop", Name = "Spokes" },
        ];
        foreach (var scene in looping)
        {
            var capture = await PausedAsync(scene);
            // The second argument stays 1 while the phase goes from 0 to 1. A looping scene must
            // then draw almost the same frame at both ends.
            scene.UpdateWithPhase(0, 1);
            var start = await capture.NextFrameAsync();
            scene.UpdateWithPhase(1, 1);
            var end = await capture.NextFrameAsync();
            // Zip pairs the bytes at the same index, and the ±2 tolerance allows for rounding in
            // the shader.
            Assert.All(start.Zip(end), p => Assert.InRange(p.First - p.Second, -2, 2));
        }

        // Left to right, just before the wrap, the band and its back fade are off the right edge.
        var wave = new WaveScene { Id = "wave-exit", Name = "Wave" };
        var waveCapture = await PausedAsync(wave);
        wave.UpdateWithPhase(0.999f, 1);
        var frame = await waveCapture.NextFrameAsync();
        // Skipping index % 4 == 3 ignores alpha, so every colour byte must be near black.
        Assert.All(frame.Where((_, i) => i % 4 != 3), b => Assert.InRange(b, 0, 2));
    }

    [Fact]
    public async Task ResizesApplyInTheOrderTheyWereAsked()
    {
        // This canvas is created directly on the engine, without a capture, because only its
        // configuration is checked.
        var canvas = await fixture.Engine.AddCanvasAsync("resize", "resize", new RenderConfiguration { Width = 16, Height = 16 });
        // Both resizes are started before either is awaited. A final 16x16 size shows the later
        // request was applied last, while 32x32 would mean the two ran out of order.
        var larger = fixture.Engine.ResizeCanvasAsync(canvas, new RenderConfiguration { Width = 32, Height = 32 });
        var back = fixture.Engine.ResizeCanvasAsync(canvas, new RenderConfiguration { Width = 16, Height = 16 });
        await Task.WhenAll(larger, back);
        Assert.Equal((16, 16), (canvas.Configuration.Width, canvas.Configuration.Height));
        // Removing the canvas stops the shared engine from rendering it for the rest of the run.
        await fixture.Engine.RemoveCanvasAsync(canvas);
    }
}
