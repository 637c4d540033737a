// Stand-in for splay-core, which can't be had here: it serves only the bake calls that the
// renderer service makes. A started bake opens its output file; each binary WebSocket message
// [uint32 LE bakeId][universeCount × 512 DMX bytes] is appended to that bake's file; finalize
// closes the file, cancel closes and deletes it. Start it on loopback: --urls http://127.0.0.1:5090

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

var bakes = new ConcurrentDictionary<uint, Bake>();
var lastBakeId = 0;

app.MapPost("/api/bake/start", (StartBakeRequest request) =>
{
    if (request.UniverseCount <= 0 || request.Fps <= 0 || string.IsNullOrWhiteSpace(request.OutputPath))
        return Results.BadRequest(new { error = "universeCount, fps and outputPath are required." });

    FileStream file;
    try
    {
        file = new FileStream(request.OutputPath, FileMode.Create, FileAccess.Write);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
    {
        return Results.BadRequest(new { error = $"Cannot open {request.OutputPath}: {ex.Message}" });
    }

    var bakeId = (uint)Interlocked.Increment(ref lastBakeId);
    bakes[bakeId] = new Bake(request.UniverseCount, request.OutputPath, file);
    return Results.Ok(new { bakeId });
});

app.Map("/api/bake/stream", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    var message = new MemoryStream();
    var buffer = new byte[64 * 1024];
    while (ws.State == WebSocketState.Open)
    {
        var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            return;
        }

        message.Write(buffer, 0, result.Count);
        if (!result.EndOfMessage)
            continue;

        var frame = message.ToArray();
        message.SetLength(0);
        var error = frame.Length < 4 || !bakes.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(frame), out var bake)
            ? "unknown bake"
            : bake.Append(frame.AsSpan(4));
        if (error != null)
        {
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, error, CancellationToken.None);
            return;
        }
    }
});

app.MapPost("/api/bake/{bakeId}/finalize", (uint bakeId) =>
{
    if (!bakes.TryRemove(bakeId, out var bake))
        return Results.NotFound(new { error = $"Bake {bakeId} not found." });
    var frames = bake.Close();
    return Results.Ok(new { bakeId, frames, outputPath = bake.OutputPath });
});

app.MapPost("/api/bake/{bakeId}/cancel", (uint bakeId) =>
{
    if (!bakes.TryRemove(bakeId, out var bake))
        return Results.NotFound(new { error = $"Bake {bakeId} not found." });
    bake.Close();
    File.Delete(bake.OutputPath);
    return Results.Ok(new { bakeId, cancelled = true });
});

app.Run();

internal record StartBakeRequest(int UniverseCount, int Fps, string? OutputPath);

/// <summary>One open bake: its file and the DMX frame size it takes.</summary>
internal sealed class Bake(int universeCount, string outputPath, FileStream file)
{
    private readonly Lock _lock = new();
    private int _frames;

    public string OutputPath { get; } = outputPath;

    /// <summary>Appends one frame; returns why it is refused, or null.</summary>
    public string? Append(ReadOnlySpan<byte> dmx)
    {
        if (dmx.Length != universeCount * 512)
            return $"frame of {dmx.Length} bytes, {universeCount * 512} expected";
        lock (_lock)
        {
            if (!file.CanWrite)
                return "bake closed";
            file.Write(dmx);
            _frames++;
        }
        return null;
    }

    public int Close()
    {
        lock (_lock)
        {
            file.Dispose();
            return _frames;
        }
    }
}
