namespace Splay.Renderer.Service.Models;

using Splay.Renderer.Composition.Models;

public record BakeStatus(double Progress, string State);

/// <summary>
/// A bake of DurationMs at Fps frames per second into OutputPath on splay-core. With Loop, the
/// frames run through one phase loop of CyclesPerLoop cycles.
/// </summary>
public record BakeRequest(int DurationMs, int Fps, bool Loop, int CyclesPerLoop, string OutputPath);

public record CompositionRequest(CompositionDefinition Definition);

/// <summary>
/// Every member is nullable, so a patch may carry any subset of fields.
/// </summary>
public record CompositionPatchRequest
{
    public double? Duration { get; init; }
    public bool? Loop { get; init; }
    public List<EffectDefinition>? Effects { get; init; }
}

public record TransportRequest
{
    /// <summary>
    /// Being required, Action makes System.Text.Json reject a body that lacks it; Time may be
    /// omitted.
    /// </summary>
    public required string Action { get; init; }
    public double? Time { get; init; }
}

public record PixelMapConfig(List<PixelPointConfig> Points);
public record PixelPointConfig(double X, double Y, int Universe, int Address, int ChannelsPerPixel, string PixelOrder);

public record SceneInfo(string Id, string Name, List<SceneParameterInfo> Parameters, bool PhaseLoopable = false);
/// <summary>
/// Default and limits are bytes, so each lies within 0 to 255.
/// </summary>
public record SceneParameterInfo(
    string Name,
    byte DefaultValue,
    byte MinValue,
    byte MaxValue,
    string[]? Options = null
);
