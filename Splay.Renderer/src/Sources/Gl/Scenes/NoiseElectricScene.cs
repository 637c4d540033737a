/*
 * Animates a glowing ring pattern by warping a random-noise texture in a fragment shader. The
 * constructor fills a 256 by 256 RGBA byte buffer from a fixed-seed generator and may apply a
 * named variation to the parameters. OnInitialized uploads that buffer as a texture, Render binds
 * it to unit 0 with the mapped parameters, and DeInitialize deletes it. Time advances through
 * UpdateState or the ElapsedTime setter, and Render sends the accumulated value as TIME.
 */
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using System.Numerics;

namespace Splay.Renderer.Sources.Gl.Scenes
{
    public sealed class NoiseElectricScene : BaseShaderScene, IStatefulScene
    {
        private readonly OpenGlSceneParameter _speed;
        private readonly OpenGlSceneParameter _intensity;
        private readonly OpenGlSceneParameter _zoom;
        private readonly OpenGlSceneParameter _ringSpeed;
        private readonly OpenGlSceneParameter _red;
        private readonly OpenGlSceneParameter _green;
        private readonly OpenGlSceneParameter _blue;

        /// <summary>
        /// One byte per channel of a 256 by 256 RGBA texture; the shader reads only the red
        /// channel.
        /// </summary>
        private readonly byte[] _noise;

        /// <summary>
        /// Texture handle; 0 means not yet created or already deleted.
        /// </summary>
        private uint _noiseTexture;

        private int _timeLocation;
        private int _rendersizeLocation;
        private int _iChannel0Location;
        private int _speedLocation;
        private int _intensityLocation;
        private int _zoomLocation;
        private int _ringSpeedLocation;
        private int _baseColorLocation;

        private float _time;

        /// <summary>
        /// The shorter screen axis keeps full range so rings stay round, the point is warped by two
        /// octaves of noise, and baseColor is divided by the result so low noise values glow
        /// brightest. Rings are drawn on log radius and the point is shrunk by exp(mod(time *
        /// ringSpeed, pi)), so they keep expanding and restart every pi of scaled time.
        /// </summary>
        protected override string FragmentShaderSource => @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float intensity;
uniform float zoom;
uniform float ringSpeed;
uniform vec3 baseColor;
uniform vec2 RENDERSIZE;
uniform sampler2D iChannel0;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

#define tau 6.2831853

mat2 makem2(in float theta) {
    float c = cos(theta);
    float s = sin(theta);
    return mat2(c, -s, s, c);
}

float noise(in vec2 x) {
    return texture(iChannel0, x * 0.01).x;
}

float fbm(in vec2 p)
{
    float z = 2.0;
    float rz = 0.0;
    vec2 bp = p;

    for (float i = 1.0; i < 3.0; i++)
    {
        rz += abs((noise(p) - 0.5) * 2.0) / z;
        z = z * 2.0;
        p = p * 2.0;
    }
    return rz;
}

float dualfbm(in vec2 p, float time)
{
    vec2 p2 = p * 0.7;
    vec2 basis = vec2(fbm(p2 - time * 1.6), fbm(p2 + time * 1.7));
    basis = (basis - 0.5) * 0.2;
    p += basis;

    return fbm(p * makem2(time * 0.2));
}

float circ(vec2 p, float force)
{
    float r = length(p);
    r = log(sqrt(r));
    float power = 3.0 / pow(force / 5.5, 2.0);
    return abs(mod(r * 4.0, tau) - 3.14) * power + 0.2;
}

void main()
{
    float time = TIME * speed;

    vec2 p = (isf_FragNormCoord - 0.5);
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y / RENDERSIZE.x;
    }
    p *= zoom;

    float rz = dualfbm(p, time);

    // Rings with adjustable speed
    p /= exp(mod(time * ringSpeed, 3.14159));
    rz *= pow(abs((0.1 - circ(p, intensity))), 0.9);

    // Final color using adjustable RGB base color
    vec3 col = baseColor / rz;

    col = pow(abs(col), vec3(0.99));
    gl_FragColor = vec4(col, 1.0);
}";

        public override SceneType Scene => SceneType.NoiseElectric;

        public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

        public override double ElapsedTime
        {
            get => _time;
            set => _time = (float)value;
        }

        public NoiseElectricScene(string? variationName = null)
        {
            _speed = new OpenGlSceneParameter("Speed", 128);
            _intensity = new OpenGlSceneParameter("Intensity", 45);
            _zoom = new OpenGlSceneParameter("Zoom", 102);
            _ringSpeed = new OpenGlSceneParameter("RingSpeed", 128); // ~10.5 normalized (middle value)
            _red = new OpenGlSceneParameter("Red", 51);     // 0.2 * 255
            _green = new OpenGlSceneParameter("Green", 26);   // 0.1 * 255
            _blue = new OpenGlSceneParameter("Blue", 102);  // 0.4 * 255

            Parameters = new[]
            {
            _speed,
            _intensity,
            _zoom,
            _ringSpeed,
            _red,
            _green,
            _blue
        };

            // A fixed seed gives the same noise, and so the same look, on every construction.
            var rng = new Random(3);
            _noise = new byte[256 * 256 * 4];

            for (int i = 0; i < _noise.Length; i++)
            {
                _noise[i] = (byte)(rng.Next() & 0xFF);
            }

            // Runs after Parameters is assigned because the variation is applied to that
            // collection.
            if (variationName != null)
            {
                SceneVariationManager.ApplyVariation(SceneType.NoiseElectric, variationName, Parameters);
            }
        }

        protected override void CacheUniformLocations()
        {
            _timeLocation = _shader.GetUniformLocation("TIME");
            _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
            _iChannel0Location = _shader.GetUniformLocation("iChannel0");
            _speedLocation = _shader.GetUniformLocation("speed");
            _intensityLocation = _shader.GetUniformLocation("intensity");
            _zoomLocation = _shader.GetUniformLocation("zoom");
            _ringSpeedLocation = _shader.GetUniformLocation("ringSpeed");
            _baseColorLocation = _shader.GetUniformLocation("baseColor");
        }

        /// <summary>
        /// The array is pinned only while TexImage2D copies it. With only level 0 uploaded, the min
        /// filter must be a non-mipmap mode such as Linear or the texture is incomplete. Repeat
        /// lets the shader's scaled coordinates run past 0..1 and tile.
        /// </summary>
        protected override unsafe void OnInitialized()
        {
            _noiseTexture = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, _noiseTexture);

            fixed (byte* ptr = _noise)
            {
                _gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
                    256, 256, 0, Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
            }

            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.Repeat);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.Repeat);
        }

        public override void Render(IGLContext gl, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(gl);

            BeginRender();

            // The sampler uniform is set to 0 to match the unit the texture was just bound to.
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.BindTexture(TextureTarget.Texture2D, _noiseTexture);
            _shader.SetUniform(_iChannel0Location, 0);

            _shader.SetUniform(_timeLocation, _time);
            _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

            // Maps 0..255 to 0..1/16; the default 128 gives about 0.031, which the shader
            // multiplies by TIME.
            var speed = (_speed.Value / 255f) * (1f / 16f);
            _shader.SetUniform(_speedLocation, speed);

            // Intensity maps to 1..10 (45 gives about 2.59), zoom to 1..8 (102 gives 3.8) and ring
            // speed to 1..20.
            var intensity = 1f + (_intensity.Value / 255f) * 9f;
            _shader.SetUniform(_intensityLocation, intensity);

            var zoom = 1f + (_zoom.Value / 255f) * 7f;
            _shader.SetUniform(_zoomLocation, zoom);

            var ringSpeed = 1f + (_ringSpeed.Value / 255f) * (20f - 1f);
            _shader.SetUniform(_ringSpeedLocation, ringSpeed);

            Vector3 color = new Vector3(_red.Value / 255f, _green.Value / 255f, _blue.Value / 255f);
            _shader.SetUniform(_baseColorLocation, color);

            DrawQuad(gl);
        }

        /// <summary>
        /// The zero check means a second call does not delete the handle again; the texture goes
        /// before the base teardown.
        /// </summary>
        public override void DeInitialize(IGLContext gl)
        {
            if (_noiseTexture != 0)
            {
                gl.DeleteTexture(_noiseTexture);
                _noiseTexture = 0;
            }

            base.DeInitialize(gl);
        }

        /// <summary>
        /// Adds deltaTime * 60 * 0.01 * (Speed / 48): at the default 128 and a 1/60 step that is
        /// about 0.0267. Speed also scales the shader's time multiplier in Render, so its effect on
        /// motion compounds.
        /// </summary>
        public void UpdateState(double deltaTime)
        {
            var speed = _speed.Value / 48f;
            _time += (float)(deltaTime * 60) * 0.01f * speed;
        }
    }
}
