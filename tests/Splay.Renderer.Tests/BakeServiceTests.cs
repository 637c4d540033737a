/*
 * Tests the renderer's bake endpoints over HTTP through the shared ServiceFixture. One test sets a
 * composition and a pixel map on a 32×32 canvas, bakes one second at 30 fps into a temporary file
 * through splay-core, and checks that every baked frame holds each mapped point's preview colour
 * at its DMX address in its pixel order. Another test checks that bad requests are refused, that a
 * second bake on a busy canvas conflicts, and that deleting the canvas removes the output file.
 * The third starts a second service whose splay-core port has no listener and expects the bake to
 * end in error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace Splay.Renderer.Tests;

[Collection("service")]
public sealed class BakeServiceTests(ServiceFixture service)
{
    /// <summary>
    /// x and y are fractions of the canvas size, since the first test reads the preview pixel at
    /// (x*32, y*32); address is 1-based within its 512-byte universe, as the offset arithmetic
    /// subtracts 1.
    /// </summary>
    private static object Point(double x, double y, int universe, int address, string order) =>
        new { x, y, universe, address, channelsPerPixel = 3, pixelOrder = order };

    private static async Task<string> WaitForBakeAsync(HttpClient http, string canvas, Action<double>? running = null)
    {
        // Polls at most 400 times with 25 ms pauses, roughly ten seconds plus request time, then
        // throws; progress is reported only while the state is still "running".
        for (var i = 0; i < 400; i++)
        {
            var status = await ServiceFixture.JsonAsync(await http.GetAsync($"/api/canvas/{canvas}/bake/status"));
            var state = status.GetProperty("state").GetString()!;
            if (state != "running")
                return state;
            running?.Invoke(status.GetProperty("progress").GetDouble());
            await Task.Delay(25);
        }
        throw new TimeoutException("Bake still running");
    }

    [Fact]
    public async Task BakeStreamsEachLedColourIntoTheDmxFile()
    {
        using var preview = await service.CanvasWithPreviewAsync("bake", 32, 32);
        // A blue-leaning wash with a spot at (0.25, 0.25), so the point under the spot and the
        // points on the wash should see different colours.
        var composition = new
        {
            duration = 4,
            effects = new object[]
            {
                new { type = "Wash", properties = new { red = new { value = 0 }, green = new { value = 0.25 }, blue = new { value = 1 } } },
                new { type = "Spot", properties = new { posX = new { value = 0.25 }, posY = new { value = 0.25 }, size = new { value = 0.15 } } },
            },
        };
        (await service.PostAsync("/api/canvas/bake/composition", new { definition = composition })).EnsureSuccessStatusCode();
        // The last point's address 508 fills bytes 507 to 509 of universe 1, so its three channels
        // stay inside the 512-byte universe.
        var points = new[]
        {
            (X: 0.25, Y: 0.25, Universe: 0, Address: 1, Order: "RGB"),
            (X: 0.25, Y: 0.75, Universe: 0, Address: 4, Order: "GRB"),
            (X: 0.9, Y: 0.1, Universe: 1, Address: 10, Order: "BGR"),
            (X: 0.75, Y: 0.25, Universe: 1, Address: 508, Order: "GRB"),
        };
        (await service.PostAsync("/api/canvas/bake/pixel-map", new { points = points.Select(p => Point(p.X, p.Y, p.Universe, p.Address, p.Order)) }))
            .EnsureSuccessStatusCode();
        // A single preview frame is the reference for all 30 baked frames, so this check holds
        // only while the composition shows the same colours at these points throughout the bake.
        var canvasFrame = await preview.FrameAsync(frame => frame.Any(b => b != 0));

        var output = Path.Combine(Path.GetTempPath(), $"splay-bake-{Guid.NewGuid():N}.dmx");
        // 1000 ms at 30 fps gives 30 frames.
        var started = await service.PostAsync("/api/canvas/bake/bake", new { durationMs = 1000, fps = 30, outputPath = output });
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var progress = new List<double>();
        Assert.Equal("complete", await WaitForBakeAsync(service.Http, "bake", progress.Add));
        Assert.All(progress, p => Assert.InRange(p, 0, 1));

        var file = await File.ReadAllBytesAsync(output);
        File.Delete(output);
        // 30 frames × 2 universes (the highest universe used is 1) × 512 bytes gives 30,720 bytes.
        Assert.Equal(30 * 2 * 512, file.Length);
        var colours = new HashSet<(byte, byte, byte)>();
        for (var frame = 0; frame < 30; frame++)
        {
            foreach (var p in points)
            {
                var (r, g, b) = preview.At(canvasFrame, (int)(p.X * 32), (int)(p.Y * 32));
                // For example, frame 2, universe 1, address 10 gives 2*1024 + 512 + 9 = 2569.
                var offset = frame * 1024 + p.Universe * 512 + p.Address - 1;
                byte[] expected = p.Order switch { "GRB" => [g, r, b], "BGR" => [b, g, r], _ => [r, g, b] };
                Assert.Equal(expected, file[offset..(offset + 3)]);
                colours.Add((r, g, b));
            }
        }
        // Stops a uniform canvas from passing the test, since a uniform canvas would match every
        // point whatever address it was written to.
        Assert.True(colours.Count > 1, "the points should see different colours");
    }

    [Fact]
    public async Task BakeRequestsAreChecked()
    {
        // Ten minutes at 120 fps keeps the bake running until the canvas is deleted; 120 fps is
        // accepted here, while 121 is refused below.
        var bake = new { durationMs = 600_000, fps = 120, outputPath = Path.Combine(Path.GetTempPath(), $"splay-bake-{Guid.NewGuid():N}.dmx") };
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/api/canvas/none/bake/status")).StatusCode);
        (await service.PostAsync("/api/canvas", new { id = "checks", width = 8, height = 8, fps = 30 })).EnsureSuccessStatusCode();
        // Refused because the canvas has no scene yet; after the scene is set, it is still refused
        // until a pixel map exists.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/checks/bake", bake)).StatusCode);
        (await service.PostAsync("/api/canvas/checks/scene", new { sceneType = "Plasma" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/checks/bake", bake)).StatusCode);
        (await service.PostAsync("/api/canvas/checks/pixel-map", new { points = new[] { Point(0.5, 0.5, 0, 1, "RGB") } })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/checks/bake", bake with { durationMs = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.PostAsync("/api/canvas/checks/bake", bake with { fps = 121 })).StatusCode);

        Assert.Equal(HttpStatusCode.Accepted, (await service.PostAsync("/api/canvas/checks/bake", bake)).StatusCode);
        // A second bake while the first is still running on the same canvas gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await service.PostAsync("/api/canvas/checks/bake", bake)).StatusCode);

        // Deleting the canvas cancels its bake, and splay-core drops the file.
        (await service.Http.DeleteAsync("/api/canvas/checks")).EnsureSuccessStatusCode();
        // Removing the file happens after the delete request returns, so this waits up to 100 × 50
        // ms.
        for (var i = 0; i < 100 && File.Exists(bake.outputPath); i++)
            await Task.Delay(50);
        Assert.False(File.Exists(bake.outputPath));
    }

    [Fact]
    public async Task BakeEndsInErrorWithoutSplayCore()
    {
        // Binding to port 0 makes the OS pick a free port; the listener is disposed at once, so
        // nothing listens there afterwards.
        int closedPort;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        // A separate service whose splay-core address uses that closed port.
        using var http = await service.StartServiceAsync(closedPort);
        (await http.PostAsJsonAsync("/api/canvas", new { id = "lonely", width = 8, height = 8, fps = 30 })).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync("/api/canvas/lonely/scene", new { sceneType = "Plasma" })).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync("/api/canvas/lonely/pixel-map", new { points = new[] { Point(0.5, 0.5, 0, 1, "RGB") } })).EnsureSuccessStatusCode();

        // The bake is still accepted, because the failure to reach splay-core shows only later, in
        // the status.
        var started = await http.PostAsJsonAsync("/api/canvas/lonely/bake", new { durationMs = 100, fps = 30, outputPath = "/tmp/never.dmx" });
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        Assert.Equal("error", await WaitForBakeAsync(http, "lonely"));
    }
}
