/*
 * Renders animated Voronoi cells whose borders are drawn in a foreground color over a background
 * color. The constructor fills a fixed-seed RGBA byte array. OnInitialized uploads that array as a
 * 256×256 repeating texture once a GL context exists, and DeInitialize deletes it. Each frame,
 * UpdateState advances _time, and Render maps the raw parameters to shader ranges, binds the noise
 * texture to unit 0 and draws the quad. The shader reads per-cell random offsets from that
 * texture, animates them with TIME, and colors each pixel by its distance to the nearest cell
 * border.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class VoronoiScene : BaseShaderScene, IStatefulScene
{
	/// <summary>
	/// Initializes parameters and noise texture
	/// </summary>
	public VoronoiScene(string? variationName = null)
	{
		// All values are raw; Render rescales each one by dividing by 255 or 64. The variation is
		// applied after Parameters is built, so it overrides these defaults.
		_speed = new OpenGlSceneParameter("Speed", 64);
		_thickness = new OpenGlSceneParameter("Thickness", 140);
		_zoom = new OpenGlSceneParameter("Zoom", 128);
		_edgeSmoothness = new OpenGlSceneParameter("EdgeSmoothness", 0);

		_foregroundRed = new OpenGlSceneParameter("ForegroundRed", 255);
		_foregroundGreen = new OpenGlSceneParameter("ForegroundGreen", 255);
		_foregroundBlue = new OpenGlSceneParameter("ForegroundBlue", 255);
		_backgroundRed = new OpenGlSceneParameter("BackgroundRed", 0);
		_backgroundGreen = new OpenGlSceneParameter("BackgroundGreen", 0);
		_backgroundBlue = new OpenGlSceneParameter("BackgroundBlue", 0);

		Parameters = [
			_speed, _thickness, _zoom, _edgeSmoothness,
			_foregroundRed, _foregroundGreen, _foregroundBlue,
			_backgroundRed, _backgroundGreen, _backgroundBlue
		];

		// Create 256x256 noise texture data (matches ShaderToy original)
		// Texture size: 256 * 256 * 4 channels = 262,144 bytes
		var random = new Random(3);
		// Seeded with 3, so the noise and therefore the cell layout is identical on every run and
		// every instance.
		// Kept in memory because the GL texture can only be created once a context exists, in
		// OnInitialized.
		_noise = new byte[256 * 256 * 4];
		// Masking keeps only the low 8 bits of each non-negative Next() result, so every byte is
		// 0..255.
		for (var i = 0; i < _noise.Length; i++)
			_noise[i] = (byte)(random.Next() & 0xFF);

		// Apply variation if specified
		if (variationName != null)
			SceneVariationManager.ApplyVariation(SceneType.Voronoi, variationName, Parameters);
	}

	/// <summary>
	/// Stored as float because it is uploaded as the float TIME uniform.
	/// </summary>
	public override double ElapsedTime
	{
		get => _time;
		set => _time = (float)value;
	}

	protected override string FragmentShaderSource => _fragmentShaderSource;

	public override SceneType Scene => SceneType.Voronoi;

	public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

	protected override void CacheUniformLocations()
	{
		_timeLocation = _shader.GetUniformLocation("TIME");
		_speedLocation = _shader.GetUniformLocation("speed");
		_thicknessLocation = _shader.GetUniformLocation("thickness");
		_zoomLocation = _shader.GetUniformLocation("zoom");
		_edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
		_foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
		_backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
		_iChannel0Location = _shader.GetUniformLocation("iChannel0");
	}

	/// <summary>
	/// Needs _noise to be filled, which the constructor guarantees. The texture handle stays valid
	/// until DeInitialize.
	/// </summary>
	protected override unsafe void OnInitialized()
	{
		// Create noise texture matching ShaderToy's iChannel0 (256x256 RGBA)
		_noiseTexture = _gl.GenTexture();
		_gl.BindTexture(TextureTarget.Texture2D, _noiseTexture);

		// The array is pinned only for the upload call, so the GC cannot move it while GL reads
		// from the pointer.
		fixed (byte* ptr = _noise)
			_gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba8, 256, 256, 0, Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, ptr);

		// ShaderToy uses LINEAR filtering and REPEAT wrapping
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
		// Repeat wrapping lets hash2 sample cell coordinates outside 0..255, since they wrap every
		// 256 cells.
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);

		// Unbinding leaves no texture bound on the active unit; Render binds this texture
		// explicitly each frame.
		_gl.BindTexture(TextureTarget.Texture2D, 0);
	}

	/// <summary>
	/// The texture is deleted before the base tears down its own resources, using the context
	/// passed in.
	/// </summary>
	public override void DeInitialize(IGLContext gl)
	{
		gl.DeleteTexture(_noiseTexture);
		base.DeInitialize(gl);
	}

	public override void Render(IGLContext gl, int width, int height)
	{
		BeginRender();
		// The shader's RENDERSIZE is not looked up here, so it relies on this call.
		SetBaseUniforms(width, height);
		_shader.SetUniform(_timeLocation, _time);

		// Unlike in UpdateState, speed is applied only in the shader as TIME * speed + 20.
		// Changing speed therefore rescales the whole elapsed time, not just future motion.
		var speed = _speed.Value / 64f;
		_shader.SetUniform(_speedLocation, speed);

		// Maps 0..255 onto 1..10. The shader divides the border distance by power = (t / 5.5)³, so
		// the default 140 gives t ≈ 5.94 and power ≈ 1.26. Larger values shrink distances and
		// widen borders.
		var thickness = 1f + _thickness.Value / 255f * 9f;
		_shader.SetUniform(_thicknessLocation, thickness);

		// The shader multiplies the aspect-corrected coordinate by this value, so higher zoom
		// shows more and smaller cells. The default 128 gives about 8.53.
		var zoom = 1f + _zoom.Value / 255f * 15f;  // Range: 1.0x to 16.0x
		_shader.SetUniform(_zoomLocation, zoom);

		// The shader clamps half of this to at least 0.0001, so the default 0 still gives a valid
		// smoothstep around the 0.055 border threshold.
		var edgeSmoothness = _edgeSmoothness.Value / 255f * 0.1f;  // Range: 0.0 (sharp) to 0.1 (smooth)
		_shader.SetUniform(_edgeSmoothnessLocation, edgeSmoothness);

		var foregroundR = _foregroundRed.Value / 255f;
		var foregroundG = _foregroundGreen.Value / 255f;
		var foregroundB = _foregroundBlue.Value / 255f;
		// Drawn where the border distance is below the threshold.
		_shader.SetUniform(_foregroundColorLocation, new Vector3(foregroundR, foregroundG, foregroundB));

		var backgroundR = _backgroundRed.Value / 255f;
		var backgroundG = _backgroundGreen.Value / 255f;
		var backgroundB = _backgroundBlue.Value / 255f;
		// Drawn inside cells, above the threshold.
		_shader.SetUniform(_backgroundColorLocation, new Vector3(backgroundR, backgroundG, backgroundB));

		// Bind noise texture to texture unit 0
		gl.ActiveTexture(TextureUnit.Texture0);
		// Must use the same unit as the 0 written to the iChannel0 sampler uniform on the next
		// line.
		gl.BindTexture(TextureTarget.Texture2D, _noiseTexture);
		_shader.SetUniform(_iChannel0Location, 0);

		DrawQuad(gl);
	}

	/// <summary>
	/// At 60 fps each frame adds 0.01 because deltaTime * 60 is 1. One second adds 0.6 at any frame
	/// rate.
	/// </summary>
	public void UpdateState(double deltaTime)
	{
		// Speed is applied in the shader (TIME * speed + 20.0)
		// Normalized to 60fps for consistent speed regardless of frame rate
		_time += (float)(deltaTime * 60.0) * 0.01f;
	}

	#region Private Fields

	private readonly OpenGlSceneParameter _speed;
	private readonly OpenGlSceneParameter _thickness;
	private readonly OpenGlSceneParameter _zoom;
	private readonly OpenGlSceneParameter _edgeSmoothness;

	private readonly OpenGlSceneParameter _foregroundRed;
	private readonly OpenGlSceneParameter _foregroundGreen;
	private readonly OpenGlSceneParameter _foregroundBlue;
	private readonly OpenGlSceneParameter _backgroundRed;
	private readonly OpenGlSceneParameter _backgroundGreen;
	private readonly OpenGlSceneParameter _backgroundBlue;

	// Noise texture (256x256 RGBA) for iChannel0, matching ShaderToy original
	private readonly byte[] _noise;

	/// <summary>
	/// Unscaled clock; the shader applies speed and the +20 offset.
	/// </summary>
	private float _time;

	private int _timeLocation;
	private int _speedLocation;
	private int _thicknessLocation;
	private int _zoomLocation;
	private int _edgeSmoothnessLocation;
	private int _foregroundColorLocation;
	private int _backgroundColorLocation;
	private int _iChannel0Location;

	/// <summary>
	/// Zero until OnInitialized creates the texture.
	/// </summary>
	private uint _noiseTexture;

	#endregion

	#region Shader Code

	/// <summary>
	/// Fragment shader whose uniform names must match CacheUniformLocations. voronoi() first scans
	/// the 3×3 neighbouring cells for the nearest animated point. It then scans 5×5 cells around
	/// that point for the closest perpendicular-bisector distance, returned in x.
	/// </summary>
	private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float thickness;
uniform float zoom;
uniform float edgeSmoothness;
uniform vec3 foregroundColor;
uniform vec3 backgroundColor;
uniform vec2 RENDERSIZE;
uniform sampler2D iChannel0;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
in vec2 isf_AspectCoord;  // Pre-computed aspect-corrected coords from vertex shader
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

vec2 hash2(vec2 p)
{
    return texture(iChannel0, (p + 0.5) / 256.0).xy;
}

vec3 voronoi(in vec2 x, float time, float power)
{
    vec2 n = floor(x);
    vec2 f = fract(x);

    // First pass: regular voronoi
    vec2 mg, mr;
    float md = 8.0;

    for(int j = -1; j <= 1; j++)
    for(int i = -1; i <= 1; i++)
    {
        vec2 g = vec2(float(i), float(j));
        vec2 o = hash2(n + g);
        o = 0.5 + 0.5 * sin(time + 6.2831 * o + 5.0 * abs(cos(time * 0.3 * o)));
        vec2 r = g + o - f;
        float d = dot(r, r);

        if(d < md)
        {
            md = d;
            mr = r;
            mg = g;
        }
    }

    // Second pass: distance to borders
    md = 8.0;
    for(int j = -2; j <= 2; j++)
    for(int i = -2; i <= 2; i++)
    {
        vec2 g = mg + vec2(float(i), float(j));
        vec2 o = hash2(n + g);
        o = 0.5 + 0.5 * sin(time + 6.2831 * o + 5.0 * abs(cos(time * 0.3 * o)));
        vec2 r = g + o - f;

        if(dot(mr - r, mr - r) > 0.00001)
            md = min(md, dot(0.5 / power * (mr + r), normalize(r - mr)));
    }

    return vec3(md, mr);
}

void main()
{
    float time = TIME * speed + 20.0;

    // OPTIMIZED: Use pre-computed aspect-corrected coords from vertex shader
    // This replaces the per-fragment division that was here before
    vec2 p = isf_AspectCoord * 0.8;

    float power = pow(thickness / 5.5, 3.0);
    vec3 c = voronoi(zoom * p, time, power);

    // Mix between background (cells) and foreground (borders)
    // Lower c.x values = closer to border
    // edgeSmoothness controls the transition width
    float center = 0.055;
    float halfWidth = max(edgeSmoothness * 0.5, 0.0001); // smoothstep needs edge0 < edge1
    vec3 col = mix(foregroundColor, backgroundColor, smoothstep(center - halfWidth, center + halfWidth, c.x));

    gl_FragColor = vec4(col, 1.0);
}";

	#endregion
}
