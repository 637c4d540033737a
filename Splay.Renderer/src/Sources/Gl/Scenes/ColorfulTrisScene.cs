/*
 * Draws layered triangle tilings whose colors rotate around the hue wheel, using one fragment
 * shader on a full quad. Render rescales the raw density, saturation and brightness into narrow
 * shader ranges and uploads them with the hue offset. The hue offset is the only animated state.
 * Callers set it through ElapsedTime or SetPhase, and UpdateState leaves it unchanged. An optional
 * variation name passed to the constructor is handed to SceneVariationManager together with the
 * parameter array.
 */
using Splay.Renderer.Models;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Colorful Tris scene - grid of triangles with rotating hue colors
/// </summary>
public sealed class ColorfulTrisScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    private readonly OpenGlSceneParameter _density;
    private readonly OpenGlSceneParameter _saturation;
    private readonly OpenGlSceneParameter _brightness;
    /// <summary>
    /// Hue offset added to every pixel's hue. The shader's hsv2rgb takes fract of the hue, so each
    /// whole unit is one full turn of the color wheel and gives the same image.
    /// </summary>
    private float _hueOffset;
    private int _hueOffsetLocation;
    private int _rendersizeLocation;
    private int _densityLocation;
    private int _saturationLocation;
    private int _brightnessLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;
    
    /// <summary>
    /// The centered, aspect-corrected position goes to GetLocation at three scales, density × 12, 6
    /// and 3. GetLocation splits space into triangles repeating every 8 units and returns a
    /// per-triangle index times a hash. The weighted sum of the three results gives each pixel's
    /// base hue, and hueOffset turns all hues together.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                                    #version 330 core

                                                    uniform float hueOffset;
                                                    uniform float density;
                                                    uniform float saturation;
                                                    uniform float brightness;
                                                    uniform vec2 RENDERSIZE;

                                                    in vec4 isf_Position;
                                                    in vec2 isf_FragNormCoord;
                                                    #define gl_FragColor isf_FragColor
                                                    out vec4 gl_FragColor;

                                                    float rand(vec2 co)
                                                    {
                                                        return fract(sin(dot(co.xy, vec2(12.9898, 78.233))) * 43758.5453);
                                                    }

                                                    float GetLocation(vec2 s, float d)
                                                    {
                                                        vec2 f = s * d;

                                                        // tris
                                                        f = mod(f, 8.); // because i failed somewhere

                                                        f = f + vec2(0, 0.5) * floor(f).x;
                                                        s = fract(f);
                                                        f = floor(f);

                                                        d = s.y - 0.5;
                                                        float l = abs(d) + 0.5 * s.x;
                                                        float ff = f.x + f.y;
                                                        f = mix(f, f + sign(d) * vec2(0, 0.5), step(0.5, l));
                                                        l = mix(ff, ff + sign(d) * 0.5, step(0.5, l));

                                                        return l * rand(vec2(f));
                                                    }

                                                    vec3 hsv2rgb(float h, float s, float v)
                                                    {
                                                        vec3 c = smoothstep(2./6., 1./6., abs(fract(h) - vec3(0.5, 2./6., 4./6.)));
                                                        c.r = 1. - c.r;
                                                        return (s + (1. - s) * c) * v;
                                                    }

                                                    vec3 getRandomColor(float f, float t, float sat, float val)
                                                    {
                                                        return hsv2rgb(f + t, sat, val);
                                                    }

                                                    void main()
                                                    {
                                                        float time = hueOffset;

                                                        vec2 s = (isf_FragNormCoord - 0.5);
                                                        if (RENDERSIZE.x < RENDERSIZE.y)
                                                        {
                                                            s.x *= RENDERSIZE.x / RENDERSIZE.y;
                                                        }
                                                        else
                                                        {
                                                            s.y *= RENDERSIZE.y / RENDERSIZE.x;
                                                        }

                                                        float f[3];
                                                        f[0] = GetLocation(s, density * 12.);
                                                        f[1] = GetLocation(s, density * 6.);
                                                        f[2] = GetLocation(s, density * 3.);

                                                        vec3 color = getRandomColor(f[1] * 0.05 + 0.01 * f[0] + 0.9 * f[2], time, saturation, brightness);

                                                        gl_FragColor = vec4(color, 1.0);
                                                    }

                                                    """;

    /// <summary>
    /// With a null variationName, the defaults set below stay in place.
    /// </summary>
    public ColorfulTrisScene(string? variationName = null)
    {
        _density = new OpenGlSceneParameter("Density", 128);
        _saturation = new OpenGlSceneParameter("Saturation", 140);  // ~0.55 normalized
        _brightness = new OpenGlSceneParameter("Brightness", 230);  // ~0.90 normalized
        
        // Parameters is assigned before the variation is applied, so ApplyVariation receives the
        // same objects that Render later reads.
        Parameters = new[] { _density, _saturation, _brightness };

        // Apply variation if specified
        if (variationName != null)
        {
            SceneVariationManager.ApplyVariation(SceneType.ColorfulTris, variationName, Parameters);
        }
    }
    
    public override SceneType Scene => SceneType.ColorfulTris;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// ElapsedTime is the hue offset itself, in whole-turn units rather than seconds, narrowed to
    /// float when written.
    /// </summary>
    public override double ElapsedTime
    {
        get => _hueOffset;
        set => _hueOffset = (float)value;
    }

    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);
        _hueOffsetLocation = _shader.GetUniformLocation("hueOffset");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _densityLocation = _shader.GetUniformLocation("density");
        _saturationLocation = _shader.GetUniformLocation("saturation");
        _brightnessLocation = _shader.GetUniformLocation("brightness");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();
        
        // Set uniforms using cached locations
        _shader.SetUniform(_hueOffsetLocation, _hueOffset);
        _shader.SetUniform(_rendersizeLocation, new System.Numerics.Vector2(width, height));
        
        // Normalize parameters to intended ranges
        float normalizedDensity = 0.5f + (_density.Value / 255f); // 0.5 to 1.5 range
        // The default 128 gives 0.5 + 0.502 ≈ 1.0, and the span of 0.5 to 1.5 means the triangle
        // scale changes by at most three times across the whole range.
        _shader.SetUniform(_densityLocation, normalizedDensity);

        float normalizedSaturation = 0.2f + (_saturation.Value / 255f) * 0.3f; // 0.2 to 0.5 range
        // Saturation is squeezed into 0.2 to 0.5; the default 140 gives 0.2 + 0.549 × 0.3 ≈ 0.365.
        _shader.SetUniform(_saturationLocation, normalizedSaturation);

        float normalizedBrightness = 0.5f + (_brightness.Value / 255f) * 0.5f; // 0.5 to 1.0 range
        // The default 230 gives 0.5 + 0.902 × 0.5 ≈ 0.95, and even 0 keeps half brightness.
        _shader.SetUniform(_brightnessLocation, normalizedBrightness);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        // No state update needed - ElapsedTime (_hueOffset) is driven externally
    }

    /// <summary>
    /// Set phase externally for perfect loop synchronization.
    /// Maps phase [0, 1) to hue cycles [0, cyclesPerLoop).
    /// At cyclesPerLoop=30 the scene returns identically to its start.
    /// </summary>
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // An integer product gives the start image again. With 30 cycles, phase 0.1 sets the
        // offset to 3, identical to phase 0, while phase 0.05 gives 1.5 and turns every hue half
        // way round the wheel.
        _hueOffset = phase * cyclesPerLoop;
    }
}
