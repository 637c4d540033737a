/*
 * Draws falling rain streaks with a fragment shader on one quad. The shader splits the screen into
 * vertical columns, gives each column hashed speed, offset, brightness and width, and drops two
 * streak heads through it. Render rescales ten byte-range parameters (0 to 255) into the float
 * ranges the shader expects and sends them as uniforms, together with the render size and the
 * current time. CacheUniformLocations must fill the location fields before Render reads them. The
 * only state is _time, set through ElapsedTime or SetPhase, so each frame depends only on time and
 * parameters.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class RainfallScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    /// <summary>
    /// Byte-range parameters with their defaults; Render divides each by 255 before rescaling, so
    /// 128 becomes about 0.502.
    /// </summary>
    private readonly OpenGlSceneParameter _density = new("Density", 128);
    private readonly OpenGlSceneParameter _streakLength = new("StreakLength", 150);
    private readonly OpenGlSceneParameter _dropWidth = new("DropWidth", 128);
    private readonly OpenGlSceneParameter _intensity = new("Intensity", 200);
    private readonly OpenGlSceneParameter _foregroundR = new("ForegroundRed", 0);
    private readonly OpenGlSceneParameter _foregroundG = new("ForegroundGreen", 255);
    private readonly OpenGlSceneParameter _foregroundB = new("ForegroundBlue", 0);
    private readonly OpenGlSceneParameter _backgroundR = new("BackgroundRed", 0);
    private readonly OpenGlSceneParameter _backgroundG = new("BackgroundGreen", 0);
    private readonly OpenGlSceneParameter _backgroundB = new("BackgroundBlue", 0);

    /// <summary>
    /// Value sent as the shader's TIME; because Render fixes speed at 1, one unit is one whole fall
    /// for a speed-1 column.
    /// </summary>
    private float _time;
    /// <summary>
    /// Uniform locations are filled by CacheUniformLocations and read by Render on every frame;
    /// they hold 0 until that call.
    /// </summary>
    private int _rendersizeLocation;
    private int _timeLocation;
    private int _speedLocation;
    private int _densityLocation;
    private int _streakLengthLocation;
    private int _dropWidthLocation;
    private int _intensityLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    /// <summary>
    /// Each fragment finds its column from uv.x and hashes the column index with fixed offsets to
    /// get independent per-column values. colSpeed is 1 + floor(colRand * 2), so only 1 or 2. The
    /// trail is lit only above the head, out to streakLength, with a squared falloff. A second head
    /// with its own hashes and 0.7 of the length is added at 0.6 strength, and the brighter of the
    /// two is kept. With the default density, columns ≈ 10 + 0.502 * 90 ≈ 55.2, so uv.x = 0.5 lands
    /// in column 27.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                                    #version 330 core

                                                    uniform float TIME;
                                                    uniform float speed;
                                                    uniform float density;
                                                    uniform float streakLength;
                                                    uniform float dropWidth;
                                                    uniform float intensity;
                                                    uniform vec3 foregroundColor;
                                                    uniform vec3 backgroundColor;
                                                    uniform vec2 RENDERSIZE;

                                                    in vec2 isf_FragNormCoord;
                                                    #define gl_FragColor isf_FragColor
                                                    out vec4 gl_FragColor;

                                                    // Pseudo-random hash function
                                                    float hash(float n) {
                                                        return fract(sin(n) * 43758.5453123);
                                                    }

                                                    float hash2(vec2 p) {
                                                        return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453123);
                                                    }

                                                    void main() {
                                                        vec2 uv = isf_FragNormCoord;

                                                        // Aspect ratio correction
                                                        float aspect = RENDERSIZE.x / RENDERSIZE.y;

                                                        // Number of columns based on density
                                                        float columns = 10.0 + density * 90.0;

                                                        // Which column this pixel belongs to
                                                        float colIndex = floor(uv.x * columns);
                                                        float colFrac = fract(uv.x * columns);

                                                        // Center the streak within the column
                                                        float colCenter = abs(colFrac - 0.5) * 2.0;

                                                        // Per-column random properties
                                                        float colRand = hash(colIndex);
                                                        float colSpeed = 1.0 + floor(colRand * 2.0); // whole falls per unit of TIME, so phase loops meet
                                                        float colOffset = hash(colIndex + 100.0);
                                                        float colBrightness = 0.3 + hash(colIndex + 200.0) * 0.7;

                                                        // Streak width controlled by dropWidth parameter
                                                        float streakW = dropWidth * (0.5 + hash(colIndex + 300.0) * 0.5);
                                                        float inStreak = 1.0 - smoothstep(0.0, streakW, colCenter);

                                                        // Vertical position of the streak head (falling down)
                                                        float headY = 1.0 - fract(TIME * speed * colSpeed + colOffset);

                                                        // Distance from head, going upward (trail is above the head)
                                                        float dist = uv.y - headY;

                                                        // The streak fades from head upward over streakLength
                                                        float trail = 0.0;
                                                        if (dist >= 0.0 && dist <= streakLength) {
                                                            trail = 1.0 - dist / streakLength;
                                                            trail = trail * trail; // Quadratic falloff for nicer look
                                                        }

                                                        // Add a second streak layer with different timing for more fullness
                                                        float colRand2 = hash(colIndex + 500.0);
                                                        float headY2 = 1.0 - fract(TIME * speed * (1.0 + floor(colRand2 * 2.0)) + hash(colIndex + 600.0));
                                                        float dist2 = uv.y - headY2;
                                                        float trail2 = 0.0;
                                                        if (dist2 >= 0.0 && dist2 <= streakLength * 0.7) {
                                                            trail2 = 1.0 - dist2 / (streakLength * 0.7);
                                                            trail2 = trail2 * trail2;
                                                        }

                                                        float pixelIntensity = max(trail, trail2 * 0.6) * inStreak * colBrightness * intensity;

                                                        vec3 color = mix(backgroundColor, foregroundColor, clamp(pixelIntensity, 0.0, 1.0));
                                                        gl_FragColor = vec4(color, 1.0);
                                                    }
                                                    """;

    /// <summary>
    /// The uniform names in this source must match the strings passed to GetUniformLocation in
    /// CacheUniformLocations.
    /// </summary>
    protected override string FragmentShaderSource => _fragmentShaderSource;

    public RainfallScene()
    {
        // Parameters exposes the fields in this order.
        Parameters =
        [
            _density,
            _streakLength,
            _dropWidth,
            _intensity,
            _foregroundR,
            _foregroundG,
            _foregroundB,
            _backgroundR,
            _backgroundG,
            _backgroundB,
        ];
    }

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }
    public override SceneType Scene => SceneType.Rainfall;

    /// <summary>
    /// The setter narrows the double to float, because the shader's TIME uniform is a float.
    /// </summary>
    public override double ElapsedTime
    {
        get => _time;
        set => _time = (float)value;
    }

    /// <summary>
    /// Looks up each uniform by name once, so Render can set it by location. Throws
    /// ArgumentNullException if _shader has not been created yet.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _timeLocation = _shader.GetUniformLocation("TIME");
        _speedLocation = _shader.GetUniformLocation("speed");
        _densityLocation = _shader.GetUniformLocation("density");
        _streakLengthLocation = _shader.GetUniformLocation("streakLength");
        _dropWidthLocation = _shader.GetUniformLocation("dropWidth");
        _intensityLocation = _shader.GetUniformLocation("intensity");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    /// <summary>
    /// BeginRender runs before any uniform is set and DrawQuad after all of them, so the draw uses
    /// this frame's values.
    /// </summary>
    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));
        _shader.SetUniform(_timeLocation, _time);
        // Fixing speed at 1 keeps whole-number TIME values aligned with whole falls, which
        // SetPhase depends on.
        _shader.SetUniform(_speedLocation, 1.0f);

        // Density: controls number of columns (more columns = more streaks)
        float densityVal = _density.Value / 255f;
        // The default of 128 gives 0.502, which the shader turns into about 55 columns.
        _shader.SetUniform(_densityLocation, densityVal);

        // Streak length: how long each streak trail is (0.05 to 0.6 in UV space)
        float streakLen = 0.05f + (_streakLength.Value / 255f) * 0.55f;
        // Range 0.05 to 0.6. The default of 150 gives 0.05 + 0.588 * 0.55 ≈ 0.374, so a trail
        // spans about 37% of the height.
        _shader.SetUniform(_streakLengthLocation, streakLen);

        // Drop width: width of each streak within its column
        float dropW = 0.05f + (_dropWidth.Value / 255f) * 0.95f;
        // Range 0.05 to 1.0. The shader compares it with the distance from the column centre
        // scaled to 0..1, so 1.0 lets a streak fill its column. The default of 128 gives about
        // 0.527.
        _shader.SetUniform(_dropWidthLocation, dropW);

        // Intensity: brightness multiplier
        float intensityVal = (_intensity.Value / 255f) * 2.0f;
        // Range 0 to 2. The shader clamps the final product to 1 before mixing, so values above 1
        // push more of each trail to the full foreground colour. The default of 200 gives about
        // 1.57.
        _shader.SetUniform(_intensityLocation, intensityVal);

        // Colors
        var foreground = new Vector3(
            _foregroundR.Value / 255f,
            _foregroundG.Value / 255f,
            _foregroundB.Value / 255f
        );

        // Both colours are byte channels scaled to 0..1. The shader blends from background to
        // foreground by the clamped pixel intensity, so the defaults draw green rain on black.
        var background = new Vector3(
            _backgroundR.Value / 255f,
            _backgroundG.Value / 255f,
            _backgroundB.Value / 255f
        );

        _shader.SetUniform(_foregroundColorLocation, foreground);
        _shader.SetUniform(_backgroundColorLocation, background);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        // No state update needed - fully time-driven
    }

    /// <summary>
    /// Maps phase 0..1 to TIME 0..cyclesPerLoop. Since every colSpeed is 1 or 2, TIME * colSpeed is
    /// a whole number at phase 0 and at phase 1, so fract returns every head to its start. For
    /// example, cyclesPerLoop 3 gives TIME 3, and a speed-2 column completes 6 falls.
    /// </summary>
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        _time = phase * cyclesPerLoop;
    }
}
