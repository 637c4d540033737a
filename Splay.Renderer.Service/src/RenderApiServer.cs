/*
 * Runs an HTTP API that keeps canvases in a process-wide concurrent table keyed by caller-supplied
 * IDs and drives a render engine for each one. Initialize sets the static engine and splay-core
 * URL that the handlers read. Creating a canvas registers a render state with a preview output on
 * the engine. Scene and composition handlers then swap the source queued for that state, and the
 * preview WebSocket subscribes clients to its output. A bake claims the canvas and attaches a
 * gather output, and a background task turns each gathered frame into DMX universes and streams it
 * to splay-core until the expected frame count is sent, then restores preview mode.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition;
using Splay.Renderer.Composition.Models;
using Splay.Renderer.Core;
using Splay.Renderer.Models;
using Splay.Renderer.Service.Models;
using Splay.Renderer.Sources.Gl.Scenes;

namespace Splay.Renderer.Service;

/// <summary>
/// All state is static, so every request and every background bake task shares the same canvas
/// table and engine reference.
/// </summary>
public static class RenderApiServer
{
    /// <summary>
    /// TryAdd, TryRemove and TryGetValue make claiming and releasing an ID atomic. Fields inside
    /// each CanvasState are set directly by handlers, and only the bake claim in StartBake takes a
    /// lock on the state.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CanvasState> Canvases = new();
    /// <summary>
    /// Null when the engine did not start. Handlers then still record canvas settings, but they
    /// create no render state, scene or preview output.
    /// </summary>
    private static CanvasRenderEngine? _engine;
    /// <summary>
    /// Only the health endpoint reads this, and it reports the text as-is.
    /// </summary>
    private static string? _engineError;
    private static string? _splayCoreUrl;

    /// <summary>
    ///     State associated with a single canvas.
    /// </summary>
    private sealed class CanvasState
    {
        public required string Id { init; get; }
        public int Width { get; init; }
        public int Height { get; init; }
        public int Fps { get; init; }
        /// <summary>
        /// Null until SetScene parses a type. UpdateParameters refuses to run without it, and
        /// StartBake accepts either this or a composition.
        /// </summary>
        public SceneType? ActiveSceneType { get; set; }
        public string? VideoPath { get; set; }
        /// <summary>
        /// Byte-valued scene parameters. SetScene resets them to the registry defaults and
        /// UpdateParameters merges into them, so keys that are not sent keep their values.
        /// </summary>
        public Dictionary<string, byte> Parameters { get; } = new();
        public PixelMapConfig? PixelMap { get; set; }
        public BakeStatus? BakeStatus { get; set; }
        /// <summary>
        /// Set only when the engine was running at creation. Without it, bakes return 503, the
        /// preview socket returns 503, and no scene is built.
        /// </summary>
        public CanvasRenderState? RenderState { get; set; }
        /// <summary>
        /// When the engine is running, setting a scene disposes any composition, and creating a
        /// composition disposes the scene, so only one of these drives the canvas.
        /// </summary>
        public BaseShaderScene? ActiveScene { get; set; }
        public PreviewStreamOutput? PreviewOutput { get; set; }
        public CompositionSource? CompositionSource { get; set; }
        /// <summary>
        /// Non-null only while a bake task runs; the task's final cleanup clears it.
        /// </summary>
        public BakeGatherOutput? BakeGatherOutput { get; set; }
        /// <summary>
        /// Doubles as the bake-in-progress flag. StartBake claims it under a lock on this state,
        /// RunBakeAsync clears it when done, and DeleteCanvas cancels the bake through it.
        /// </summary>
        public CancellationTokenSource? BakeCts { get; set; }
    }

    private record CreateCanvasRequest(string Id, int Width, int Height, int Fps);

    /// <summary>
    /// SceneType is matched by name against the SceneType enum, ignoring case.
    /// </summary>
    private record SetSceneRequest(string SceneType, string? VideoPath);

    /// <summary>
    ///     Initializes the server with the render engine and splay-core port.
    /// </summary>
    public static void Initialize(CanvasRenderEngine? engine, string? engineError, int splayCorePort)
    {
        _engine = engine;
        _engineError = engineError;
        // No connection is attempted here, so a wrong port only shows up when a bake first calls
        // splay-core.
        _splayCoreUrl = $"http://localhost:{splayCorePort}";
    }

    /// <summary>
    ///     Maps all API endpoints onto the web application.
    /// </summary>
    public static void MapEndpoints(WebApplication app)
    {
        // Health answers even when the engine failed, so callers can read the failure text.
        app.MapGet("/api/health", () => Results.Ok(new
        {
            status = "ok",
            engineRunning = _engine != null,
            engineError = _engineError
        }));

        app.MapGet("/api/scenes", GetScenes);
        app.MapPost("/api/canvas", CreateCanvas);
        // Every canvas route binds {id} to the handler's id parameter.
        app.MapDelete("/api/canvas/{id}", DeleteCanvas);
        app.MapPost("/api/canvas/{id}/scene", SetScene);
        app.MapPatch("/api/canvas/{id}/parameters", UpdateParameters);
        app.MapPost("/api/canvas/{id}/pixel-map", SetPixelMap);
        app.MapPost("/api/canvas/{id}/bake", StartBake);
        app.MapGet("/api/canvas/{id}/bake/status", GetBakeStatus);
        app.MapPost("/api/canvas/{id}/composition", SetComposition);
        app.MapPatch("/api/canvas/{id}/composition", PatchComposition);
        app.MapPost("/api/canvas/{id}/composition/transport", SetTransport);
    }

    // ------------------------------------------------------------------
    //  Route handlers
    // ------------------------------------------------------------------

    private static IResult GetScenes()
    {
        // Returns the registry list unchanged, including each scene's parameter names and defaults
        // that SetScene copies onto a canvas.
        return Results.Ok(SceneRegistry.Scenes);
    }

    private static async Task<IResult> CreateCanvas([FromBody] CreateCanvasRequest request)
    {
        // Checks run in order, and the first one that fails returns 400 before any state is
        // created.
        if (string.IsNullOrWhiteSpace(request.Id))
            return Results.BadRequest(new { error = "Canvas ID is required." });

        if (request.Width <= 0 || request.Height <= 0)
            return Results.BadRequest(new { error = "Width and height must be positive." });

        // This is the same 1 to 120 range that StartBake enforces for bake requests.
        if (request.Fps <= 0 || request.Fps > 120)
            return Results.BadRequest(new { error = "FPS must be between 1 and 120." });

        var canvas = new CanvasState
        {
            Id = request.Id,
            Width = request.Width,
            Height = request.Height,
            Fps = request.Fps
        };

        // TryAdd claims the ID atomically, so two concurrent creates with one ID yield one Created
        // and one Conflict. The state is visible before engine setup finishes, so a request
        // arriving meanwhile finds it without a RenderState.
        if (!Canvases.TryAdd(request.Id, canvas))
            return Results.Conflict(new { error = $"Canvas '{request.Id}' already exists." });

        // Add to the render engine if it's running.
        if (_engine != null)
        {
            var config = new RenderConfiguration
            {
                Width = request.Width,
                Height = request.Height,
                Fps = request.Fps
            };
            // The request ID is passed as both the engine's canvas ID and its name.
            var renderState = await _engine.AddCanvasAsync(request.Id, request.Id, config);

            // Register preview stream output in preview mode (auto-tick allowed).
            renderState.SetPlaybackMode(PlaybackMode.Preview);
            // The preview output matches the canvas size. Its ID prefix keeps it apart from the
            // bake output that StartBake registers on the same state.
            var previewOutput = new PreviewStreamOutput
            {
                Id = $"preview-{request.Id}",
                RequestedWidth = request.Width,
                RequestedHeight = request.Height
            };
            renderState.AddOutput(previewOutput);

            // Stored only on the engine path; otherwise both fields stay null for the canvas's
            // whole life.
            canvas.RenderState = renderState;
            canvas.PreviewOutput = previewOutput;
        }

        // The Location header points at the canvas's own route, which only supports DELETE and the
        // sub-routes.
        return Results.Created($"/api/canvas/{request.Id}", new
        {
            canvas.Id,
            canvas.Width,
            canvas.Height,
            canvas.Fps
        });
    }

    private static async Task<IResult> DeleteCanvas(string id)
    {
        // The canvas is removed first, so new requests get 404 while cleanup runs. A running bake
        // task still holds its own reference to the state.
        if (!Canvases.TryRemove(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        // Cancelling wakes the bake task's ReadAsync or SendAsync through its token. Its finally
        // block then ends the bake and clears BakeCts.
        canvas.BakeCts?.Cancel();

        // Allow the bake task to dispose pooled buffers before removing the state.
        if (canvas.BakeCts != null)
            await Task.Delay(100);

        // Awaited before the disposals below, so the engine lets go of the render state before its
        // outputs and source are disposed.
        if (_engine != null && canvas.RenderState != null)
            await _engine.RemoveCanvasAsync(canvas.RenderState);

        // These disposals run whether or not the engine was running; any of them may be null.
        canvas.PreviewOutput?.Dispose();
        canvas.ActiveScene?.Dispose();
        canvas.CompositionSource?.Dispose();
        return Results.Ok(new { deleted = id });
    }

    private static async Task<IResult> SetScene(
        string id,
        [FromBody] SetSceneRequest request)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        // Any casing of an enum member name matches. Enum.TryParse also accepts numeric strings,
        // which then find no registry entry below.
        if (!Enum.TryParse<SceneType>(request.SceneType, ignoreCase: true, out var sceneType))
            return Results.BadRequest(new { error = $"Unknown scene type: '{request.SceneType}'." });

        // The type and defaults are recorded before the render scene is built, so a 400 for an
        // unrenderable type still leaves them stored.
        canvas.ActiveSceneType = sceneType;
        canvas.VideoPath = request.VideoPath;
        canvas.Parameters.Clear();

        // Defaults are looked up by enum name. With no registry entry, Parameters stays empty
        // after the Clear.
        var sceneInfo = SceneRegistry.Scenes.FirstOrDefault(s => s.Id == sceneType.ToString());

        if (sceneInfo != null)
            foreach (var p in sceneInfo.Parameters)
                canvas.Parameters[p.Name] = p.DefaultValue;

        // Create the actual scene and add it to the render engine.
        if (_engine != null && canvas.RenderState != null)
        {
            // The new scene is made first, so a type that can't be rendered leaves the old one.
            var scene = SceneRegistry.CreateScene(sceneType, id);
            if (scene == null)
                return Results.BadRequest(new { error = $"Scene type '{request.SceneType}' is not available for rendering." });

            // Dispose any previous scene.
            canvas.ActiveScene?.Dispose();
            // Switching to a scene also discards any composition, so the composition and transport
            // handlers return 400 afterwards until a new one is set.
            canvas.CompositionSource?.Dispose();
            canvas.CompositionSource = null;

            canvas.ActiveScene = scene;
            // The engine receives the new source through its queue rather than by direct
            // assignment.
            await _engine.QueueSourceChangeAsync(canvas.RenderState, scene);
        }

        return Results.Ok(new
        {
            canvasId = id,
            sceneType = sceneType.ToString(),
            videoPath = canvas.VideoPath,
            parameters = canvas.Parameters
        });
    }

    private static IResult UpdateParameters(
        string id,
        [FromBody] Dictionary<string, byte> parameters)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        // Parameters can only be set once a scene type exists, although the live scene may be
        // absent when the engine is down.
        if (!canvas.ActiveSceneType.HasValue)
            return Results.BadRequest(new { error = "No scene is set on this canvas." });

        // Only the keys sent change, and unknown keys are stored as well. Values bind as bytes, so
        // JSON numbers outside 0 to 255 fail binding before this runs.
        foreach (var kv in parameters)
            canvas.Parameters[kv.Key] = kv.Value;

        // Update the live scene if it exists.
        canvas.ActiveScene?.ApplyParameters(canvas.Parameters);

        // The response carries the full merged set, not just the keys that were sent.
        return Results.Ok(new { canvasId = id, parameters = canvas.Parameters });
    }

    private static IResult SetPixelMap(
        string id,
        [FromBody] PixelMapConfig config)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        // Null and empty lists are both rejected. A valid map replaces the old one whole and is
        // only read when a bake starts.
        if (config.Points == null || config.Points.Count == 0)
            return Results.BadRequest(new { error = "Pixel map must contain at least one point." });

        canvas.PixelMap = config;
        return Results.Ok(new { canvasId = id, pixelCount = config.Points.Count });
    }

    private static IResult StartBake(
        string id,
        [FromBody] BakeRequest request)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        // Either a scene type or a composition is enough to bake.
        if (!canvas.ActiveSceneType.HasValue && canvas.CompositionSource == null)
            return Results.BadRequest(new { error = "No scene or composition is set on this canvas." });

        if (canvas.PixelMap == null)
            return Results.BadRequest(new { error = "No pixel map is set on this canvas." });

        if (request.DurationMs <= 0)
            return Results.BadRequest(new { error = "Duration must be positive." });

        if (request.Fps <= 0 || request.Fps > 120)
            return Results.BadRequest(new { error = "FPS must be between 1 and 120." });

        // Returns 503 when the canvas was created while the engine was down.
        if (canvas.RenderState == null)
            return Results.StatusCode(503);

        // Checked and claimed under one lock, so two requests can't both start a bake.
        var cts = new CancellationTokenSource();
        // The CTS is created before the lock, so the critical section only tests and sets the
        // flag. All validation happens earlier, so a rejected request never leaves a claim behind.
        lock (canvas)
        {
            if (canvas.BakeCts != null)
                return Results.Conflict(new { error = "A bake is already in progress." });
            canvas.BakeCts = cts;
        }

        // Convert pixel map points to LedPoint list.
        var ledPoints = canvas.PixelMap.Points.Select((p, i) => new LedPoint
        {
            Id = i,
            X = p.X,
            Y = p.Y,
            Universe = p.Universe,
            Address = p.Address,
            ChannelsPerPixel = p.ChannelsPerPixel,
            PixelOrder = p.PixelOrder
        }).ToList();

        // Create a BakeGatherOutput and register it with the render state.
        var gatherOutput = new BakeGatherOutput($"bake-{id}", canvas.Width, canvas.Height);
        // Each LedPoint Id is its index in the pixel map. RunBakeAsync reads the gathered RGB24
        // frame at that same index, three bytes per point.
        gatherOutput.SetLedPoints(ledPoints);
        gatherOutput.SetCanvasState(canvas.RenderState);
        // Points and render state are given to the output before Initialize, and the output is
        // registered on the render state only once initialized.
        gatherOutput.Initialize();
        canvas.RenderState.AddOutput(gatherOutput);
        canvas.BakeGatherOutput = gatherOutput;

        // Signal bake start: suspend preview and switch to phase mode.
        if (canvas.PreviewOutput != null)
            canvas.PreviewOutput.SuspendDuringBake = true;
        // The gather output enters bake mode before the render state switches timing. The render
        // state gets fps, the duration in seconds (5000 ms gives 5.0), and the loop and cycle
        // settings.
        gatherOutput.BeginBake();
        canvas.RenderState.BeginBake(request.Fps, request.DurationMs / 1000.0, request.Loop, request.CyclesPerLoop);

        // Restart composition from the beginning so bake always captures a clean loop.
        if (canvas.CompositionSource != null)
        {
            // Seeking to 0 and forcing play makes a paused composition still produce moving frames
            // during the bake.
            canvas.CompositionSource.Seek(0);
            canvas.CompositionSource.Playing = true;
        }

        // Set before the task starts, so a status poll right after the 202 never reads idle or the
        // previous bake's result.
        canvas.BakeStatus = new BakeStatus(0.0, "running");

        // Start bake in a background task.
        _ = Task.Run(() => RunBakeAsync(
            canvas, gatherOutput, request, ledPoints, cts.Token));

        // The 202 response points the caller at the status route to poll.
        return Results.Accepted($"/api/canvas/{id}/bake/status", new
        {
            canvasId = id,
            durationMs = request.DurationMs,
            fps = request.Fps,
            outputPath = request.OutputPath,
            status = "running"
        });
    }

    /// <summary>
    ///     Runs the bake pipeline: registers with splay-core, streams frames,
    ///     finalizes the file, and updates status.
    /// </summary>
    private static async Task RunBakeAsync(
        CanvasState canvas,
        BakeGatherOutput gatherOutput,
        BakeRequest request,
        List<LedPoint> ledPoints,
        CancellationToken ct)
    {
        // Zero means splay-core has not handed out a session yet, so the catch blocks skip
        // CancelBakeAsync.
        uint bakeId = 0;
        // Reset to null after a normal close, so finally only disposes a socket that was not
        // closed.
        ClientWebSocket? bakeWs = null;

        try
        {
            // Universe numbers are zero-based here: a highest universe of 3 gives 4 universes. Max
            // needs at least one point, which SetPixelMap guarantees.
            var universeCount = ledPoints.Max(p => p.Universe) + 1;
            // Long arithmetic keeps large durations from overflowing. For example, 10000 ms at 30
            // fps is 300000 / 1000 = 300 frames, and fractions truncate, so 1050 ms at 30 fps
            // gives 31.
            var expectedFrames = (int)((long)request.DurationMs * request.Fps / 1000);

            // Start bake session on splay-core.
            bakeId = await SplayCoreClient.StartBakeAsync(
                _splayCoreUrl!, universeCount, request.Fps, request.OutputPath);

            // Connect binary WebSocket for frame streaming.
            bakeWs = await SplayCoreClient.ConnectBakeWebSocketAsync(_splayCoreUrl!, ct);

            // Each read yields one gathered frame, so the loop is paced by the render thread's
            // output, not by a timer.
            var reader = gatherOutput.BakeReader;
            var framesSent = 0;

            // Pre-allocated buffers for DMX expansion and WebSocket frame construction.
            var dmxChannels = new byte[universeCount * 512];

            // WebSocket binary frame: [uint32: bakeId][raw uint8[] DMX data]
            var wsBuffer = new byte[4 + dmxChannels.Length];
            // The bakeId header is written once because it never changes, and each frame only
            // overwrites bytes from offset 4 on. With 2 universes, each message is 4 + 1024 = 1028
            // bytes.
            BinaryPrimitives.WriteUInt32LittleEndian(wsBuffer, bakeId);

            // The loop ends on frame count, not time. If frames stop arriving, ReadAsync waits
            // until the token is cancelled.
            while (framesSent < expectedFrames)
            {
                ct.ThrowIfCancellationRequested();

                // Read next frame's RGB24 data from the gather buffer.
                var rgb24 = await reader.ReadAsync(ct);

                // Expand RGB24 pixel data to DMX universe channels.
                Array.Clear(dmxChannels);

                // The buffer was cleared just above, so channels that no point writes this frame
                // go out as zero. Point i takes bytes i*3 through i*3+2 of the frame.
                for (var i = 0; i < ledPoints.Count; i++)
                {
                    var pixel = ledPoints[i];
                    var r = rgb24[i * 3];
                    var g = rgb24[i * 3 + 1];
                    var b = rgb24[i * 3 + 2];

                    // Apply pixel order.
                    var (or, og, ob) = ApplyPixelOrder(r, g, b, pixel.PixelOrder);

                    // Address is 1-based within a universe. Universe 1 with address 1 maps to
                    // offset 512, and universe 0 with address 510 maps to 509, which writes bytes
                    // 509 to 511.
                    var dmxOffset = pixel.Universe * 512 + (pixel.Address - 1);
                    // Points whose three channels would leave the buffer are skipped, as are
                    // offsets below zero. With one universe, offset 509 is the last accepted,
                    // since 509 + 2 < 512.
                    if (dmxOffset >= 0 && dmxOffset + 2 < dmxChannels.Length)
                    {
                        dmxChannels[dmxOffset] = or;
                        dmxChannels[dmxOffset + 1] = og;
                        dmxChannels[dmxOffset + 2] = ob;
                    }
                }

                // Build WebSocket frame: header (4 bytes) + DMX data.
                Buffer.BlockCopy(dmxChannels, 0, wsBuffer, 4, dmxChannels.Length);

                // Send over WebSocket.
                await bakeWs.SendAsync(
                    wsBuffer,
                    WebSocketMessageType.Binary,
                    true,
                    ct);

                framesSent++;
                // Progress is frames sent over frames expected, so 150 of 300 reports 0.5.
                canvas.BakeStatus = new BakeStatus((double)framesSent / expectedFrames, "running");
            }

            // Close bake WebSocket and finalize.
            await bakeWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            // Cleared so the finally block does not dispose a socket that closed normally.
            bakeWs = null;

            // Finalize is requested only after every frame send has completed and the socket has
            // closed.
            await SplayCoreClient.FinalizeBakeAsync(_splayCoreUrl!, bakeId);

            canvas.BakeStatus = new BakeStatus(1.0, "complete");
        }
        catch (OperationCanceledException)
        {
            // Cancelled - try to clean up the bake on splay-core.
            if (bakeId != 0)
                await SplayCoreClient.CancelBakeAsync(_splayCoreUrl!, bakeId);

            // A cancellation, for example from DeleteCanvas, is reported separately from errors
            // and resets progress to 0.
            canvas.BakeStatus = new BakeStatus(0.0, "cancelled");
        }
        catch (Exception)
        {
            // Any other failure ends as error, including a failed StartBakeAsync, where bakeId is
            // still 0 and splay-core is not asked to cancel.
            if (bakeId != 0)
                await SplayCoreClient.CancelBakeAsync(_splayCoreUrl!, bakeId);

            canvas.BakeStatus = new BakeStatus(0.0, "error");
        }
        finally
        {
            try
            {
                if (bakeWs != null)
                {
                    try
                    {
                        bakeWs.Dispose();
                    }
                    catch
                    {
                        // Ignore WebSocket disposal errors.
                    }
                }

                // End bake: restore normal mode and re-enable preview. This comes before the
                // composition reset, since a bake frame would set IsPhaseBake again.
                canvas.RenderState?.EndBake();
                // Both EndBake calls run on every outcome: complete, cancelled or error.
                gatherOutput.EndBake();

                // Rewind composition so it continues from the beginning.
                if (canvas.CompositionSource != null)
                {
                    canvas.CompositionSource.IsPhaseBake = false;
                    canvas.CompositionSource.Seek(0);
                    canvas.CompositionSource.Playing = true;
                }

                // The output is removed from the render state before its disposal is queued.
                canvas.RenderState?.RemoveOutput(gatherOutput);

                // Dispose on the render thread to avoid racing the render loop's CopyRgb24To.
                if (_engine != null)
                {
                    _engine.QueueOnRenderThread(() => gatherOutput.Dispose());
                }
                else
                {
                    // Without an engine there is no render thread to queue on, so disposal happens
                    // inline.
                    gatherOutput.Dispose();
                }
            }
            catch (Exception)
            {
                // Ignore disposal errors during cleanup.
            }
            finally
            {
                // This inner finally runs even if the cleanup above throws. That way preview
                // always resumes and the canvas can always start a new bake.
                if (canvas.PreviewOutput != null)
                    canvas.PreviewOutput.SuspendDuringBake = false;
                canvas.BakeGatherOutput = null;
                // Clearing this releases the claim that StartBake made under its lock.
                canvas.BakeCts = null;
            }
        }
    }

    /// <summary>
    ///     Reorders an RGB triple according to the specified pixel order.
    ///     The input is always RGB24 from the GPU gather shader. The output
    ///     channels are sent in the order required by the LED strip hardware.
    /// </summary>
    /// <param name="order">One of: RGB, RBG, GRB, GBR, BRG, BGR</param>
    private static (byte P0, byte P1, byte P2) ApplyPixelOrder(byte r, byte g, byte b, string order)
    {
        // Order strings are matched exactly, so an unrecognized or lowercase value such as "grb"
        // passes the colours through as RGB. For example, GRB with r=10, g=20, b=30 gives 20, 10,
        // 30.
        return order switch
        {
            "RGB" => (r, g, b),
            "RBG" => (r, b, g),
            "GRB" => (g, r, b),
            "GBR" => (g, b, r),
            "BRG" => (b, r, g),
            "BGR" => (b, g, r),
            _ => (r, g, b)
        };
    }

    private static IResult GetBakeStatus(string id)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        // Before any bake this reports idle. Afterward the last status (complete, cancelled or
        // error) stays until the next bake replaces it.
        if (canvas.BakeStatus == null)
            return Results.Ok(new BakeStatus(0.0, "idle"));

        return Results.Ok(canvas.BakeStatus);
    }

    /// <summary>
    ///     WebSocket handler for real-time preview frame streaming.
    ///     Clients connect to ws://host:port/api/canvas/{id}/preview.
    ///     Binary messages contain raw RGB24 pixel data.
    /// </summary>
    public static async Task HandlePreviewWebSocket(HttpContext context, string id)
    {
        // Plain HTTP requests get 400 before the canvas lookup.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }

        if (!Canvases.TryGetValue(id, out var canvas))
        {
            context.Response.StatusCode = 404;
            return;
        }

        // Returns 503 when the canvas exists but was created without a running engine.
        if (canvas.PreviewOutput == null)
        {
            context.Response.StatusCode = 503;
            return;
        }

        var ws = await context.WebSockets.AcceptWebSocketAsync();
        // The returned ID is what RemoveSubscriber needs in the finally block.
        var subscriberId = canvas.PreviewOutput.AddSubscriber(ws);

        try
        {
            // Keep the connection alive until the client disconnects.
            var buffer = new byte[256];

            // Receiving is the only way to see a client close, so incoming data is read into a
            // small buffer and dropped. With no token, ReceiveAsync waits until the client sends
            // something or the connection fails.
            while (ws.State == WebSocketState.Open)
            {
                // Read (and discard) any incoming messages to detect close.
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);

                if (result.MessageType == WebSocketMessageType.Close)
                    break;
            }
        }
        catch
        {
            // Connection lost or cancelled.
        }
        finally
        {
            // Runs on every exit path, whether a normal close or an exception, using the canvas
            // captured at connect time.
            canvas.PreviewOutput.RemoveSubscriber(subscriberId);

            // CloseReceived means the client began the close handshake, and sending a close
            // completes it. Aborted or already closed sockets are left alone.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            {
                try
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                }
                catch
                {
                    // Best effort close.
                }
            }
        }
    }

    // ------------------------------------------------------------------
    //  Composition handlers
    // ------------------------------------------------------------------

    private static async Task<IResult> SetComposition(
        string id,
        [FromBody] CompositionRequest request)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        if (request.Definition == null)
            return Results.BadRequest(new { error = "Definition is required." });

        // An existing composition is kept and only gets the new definition, so the source is
        // swapped only when none exists yet.
        if (canvas.CompositionSource == null)
        {
            // Create a new CompositionSource and swap it into the render state.
            canvas.CompositionSource = new CompositionSource
            {
                Id = $"composition-{id}",
                Name = "Composition"
            };

            // Without the engine, the composition is still created and holds the definition, and
            // later patches and transport calls still work on it.
            if (_engine != null && canvas.RenderState != null)
            {
                // Dispose any previous scene before swapping in the composition.
                canvas.ActiveScene?.Dispose();
                // Clearing the scene makes StartBake rely on the composition, although
                // ActiveSceneType stays set.
                canvas.ActiveScene = null;

                await _engine.QueueSourceChangeAsync(canvas.RenderState, canvas.CompositionSource);
            }
        }

        // Applied after the swap has been queued, on both the new and the reused composition.
        canvas.CompositionSource.ApplyDefinition(request.Definition);

        return Results.Ok(new
        {
            canvasId = id,
            effectCount = request.Definition.Effects.Count,
            duration = request.Definition.Duration,
            loop = request.Definition.Loop
        });
    }

    private static IResult PatchComposition(
        string id,
        [FromBody] CompositionPatchRequest request)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        if (canvas.CompositionSource == null)
            return Results.BadRequest(new { error = "No composition is set on this canvas." });

        var current = canvas.CompositionSource.Definition;

        // Merge partial update into existing definition.
        var updated = current with
        {
            Duration = request.Duration ?? current.Duration,
            Loop = request.Loop ?? current.Loop,
            Effects = request.Effects ?? current.Effects
        };

        // Null fields in the patch keep their current values, so sending only Loop leaves Duration
        // and Effects unchanged. Effects is replaced whole, not merged per item.
        canvas.CompositionSource.ApplyDefinition(updated);

        return Results.Ok(new
        {
            canvasId = id,
            effectCount = updated.Effects.Count,
            duration = updated.Duration,
            loop = updated.Loop
        });
    }

    private static IResult SetTransport(
        string id,
        [FromBody] TransportRequest request)
    {
        if (!Canvases.TryGetValue(id, out var canvas))
            return Results.NotFound(new { error = $"Canvas '{id}' not found." });

        if (canvas.CompositionSource == null)
            return Results.BadRequest(new { error = "No composition is set on this canvas." });

        var comp = canvas.CompositionSource;

        // Actions are matched case-insensitively. An unknown action returns 400 and leaves the
        // composition unchanged.
        switch (request.Action.ToLowerInvariant())
        {
            case "play":
                comp.Playing = true;
                break;
            case "pause":
                comp.Playing = false;
                break;
            // Stop is a pause plus a rewind to 0.
            case "stop":
                comp.Playing = false;
                comp.Seek(0);
                break;
            case "seek":
                // A seek without a time is accepted, changes nothing, and still returns 200.
                if (request.Time.HasValue)
                    comp.Seek(request.Time.Value);
                break;
            default:
                return Results.BadRequest(new { error = $"Unknown transport action: '{request.Action}'." });
        }

        // Playing and time are read after the change, so the caller sees the resulting state.
        return Results.Ok(new
        {
            canvasId = id,
            playing = comp.Playing,
            time = comp.ElapsedTime
        });
    }
}
