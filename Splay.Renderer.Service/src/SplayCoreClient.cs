using System.Net.Http.Json;
using System.Net.WebSockets;

namespace Splay.Renderer.Service;

/// <summary>
/// Calls splay-core's bake API: a bake is started, its DMX frames are streamed over one WebSocket,
/// then it is finalized or cancelled.
/// </summary>
public static class SplayCoreClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private sealed record StartBakeResponse(uint BakeId);

    /// <summary>Opens a bake on splay-core and returns its id.</summary>
    public static async Task<uint> StartBakeAsync(string baseUrl, int universeCount, int fps, string outputPath)
    {
        using var response = await Http.PostAsJsonAsync($"{baseUrl}/api/bake/start",
            new { universeCount, fps, outputPath });
        response.EnsureSuccessStatusCode();
        var started = await response.Content.ReadFromJsonAsync<StartBakeResponse>()
            ?? throw new InvalidOperationException("splay-core answered the bake start without a body.");
        return started.BakeId;
    }

    /// <summary>The WebSocket that takes [uint32 LE bakeId][DMX bytes] frames.</summary>
    public static async Task<ClientWebSocket> ConnectBakeWebSocketAsync(string baseUrl, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        try
        {
            var uri = new UriBuilder($"{baseUrl}/api/bake/stream");
            uri.Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            await ws.ConnectAsync(uri.Uri, ct);
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    /// <summary>Closes the bake's file on splay-core.</summary>
    public static async Task FinalizeBakeAsync(string baseUrl, uint bakeId)
    {
        using var response = await Http.PostAsync($"{baseUrl}/api/bake/{bakeId}/finalize", null);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Asks splay-core to drop the bake and its file. This is cleanup after a failure, so a
    /// splay-core that cannot be reached is not an error here.
    /// </summary>
    public static async Task CancelBakeAsync(string baseUrl, uint bakeId)
    {
        try
        {
            using var response = await Http.PostAsync($"{baseUrl}/api/bake/{bakeId}/cancel", null);
        }
        catch (HttpRequestException)
        {
        }
    }
}
