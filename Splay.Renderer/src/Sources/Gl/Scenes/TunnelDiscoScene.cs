/*
 * Renders a fly-through tunnel of glowing rings as a full-screen fragment shader driven by nine
 * parameters. The constructor builds the parameters and can overlay a named variation on them.
 * Each frame, UpdateState advances _time, and Render turns each raw parameter value into the float
 * range the shader expects before drawing the quad. Render uploads those values through the
 * locations that CacheUniformLocations stored. The shader bends the tunnel along a sum-of-sines
 * path and adds glow for each ring ahead of the camera, falling off with distance from that ring's
 * projected circle.
 */
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class TunnelDiscoScene : BaseShaderScene, IStatefulScene
{
	/// <summary>
	/// The variation is applied only after Parameters exists, so its values replace the defaults
	/// set here. A null name keeps these defaults.
	/// </summary>
	public TunnelDiscoScene(string? variationName = null)
	{
		_speed = new OpenGlSceneParameter("Speed", 64);
		_intensity = new OpenGlSceneParameter("Intensity", 140);
		_complexity = new OpenGlSceneParameter("Complexity", 51);
		_colorMode = new OpenGlSceneParameter("ColorMode", 0, [ "Rainbow", "Custom" ]);
		_tunnelWidth = new OpenGlSceneParameter("TunnelWidth", 92);
		_backgroundDarkness = new OpenGlSceneParameter("BackgroundDarkness", 0);
		_colorR = new OpenGlSceneParameter("ColorRed", 255);
		_colorG = new OpenGlSceneParameter("ColorGreen", 255);
		_colorB = new OpenGlSceneParameter("ColorBlue", 255);

		Parameters =
		[
			_speed, _intensity, _complexity, _colorMode, _tunnelWidth, _backgroundDarkness,
			_colorR, _colorG, _colorB,
		];

		if (variationName != null)
			SceneVariationManager.ApplyVariation(SceneType.TunnelDisco, variationName, Parameters);
	}

	public override double ElapsedTime
	{
		get => _time;
		// Stored as float because it is uploaded as the float TIME uniform.
		set => _time = (float)value;
	}

	public override SceneType Scene => SceneType.TunnelDisco;
	public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

	protected override string FragmentShaderSource => _fragmentShaderSource;

	protected override void CacheUniformLocations()
	{
		_timeLocation = _shader.GetUniformLocation("TIME");
		_rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
		_speedLocation = _shader.GetUniformLocation("speed");
		_intensityLocation = _shader.GetUniformLocation("intensity");
		_complexityLocation = _shader.GetUniformLocation("complexity");
		_colorModeLocation = _shader.GetUniformLocation("colorMode");
		_tunnelWidthLocation = _shader.GetUniformLocation("tunnelWidth");
		_backgroundDarknessLocation = _shader.GetUniformLocation("backgroundDarkness");
		_customColorLocation = _shader.GetUniformLocation("customColor");
	}

	public override void Render(IGLContext gl, int width, int height)
	{
		BeginRender();
		_shader.SetUniform(_timeLocation, _time);
		_shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

		// 64 maps to 1.0 and 128 to 2.0. A value of 0 stops both the advance in UpdateState and
		// the shader's own clock scaling.
		float speed = _speed.Value / 64f;
		_shader.SetUniform(_speedLocation, speed);

		// Maps 0..255 onto 1..10. The default 140 gives about 5.94, which the shader turns into
		// power = (5.94 / 5.5)^1.8 ≈ 1.15.
		float intensity = 1f + _intensity.Value / 255f * 9f;
		_shader.SetUniform(_intensityLocation, intensity);

		// Maps onto 0..10 and sets how many rings are summed, because the shader loops while j <
		// complexity² + 1. The default 51 gives 2.0, a bound of 5, and rings j = 1..4. Any value
		// below 1 gives no rings and a black frame.
		float complexity = _complexity.Value / 255f * 10f;
		_shader.SetUniform(_complexityLocation, complexity);

		// The shader switches to the custom color once this reaches 0.5, which is a raw value of
		// 128 or more. Lower values give the per-ring rainbow.
		float colorMode = _colorMode.Value / 255f;
		_shader.SetUniform(_colorModeLocation, colorMode);

		// Scales the centered screen coordinates by 1..5, so larger values show more of the tunnel
		// and the rings look smaller. The default 92 gives about 2.44.
		float tunnelWidth = 1f + _tunnelWidth.Value / 255f * 4f;
		_shader.SetUniform(_tunnelWidthLocation, tunnelWidth);

		// Becomes the exponent 1 + 3x on the summed glow. A value of 0 leaves the glow unchanged,
		// and 255 raises it to the fourth power, which dims values below 1 while values above 1
		// grow.
		float backgroundDarkness = _backgroundDarkness.Value / 255f;
		_shader.SetUniform(_backgroundDarknessLocation, backgroundDarkness);

		float customR = _colorR.Value / 255f;
		float customG = _colorG.Value / 255f;
		float customB = _colorB.Value / 255f;
		_shader.SetUniform(_customColorLocation, new Vector3(customR, customG, customB));

		DrawQuad(gl);
	}

	/// <summary>
	/// Adds 0.01 × speed per 60 fps frame, scaled by the real frame time. At speed 1.0, a 1/60 s
	/// frame adds 0.01 and one second adds 0.6 at any frame rate.
	/// </summary>
	public void UpdateState(double deltaTime)
	{
		float speed = _speed.Value / 64f;
		_time += (float)(deltaTime * 60.0) * 0.01f * speed;
	}

	#region Private Fields

	private readonly OpenGlSceneParameter _speed;
	private readonly OpenGlSceneParameter _intensity;
	private readonly OpenGlSceneParameter _complexity;
	private readonly OpenGlSceneParameter _colorMode;
	private readonly OpenGlSceneParameter _tunnelWidth;
	private readonly OpenGlSceneParameter _backgroundDarkness;
	private readonly OpenGlSceneParameter _colorR;
	private readonly OpenGlSceneParameter _colorG;
	private readonly OpenGlSceneParameter _colorB;

	private float _time;

	private int _timeLocation;
	private int _rendersizeLocation;
	private int _speedLocation;
	private int _intensityLocation;
	private int _complexityLocation;
	private int _colorModeLocation;
	private int _tunnelWidthLocation;
	private int _backgroundDarknessLocation;
	private int _customColorLocation;

	#endregion

	/// <summary>
	/// Fragment shader compiled by the base scene. Its uniform names must match the strings looked
	/// up in CacheUniformLocations.
	/// </summary>
	private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float intensity;
uniform float complexity;
uniform float colorMode;
uniform float tunnelWidth;
uniform float backgroundDarkness;
uniform vec3 customColor;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

vec2 position(float z) {
    return vec2(
        0.0 + sin(z * 0.1) * 1.0 + sin(cos(z * 0.031) * 4.0) * 1.0 + sin(sin(z * 0.0091) * 3.0) * 3.0,
        0.0 + cos(z * 0.1) * 1.0 + cos(cos(z * 0.031) * 4.0) * 1.0 + cos(sin(z * 0.0091) * 3.0) * 3.0
    ) * 1.0;
}

void main()
{
    vec2 p = (isf_FragNormCoord - 0.5);
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y / RENDERSIZE.x;
    }
    p *= tunnelWidth;

    float time = TIME * 0.05 * speed + 20.0;
    float camZ = 25.0 * time;
    vec2 cam = position(camZ);

    float dt = 0.5;
    float camZ2 = 25.0 * (time + dt);
    vec2 cam2 = position(camZ2);
    vec2 dcamdt = (cam2 - cam) / dt;

    float power = pow(intensity / 5.5, 1.8);
    float nbIters = pow(complexity, 2.0) + 1.0;

    vec3 f = vec3(0.0);
    for(int j = 1; j < int(nbIters); j++) {
        float i = float(j);
        float realZ = floor(camZ) + i;
        float screenZ = realZ - camZ;
        float r = 1.0 / screenZ;
        vec2 c = (position(realZ) - cam) * 10.0 / screenZ - dcamdt * 0.4;

        // Color Mode: <0.5 = Colored (rainbow with faster cycling), >=0.5 = Custom color
        vec3 color = colorMode >= 0.5
            ? customColor / max(1.0, screenZ)
            : (vec3(sin(realZ * 0.2), sin(realZ * 0.25), sin(realZ * 0.22)) + vec3(1.0)) / 2.0;

        f += color * 0.05 * power / screenZ / (abs(length(p - c) - r) + 0.01);
    }

    // Apply background darkness to reduce glow wash-out
    // Higher values darken the background while keeping bright areas bright
    f = pow(f, vec3(1.0 + backgroundDarkness * 3.0));

    gl_FragColor = vec4(f, 1.0);
}";
}
