/*
 * Draws animated concentric rings around a movable center by uploading parameters to a fragment
 * shader and drawing one quad. Each frame, Render rescales the raw parameter values, which default
 * between 0 and 255, into the ranges the shader uses. It then uploads them to uniform locations
 * cached earlier by CacheUniformLocations and draws. The ring phase lives in _pulse. Nothing in
 * the class advances it; callers set it through ElapsedTime or SetPhase, and UpdateState leaves it
 * alone.
 */
using Splay.Renderer.Models;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Circles scene - concentric circle pattern
/// </summary>
public sealed class CirclesScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    /// <summary>
    /// These parameter objects are created once in the constructor and also exposed through
    /// Parameters, so a value edited through that sequence is the value Render rescales on the next
    /// frame.
    /// </summary>
    private readonly OpenGlSceneParameter _thickness;
    private readonly OpenGlSceneParameter _spacing;
    private readonly OpenGlSceneParameter _centerX;
    private readonly OpenGlSceneParameter _centerY;
    private readonly OpenGlSceneParameter _innerRadius;
    private readonly OpenGlSceneParameter _edgeSmoothness;
    private readonly OpenGlSceneParameter _foregroundR;
    private readonly OpenGlSceneParameter _foregroundG;
    private readonly OpenGlSceneParameter _foregroundB;
    private readonly OpenGlSceneParameter _backgroundR;
    private readonly OpenGlSceneParameter _backgroundG;
    private readonly OpenGlSceneParameter _backgroundB;
    /// <summary>
    /// Ring phase in ring periods. The shader subtracts it inside fract, so each whole unit moves
    /// every ring by exactly one spacing and gives the same image, while fractional growth shifts
    /// the rings outward.
    /// </summary>
    private float _pulse;
    /// <summary>
    /// Uniform locations, filled by CacheUniformLocations and read by every Render call; they hold
    /// 0 until that lookup has run.
    /// </summary>
    private int _rendersizeLocation;
    private int _thicknessLocation;
    private int _spacingLocation;
    private int _pulseLocation;
    private int _centerLocation;
    private int _innerRadiusLocation;
    private int _edgeSmoothnessLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;
    
    /// <summary>
    /// The shader doubles each pixel's distance from the center, with the axes scaled so circles
    /// stay round on non-square outputs, and turns it into a sawtooth with fract. The smoothstep
    /// pair lights the part of each period between thickness and 1 − thickness, so the lit share is
    /// 1 − 2 × thickness. The inner mask then compares the same doubled distance against
    /// innerRadius.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                                    #version 330 core

                                                    uniform float thickness;
                                                    uniform float spacing;
                                                    uniform float speed;
                                                    uniform float pulse;
                                                    uniform vec2 center;
                                                    uniform float innerRadius;
                                                    uniform float edgeSmoothness;
                                                    uniform vec4 foregroundColor;
                                                    uniform vec4 backgroundColor;

                                                    in vec4 isf_Position;
                                                    in vec2 isf_FragNormCoord;
                                                    uniform vec2 RENDERSIZE;
                                                    #define gl_FragColor isf_FragColor
                                                    out vec4 gl_FragColor;

                                                    const float pi = 3.14159265359;

                                                    void main() {
                                                        // Normalize coordinates with custom center point
                                                        vec2 uv = isf_FragNormCoord - center;
                                                        if(RENDERSIZE.x < RENDERSIZE.y) {
                                                            uv.x *= RENDERSIZE.x / RENDERSIZE.y;
                                                        } else {
                                                            uv.y *= RENDERSIZE.y / RENDERSIZE.x;
                                                        }

                                                        // Calculate distance from center
                                                        float dist = length(uv) * 2.0;

                                                        // Create pulsing rings pattern with spacing control
                                                        // Higher spacing = more gap between rings (divide to spread them out)
                                                        const float ringCount = 15.0; // Fixed at 15 rings
                                                        float pattern = fract((dist * ringCount / spacing) - pulse);

                                                        // Create rings with constant thickness and configurable edge smoothness
                                                        float ring = smoothstep(thickness - edgeSmoothness, thickness, pattern) *
                                                                     smoothstep(thickness - edgeSmoothness, thickness, 1.0 - pattern);

                                                        // Apply inner radius (donut effect)
                                                        float innerMask = smoothstep(innerRadius - 0.01, innerRadius + 0.01, dist);
                                                        ring *= innerMask;

                                                        // Mix between foreground and background based on ring pattern
                                                        vec4 finalColor = mix(backgroundColor, foregroundColor, ring);

                                                        // Clamp near-black values to pure black to avoid dim grey on LEDs
                                                        // Threshold of ~0.004 (1/255) ensures RGB values below this become exactly 0.0
                                                        const float blackThreshold = 0.004;
                                                        if (finalColor.r < blackThreshold) finalColor.r = 0.0;
                                                        if (finalColor.g < blackThreshold) finalColor.g = 0.0;
                                                        if (finalColor.b < blackThreshold) finalColor.b = 0.0;

                                                        gl_FragColor = finalColor;
                                                    }
                                                    """;
    
    public CirclesScene()
    {
        _thickness = new OpenGlSceneParameter { Name = "Thickness", Value = 25, DefaultValue = 25 };
        _spacing = new OpenGlSceneParameter { Name = "Spacing", Value = 128, DefaultValue = 128 };
        _centerX = new OpenGlSceneParameter { Name = "CenterX", Value = 128, DefaultValue = 128 };
        _centerY = new OpenGlSceneParameter { Name = "CenterY", Value = 128, DefaultValue = 128 };
        _innerRadius = new OpenGlSceneParameter { Name = "InnerRadius", Value = 0, DefaultValue = 0 };
        _edgeSmoothness = new OpenGlSceneParameter { Name = "EdgeSmoothness", Value = 5, DefaultValue = 5 };
        _foregroundR = new OpenGlSceneParameter { Name = "ForegroundRed", Value = 255, DefaultValue = 255 };
        _foregroundG = new OpenGlSceneParameter { Name = "ForegroundGreen", Value = 255, DefaultValue = 255 };
        _foregroundB = new OpenGlSceneParameter { Name = "ForegroundBlue", Value = 255, DefaultValue = 255 };
        _backgroundR = new OpenGlSceneParameter { Name = "BackgroundRed", Value = 0, DefaultValue = 0 };
        _backgroundG = new OpenGlSceneParameter { Name = "BackgroundGreen", Value = 0, DefaultValue = 0 };
        _backgroundB = new OpenGlSceneParameter { Name = "BackgroundBlue", Value = 0, DefaultValue = 0 };
        
        // The array lists the same objects held in the fields, in this order, so anything
        // iterating Parameters edits what Render reads.
        Parameters = new[] { 
            _thickness, _spacing, _centerX, _centerY, _innerRadius, _edgeSmoothness, 
            _foregroundR, _foregroundG, _foregroundB, _backgroundR, _backgroundG, _backgroundB 
        };
    }
    
    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    public override SceneType Scene => SceneType.Circles;

    /// <summary>
    /// ElapsedTime is the ring phase itself, not seconds; the double is narrowed to float when
    /// written.
    /// </summary>
    public override double ElapsedTime
    {
        get => _pulse;
        set => _pulse = (float)value;
    }

    /// <summary>
    /// Each uniform is looked up by the exact name declared in the shader source, so renaming one
    /// side without the other leaves that value unset.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _thicknessLocation = _shader.GetUniformLocation("thickness");
        _spacingLocation = _shader.GetUniformLocation("spacing");
        _pulseLocation = _shader.GetUniformLocation("pulse");
        _centerLocation = _shader.GetUniformLocation("center");
        _innerRadiusLocation = _shader.GetUniformLocation("innerRadius");
        _edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        // All uniforms are uploaded after BeginRender and before DrawQuad, so the quad is drawn
        // with this frame's values.
        BeginRender();
        
        // Set uniforms using cached locations
        _shader.SetUniform(_rendersizeLocation, new System.Numerics.Vector2(width, height));
        
        // Normalize parameters to intended ranges
        float normalizedThickness = 0.5f - (_thickness.Value / 255f) * 0.49f; // 0.01 to 0.5 range
        // A larger Thickness gives a smaller threshold and so thicker rings: the default 25 maps
        // to 0.5 − 0.098 × 0.49 ≈ 0.452, lighting about 1 − 2 × 0.452 ≈ 0.096 of each period,
        // while 255 gives 0.01 and lights about 0.98.
        _shader.SetUniform(_thicknessLocation, normalizedThickness);
        
        float normalizedSpacing = 0.1f + (_spacing.Value / 255f) * 14.9f; // 0.1 to 15.0 range
        // Spacing divides the shader's fixed 15 periods per unit of doubled distance. The default
        // 128 gives 0.1 + 0.502 × 14.9 ≈ 7.58, about 1.98 periods per unit. A value of 0 gives 0.1
        // and 150 periods, and the 0.1 floor keeps the divisor above zero.
        _shader.SetUniform(_spacingLocation, normalizedSpacing);
        
        // The pulse goes to the shader unscaled, so a phase set by SetPhase reaches it unchanged.
        _shader.SetUniform(_pulseLocation, _pulse);
        
        // Normalize center point to 0.0-1.0 range (0.5 = center)
        float centerX = _centerX.Value / 255f;
        float centerY = _centerY.Value / 255f;
        // The default 128 gives about 0.502 on each axis, just off the exact middle; the shader
        // subtracts this point before its aspect correction.
        _shader.SetUniform(_centerLocation, new System.Numerics.Vector2(centerX, centerY));
        
        // Normalize inner radius to 0.0-1.0 range (0.0 = solid center, 1.0 = fully hollow)
        float normalizedInnerRadius = (_innerRadius.Value / 255f) * 1.0f;
        // The shader tests this against the doubled distance, so 1.0 blanks a disk of radius 0.5
        // in normalized units, with a soft edge of ±0.01. The default 0 masks only a tiny soft dot
        // at the center.
        _shader.SetUniform(_innerRadiusLocation, normalizedInnerRadius);
        
        // Normalize edge smoothness (0 = sharp, 255 = soft)
        float normalizedEdgeSmoothness = (_edgeSmoothness.Value / 255f) * 0.1f;
        // This is at most 0.1, so each ring edge ramps over up to a tenth of a period; the default
        // 5 gives about 0.002, a nearly hard edge.
        _shader.SetUniform(_edgeSmoothnessLocation, normalizedEdgeSmoothness);
        
        // Convert RGB to 0.0-1.0 range and set as separate vec4 colors
        float fgR = _foregroundR.Value / 255f;
        float fgG = _foregroundG.Value / 255f;
        float fgB = _foregroundB.Value / 255f;
        // Alpha is fixed at 1 for both colors, and the shader blends from background to foreground
        // by ring coverage.
        _shader.SetUniform(_foregroundColorLocation, new System.Numerics.Vector4(fgR, fgG, fgB, 1.0f));
        
        float bgR = _backgroundR.Value / 255f;
        float bgG = _backgroundG.Value / 255f;
        float bgB = _backgroundB.Value / 255f;
        _shader.SetUniform(_backgroundColorLocation, new System.Numerics.Vector4(bgR, bgG, bgB, 1.0f));

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        // No state update needed - ElapsedTime (_pulse) is driven externally
    }

    /// <summary>
    /// Set phase externally for perfect loop synchronization.
    /// Maps phase [0, 1) to ring expansion cycles [0, cyclesPerLoop).
    /// At cyclesPerLoop=30 the scene returns identically to its start.
    /// </summary>
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // Whole values of phase × cyclesPerLoop give the start image, so phase 1 matches phase 0
        // for any integer cyclesPerLoop. With 30 cycles, phase 0.25 sets the pulse to 7.5, which
        // shifts the rings by half a spacing from the start.
        _pulse = phase * cyclesPerLoop;
    }
}
