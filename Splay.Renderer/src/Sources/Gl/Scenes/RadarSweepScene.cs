/*
 * Draws a radar-style wedge that fills one angular slice around a chosen center with the
 * foreground color and paints every other pixel with the background color. The sweep angle is not
 * advanced by UpdateState; only SetPhase or the ElapsedTime setter move it. CacheUniformLocations
 * has to run once the shader exists, because Render writes every uniform through those cached
 * locations. Each frame Render turns the raw 0–255 parameters into radians, a normalized center
 * and colors, and then draws a full-screen quad.
 */
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class RadarSweepScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    /// <summary>
    /// GLSL mod returns a value with the divisor's sign, so relAngle falls in [-pi, pi) and the
    /// wedge covers the angles from sweepAngle up to sweepAngle+wedgeSize. edgeDist is the distance
    /// to the nearer wedge edge, so smoothstep fades both sides. For example, with wedgeSize 0.5
    /// and edgeSmoothness 0.2, relAngle 0.1 gives edgeDist 0.1 and intensity 0.5. Only x is scaled
    /// by the aspect ratio, and that happens after center is subtracted.
    /// </summary>
    private const string _fragmentShaderSource = /*glsl*/"""

        #version 330 core

        uniform float sweepAngle;
        uniform float wedgeSize;
        uniform float edgeSmoothness;
        uniform vec2 center;
        uniform vec3 foregroundColor;
        uniform vec3 backgroundColor;
        uniform vec2 RENDERSIZE;

        in vec2 isf_FragNormCoord;
        #define gl_FragColor isf_FragColor
        out vec4 gl_FragColor;

        const float pi = 3.14159265359;
        const float TWO_PI = 6.28318530718;

        void main() {
            // Center coordinates with aspect correction and custom center
            vec2 uv = isf_FragNormCoord - center;
            float aspect = RENDERSIZE.x / RENDERSIZE.y;
            uv.x *= aspect;

            // Polar coordinates
            float angle = atan(uv.y, uv.x); // -pi to pi

            // Angle relative to sweep position (wrap to -pi..pi)
            float relAngle = mod(angle - sweepAngle + pi, TWO_PI) - pi;

            // Wedge with optional edge smoothness
            float intensity = 0.0;
            if (relAngle >= 0.0 && relAngle <= wedgeSize) {
                float edgeDist = min(relAngle, wedgeSize - relAngle);
                if (edgeSmoothness > 0.001) {
                    intensity = smoothstep(0.0, edgeSmoothness, edgeDist);
                } else {
                    intensity = 1.0;
                }
            }

            vec3 color = mix(backgroundColor, foregroundColor, intensity);
            gl_FragColor = vec4(color, 1.0);
        }
        """;

    private readonly OpenGlSceneParameter _wedgeSize;
    private readonly OpenGlSceneParameter _edgeSmoothness;
    private readonly OpenGlSceneParameter _centerX;
    private readonly OpenGlSceneParameter _centerY;
    private readonly OpenGlSceneParameter _foregroundR;
    private readonly OpenGlSceneParameter _foregroundG;
    private readonly OpenGlSceneParameter _foregroundB;
    private readonly OpenGlSceneParameter _backgroundR;
    private readonly OpenGlSceneParameter _backgroundG;
    private readonly OpenGlSceneParameter _backgroundB;
    /// <summary>
    /// Sweep angle in radians, sent to the shader as sweepAngle. It is never wrapped here, because
    /// the shader's mod makes any multiple of 2π equivalent.
    /// </summary>
    private float _currentAngle;
    private int _rendersizeLocation;
    private int _sweepAngleLocation;
    private int _wedgeSizeLocation;
    private int _edgeSmoothnessLocation;
    private int _centerLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    public RadarSweepScene()
    {
        _wedgeSize = new OpenGlSceneParameter("WedgeSize", 40);
        _edgeSmoothness = new OpenGlSceneParameter("EdgeSmoothness", 30);
        _centerX = new OpenGlSceneParameter("CenterX", 128);
        _centerY = new OpenGlSceneParameter("CenterY", 128);
        _foregroundR = new OpenGlSceneParameter("ForegroundRed", 0);
        _foregroundG = new OpenGlSceneParameter("ForegroundGreen", 255);
        _foregroundB = new OpenGlSceneParameter("ForegroundBlue", 0);
        _backgroundR = new OpenGlSceneParameter("BackgroundRed", 0);
        _backgroundG = new OpenGlSceneParameter("BackgroundGreen", 0);
        _backgroundB = new OpenGlSceneParameter("BackgroundBlue", 0);

        Parameters = [
            _wedgeSize,
            _edgeSmoothness,
            _centerX,
            _centerY,
            _foregroundR,
            _foregroundG,
            _foregroundB,
            _backgroundR,
            _backgroundG,
            _backgroundB
        ];
    }

    public override SceneType Scene => SceneType.RadarSweep;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Reads and writes the sweep angle in radians, not a time in seconds.
    /// </summary>
    public override double ElapsedTime
    {
        get => _currentAngle;
        set => _currentAngle = (float)value;
    }

    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _sweepAngleLocation = _shader.GetUniformLocation("sweepAngle");
        _wedgeSizeLocation = _shader.GetUniformLocation("wedgeSize");
        _edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
        _centerLocation = _shader.GetUniformLocation("center");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);
        BeginRender();

        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));
        _shader.SetUniform(_sweepAngleLocation, _currentAngle);

        // wedgeSize in radians: map 0-255 to 0.05 - 1.5 radians (2.9° - 86°)
        float wedgeRad = 0.05f + ((_wedgeSize.Value / 255f) * 1.45f);
        _shader.SetUniform(_wedgeSizeLocation, wedgeRad);

        // edgeSmoothness: map 0-255 to 0 - 0.2 radians (0 to ~11.5°)
        float smoothRad = (_edgeSmoothness.Value / 255f) * 0.2f;
        _shader.SetUniform(_edgeSmoothnessLocation, smoothRad);

        // Center: 0-255 mapped to 0.0-1.0
        var center = new Vector2(_centerX.Value / 255f, _centerY.Value / 255f);
        _shader.SetUniform(_centerLocation, center);

        // Colors
        var fgColor = new Vector3(_foregroundR.Value / 255f, _foregroundG.Value / 255f, _foregroundB.Value / 255f);
        var bgColor = new Vector3(_backgroundR.Value / 255f, _backgroundG.Value / 255f, _backgroundB.Value / 255f);
        _shader.SetUniform(_foregroundColorLocation, fgColor);
        _shader.SetUniform(_backgroundColorLocation, bgColor);

        DrawQuad(gl);
    }

    /// <summary>
    /// Because this leaves _currentAngle alone, the wedge stays still between SetPhase calls.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        // Rotation is computed in SetPhase
    }

    // ──────────────────────────────────
    // IPhaseLoopable Implementation
    // ──────────────────────────────────
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // Each cycle is one full turn. For example, phase 0.25 with cyclesPerLoop 2 gives 0.5
        // turn, which is π radians. At phase 1 the angle is a whole number of turns, so the loop
        // joins seamlessly.
        _currentAngle = phase * cyclesPerLoop * 2f * MathF.PI;
    }

}
