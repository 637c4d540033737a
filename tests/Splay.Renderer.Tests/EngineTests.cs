using Splay.Renderer.Sources.Gl.Scenes;

namespace Splay.Renderer.Tests;

[Collection("engine")]
public sealed class EngineTests(EngineFixture fixture)
{
    [Fact]
    public async Task SceneRendersIntoCanvasAndParametersChangeIt()
    {
        var scene = new PlasmaScene { Id = "plasma", Name = "Plasma" };
        var (_, capture) = await fixture.AddCanvasAsync("scene", scene);

        var first = await capture.NextFrameAsync();
        Assert.Contains(first, b => b != 0 && b != 255);

        scene.ApplyParameters(new Dictionary<string, byte> { ["ColorRed"] = 0, ["ColorGreen"] = 0, ["Specular"] = 0 });
        var tinted = await capture.NextFrameAsync();
        Assert.NotEqual(first, tinted);
        for (var i = 0; i < tinted.Length; i += 4)
            Assert.Equal(0, tinted[i]);
    }
}
