/*
 * Draws one soft-edged spotlight over a full-frame quad, either as a disc around (posX, posY) or
 * as a horizontal band at posY. Render evaluates the effect's parameters at the current time,
 * uploads them as uniforms and draws. The shader turns distance from the center into alpha through
 * a smoothstep edge and picks the color by ColorMode. Color cycling is driven by the loop phase
 * when looping and by time otherwise.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;

namespace Splay.Renderer.Composition.Effects;

public sealed class SpotEffect : Effect
{
    private int _uIntensity, _uPosX, _uPosY, _uSize, _uEdge;
    private int _uShape, _uColorMode, _uColor, _uColorTime, _uColorSpeed;
    private int _uAspect, _uPhase, _uLoop;

    /// <summary>
    /// The center's y is 1 - uPosY, so a larger posY moves the spot toward vUV.y = 0. Alpha is full
    /// within size - edge of the center and zero beyond size + edge; with size 0.15 and edge 0.05
    /// that is 0.10 and 0.20. Edge is held at no less than 0.001 so the smoothstep range never
    /// collapses.
    /// </summary>
    protected override string FragmentShaderSource => """
        #version 330 core
        in vec2 vUV;
        out vec4 fragColor;
        uniform float uIntensity;
        uniform float uPosX;
        uniform float uPosY;
        uniform float uSize;
        uniform float uEdge;
        uniform int uShape;
        uniform int uColorMode;
        uniform vec4 uColor;
        uniform float uColorTime;
        uniform float uColorSpeed;
        uniform vec4 uPalette[4];
        uniform float uAspect;
        uniform float uPhase;
        uniform int uLoop;

        vec3 hsl2rgb(float h) {
            return clamp(abs(mod(h * 6.0 + vec3(0, 4, 2), 6.0) - 3.0) - 1.0, 0.0, 1.0);
        }

        void main() {
            vec2 uv = vUV;
            uv.x *= uAspect;
            vec2 center = vec2(uPosX * uAspect, 1.0 - uPosY);

            float dist;
            if (uShape == 1) {
                // Bar
                dist = abs(uv.y - center.y);
            } else {
                dist = distance(uv, center);
            }

            float edge = max(uEdge, 0.001);
            float alpha = 1.0 - smoothstep(uSize - edge, uSize + edge, dist);
            alpha *= uIntensity;

            // Color cycling — phase-based when looping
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

            fragColor = vec4(col * alpha, alpha);
        }
        """;

    protected override void CacheUniformLocations()
    {
        _uIntensity = _shader.GetUniformLocation("uIntensity");
        _uPosX = _shader.GetUniformLocation("uPosX");
        _uPosY = _shader.GetUniformLocation("uPosY");
        _uSize = _shader.GetUniformLocation("uSize");
        _uEdge = _shader.GetUniformLocation("uEdge");
        _uShape = _shader.GetUniformLocation("uShape");
        _uColorMode = _shader.GetUniformLocation("uColorMode");
        _uColor = _shader.GetUniformLocation("uColor");
        _uColorTime = _shader.GetUniformLocation("uColorTime");
        _uColorSpeed = _shader.GetUniformLocation("uColorSpeed");
        _uAspect = _shader.GetUniformLocation("uAspect");
        _uPhase = _shader.GetUniformLocation("uPhase");
        _uLoop = _shader.GetUniformLocation("uLoop");
    }

    protected override void Render(IGLContext gl, int width, int height,
        EffectDefinition definition, float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        BeginRender();

        float intensity = Eval(definition, "intensity", time, duration, loop, 1f);
        float posX = Eval(definition, "posX", time, duration, loop, 0.5f);
        float posY = Eval(definition, "posY", time, duration, loop, 0.5f);
        float size = Eval(definition, "size", time, duration, loop, 0.15f);
        float edge = Eval(definition, "edge", time, duration, loop, 0.05f);
        // The float parameter is truncated to int, and the shader draws a bar only for the value 1
        // and a round spot for any other value.
        int shape = (int)Eval(definition, "shape", time, duration, loop, 0f);
        float r = Eval(definition, "red", time, duration, loop, 1f);
        float g = Eval(definition, "green", time, duration, loop, 1f);
        float b = Eval(definition, "blue", time, duration, loop, 1f);
        float colorSpeed = Eval(definition, "colorSpeed", time, duration, loop, 1f);

        _shader.SetUniform(_uIntensity, intensity);
        _shader.SetUniform(_uPosX, posX);
        _shader.SetUniform(_uPosY, posY);
        _shader.SetUniform(_uSize, size);
        _shader.SetUniform(_uEdge, edge);
        _shader.SetUniform(_uShape, shape);
        // The shader uses ColorMode 0 as the fixed color and 1 as a rainbow with hue colorPhase *
        // 0.5. Mode 3 blends through the four palette entries, and any other value gives a
        // pseudo-random hue that changes at each whole colorPhase step. For the palette,
        // colorPhase 5.25 gives index 1.25, a 25% blend from entry 1 toward entry 2.
        _shader.SetUniform(_uColorMode, (int)definition.ColorMode);
        _shader.SetUniform(_uColor, new System.Numerics.Vector4(r, g, b, 1f));
        // uPalette has no location cached in this class and is filled only through SetPalette.
        SetPalette();
        _shader.SetUniform(_uColorTime, time);
        _shader.SetUniform(_uColorSpeed, colorSpeed);
        _shader.SetUniform(_uAspect, (float)width / height);
        // With looping on, colorPhase is phase * colorSpeed, so the color depends on the position
        // within the loop rather than on accumulated time and repeats every loop.
        _shader.SetUniform(_uPhase, phase);
        _shader.SetUniform(_uLoop, loop ? 1 : 0);

        DrawQuad();
    }
}
