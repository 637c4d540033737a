/*
 * Runs HTTP and websocket tests against the single service process shared by the "service"
 * collection, so each test uses its own canvas ids. They cover health, the scene catalogue, canvas
 * create and delete validation, scene selection with parameter patches seen through the preview
 * stream, and pixel-map uploads.
 */
using System.Net;
using System.Net.WebSockets;

namespace Splay.Renderer.Tests;

[Collection("service")]
public sealed class ServiceTests(ServiceFixture service)
{
    [Fact]
    public async Task HealthReportsTheRunningEngine()
    {
        var health = await ServiceFixture.JsonAsync(await service.Http.GetAsync("/api/health"));
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.True(health.GetProperty("engineRunning").GetBoolean());
        // GetProperty throws when the key is missing, so engineError must be present and set to
        // JSON null.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, health.GetProperty("engineError").ValueKind);
    }

    [Fact]
    public async Task ScenesListsEveryShaderSceneWithItsOwnParameters()
    {
        var scenes = (await ServiceFixture.JsonAsync(await service.Http.GetAsync("/api/scenes"))).EnumerateArray().ToList();
        // The catalogue must hold exactly 30 entries and must not list VideoScene.
        Assert.Equal(30, scenes.Count);
        Assert.DoesNotContain(scenes, s => s.GetProperty("id").GetString() == "VideoScene");

        var plasma = scenes.Single(s => s.GetProperty("id").GetString() == "Plasma");
        // Assert.Equal compares sequences in order, so the parameter order itself is checked.
        Assert.Equal(["Speed", "Zoom", "Complexity", "Specular", "ColorRed", "ColorGreen", "ColorBlue"],
            plasma.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        // Index 3 is Specular in the list above, and it offers two labelled options.
        Assert.Equal(["Off", "On"], plasma.GetProperty("parameters")[3].GetProperty("options").EnumerateArray().Select(o => o.GetString()));
        Assert.False(plasma.GetProperty("phaseLoopable").GetBoolean());
        // Pie's mode labels follow its value bands of 64: Restart, Continuous, Inverse, Bounce.
        Assert.Equal(["Restart", "Continuous", "Inverse", "Bounce"], scenes.Single(s => s.GetProperty("id").GetString() == "Pie")
            .GetProperty("parameters")[0].GetProperty("options").EnumerateArray().Select(o => o.GetString()));
        // Plasma reports phaseLoopable false and Lines reports true, so the flag is set per scene.
        Assert.True(scenes.Single(s => s.GetProperty("id").GetString() == "Lines").GetProperty("phaseLoopable").GetBoolean());
    }

    [Fact]
    public async Task CanvasesAreCreatedCheckedAndDeleted()
    {
        // The first post returns Created. Repeating the same id gives Conflict.
        Assert.Equal(HttpStatusCode.Created, (await service.PostAsync("/api/canvas", new { id = "lifecycle", width = 8, height = 8, fps = 30 })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await service.PostAsync("/api/canvas", new { id = "lifecycle", width = 8, height = 8, fps = 30 })).StatusCode);
        // A blank id, a zero width and fps 121 are each refused with 400, while posts elsewhere
        // with fps 30 and 60 succeed.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas", new { id = " ", width = 8, height = 8, fps = 30 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas", new { id = "size", width = 0, height = 8, fps = 30 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas", new { id = "fps", width = 8, height = 8, fps = 121 })).StatusCode);

        // The first delete succeeds. The second gets 404 because the canvas is already gone.
        Assert.Equal(HttpStatusCode.OK, (await service.Http.DeleteAsync("/api/canvas/lifecycle")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.DeleteAsync("/api/canvas/lifecycle")).StatusCode);
    }

    [Fact]
    public async Task SceneShowsOnThePreviewAnimatesAndTakesParameters()
    {
        using var preview = await service.CanvasWithPreviewAsync("scene");
        // Patching parameters before any scene is set is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PatchAsync("/api/canvas/scene/parameters", new Dictionary<string, byte> { ["Speed"] = 10 })).StatusCode);
        // An unknown scene type is refused, and so is VideoScene, which the catalogue also leaves
        // out.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/scene/scene", new { sceneType = "NoSuchScene" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/scene/scene", new { sceneType = "VideoScene" })).StatusCode);

        (await service.PostAsync("/api/canvas/scene/scene", new { sceneType = "plasma" })).EnsureSuccessStatusCode();
        // The test first waits for a non-black frame. A later frame that differs from it shows the
        // scene is animating.
        var first = await preview.FrameAsync(frame => frame.Any(b => b != 0));
        await preview.FrameAsync(frame => !frame.SequenceEqual(first));

        var patched = await service.PatchAsync("/api/canvas/scene/parameters", new Dictionary<string, byte> { ["ColorRed"] = 0, ["ColorGreen"] = 0, ["Specular"] = 0 });
        // The patch response echoes the scene's parameter values.
        Assert.Equal(0, (await ServiceFixture.JsonAsync(patched)).GetProperty("parameters").GetProperty("ColorRed").GetInt32());
        // Only the blue channel stays.
        await preview.FrameAsync(frame => Enumerable.Range(0, frame.Length / 3)
            .All(p => frame[p * 3] == 0 && frame[p * 3 + 1] == 0) && frame.Any(b => b != 0));
    }

    [Fact]
    public async Task PreviewRefusesPlainHttpAndUnknownCanvases()
    {
        // A plain GET without a websocket upgrade is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync("/api/canvas/scene/preview")).StatusCode);
        using var ws = new ClientWebSocket();
        // For a canvas that does not exist, the handshake fails, and the exception message carries
        // the 404 status.
        var refused = await Assert.ThrowsAsync<WebSocketException>(() =>
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{service.ServicePort}/api/canvas/none/preview"), CancellationToken.None));
        Assert.Contains("404", refused.Message);
    }

    [Fact]
    public async Task PixelMapAnswersItsPointCount()
    {
        (await service.PostAsync("/api/canvas", new { id = "map", width = 8, height = 8, fps = 30 })).EnsureSuccessStatusCode();
        // Two identical points still count as two pixels.
        var point = new { x = 0.5, y = 0.5, universe = 0, address = 1, channelsPerPixel = 3, pixelOrder = "RGB" };
        var answer = await ServiceFixture.JsonAsync(await service.PostAsync("/api/canvas/map/pixel-map", new { points = new[] { point, point } }));
        Assert.Equal(2, answer.GetProperty("pixelCount").GetInt32());
        // An empty point list is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/map/pixel-map", new { points = Array.Empty<object>() })).StatusCode);
    }
}
