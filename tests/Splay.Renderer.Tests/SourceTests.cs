/*
 * Renders two content sources and checks their pixels: a GLSL ShaderSource on an engine canvas
 * read back through GlCapture, and an ImageSource that loads a PNG written to a temp file just
 * before.
 */
using System.Numerics;
using Splay.Renderer.Sources.Gl;
using Splay.Renderer.Sources.Pixel;
using StbImageWriteSharp;

namespace Splay.Renderer.Tests;

[Collection("engine")]
public sealed class SourceTests(EngineFixture fixture)
{
    [Fact]
    public async Task ShaderSourceRendersItsGlslWithCustomUniforms()
    {
        var shader = new ShaderSource
        {
            Id = "custom",
            Name = "Custom",
            VertexShaderCode = """
                #version 330 core
                layout (location = 0) in vec2 aPos;
                void main() { gl_Position = vec4(aPos, 0.0, 1.0); }
                """,
            FragmentShaderCode = """
                #version 330 core
                uniform vec4 tint;
                out vec4 color;
                void main() { color = tint; }
                """,
        };
        // The fragment shader writes this uniform unchanged, so each pixel read back must be
        // opaque pure green (0,255,0,255).
        shader.Uniforms["tint"] = new Vector4(0f, 1f, 0f, 1f);
        var (_, capture) = await fixture.AddCanvasAsync("shader-source", shader, 16, 16);

        var frame = await capture.NextFrameAsync();
        for (var i = 0; i < frame.Length; i += 4)
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, frame[i..(i + 4)]);
    }

    [Fact]
    public void ImageSourceGivesThePixelsOfItsPngAndAMissingFileFails()
    {
        // The Guid in "N" format gives each run its own file name in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"splay-{Guid.NewGuid():N}.png");
        // This is a 2x2 image, four RGBA pixels in row order, and the last one has alpha 40.
        byte[] rgba = [255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 10, 20, 30, 40];
        using (var stream = File.Create(path))
            new ImageWriter().WritePng(rgba, 2, 2, ColorComponents.RedGreenBlueAlpha, stream);
        try
        {
            using var image = new ImageSource { Id = "img", Name = "img", FilePath = path };
            image.Initialize();
            var frame = image.GetCurrentFrame();
            Assert.Equal((2, 2), (frame.Width, frame.Height));
            // The frame must match the written bytes in order. The pixel at (1,1) is therefore the
            // last one.
            Assert.Equal(rgba, frame.Pixels.ToArray());
            Assert.Equal((10, 20, 30, 40), frame.GetPixel(1, 1));
        }
        finally
        {
            // The file is deleted even if an assertion fails, and later code reuses this
            // now-missing path.
            File.Delete(path);
        }

        using var missing = new ImageSource { Id = "none", Name = "none", FilePath = path };
        // Initializing with the deleted path must throw FileNotFoundException.
        Assert.Throws<FileNotFoundException>(missing.Initialize);
    }
}
