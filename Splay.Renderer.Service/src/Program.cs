using System.Text.Json.Serialization;
using Splay.Renderer.Composition.Effects;
using Splay.Renderer.Core;
using Splay.Renderer.Models;
using Splay.Renderer.Service;

// Settings: --urls for the service's own address, --SplayCorePort for splay-core's port on localhost.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

var engine = new CanvasRenderEngine(app.Services.GetRequiredService<ILogger<CanvasRenderEngine>>());
string? engineError = null;
try
{
    engine.Initialize();
    engine.Start();
}
catch (Exception ex)
{
    app.Logger.LogError(ex, "Render engine failed to start; the service runs without it");
    engineError = ex.Message;
}

// Shader layers of a composition get their scene by its type name.
ShaderEffect.SceneFactory = (sceneType, id) =>
    Enum.TryParse<SceneType>(sceneType, ignoreCase: true, out var type) ? SceneRegistry.CreateScene(type, id) : null;

RenderApiServer.Initialize(engineError == null ? engine : null, engineError, app.Configuration.GetValue("SplayCorePort", 5090));
app.UseWebSockets();
RenderApiServer.MapEndpoints(app);
app.Map("/api/canvas/{id}/preview", RenderApiServer.HandlePreviewWebSocket);

app.Run();
engine.Dispose();
