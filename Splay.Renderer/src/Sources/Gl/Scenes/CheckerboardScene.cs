/*
 * Draws a two-color checkerboard with optional grid lines over a background color, which can be
 * rotated, zoomed, recentered and distorted by one of three animation modes. The constructor
 * builds nineteen byte parameters. Render turns every one except RotationSpeed into a shader range
 * and uploads it with the current rotation and animation offset. UpdateState, driven by the base
 * Update, advances those two values each frame. SetPhase, reached through the base
 * UpdateWithPhase, overwrites both and ignores RotationSpeed: phase 0.3 with 4 cycles gives offset
 * 0.2 and rotation 1.2*pi/2 ≈ 1.88 rad, a quarter turn per cycle.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using Splay.Renderer.Utils.Gl;

namespace Splay.Renderer.Sources.Gl.Scenes
{
    public sealed class CheckerboardScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
    {
        /// <summary>
        /// The shader subtracts center, shrinks the longer axis for aspect, multiplies by zoom so
        /// that larger zoom shows more cells, rotates, applies the animation mode and then scales
        /// by grid size. A cell takes color2 when floor(x)+floor(y) is odd. minDist is the distance
        /// to the nearest cell edge in cell units, from 0 at an edge to 0.5 at the middle. Where it
        /// is under lineThickness, lineMask blends toward backgroundColor, through a smoothstep
        /// band 2*edgeSmoothness wide, or a hard step when smoothness is 0.
        /// </summary>
        private readonly string _fragmentShaderSource = @"
#version 330 core

uniform vec4 color1;
uniform vec4 color2;
uniform vec4 backgroundColor;
uniform float gridSizeX;
uniform float gridSizeY;
uniform float lineThickness;
uniform float rotation;
uniform float zoom;
uniform vec2 center;
uniform float edgeSmoothness;
uniform float animationOffset;
uniform int animationMode;
uniform float animationIntensity;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
uniform vec2 RENDERSIZE;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;

// 2D rotation matrix
mat2 rotate2D(float angle) {
    float s = sin(angle);
    float c = cos(angle);
    return mat2(c, -s, s, c);
}

void main() {
    // Center coordinates around the specified center point
    vec2 uv = isf_FragNormCoord - center;

    // Apply aspect ratio correction
    if(RENDERSIZE.x < RENDERSIZE.y) {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    } else {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    // Apply zoom
    uv *= zoom;

    // Apply rotation
    uv = rotate2D(rotation) * uv;

    // Animation modes affect UV coordinates
    vec2 animatedUV = uv;
    if (animationMode == 1) {
        // Pulse mode - scale based on animation (intensity controls zoom depth)
        float pulse = 1.0 + sin(animationOffset * pi * 2.0) * animationIntensity;
        animatedUV = uv * pulse;
    } else if (animationMode == 2) {
        // Slide mode - translate (intensity controls slide distance)
        animatedUV = uv + vec2(animationOffset * animationIntensity, animationOffset * animationIntensity);
    } else if (animationMode == 3) {
        // Wave mode - wavy distortion (intensity controls wave amplitude)
        animatedUV.x = uv.x + sin(uv.y * 10.0 + animationOffset * pi * 2.0) * animationIntensity;
        animatedUV.y = uv.y + cos(uv.x * 10.0 + animationOffset * pi * 2.0) * animationIntensity;
    }

    // Calculate grid cell coordinates
    vec2 gridUV = animatedUV * vec2(gridSizeX, gridSizeY);
    vec2 gridCell = floor(gridUV);
    vec2 cellFract = fract(gridUV);

    // Calculate distance to grid lines
    vec2 distToLine = min(cellFract, 1.0 - cellFract);
    float minDist = min(distToLine.x, distToLine.y);

    // Determine checkerboard pattern
    float checker = mod(gridCell.x + gridCell.y, 2.0);

    // Calculate line mask
    float lineMask;
    if (edgeSmoothness > 0.0) {
        lineMask = 1.0 - smoothstep(lineThickness - edgeSmoothness, lineThickness + edgeSmoothness, minDist);
    } else {
        lineMask = step(minDist, lineThickness);
    }

    // Choose checker color
    vec4 checkerColor = mix(color1, color2, checker);

    // Blend between checker and background based on line mask
    vec4 finalColor = mix(checkerColor, backgroundColor, lineMask);

    gl_FragColor = finalColor;
}";

        /// <summary>
        /// Constructor (variations are created by SceneVariationManager)
        /// </summary>
        /// <param name="variationName">Optional variation to apply to the parameters</param>
        public CheckerboardScene(string? variationName = null)
        {
            _color1R = new OpenGlSceneParameter("Color1Red", 255);
            _color1G = new OpenGlSceneParameter("Color1Green", 255);
            _color1B = new OpenGlSceneParameter("Color1Blue", 255);
            _color2R = new OpenGlSceneParameter("Color2Red");
            _color2G = new OpenGlSceneParameter("Color2Green");
            _color2B = new OpenGlSceneParameter("Color2Blue");
            _backgroundR = new OpenGlSceneParameter("BackgroundRed", 64);
            _backgroundG = new OpenGlSceneParameter("BackgroundGreen", 64);
            _backgroundB = new OpenGlSceneParameter("BackgroundBlue", 64);
            _gridSizeX = new OpenGlSceneParameter("GridSizeX", 64);
            _gridSizeY = new OpenGlSceneParameter("GridSizeY", 64);
            _lineThickness = new OpenGlSceneParameter("LineThickness");
            _rotationSpeed = new OpenGlSceneParameter("RotationSpeed", 128);
            _zoom = new OpenGlSceneParameter("Zoom", 64); // 0.1 + (64/255)*3.9 ≈ 1.0
            _centerX = new OpenGlSceneParameter("CenterX", 128);
            _centerY = new OpenGlSceneParameter("CenterY", 128);
            _edgeSmoothness = new OpenGlSceneParameter("EdgeSmoothness", 5);
            // The four names match the quarter-range bands that Render's switch maps this byte
            // into.
            _animationMode = new OpenGlSceneParameter("AnimationMode", 0, ["None", "Pulse", "Slide", "Wave"]);
            _animationIntensity = new OpenGlSceneParameter("AnimationIntensity", 51); // ~0.1 default

            Parameters = [
                _color1R, _color1G, _color1B,
                _color2R, _color2G, _color2B,
                _backgroundR, _backgroundG, _backgroundB,
                _gridSizeX, _gridSizeY, _lineThickness,
                _rotationSpeed, _zoom,
                _centerX, _centerY,
                _edgeSmoothness,
                _animationMode, _animationIntensity
            ];

            if (variationName != null)
            {
                SceneVariationManager.ApplyVariation(SceneType.Checkerboard, variationName, Parameters);
            }
        }

        private readonly OpenGlSceneParameter _color1R, _color1G, _color1B;
        private readonly OpenGlSceneParameter _color2R, _color2G, _color2B;
        private readonly OpenGlSceneParameter _backgroundR, _backgroundG, _backgroundB;
        private readonly OpenGlSceneParameter _gridSizeX, _gridSizeY;
        private readonly OpenGlSceneParameter _lineThickness;
        private readonly OpenGlSceneParameter _rotationSpeed, _zoom;
        private readonly OpenGlSceneParameter _centerX, _centerY;
        private readonly OpenGlSceneParameter _edgeSmoothness;
        private readonly OpenGlSceneParameter _animationMode, _animationIntensity;

        /// <summary>
        /// Radians sent straight to the rotation uniform. UpdateState adds to it without wrapping.
        /// </summary>
        private float _currentRotation;
        /// <summary>
        /// Kept near 0..1 by UpdateState and SetPhase. Pulse and wave read it through sin or cos of
        /// offset*2pi, while slide uses it linearly.
        /// </summary>
        private float _animationOffset;

        // Cached uniform locations
        private int _rendersizeLocation;
        private int _color1Location;
        private int _color2Location;
        private int _backgroundColorLocation;
        private int _gridSizeXLocation;
        private int _gridSizeYLocation;
        private int _lineThicknessLocation;
        private int _rotationLocation;
        private int _zoomLocation;
        private int _centerLocation;
        private int _edgeSmoothnessLocation;
        private int _animationOffsetLocation;
        private int _animationModeLocation;
        private int _animationIntensityLocation;

        protected override string FragmentShaderSource => _fragmentShaderSource;
        public override SceneType Scene => SceneType.Checkerboard;
        public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

        /// <summary>
        /// Seeking here moves only the animation offset and leaves rotation alone. A value above 1
        /// loses just 1 per UpdateState call.
        /// </summary>
        public override double ElapsedTime
        {
            get => _animationOffset;
            set => _animationOffset = (float)value;
        }

        protected override void CacheUniformLocations()
        {
            ArgumentNullException.ThrowIfNull(_shader);

            _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
            _color1Location = _shader.GetUniformLocation("color1");
            _color2Location = _shader.GetUniformLocation("color2");
            _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
            _gridSizeXLocation = _shader.GetUniformLocation("gridSizeX");
            _gridSizeYLocation = _shader.GetUniformLocation("gridSizeY");
            _lineThicknessLocation = _shader.GetUniformLocation("lineThickness");
            _rotationLocation = _shader.GetUniformLocation("rotation");
            _zoomLocation = _shader.GetUniformLocation("zoom");
            _centerLocation = _shader.GetUniformLocation("center");
            _edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
            _animationOffsetLocation = _shader.GetUniformLocation("animationOffset");
            _animationModeLocation = _shader.GetUniformLocation("animationMode");
            _animationIntensityLocation = _shader.GetUniformLocation("animationIntensity");
        }

        public override void Render(IGLContext gl, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(gl);
            ArgumentNullException.ThrowIfNull(_shader);

            // BeginRender throws if Initialize has not run, then binds the shader and quad vertex
            // array used by the uploads and DrawQuad below.
            BeginRender();

            _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

            // Pack colors into vec4
            var color1 = new Vector4(_color1R.Value / 255f, _color1G.Value / 255f, _color1B.Value / 255f, 1.0f);
            // Example: bytes 255, 128, 0 give (1, 0.502, 0, 1). Alpha is fixed at 1, so every
            // color is opaque.
            var color2 = new Vector4(_color2R.Value / 255f, _color2G.Value / 255f, _color2B.Value / 255f, 1.0f);
            var backgroundColor = new Vector4(_backgroundR.Value / 255f, _backgroundG.Value / 255f, _backgroundB.Value / 255f, 1.0f);
            _shader.SetUniform(_color1Location, color1);
            _shader.SetUniform(_color2Location, color2);
            _shader.SetUniform(_backgroundColorLocation, backgroundColor);

            // Map grid size parameters (1-32 range for reasonable grid counts)
            float gridSizeXValue = 1f + (_gridSizeX.Value / 255f) * 31f;
            // Example: 64 gives 1 + 0.251*31 ≈ 8.78 cells per unit of centered coordinate. A value
            // of 0 gives 1 cell and 255 gives 32.
            float gridSizeYValue = 1f + (_gridSizeY.Value / 255f) * 31f;
            _shader.SetUniform(_gridSizeXLocation, gridSizeXValue);
            _shader.SetUniform(_gridSizeYLocation, gridSizeYValue);

            // Map line thickness (0 to 0.5 range)
            float lineThicknessValue = _lineThickness.Value / 255f * 0.5f;
            // The shader compares this with minDist, which never exceeds 0.5, so 255 (0.5) turns
            // cells wholly or almost wholly into background. A value of 0 leaves only the
            // smoothing band.
            _shader.SetUniform(_lineThicknessLocation, lineThicknessValue);

            // Rotation (animated by hidden rotation speed)
            _shader.SetUniform(_rotationLocation, _currentRotation);

            // Map zoom (0.1 to 4.0 range)
            float zoomValue = 0.1f + (_zoom.Value / 255f) * 3.9f;
            // The value multiplies coordinates, so 255 (4.0) shows four times the cells of 1.0,
            // and 0 (0.1) magnifies about tenfold.
            _shader.SetUniform(_zoomLocation, zoomValue);

            // Center position (normalized 0-1, controls rotation/zoom origin point)
            var centerValue = new Vector2(_centerX.Value / 255f, _centerY.Value / 255f);
            // 128 gives about 0.502 per axis, just off the exact middle. 0, 0 puts the origin at
            // the bottom-left, since isf_FragNormCoord is 0 at the left and bottom edges.
            _shader.SetUniform(_centerLocation, centerValue);

            // Edge smoothness (0 to 0.1 range)
            float edgeSmoothnessValue = _edgeSmoothness.Value / 255f * 0.1f;
            // Example: 5 gives about 0.00196, a band about 0.004 cells wide. With lineThickness 0,
            // a pixel exactly on an edge gets lineMask 0.5.
            _shader.SetUniform(_edgeSmoothnessLocation, edgeSmoothnessValue);

            // Animation offset and mode
            _shader.SetUniform(_animationOffsetLocation, _animationOffset);

            // Each mode takes a quarter of the byte range: 0-63 none, 64-127 pulse, 128-191 slide
            // and 192-255 wave. A value of 100 therefore selects pulse.
            int animationModeValue = _animationMode.Value switch
            {
                < 64 => 0, // None
                < 128 => 1, // Pulse
                < 192 => 2, // Slide
                _ => 3 // Wave
            };
            _shader.SetUniform(_animationModeLocation, animationModeValue);

            // Example: 51 gives 0.1, so pulse scales by 0.9..1.1, slide shifts up to 0.1 on both
            // axes and wave displaces by up to 0.1, all in coordinates before grid scaling.
            float animationIntensityValue = _animationIntensity.Value / 255f * 0.5f;
            _shader.SetUniform(_animationIntensityLocation, animationIntensityValue);

            DrawQuad(gl);
        }

        /// <summary>
        /// Update scene state each frame with delta time for framerate-independent animation
        /// </summary>
        /// <param name="deltaTime">Time elapsed since last update in seconds</param>
        public void UpdateState(double deltaTime)
        {
            // Update animation state based on hidden rotation speed
            float rotationSpeedValue = (_rotationSpeed.Value - 128f) / 128f; // -1 to 1 range
            // Example: 128 gives 0 and no spin. 255 gives 0.992, about 1.19 rad per second, and 0
            // gives -1, which spins the other way at 1.2 rad per second.
            _currentRotation += (float)(deltaTime * 60f) * rotationSpeedValue * 0.02f; // Make it subtle

            // Update animation offset
            _animationOffset += (float)(deltaTime * 60f) * 0.01f; // Slow animation by default
            // The offset gains 0.6 per second. One subtraction per call keeps it within 0..1 only
            // while a single step is at most 1, that is while deltaTime is under about 1.67 s.
            if (_animationOffset > 1.0f)
            {
                _animationOffset -= 1.0f; // Keep in 0-1 range
            }
        }

        /// <summary>
        /// Updates the scene with phase-based animation values for seamless looping
        /// </summary>
        /// <param name="phase">Current animation phase (0.0 to 1.0)</param>
        /// <param name="cyclesPerLoop">Number of complete cycles within the loop</param>
        public void SetPhase(float phase, int cyclesPerLoop)
        {
            // Animation offset wraps smoothly with phase
            _animationOffset = (phase * cyclesPerLoop) % 1.0f;

            // Rotation advances with phase (full rotation in 4 cycles)
            _currentRotation = phase * cyclesPerLoop * MathF.PI / 2.0f;
        }
    }
}
