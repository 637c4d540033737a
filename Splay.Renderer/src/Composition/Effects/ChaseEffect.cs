/*
 * Draws a sweeping band pattern into whatever framebuffer is bound, using a fragment shader. On
 * each frame, Render reads the definition's keyframed properties, falling back to fixed defaults
 * when a property is absent, and pushes them as uniforms along with time, phase and the shared
 * four-colour palette. It then draws the fullscreen quad. The location fields are filled by
 * CacheUniformLocations during the base Initialize, so Initialize must run before Render. The
 * shader writes premultiplied colour: rgb is multiplied by the band alpha.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Composition.Effects;

/// <summary>
/// Moving light band GPU effect. Renders a sweeping band of color
/// that moves across the frame at a configurable speed and direction.
/// Supports opacity for background compositing.
/// </summary>
public sealed class ChaseEffect : Effect
{
    // Uniform locations
    private int _uIntensity;
    private int _uSpeed;
    private int _uWidth;
    private int _uTime;
    private int _uDirection;
    private int _uColorMode;
    private int _uColor;
    private int _uColor2;
    private int _uColorTime;
    private int _uColorSpeed;
    private int _uAspect;
    private int _uPhase;
    private int _uLoop;

    /// <summary>
    /// When looping, the scroll offset reaches speed*2 at phase 1, so the default speed 0.5 moves
    /// exactly one full width and mod(…,1.0) lands back on the start. Direction 1 reverses the
    /// scroll, 2 swings back and forth through abs(sin), and 3 folds pos around the centre so the
    /// pattern mirrors outward. The band alpha is smoothstep of sin(p*pi*width), so wherever the
    /// sine is negative the output is transparent. With width 2 that covers p in (0.5,1). Colour
    /// mode 3 walks the palette and blends each entry into the next, wrapping from 3 back to 0.
    /// </summary>
    protected override string FragmentShaderSource => @"#version 330 core
in vec2 vUV;
out vec4 fragColor;
uniform float uIntensity;
uniform float uSpeed;
uniform float uWidth;
uniform float uTime;
uniform int uDirection;
uniform int uColorMode;
uniform vec4 uColor;
uniform vec4 uColor2;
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
    float pos = vUV.x;

    // When looping, use phase * speed for seamless animation.
    // phase goes 0→1 over the duration, so phase * speed * 2.0 gives
    // speed*2 complete scroll cycles per loop — and wraps perfectly.
    float scrollOffset;
    if (uLoop > 0) {
        scrollOffset = uPhase * uSpeed * 2.0;
        if (uDirection == 1) scrollOffset = -scrollOffset;
        if (uDirection == 2) scrollOffset = abs(sin(uPhase * uSpeed * 3.14159)) * 2.0;
        if (uDirection == 3) {
            pos = abs(pos - 0.5) * 2.0;
            scrollOffset = uPhase * uSpeed * 2.0;
        }
    } else {
        scrollOffset = uTime * uSpeed * 2.0;
        if (uDirection == 1) scrollOffset = -scrollOffset;
        if (uDirection == 2) scrollOffset = abs(sin(uTime * uSpeed)) * 2.0;
        if (uDirection == 3) {
            pos = abs(pos - 0.5) * 2.0;
            scrollOffset = uTime * uSpeed * 2.0;
        }
    }

    float p = mod(pos + scrollOffset, 1.0);

    // Color cycling — phase-based when looping
    float colorPhase = (uLoop > 0) ? uPhase * uColorSpeed : uColorTime * uColorSpeed;

    // Color based on mode
    vec3 col;
    float alpha;
    if (uColorMode == 0) {
        col = uColor.rgb;
        float band = smoothstep(0.0, 0.15, sin(p * 3.14159 * uWidth)) * uIntensity;
        alpha = band;
    } else if (uColorMode == 1) {
        col = hsl2rgb(p + colorPhase * 0.1);
        float band = smoothstep(0.0, 0.15, sin(p * 3.14159 * uWidth)) * uIntensity;
        alpha = band;
    } else if (uColorMode == 2) {
        col = mix(uColor.rgb, uColor2.rgb, sin(p * 3.14159 * uWidth) * 0.5 + 0.5);
        float band = smoothstep(0.0, 0.15, sin(p * 3.14159 * uWidth)) * uIntensity;
        alpha = band;
    } else {
        float idx = mod(p * 4.0 + colorPhase, 4.0);
        int i0 = int(floor(idx));
        int i1 = int(mod(float(i0) + 1.0, 4.0));
        float f = fract(idx);
        col = mix(uPalette[i0].rgb, uPalette[i1].rgb, f);
        float band = smoothstep(0.0, 0.15, sin(p * 3.14159 * uWidth)) * uIntensity;
        alpha = band;
    }

    fragColor = vec4(col * alpha, alpha);
}";

    /// <summary>
    /// The base Initialize calls this after compiling the shader. Each string must match a uniform
    /// name in FragmentShaderSource exactly.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        _uIntensity = _shader.GetUniformLocation("uIntensity");
        _uSpeed = _shader.GetUniformLocation("uSpeed");
        _uWidth = _shader.GetUniformLocation("uWidth");
        _uTime = _shader.GetUniformLocation("uTime");
        _uDirection = _shader.GetUniformLocation("uDirection");
        _uColorMode = _shader.GetUniformLocation("uColorMode");
        _uColor = _shader.GetUniformLocation("uColor");
        _uColor2 = _shader.GetUniformLocation("uColor2");
        _uColorTime = _shader.GetUniformLocation("uColorTime");
        _uColorSpeed = _shader.GetUniformLocation("uColorSpeed");
        _uAspect = _shader.GetUniformLocation("uAspect");
        _uPhase = _shader.GetUniformLocation("uPhase");
        _uLoop = _shader.GetUniformLocation("uLoop");
    }

    /// <summary>
    /// Reached through RenderToFbo, which has already bound, cleared and sized the target
    /// framebuffer.
    /// </summary>
    protected override void Render(IGLContext gl, int width, int height, Models.EffectDefinition definition, float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        BeginRender();

        // The defaults apply only when the definition has no property of that name. They give a
        // red primary, a blue secondary, intensity 1, speed 0.5 and width 2.
        var intensity = Eval(definition, "intensity", time, duration, loop, 1.0f);
        var speed = Eval(definition, "speed", time, duration, loop, 0.5f);
        var wid = Eval(definition, "width", time, duration, loop, 2.0f);
        var red = Eval(definition, "red", time, duration, loop, 1f);
        var green = Eval(definition, "green", time, duration, loop, 0f);
        var blue = Eval(definition, "blue", time, duration, loop, 0f);
        var red2 = Eval(definition, "red2", time, duration, loop, 0f);
        var green2 = Eval(definition, "green2", time, duration, loop, 0f);
        var blue2 = Eval(definition, "blue2", time, duration, loop, 1f);
        var colorSpeed = Eval(definition, "colorSpeed", time, duration, loop, 1f);
        // The cast truncates toward zero, so a keyframed value of 1.9 selects direction 1 and 2.0
        // selects the ping-pong mode.
        var direction = (int)Eval(definition, "direction", time, duration, loop, 0f);

        _shader.SetUniform(_uIntensity, intensity);
        _shader.SetUniform(_uSpeed, speed);
        _shader.SetUniform(_uWidth, wid);
        _shader.SetUniform(_uTime, time);
        _shader.SetUniform(_uDirection, direction);
        // The shader uses 0 for solid colour, 1 for a hue sweep and 2 for a two-colour blend. Any
        // other value falls through to the palette branch.
        _shader.SetUniform(_uColorMode, (int)definition.ColorMode);
        _shader.SetUniform(_uColor, new Vector4(red, green, blue, 1));
        _shader.SetUniform(_uColor2, new Vector4(red2, green2, blue2, 1));
        // This must follow BeginRender, because uniforms go to the program made current there.
        SetPalette();
        // This receives the same value as uTime. The shader reads it only when uLoop is 0;
        // otherwise colour cycling follows phase.
        _shader.SetUniform(_uColorTime, time);
        _shader.SetUniform(_uColorSpeed, colorSpeed);
        _shader.SetUniform(_uAspect, (float)width / height);
        _shader.SetUniform(_uPhase, phase);
        // This flag switches the shader from time-driven to phase-driven motion and colour, so a
        // loop ends where it started.
        _shader.SetUniform(_uLoop, loop ? 1 : 0);

        DrawQuad();
    }
}
