/*
 * Flashes the whole frame on and off, keeping each cycle lit for the fraction duty of its length.
 * Render evaluates the parameters, uploads them together with the palette and draws one quad. The
 * shader works out which flash is current and, in color modes other than solid, gives each flash
 * its own color.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;

namespace Splay.Renderer.Composition.Effects;

public sealed class StrobeEffect : Effect
{
    private int _uIntensity, _uRate, _uDuty, _uTime;
    private int _uColorMode, _uColor;
    private int _uPhase, _uLoop;

    /// <summary>
    /// strobeT counts cycles, and its fractional part is compared with uDuty: at rate 4 and time
    /// 1.3, strobeT is 5.2, and 0.2 &lt; 0.5 lights the frame. floor(strobeT) numbers the flash, so
    /// the rainbow hue moves 0.1 per flash and the palette moves half an entry per flash. A duty of
    /// 1 or more keeps the frame lit, and 0 or less keeps it dark.
    /// </summary>
    protected override string FragmentShaderSource => """
        #version 330 core
        in vec2 vUV;
        out vec4 fragColor;
        uniform float uIntensity;
        uniform float uRate;
        uniform float uDuty;
        uniform float uTime;
        uniform int uColorMode;
        uniform vec4 uColor;
        uniform vec4 uPalette[4];
        uniform float uPhase;
        uniform int uLoop;

        vec3 hsl2rgb(float h) {
            return clamp(abs(mod(h * 6.0 + vec3(0, 4, 2), 6.0) - 3.0) - 1.0, 0.0, 1.0);
        }

        void main() {
            // When looping, phase * rate gives exact rate flashes per loop
            float strobeT = (uLoop > 0) ? uPhase * uRate : uTime * uRate;
            float strobePhase = fract(strobeT);
            float on = strobePhase < uDuty ? 1.0 : 0.0;

            vec3 col;
            if (uColorMode == 0) {
                col = uColor.rgb;
            } else if (uColorMode == 1) {
                col = hsl2rgb(floor(strobeT) * 0.1);
            } else if (uColorMode == 3) {
                float idx = mod(floor(strobeT) * 0.5, 4.0);
                int i0 = int(floor(idx));
                int i1 = int(mod(float(i0) + 1.0, 4.0));
                col = mix(uPalette[i0].rgb, uPalette[i1].rgb, fract(idx));
            } else {
                float h = fract(sin(floor(strobeT) * 12.9898) * 43758.5453);
                col = hsl2rgb(h);
            }

            float a = on * uIntensity;
            fragColor = vec4(col * a, a);
        }
        """;

    protected override void CacheUniformLocations()
    {
        _uIntensity = _shader.GetUniformLocation("uIntensity");
        _uRate = _shader.GetUniformLocation("uRate");
        _uDuty = _shader.GetUniformLocation("uDuty");
        _uTime = _shader.GetUniformLocation("uTime");
        _uColorMode = _shader.GetUniformLocation("uColorMode");
        _uColor = _shader.GetUniformLocation("uColor");
        _uPhase = _shader.GetUniformLocation("uPhase");
        _uLoop = _shader.GetUniformLocation("uLoop");
    }

    protected override void Render(IGLContext gl, int width, int height,
        EffectDefinition definition, float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        BeginRender();

        float intensity = Eval(definition, "intensity", time, duration, loop, 1f);
        float rate = Eval(definition, "rate", time, duration, loop, 4f);
        float duty = Eval(definition, "duty", time, duration, loop, 0.5f);
        float r = Eval(definition, "red", time, duration, loop, 1f);
        float g = Eval(definition, "green", time, duration, loop, 1f);
        float b = Eval(definition, "blue", time, duration, loop, 1f);

        _shader.SetUniform(_uIntensity, intensity);
        _shader.SetUniform(_uRate, rate);
        _shader.SetUniform(_uDuty, duty);
        _shader.SetUniform(_uTime, time);
        _shader.SetUniform(_uColorMode, (int)definition.ColorMode);
        _shader.SetUniform(_uColor, new System.Numerics.Vector4(r, g, b, 1f));
        SetPalette();
        // When looping, strobeT is phase * rate and resets with each loop, so an integer rate
        // gives exactly that many flashes per loop; otherwise strobeT is time * rate, so rate is
        // flashes per second.
        _shader.SetUniform(_uPhase, phase);
        _shader.SetUniform(_uLoop, loop ? 1 : 0);

        DrawQuad();
    }
}
