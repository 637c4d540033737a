/*
 * Renders flowing lava by advecting a random-noise texture through several octaves in a fragment
 * shader and dividing a colour by the summed result. The constructor fills a 256 by 256 RGBA byte
 * buffer from a fixed seed, and OnInitialized uploads it as a texture. Render binds that texture
 * to unit 0 and maps the 0..255 parameters into shader ranges before drawing, and DeInitialize
 * frees the handle. UpdateState accumulates _time, which Render sends as TIME.
 */
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using System.Numerics;

namespace Splay.Renderer.Sources.Gl.Scenes
{
    public sealed class NoiseLavaScene : BaseShaderScene, IStatefulScene
    {
        private readonly OpenGlSceneParameter _speed;
        private readonly OpenGlSceneParameter _complexity;
        private readonly OpenGlSceneParameter _force;

        private readonly OpenGlSceneParameter _red;
        private readonly OpenGlSceneParameter _green;
        private readonly OpenGlSceneParameter _blue;

        private readonly OpenGlSceneParameter _zoom;
        /// <summary>
        /// One byte per channel of a 256 by 256 RGBA texture; the shader samples only red.
        /// </summary>
        private readonly byte[] _noise;

        private uint _noiseTexture;

        private int _timeLocation;
        private int _rendersizeLocation;
        private int _iChannel0Location;
        private int _speedLocation;
        private int _complexityLocation;
        private int _forceLocation;
        private int _zoomLocation;
        private int _lavaColorLocation;

        private float _time;
        /// <summary>
        /// flow() loops while i is below both 7 and 2 + complexity, so complexity sets the octave
        /// count: the default of about 3.01 gives a limit of 5.01 and five octaves, the minimum 1
        /// gives two and the maximum 5 gives six. Each octave displaces the point by a
        /// central-difference noise gradient rotated over time and blends it toward a
        /// faster-drifting copy. Each later octave's weight is divided by a further 1.4 * (force /
        /// 5.5)^3.
        /// </summary>
        protected override string FragmentShaderSource => @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float complexity;
uniform float force;
uniform vec3 lavaColor;
uniform float zoom;
uniform vec2 RENDERSIZE;
uniform sampler2D iChannel0;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

float hash21(in vec2 n) {
    return fract(sin(dot(n, vec2(12.9898, 4.1414))) * 43758.5453);
}

mat2 makem2(in float theta) {
    float c = cos(theta);
    float s = sin(theta);
    return mat2(c, -s, s, c);
}

float noise(in vec2 x) {
    return texture(iChannel0, x * 0.01).x;
}

vec2 gradn(vec2 p)
{
    float ep = 0.09;
    float gradx = noise(vec2(p.x + ep, p.y)) - noise(vec2(p.x - ep, p.y));
    float grady = noise(vec2(p.x, p.y + ep)) - noise(vec2(p.x, p.y - ep));
    return vec2(gradx, grady);
}

float flow(in vec2 p, float time)
{
    float z = 2.0;
    float rz = 0.0;
    vec2 bp = p;
    float count = 2.0 + complexity;
    float power = pow(force / 5.5, 3.0);

    for (float i = 1.0; i < 7.0; i++)
    {
        if (i >= count) break;

        // primary flow speed
        p += time * 0.6;

        // secondary flow speed (speed of the perceived flow)
        bp += time * 1.9;

        // displacement field
        vec2 gr = gradn(i * p * 0.34 + time * 1.0);

        // rotation of the displacement field
        gr *= makem2(time * 6.0 - (0.05 * p.x + 0.03 * p.y) * 40.0);

        // displace the system
        p += gr * 0.5;

        // add noise octave
        rz += (sin(noise(p) * 7.0) * 0.5 + 0.5) / z;

        // blend factor (advection factor)
        p = mix(bp, p, 0.77);

        // intensity scaling
        z *= 1.4 * power;

        // octave scaling
        p *= 2.0;
        bp *= 1.9;
    }
    return rz;
}

void main()
{
    float time = TIME * speed * 0.1;

    vec2 p = (isf_FragNormCoord - 0.5);
    if (RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y / RENDERSIZE.x;
    }
    p *= zoom;

    float rz = flow(p, time);

    // Apply custom lava color
    vec3 col = lavaColor / rz;
    col = pow(col, vec3(1.4));

    gl_FragColor = vec4(col, 1.0);
}
";

        public override SceneType Scene => SceneType.NoiseLava;

        public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

        public override double ElapsedTime
        {
            get => _time;
            set => _time = (float)value;
        }

        public NoiseLavaScene(string? variationName = null)
        {
            _speed = new OpenGlSceneParameter("Speed", 70);
            _complexity = new OpenGlSceneParameter("Complexity", 128);
            _force = new OpenGlSceneParameter("Force", 128);

            _red = new OpenGlSceneParameter("Red", 51);     // 0.2 * 255
            _green = new OpenGlSceneParameter("Green", 18);   // 0.07 * 255
            _blue = new OpenGlSceneParameter("Blue", 3);    // 0.012 * 255

            _zoom = new OpenGlSceneParameter("Zoom", 76);

            Parameters = new[]
            {
            _speed,
            _complexity,
            _force,
            _red,
            _green,
            _blue,
            _zoom
        };

            // A fixed seed means every construction yields the same noise bytes.
            var rng = new Random(12345);
            _noise = new byte[256 * 256 * 4];
            for (int i = 0; i < _noise.Length; i++)
            {
                _noise[i] = (byte)(rng.Next() & 0xFF);
            }

            // Runs after Parameters is set, since the variation edits that collection.
            if (variationName != null)
            {
                SceneVariationManager.ApplyVariation(SceneType.NoiseLava, variationName, Parameters);
            }
        }

        protected override void CacheUniformLocations()
        {
            _timeLocation = _shader.GetUniformLocation("TIME");
            _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
            _iChannel0Location = _shader.GetUniformLocation("iChannel0");
            _speedLocation = _shader.GetUniformLocation("speed");
            _complexityLocation = _shader.GetUniformLocation("complexity");
            _forceLocation = _shader.GetUniformLocation("force");
            _zoomLocation = _shader.GetUniformLocation("zoom");
            _lavaColorLocation = _shader.GetUniformLocation("lavaColor");
        }

        /// <summary>
        /// Pins the buffer only for the upload. A Linear min filter without mipmaps keeps the
        /// single-level texture complete, and Repeat wrap lets the shader's scaled coordinates
        /// tile.
        /// </summary>
        protected override unsafe void OnInitialized()
        {
            _noiseTexture = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, _noiseTexture);

            fixed (byte* ptr = _noise)
            {
                _gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, 256, 256, 0, Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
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

            // Unit 0 and the sampler value 0 have to agree for iChannel0 to read this texture.
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.BindTexture(TextureTarget.Texture2D, _noiseTexture);
            _shader.SetUniform(_iChannel0Location, 0);

            _shader.SetUniform(_timeLocation, _time);
            _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

            // Uses the same Speed / 64 scale as UpdateState, and the shader multiplies TIME by it
            // and by 0.1, so the default 70 (about 1.094) acts on both sides.
            var speed = _speed.Value / 64f;
            _shader.SetUniform(_speedLocation, speed);

            // Maps to 1..5; see the shader's loop for how this becomes an octave count.
            var complexity = 1f + (_complexity.Value / 255f) * 4f;
            _shader.SetUniform(_complexityLocation, complexity);

            // Force maps to 4..9. The default 128 gives about 6.51, so (force / 5.5)^3 is about
            // 1.66 and each octave's weight shrinks by about 2.32 times.
            var force = 4f + (_force.Value / 255f) * 5f;
            _shader.SetUniform(_forceLocation, force);

            // Zoom maps to 1..5 (76 gives about 2.19); it scales the centred, aspect-corrected
            // coordinates, so larger values show more and smaller detail.
            var zoom = 1f + (_zoom.Value / 255f) * 4f;
            _shader.SetUniform(_zoomLocation, zoom);

            Vector3 color = new Vector3(_red.Value / 255f, _green.Value / 255f, _blue.Value / 255f);
            _shader.SetUniform(_lavaColorLocation, color);

            DrawQuad(gl);
        }

        /// <summary>
        /// The zero check means a repeat call does not delete the handle twice; the texture is
        /// deleted before the base teardown.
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
        /// At the default 70 and a 1/60 step, time grows by 1 * 0.016 * 1.094, about 0.0175 per
        /// call.
        /// </summary>
        public void UpdateState(double deltaTime)
        {
            var speed = _speed.Value / 64f;
            _time += (float)(deltaTime * 60) * 0.016f * speed;
        }
    }
}
