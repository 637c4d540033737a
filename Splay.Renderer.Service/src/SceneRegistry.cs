/*
 * Maps each renderable SceneType to a constructor that fills in the scene's Id and a display name.
 * CreateScene derives that name from the enum name by spacing its capitals, and gives null for a
 * type with no entry. Scenes is built once, at type initialization, by creating and disposing one
 * scene of every registered type to read its parameters and whether it implements IPhaseLoopable.
 */
using System.Text.RegularExpressions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using Splay.Renderer.Service.Models;
using Splay.Renderer.Sources.Gl.Scenes;

namespace Splay.Renderer.Service;

/// <summary>
/// The shader scenes the service can render, by <see cref="SceneType"/>.
/// </summary>
public static partial class SceneRegistry
{
    /// <summary>
    /// Static initializers run in textual order, so this table must stay above Scenes, whose
    /// initializer reads it through CreateScene; placed below Scenes, the table would still be null
    /// when that initializer runs.
    /// </summary>
    private static readonly Dictionary<SceneType, Func<string, string, BaseShaderScene>> Factories = new()
    {
        [SceneType.ColorfulVoronoi] = (id, name) => new ColorfulVoronoiScene { Id = id, Name = name },
        [SceneType.Lines] = (id, name) => new LinesScene { Id = id, Name = name },
        [SceneType.TravellingTheSpace] = (id, name) => new TravellingTheSpaceScene { Id = id, Name = name },
        [SceneType.RainbowLinear] = (id, name) => new RainbowLinearScene { Id = id, Name = name },
        [SceneType.Circles] = (id, name) => new CirclesScene { Id = id, Name = name },
        [SceneType.EnergyRipples] = (id, name) => new EnergyRipplesScene { Id = id, Name = name },
        [SceneType.SineWave] = (id, name) => new SineWaveScene { Id = id, Name = name },
        [SceneType.ColorGrid] = (id, name) => new ColorGridScene { Id = id, Name = name },
        [SceneType.BallsNeon] = (id, name) => new BallsNeonScene { Id = id, Name = name },
        [SceneType.RotatingSpokes] = (id, name) => new RotatingSpokesScene { Id = id, Name = name },
        [SceneType.RotatingGrid] = (id, name) => new RotatingGridScene { Id = id, Name = name },
        [SceneType.Plasma] = (id, name) => new PlasmaScene { Id = id, Name = name },
        [SceneType.Checkerboard] = (id, name) => new CheckerboardScene { Id = id, Name = name },
        [SceneType.NoiseElectric] = (id, name) => new NoiseElectricScene { Id = id, Name = name },
        [SceneType.Auroras] = (id, name) => new AurorasScene { Id = id, Name = name },
        [SceneType.Fireworks] = (id, name) => new FireworksScene { Id = id, Name = name },
        [SceneType.Kaleidoscope] = (id, name) => new KaleidoscopeScene { Id = id, Name = name },
        [SceneType.Squares] = (id, name) => new SquaresScene { Id = id, Name = name },
        [SceneType.RadialParticles] = (id, name) => new RadialParticlesScene { Id = id, Name = name },
        [SceneType.ParticlesParty] = (id, name) => new ParticlesPartyScene { Id = id, Name = name },
        [SceneType.TunnelDisco] = (id, name) => new TunnelDiscoScene { Id = id, Name = name },
        [SceneType.NoiseLava] = (id, name) => new NoiseLavaScene { Id = id, Name = name },
        [SceneType.Voronoi] = (id, name) => new VoronoiScene { Id = id, Name = name },
        [SceneType.ColorfulTris] = (id, name) => new ColorfulTrisScene { Id = id, Name = name },
        [SceneType.StarfieldWarp] = (id, name) => new StarfieldWarpScene { Id = id, Name = name },
        [SceneType.Shockwave] = (id, name) => new ShockwaveScene { Id = id, Name = name },
        [SceneType.Wave] = (id, name) => new WaveScene { Id = id, Name = name },
        [SceneType.Rainfall] = (id, name) => new RainfallScene { Id = id, Name = name },
        [SceneType.RadarSweep] = (id, name) => new RadarSweepScene { Id = id, Name = name },
        [SceneType.Pie] = (id, name) => new PieScene { Id = id, Name = name },
    };

    /// <summary>
    /// One entry per scene, with the parameters under the names the scene itself reads.
    /// </summary>
    public static IReadOnlyList<SceneInfo> Scenes { get; } = Factories.Keys.Select(type =>
    {
        // CreateScene gives a scene here because each key comes from Factories itself; the
        // instance only supplies metadata and is disposed when the lambda returns.
        using var scene = CreateScene(type, type.ToString())!;
        // Each parameter's name, default, range and options are copied as the scene declares them,
        // so API clients see the same names the scene reads.
        var parameters = scene.Parameters
            .Select(p => new SceneParameterInfo(p.Name, p.DefaultValue, p.MinValue, p.MaxValue, p.Options))
            .ToList();
        // The enum name is the key clients send back, the spaced name is for display, and the flag
        // tells whether the scene implements IPhaseLoopable.
        return new SceneInfo(type.ToString(), scene.Name, parameters, scene is IPhaseLoopable);
    }).ToList();

    /// <summary>
    /// A new scene of the type, or null where no scene class renders it (VideoScene).
    /// </summary>
    public static BaseShaderScene? CreateScene(SceneType sceneType, string id) =>
        Factories.TryGetValue(sceneType, out var factory)
            ? factory(id, WordStart().Replace(sceneType.ToString(), " $1"))
            : null;

    /// <summary>
    /// Matches each capital A to Z except the first character; with the replacement " $1" this
    /// turns RainbowLinear into Rainbow Linear, and each capital in a run of capitals gets its own
    /// space.
    /// </summary>
    [GeneratedRegex("(?<!^)([A-Z])")]
    private static partial Regex WordStart();
}
