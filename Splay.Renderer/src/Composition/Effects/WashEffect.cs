/*
 * Draws a full-frame color layer. Render evaluates intensity, color and color speed from the
 * effect definition at the current time, writes them to the uniform locations stored by
 * CacheUniformLocations, then draws one quad. The shader chooses a solid color, a hue cycle, a
 * palette blend or a random hue from the definition's color mode.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;

namespace Splay.Renderer.Composition.Effects;

public sealed class WashEffect : Effect
{
    /// <summary>
    /// Each field holds a uniform location in the compiled program, filled by CacheUniformLocations
    /// and read by Render.
    /// </summary>
    private int _uIntensity, _uColorMode, _uColor, _uColorTime, _uColorSpeed;
    private int _uPhase, _uLoop;

    /// <summary>
    /// Fills the whole frame. Alpha equals intensity, so intensity also controls how the wash
    /// combines with layers below.
    /// </summary>
    protected override string FragmentShaderSource => """
        #version 330 core
        in vec2 vUV;
        out vec4 fragColor;
        uniform float uIntensity;
        uniform int uColorMode;
        uniform vec4 uColor;
        uniform float uColorTime;
        uniform float uColorSpeed;
        uniform vec4 uPalette[4];
        uniform float uPhase;
        uniform int uLoop;

        vec3 hsl2rgb(float h) {
            return clamp(abs(mod(h * 6.0 + vec3(0, 4, 2), 6.0) - 3.0) - 1.0, 0.0, 1.0);
        }

        void main() {
            float colorPhase = (uLoop > 0) ? uPhase * uColorSpeed : uColorTime * uColorSpeed;

            vec3 col;
            if (uColorMode == 0) {
                col = uColor.rgb;
            } else if (uColorMode == 1) {
                col = hsl2rgb(colorPhase * 0.5);
            } else if (uColorMode == 3) {
                float idx = mod(colorPhase, 4.0);
                int i0 = int(floor(idx));
                int i1 = int(mod(float(i0) + 1.0, 4.0));
                col = mix(uPalette[i0].rgb, uPalette[i1].rgb, fract(idx));
            } else {
                float h = fract(sin(floor(colorPhase) * 12.9898) * 43758.5453);
                col = hsl2rgb(h);
            }
            fragColor = vec4(col * uIntensity, uIntensity);
        }
        """;

    protected override void CacheUniformLocations()
    {
        _uIntensity = _shader.GetUniformLocation("uIntensity");
        _uColorMode = _shader.GetUniformLocation("uColorMode");
        _uColor = _shader.GetUniformLocation("uColor");
        _uColorTime = _shader.GetUniformLocation("uColorTime");
        _uColorSpeed = _shader.GetUniformLocation("uColorSpeed");
        _uPhase = _shader.GetUniformLocation("uPhase");
        _uLoop = _shader.GetUniformLocation("uLoop");
    }

    protected override void Render(IGLContext gl, int width, int height,
        EffectDefinition definition, float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        // Called before any uniform is set, so the writes below go to this effect's program.
        BeginRender();

        float intensity = Eval(definition, "intensity", time, duration, loop, 1f);
        // Unlike the other effects, the default color here is r 1, g 0.5, b 0, not white.
        float r = Eval(definition, "red", time, duration, loop, 1f);
        float g = Eval(definition, "green", time, duration, loop, 0.5f);
        float b = Eval(definition, "blue", time, duration, loop, 0f);
        // Scales the color clock. In hue mode with speed 1 and no loop, the hue completes a full
        // turn every 2 seconds, because the shader halves colorPhase.
        float colorSpeed = Eval(definition, "colorSpeed", time, duration, loop, 1f);

        // Becomes the alpha and also multiplies the color. Intensity 0.5 with the default color
        // gives (0.5, 0.25, 0, 0.5).
        _shader.SetUniform(_uIntensity, intensity);
        // The shader tests for 0, 1 and 3. Any other value takes one random hue per whole unit of
        // colorPhase.
        _shader.SetUniform(_uColorMode, (int)definition.ColorMode);
        _shader.SetUniform(_uColor, new System.Numerics.Vector4(r, g, b, 1f));
        SetPalette();
        // Ignored by the shader while looping, when phase drives the color.
        _shader.SetUniform(_uColorTime, time);
        _shader.SetUniform(_uColorSpeed, colorSpeed);
        // When looping, colorPhase is phase times colorSpeed. In palette mode, 2.5 blends entries
        // 2 and 3 evenly.
        _shader.SetUniform(_uPhase, phase);
        _shader.SetUniform(_uLoop, loop ? 1 : 0);

        // Runs last, so the draw uses all the values set above.
        DrawQuad();
    }
}
