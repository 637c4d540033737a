using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Sweeping light band whose position is set from outside through SetPhase rather than advanced
/// over time.
/// </summary>
public sealed class WaveScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
	public WaveScene()
	{
		// Direction is chosen by thresholds in Render: below 85 is left to right, 85..169 right to
		// left, and 170 or more bounce.
		_direction = new OpenGlSceneParameter("Direction", 0, ["Left to Right", "Right to Left", "Bounce"]);
		_bandWidth = new OpenGlSceneParameter("BandWidth", 25);      // Range: 0.005 to 0.5 after mapping
		_fadeFront = new OpenGlSceneParameter("FadeFront", 50);      // Range: 0.0 to 0.5 after mapping
		_fadeBack = new OpenGlSceneParameter("FadeBack", 100);       // Range: 0.0 to 0.5 after mapping
		_angle = new OpenGlSceneParameter("Angle", 0);               // Range: 0 to 2π after mapping

		_foregroundR = new OpenGlSceneParameter("ForegroundRed", 255);
		_foregroundG = new OpenGlSceneParameter("ForegroundGreen", 255);
		_foregroundB = new OpenGlSceneParameter("ForegroundBlue", 255);
		_backgroundR = new OpenGlSceneParameter("BackgroundRed", 0);
		_backgroundG = new OpenGlSceneParameter("BackgroundGreen", 0);
		_backgroundB = new OpenGlSceneParameter("BackgroundBlue", 0);

		Parameters =
		[
			// Band motion control
			_direction,
			// Band characteristics
			_bandWidth, _fadeFront, _fadeBack, _angle,
			// Colors
			_foregroundR, _foregroundG, _foregroundB,
			_backgroundR, _backgroundG, _backgroundB
		];
	}

	public override double ElapsedTime
	{
		// ElapsedTime is the band position in cycles, so setting it moves the band directly.
		get => _position;
		set
		{
			_position = (float)value;
		}
	}

	protected override string FragmentShaderSource => _fragmentShaderSource;

	public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

	public override SceneType Scene => SceneType.Wave;

	protected override void CacheUniformLocations()
	{
		ArgumentNullException.ThrowIfNull(_shader);

		// TIME is read but unused by the current pure-band shader.
		// RENDERSIZE is required to compute the aspect correction in the band-position mapping.
		_rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
		// The location is cached, but Render never sets TIME.
		_timeLocation = _shader.GetUniformLocation("TIME");
		_bandPositionLocation = _shader.GetUniformLocation("bandPosition");
		_bandWidthLocation = _shader.GetUniformLocation("bandWidth");
		_fadeFrontLocation = _shader.GetUniformLocation("fadeFront");
		_fadeBackLocation = _shader.GetUniformLocation("fadeBack");
		_angleLocation = _shader.GetUniformLocation("angle");
		_foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
		_backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
	}

	public override void Render(IGLContext gl, int width, int height)
	{
		ArgumentNullException.ThrowIfNull(gl);
		ArgumentNullException.ThrowIfNull(_shader);

		BeginRender();

		// Pass render size for angle-based band position calculation
		_shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

		// Map parameters to internal shader values
		// Band width: 0.005 to 0.5 (action area coordinates)
		var bandWidth = (_bandWidth.Value / 255f) * 0.495f + 0.005f;
		_shader.SetUniform(_bandWidthLocation, bandWidth);

		// Fade zones: 0.0 to 0.5
		var fadeFront = (_fadeFront.Value / 255f) * 0.5f;
		_shader.SetUniform(_fadeFrontLocation, fadeFront);

		var fadeBack = (_fadeBack.Value / 255f) * 0.5f;
		_shader.SetUniform(_fadeBackLocation, fadeBack);

		// Calculate padding for wrapping so band fully enters/exits
		var maxFadeZone = Math.Max(fadeFront, fadeBack);
		var halfBand = bandWidth * 0.5f;
		// Default values: band 25 gives width ≈ 0.0535, and fades 50/100 give 0.098/0.196, so
		// padding ≈ 0.027 + 0.196 = 0.223.
		var padding = halfBand + maxFadeZone;

		// Wrapping range: band must start/end so ribbon is fully off-screen
		// Range from (-padding) to (1 + padding) in normalized coords
		var minPosition = -padding;
		var maxPosition = 1f + padding;
		// With that padding the sweep covers -0.223..1.223, a range of 1.446.
		var positionRange = maxPosition - minPosition;

		// Calculate band position based on direction mode
		float bandPosition;
		if (_direction.Value >= 170)
		{
			// Bounce mode: band sweeps back and forth (triangle wave)
			var cyclePos = _position % 2f;
			// C# % keeps the sign of the dividend, so negative positions are shifted into 0..2
			// here.
			if (cyclePos < 0f) cyclePos += 2f;
			// Triangle wave: 0..1 moves forward and 1..2 returns, so one bounce takes two cycles;
			// a position of 1.5 gives phase 0.5.
			var phase = cyclePos <= 1f ? cyclePos : 2f - cyclePos;
			bandPosition = minPosition + phase * positionRange;
		}
		else if (_direction.Value >= 85)
		{
			// Right-to-left mode: wrap with sawtooth
			var cyclePos = _position % 1f;
			// Negative positions are wrapped into 0..1 so the band still sits inside the padded
			// range.
			if (cyclePos < 0f) cyclePos += 1f;
			// Reverse direction (maxPosition down to minPosition)
			bandPosition = maxPosition - cyclePos * positionRange;
		}
		else
		{
			// One-way mode: always left-to-right
			var cyclePos = _position % 1f;
			if (cyclePos < 0f) cyclePos += 1f;
			bandPosition = minPosition + cyclePos * positionRange;
		}
		_shader.SetUniform(_bandPositionLocation, bandPosition);

		// Angle: 0 to 2π radians (0-360 degrees)
		var angle = (_angle.Value / 255f) * 2f * MathF.PI;
		_shader.SetUniform(_angleLocation, angle);

		// Colors
		var foreground = new Vector3(_foregroundR.Value / 255f, _foregroundG.Value / 255f, _foregroundB.Value / 255f);
		var background = new Vector3(_backgroundR.Value / 255f, _backgroundG.Value / 255f, _backgroundB.Value / 255f);

		_shader.SetUniform(_foregroundColorLocation, foreground);
		_shader.SetUniform(_backgroundColorLocation, background);

		DrawQuad(gl);
	}

	/// <summary>
	/// Kept empty on purpose; adding movement here would fight the externally set phase.
	/// </summary>
	public void UpdateState(double deltaTime)
	{
		// Position advancement is controlled entirely by the generic synchronization system
		// via SetPhase(), so this method doesn't need to advance the position here.
	}

	/// <summary>
	/// Set the position directly for synchronized loop timing.
	/// Position is in "cycles" where 1.0 = one complete cycle.
	/// </summary>
	public void SetPhase(float phase, int cyclesPerLoop)
	{
		// Convert phase (0-1) to absolute cycle count
		_position = phase * cyclesPerLoop;
	}

	#region Private Fields

	private readonly OpenGlSceneParameter _direction;
	private readonly OpenGlSceneParameter _bandWidth;
	private readonly OpenGlSceneParameter _fadeFront;
	private readonly OpenGlSceneParameter _fadeBack;
	private readonly OpenGlSceneParameter _angle;

	private readonly OpenGlSceneParameter _foregroundR;
	private readonly OpenGlSceneParameter _foregroundG;
	private readonly OpenGlSceneParameter _foregroundB;
	private readonly OpenGlSceneParameter _backgroundR;
	private readonly OpenGlSceneParameter _backgroundG;
	private readonly OpenGlSceneParameter _backgroundB;

	private float _position;

	private int _rendersizeLocation;
	private int _timeLocation;
	private int _bandPositionLocation;
	private int _bandWidthLocation;
	private int _fadeFrontLocation;
	private int _fadeBackLocation;
	private int _angleLocation;
	private int _foregroundColorLocation;
	private int _backgroundColorLocation;

	#endregion

	#region Shader Code

	private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float bandPosition;
uniform float bandWidth;
uniform float fadeFront;
uniform float fadeBack;
uniform float angle;
uniform vec3 foregroundColor;
uniform vec3 backgroundColor;
uniform vec2 RENDERSIZE;

in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;

void main() {
    // Rotate UV coordinates around center by the angle
    vec2 uv = isf_FragNormCoord - 0.5;

    // Apply aspect ratio correction so the band sweeps evenly
    float aspect = RENDERSIZE.x / RENDERSIZE.y;
    uv.x *= aspect;

    float cosA = cos(angle);
    float sinA = sin(angle);
    // Project onto the sweep direction (perpendicular to the band line)
    float proj = uv.x * cosA + uv.y * sinA;

    // Normalize projection to 0-1 range accounting for aspect
    float maxProj = (abs(cosA) * aspect + abs(sinA)) * 0.5;
    float normProj = (proj + maxProj) / (2.0 * maxProj);

    // Distance from band center (wrapping position sweeps 0 to 1)
    float dist = normProj - bandPosition;

    // Compute intensity based on distance from band center
    // Positive dist = ahead of band (front fade), negative = behind (back fade)
    float intensity = 0.0;
    float halfWidth = bandWidth * 0.5;

    if (abs(dist) <= halfWidth) {
        // Inside the band
        intensity = 1.0;
    } else if (dist > halfWidth && fadeFront > 0.001) {
        // Front fade (ahead of band)
        intensity = 1.0 - smoothstep(0.0, fadeFront, dist - halfWidth);
    } else if (dist < -halfWidth && fadeBack > 0.001) {
        // Back fade (behind band)
        intensity = 1.0 - smoothstep(0.0, fadeBack, -dist - halfWidth);
    }

    vec3 color = mix(backgroundColor, foregroundColor, intensity);
    gl_FragColor = vec4(color, 1.0);
}";

	#endregion
}
