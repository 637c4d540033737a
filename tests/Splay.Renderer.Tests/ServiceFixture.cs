/*
 * Launches the SplayCore build under stubs and then the renderer service, each as a dotnet child
 * process on its own loopback port, and waits until each answers a probe route. Tests then use the
 * exposed HttpClient, helpers that post or patch JSON, and a websocket Preview that reads whole
 * messages as RGB24 frames. Every started process is kept in a list and killed with its process
 * tree on disposal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace Splay.Renderer.Tests;

/// <summary>
/// Starts splay-core's stand-in and the service from their builds, as the README does, each on a
/// free loopback port.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// This holds every process started, including extra services from StartServiceAsync, so
    /// DisposeAsync can kill all of them.
    /// </summary>
    private readonly List<Process> _processes = [];

    /// <summary>
    /// This is assigned in InitializeAsync and is null before that.
    /// </summary>
    public HttpClient Http { get; private set; } = null!;
    public int ServicePort { get; private set; }

    public async Task InitializeAsync()
    {
        var corePort = FreePort();
        // A GET on this route returning 405 means the process is listening and the route exists.
        await StartAsync("stubs/SplayCore/bin/{0}/net10.0/SplayCore.dll", corePort, "/api/bake/start", HttpStatusCode.MethodNotAllowed);
        Http = await StartServiceAsync(corePort);
        ServicePort = Http.BaseAddress!.Port;
    }

    /// <summary>Starts one more service, pointed at splay-core on the given port.</summary>
    public async Task<HttpClient> StartServiceAsync(int splayCorePort)
    {
        var port = FreePort();
        // The service is ready once /api/health answers 200, and the extra argument points it at
        // the given SplayCore port.
        await StartAsync("Splay.Renderer.Service/bin/{0}/net10.0/Splay.Renderer.Service.dll", port, "/api/health", HttpStatusCode.OK,
            $"--SplayCorePort={splayCorePort}");
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    private async Task StartAsync(string dll, int port, string probe, HttpStatusCode ready, params string[] args)
    {
        // The test's own output folder is <project>/bin/<configuration>/net10.0/.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Five levels up from bin/<configuration>/net10.0/ reach the folder the DLL paths below
        // are relative to.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // {0} takes the test's own configuration name, such as Debug, so the child processes match
        // the test build.
        start.ArgumentList.Add(Path.Combine(root, string.Format(dll, configuration)));
        start.ArgumentList.Add($"--urls=http://127.0.0.1:{port}");
        start.ArgumentList.Add("--Logging:LogLevel:Default=Warning");
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Both redirected streams are read asynchronously and discarded, which keeps a full pipe
        // from blocking the child.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);

        using var probeClient = new HttpClient();
        // 300 attempts with a 100 ms delay give each process roughly 30 seconds, plus request
        // time, to come up.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            try
            {
                // While the server is still starting, the request fails with HttpRequestException,
                // which is swallowed so the probe retries.
                if ((await probeClient.GetAsync($"http://127.0.0.1:{port}{probe}")).StatusCode == ready)
                    return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"{dll} did not start");
    }

    private static int FreePort()
    {
        // Port 0 asks the OS for an unused loopback port, and disposing the listener releases it
        // for the child process.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            // entireProcessTree also ends anything the dotnet host started.
            process.Kill(entireProcessTree: true);
            process.Dispose();
        }
        return Task.CompletedTask;
    }

    public Task<HttpResponseMessage> PostAsync(string path, object body) => Http.PostAsJsonAsync(path, body);

    public Task<HttpResponseMessage> PatchAsync(string path, object body) => Http.PatchAsJsonAsync(path, body);

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>Creates a canvas and opens its preview stream.</summary>
    public async Task<Preview> CanvasWithPreviewAsync(string id, int width = 16, int height = 8)
    {
        (await PostAsync("/api/canvas", new { id, width, height, fps = 60 })).EnsureSuccessStatusCode();
        // The preview socket connects to the same canvas id on the service port.
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{ServicePort}/api/canvas/{id}/preview"), CancellationToken.None);
        // The size is passed on because Preview relies on it to check frame length and index
        // pixels.
        return new Preview(ws, width, height);
    }
}

/// <summary>A canvas's preview stream: RGB24 frames, rows top first.</summary>
public sealed class Preview(ClientWebSocket ws, int width, int height) : IDisposable
{
    public int Width => width;

    /// <summary>
    /// Reads frames until one meets the condition (any frame without one); frames sent before a
    /// change may still be queued, so a test waits for the frame it expects.
    /// </summary>
    public async Task<byte[]> FrameAsync(Func<byte[], bool>? until = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The spare byte lets a message longer than a frame push the length past the expected
        // size.
        var buffer = new byte[width * height * 3 + 1];
        while (true)
        {
            var length = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                // A frame may arrive in several fragments, each appended at offset length until
                // EndOfMessage.
                result = await ws.ReceiveAsync(buffer.AsMemory(length), timeout.Token);
                length += result.Count;
            } while (!result.EndOfMessage);
            // Every message must be exactly width × height × 3 bytes.
            Assert.Equal(width * height * 3, length);
            // With no condition, null != false holds and the first frame is returned. Slicing
            // copies the bytes, so reusing the buffer does not change a returned frame.
            if (until?.Invoke(buffer[..length]) != false)
                return buffer[..length];
        }
    }

    /// <summary>The colour at pixel (x, y), y from the top.</summary>
    public (byte R, byte G, byte B) At(byte[] frame, int x, int y)
    {
        // For example, width 16 and (x 2, y 1) give (16 + 2) × 3 = 54.
        var i = (y * width + x) * 3;
        return (frame[i], frame[i + 1], frame[i + 2]);
    }

    public void Dispose() => ws.Dispose();
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
