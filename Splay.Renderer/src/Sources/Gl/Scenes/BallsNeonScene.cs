/*
 * Draws glowing colored balls that circle and swing through the screen center on a full-screen
 * quad, relying on the base class for the quad, shader compilation and the frame loop. The
 * constructor builds eleven byte-valued parameters. Render maps all but Speed into float ranges
 * and uploads them with the scene clock, then draws. The clock _time changes only in UpdateState,
 * which the base Update calls each frame because this class implements IStatefulScene, or when
 * ElapsedTime is set. Uniform locations are looked up once, when the base Initialize calls
 * CacheUniformLocations after compiling the shader.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using Splay.Renderer.Utils.Gl;

namespace Splay.Renderer.Sources.Gl.Scenes
{
    /// <summary>
    /// Neon balls scene with ISF-style glow and color effects.
    /// </summary>
    public sealed class BallsNeonScene : BaseShaderScene, IStatefulScene
    {
        /// <summary>
        /// The shader maps coordinates to -1..1 and shrinks the longer axis so balls stay round; at
        /// 1920x1080, y is scaled by 0.5625. It then adds one glow per ball, glowSize divided by
        /// the distance to that ball, times the ball's color. Ball count is int(2^complexity). The
        /// sum is raised to 1 + 3*backgroundDarkness and then to gamma, so channels below 1 sink
        /// toward black while channels above 1 grow.
        /// </summary>
        private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float complexity;
uniform float force;
uniform float hueShift;
uniform float glowSize;
uniform float orbitRadius;
uniform float gamma;
uniform float backgroundDarkness;
uniform vec3 backgroundColor;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.141592;

float stepping(float t) {
    if(t < 0.0) return -1.0 + pow(1.0 + t, 2.0);
    else return 1.0 - pow(1.0 - t, 2.0);
}

void main() {
    vec2 uv = (isf_FragNormCoord * 2.0 - 1.0);
    if(RENDERSIZE.x < RENDERSIZE.y) {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    } else {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    gl_FragColor = vec4(backgroundColor, 1.0);
    float time = TIME * 0.5 + pi / 3.0;
    float count = pow(2.0, 0.0 + complexity);
    uv = normalize(uv) * length(uv);

    for(int i = 0; i < int(count); i++) {
        float t = time + float(i) * pi / 12.0 * (5.0 + 1.0 * stepping(sin(time * 3.0)));
        vec2 p = vec2(cos(t), sin(t));
        p *= cos(time + float(i) * pi * cos(time / 8.0));
        vec3 col = cos(vec3(0, 1, -1) * pi * 2.0 / 3.0 + pi * (time / 2.0 + float(i) / 5.0 + hueShift)) * 2.9 * force / 5.0 + 0.5;
        gl_FragColor += vec4(glowSize / length(uv - p * orbitRadius) * col, 1.0);
    }

    // Apply background darkness to reduce glow wash-out
    // Higher values darken the background while keeping bright areas bright
    gl_FragColor.xyz = pow(gl_FragColor.xyz, vec3(1.0 + backgroundDarkness * 3.0));

    gl_FragColor.xyz = pow(gl_FragColor.xyz, vec3(gamma));
    gl_FragColor.w = 1.0;
}";

        /// <summary>
        /// Constructor (variations are created by SceneVariationManager)
        /// </summary>
        /// <param name="variationName">Optional variation to apply to the parameters</param>
        public BallsNeonScene(string? variationName = null)
        {
            _complexity = new OpenGlSceneParameter("Complexity", 140);
            _force = new OpenGlSceneParameter("Force", 80);
            _hueShift = new OpenGlSceneParameter("HueShift");
            _speed = new OpenGlSceneParameter("Speed", 150);
            _glowSize = new OpenGlSceneParameter("GlowSize", 50);
            _orbitRadius = new OpenGlSceneParameter("OrbitRadius", 150);
            _gamma = new OpenGlSceneParameter("Gamma", 153);
            _backgroundDarkness = new OpenGlSceneParameter("BackgroundDarkness");
            _backgroundR = new OpenGlSceneParameter("BackgroundRed");
            _backgroundG = new OpenGlSceneParameter("BackgroundGreen");
            _backgroundB = new OpenGlSceneParameter("BackgroundBlue");

            Parameters = [
                _complexity, _force, _hueShift, _speed, _glowSize,
                _orbitRadius, _gamma, _backgroundDarkness, _backgroundR, _backgroundG, _backgroundB
            ];

            if (variationName != null)
            {
                SceneVariationManager.ApplyVariation(SceneType.BallsNeon, variationName, Parameters);
            }
        }

        private readonly OpenGlSceneParameter _complexity;
        private readonly OpenGlSceneParameter _force;
        private readonly OpenGlSceneParameter _hueShift;
        private readonly OpenGlSceneParameter _speed;
        private readonly OpenGlSceneParameter _glowSize;
        private readonly OpenGlSceneParameter _orbitRadius;
        private readonly OpenGlSceneParameter _gamma;
        private readonly OpenGlSceneParameter _backgroundDarkness;
        private readonly OpenGlSceneParameter _backgroundR, _backgroundG, _backgroundB;

        private float _time;

        // Cached uniform locations
        private int _timeLocation;
        private int _rendersizeLocation;
        private int _complexityLocation;
        private int _forceLocation;
        private int _hueShiftLocation;
        private int _glowSizeLocation;
        private int _orbitRadiusLocation;
        private int _gammaLocation;
        private int _backgroundDarknessLocation;
        private int _backgroundColorLocation;

        protected override string FragmentShaderSource => _fragmentShaderSource;
        public override SceneType Scene => SceneType.BallsNeon;
        public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

        /// <summary>
        /// ElapsedTime reads and seeks this scene's float clock instead of the base _elapsedTime,
        /// which the base Update still advances. A double that is set is narrowed to float.
        /// </summary>
        public override double ElapsedTime
        {
            get => _time;
            set => _time = (float)value;
        }

        protected override void CacheUniformLocations()
        {
            ArgumentNullException.ThrowIfNull(_shader);

            _timeLocation = _shader.GetUniformLocation("TIME");
            _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
            _complexityLocation = _shader.GetUniformLocation("complexity");
            _forceLocation = _shader.GetUniformLocation("force");
            _hueShiftLocation = _shader.GetUniformLocation("hueShift");
            _glowSizeLocation = _shader.GetUniformLocation("glowSize");
            _orbitRadiusLocation = _shader.GetUniformLocation("orbitRadius");
            _gammaLocation = _shader.GetUniformLocation("gamma");
            _backgroundDarknessLocation = _shader.GetUniformLocation("backgroundDarkness");
            _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
        }

        public override void Render(IGLContext gl, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(gl);
            ArgumentNullException.ThrowIfNull(_shader);

            // BeginRender throws if Initialize has not run, then binds this scene's shader and
            // quad vertex array before any uniform is set or the quad is drawn.
            BeginRender();

            _shader.SetUniform(_timeLocation, _time);
            _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

            // Map parameters to ISF-style uniforms
            float complexityValue = _complexity.Value / 64f; // 0-3.984, the shader draws 2^complexityValue balls
            // Example: 140 gives 2.1875, and 2^2.1875 ≈ 4.55, which the shader's int() loop turns
            // into 4 balls. A value of 0 gives 1 ball and 255 gives 15.
            _shader.SetUniform(_complexityLocation, complexityValue);

            // Force: 0 to 10 intensity
            float forceValue = _force.Value / 25.5f; // 0-10
            // Example: 80 gives about 3.14, which the shader turns into a color swing of
            // 2.9*3.14/5 ≈ 1.82 around 0.5, so channels run from about -1.3 to 2.3 before the
            // power steps.
            _shader.SetUniform(_forceLocation, forceValue);

            // HueShift: 0 to 2; the shader multiplies it by pi, so the range is one full turn
            float hueShiftValue = _hueShift.Value / 255f * 2f;
            _shader.SetUniform(_hueShiftLocation, hueShiftValue);

            // GlowSize: 0.01 to 0.2 glow intensity
            float glowSizeValue = 0.01f + (_glowSize.Value / 255f) * 0.19f;
            // Example: 50 gives 0.01 + 0.196*0.19 ≈ 0.047. Because glow is glowSize over distance,
            // doubling it doubles every halo.
            _shader.SetUniform(_glowSizeLocation, glowSizeValue);

            // OrbitRadius: 0.3 to 1.2 movement range
            float orbitRadiusValue = 0.3f + (_orbitRadius.Value / 255f) * 0.9f;
            // Example: 150 gives 0.3 + 0.588*0.9 ≈ 0.83. The shader multiplies each ball position,
            // whose length is at most 1, by this value.
            _shader.SetUniform(_orbitRadiusLocation, orbitRadiusValue);

            // Gamma: 1.5 to 5.0 contrast
            float gammaValue = 1.5f + (_gamma.Value / 255f) * 3.5f;
            // Example: 153 gives 1.5 + 0.6*3.5 = 3.6. It is applied after the darkness power, so
            // the two exponents multiply.
            _shader.SetUniform(_gammaLocation, gammaValue);

            // BackgroundDarkness: 0.0 to 1.0 background darkening to reduce glow wash-out
            float backgroundDarknessValue = _backgroundDarkness.Value / 255f;
            // A value of 255 gives 1.0, which the shader turns into an extra exponent of 4 before
            // gamma.
            _shader.SetUniform(_backgroundDarknessLocation, backgroundDarknessValue);

            // BackgroundColor: RGB color for background (default 0,0,0)
            float backR = _backgroundR.Value / 255f;
            float backG = _backgroundG.Value / 255f;
            float backB = _backgroundB.Value / 255f;
            // The background is the starting value of the sum and goes through both powers too.
            // Ignoring glow, a grey of 0.5 with darkness 0 and gamma 3.6 ends near 0.08.
            _shader.SetUniform(_backgroundColorLocation, new Vector3(backR, backG, backB));

            DrawQuad(gl);
        }

        /// <summary>
        /// Update scene state each frame with delta time for framerate-independent animation
        /// </summary>
        /// <param name="deltaTime">Time elapsed since last update in seconds</param>
        public void UpdateState(double deltaTime)
        {
            // Speed: converts parameter to animation rate
            // Normalized to a 60fps step so the animation is frame-rate independent
            float speedValue = _speed.Value / 64f; // 0-3.98 speed range
            // Each real second adds 0.6*Speed/64 whatever the frame rate. Speed 150 gives 2.34, so
            // a 1/60 s step adds 0.0234 and a full second adds about 1.41. Speed 0 freezes the
            // balls, and the shader halves this clock again.
            _time += (float)(deltaTime * 60f) * 0.01f * speedValue;
        }
    }
}
