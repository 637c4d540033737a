/*
 * Checks how the engine's merge stage combines LED colours sampled from several canvases. Each
 * canvas shows a solid wash composition and carries a LedMappingOutput with a list of points. A
 * point listed on both canvases is merged according to its own LedBlendMode. Results are read from
 * MergeEngine snapshots, where a point is found by IndexOf in the snapshot's point list.
 */
using Splay.Renderer.Composition;
using Splay.Renderer.Composition.Models;
using Splay.Renderer.Core;
using Splay.Renderer.Models;
using Splay.Renderer.Outputs;

namespace Splay.Renderer.Tests;

[Collection("engine")]
public sealed class LedMergeTests(EngineFixture fixture)
{
    /// <summary>
    /// Builds a one-effect wash whose channels are given as 0..255 and passed as 0..1 floats. For
    /// example, 200 becomes 200 / 255f ≈ 0.784.
    /// </summary>
    private static CompositionSource Wash(string id, int r, int g, int b)
    {
        var wash = new CompositionSource { Id = id, Name = id };
        wash.ApplyDefinition(new CompositionDefinition
        {
            Effects =
            [
                new EffectDefinition
                {
                    Type = EffectType.Wash,
                    Properties = new()
                    {
                        ["red"] = new PropertyValue { Value = r / 255f },
                        ["green"] = new PropertyValue { Value = g / 255f },
                        ["blue"] = new PropertyValue { Value = b / 255f },
                    },
                },
            ],
        });
        return wash;
    }

    private async Task<LedMappingOutput> LedCanvasAsync(string id, CompositionSource source, LedPoint[] points)
    {
        var canvas = await fixture.Engine.AddCanvasAsync(id, id, new RenderConfiguration { Width = 32, Height = 32 });
        var output = new LedMappingOutput { Id = id };
        // Points are set before the output joins the canvas and before the source is queued.
        output.UpdateLedPoints(points);
        canvas.AddOutput(output);
        await fixture.Engine.QueueSourceChangeAsync(canvas, source);
        return output;
    }

    /// <summary>
    /// The point's merged colour once it meets the condition; awaits between polls, so the wait
    /// never holds the render thread that completed an engine task.
    /// </summary>
    private async Task<(byte, byte, byte)> MergedAsync(LedPoint point, Func<(byte, byte, byte), bool> until)
    {
        // This polls for up to 20 seconds. If the condition never holds, it returns the last
        // colour seen, so the following Assert.Equal reports the actual value and no timeout is
        // thrown.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        (byte, byte, byte) colour = default;
        while (DateTime.UtcNow < deadline)
        {
            var snapshot = fixture.Engine.MergeEngine.GetOutputSnapshot();
            // The index stays -1 while the snapshot has no data or does not yet list the point.
            var index = snapshot.HasData ? snapshot.LedPoints.ToList().IndexOf(point) : -1;
            if (index >= 0)
            {
                // The fourth component is ignored, and only RGB is compared.
                var (r, g, b, _) = snapshot.GetColor(index);
                // Assigning inside the test keeps the latest colour for the fallback return.
                if (until(colour = (r, g, b)))
                    return colour;
            }
            await Task.Delay(10);
        }
        return colour;
    }

    [Fact]
    public async Task SampledColoursMergePerPointMode()
    {
        // Every point defaults to the canvas centre, so the blend mode is the only difference
        // between them.
        LedPoint P(LedBlendMode mode, double x = 0.5, double y = 0.5) => new() { X = x, Y = y, MergeMode = mode };
        var htp = P(LedBlendMode.HTP);
        var ltp = P(LedBlendMode.LTP);
        var average = P(LedBlendMode.Average);
        var additive = P(LedBlendMode.Additive);
        // This point sits only on led-a, so the merge must pass a's wash through unchanged.
        var onlyFirst = P(LedBlendMode.HTP, 0.1, 0.9);

        // Wash a is (200,100,0) and wash b is (100,200,50). HTP takes the per-channel maximum
        // (200,200,50) and Average gives (150,150,25). Additive saturates 300 to 255 for
        // (255,255,50). LTP ends up with b's colour.
        var first = await LedCanvasAsync("led-a", Wash("a", 200, 100, 0), [htp, ltp, average, additive, onlyFirst]);
        await LedCanvasAsync("led-b", Wash("b", 100, 200, 50), [htp, ltp, average, additive]);

        Assert.Equal((200, 200, 50), await MergedAsync(htp, c => c == (200, 200, 50)));
        Assert.Equal((100, 200, 50), await MergedAsync(ltp, c => c == (100, 200, 50)));
        Assert.Equal((150, 150, 25), await MergedAsync(average, c => c == (150, 150, 25)));
        Assert.Equal((255, 255, 50), await MergedAsync(additive, c => c == (255, 255, 50)));
        Assert.Equal((200, 100, 0), await MergedAsync(onlyFirst, c => c == (200, 100, 0)));
        // The last point in led-a's list is onlyFirst. Its own sampled fields must hold the wash
        // colour as well.
        var sampled = first.GetLedPoints()[^1];
        Assert.Equal((200, 100, 0), (sampled.SampledR, sampled.SampledG, sampled.SampledB));

        // A new set of as many points rebuilds the merge layout: the new point gets its colour.
        var replacement = P(LedBlendMode.LTP, 0.9, 0.1);
        // The list keeps five points, but the last one is a new point at another position.
        first.UpdateLedPoints([htp, ltp, average, additive, replacement]);
        Assert.Equal((200, 100, 0), await MergedAsync(replacement, c => c == (200, 100, 0)));
    }
}
