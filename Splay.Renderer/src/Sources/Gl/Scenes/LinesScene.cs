/*
 * Draws scrolling parallel stripes with a fragment shader. Each pixel is rotated, measured across
 * the stripe direction and wrapped by the spacing to decide whether it lies in the solid line, in
 * a soft ramp on either side, or in the background. CacheUniformLocations stores the uniform
 * handles once the shader exists. Render converts the parameters into shader units on every frame.
 * SetPhase writes the stripe offset and the pulsing ramp widths that Render reads, so motion and
 * pulse loop together.
 */
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using Splay.Renderer.Sources.Gl.Scenes;
using Splay.Renderer.Utils.Gl;
using System.Numerics;

namespace Splay.Renderer.Sources.Gl.Scenes
{
    public sealed class LinesScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
    {
        /// <summary>
        /// Both ramp widths start at zero, so until SetPhase runs the stripes render as hard lines
        /// with no gradient on either side.
        /// </summary>
        private GradientParameters _gradientParameters = new GradientParameters(GradientDirection.Backward, 0, 0);

        private readonly OpenGlSceneParameter _lineWidth;

        private readonly OpenGlSceneParameter _r1;
        private readonly OpenGlSceneParameter _g1;
        private readonly OpenGlSceneParameter _b1;

        private readonly OpenGlSceneParameter _r2;
        private readonly OpenGlSceneParameter _g2;
        private readonly OpenGlSceneParameter _b2;

        private readonly OpenGlSceneParameter _angle;
        private readonly OpenGlSceneParameter _spacing;
        private readonly OpenGlSceneParameter _leftGradientWidthParameter;
        private readonly OpenGlSceneParameter _rightGradientWidthParameter;
        private readonly OpenGlSceneParameter _pulseFrequency;

        /// <summary>
        /// Stripe offset counted in whole spacings: the shader adds shift * spacing before wrapping
        /// by spacing, so changing this by exactly 1 gives back the same image.
        /// </summary>
        private float _shift;

        private int _rendersizeLocation;
        private int _spacingLocation;
        private int _lineWidthLocation;
        private int _leftGradientWidthLocation;
        private int _rightGradientWidthLocation;
        private int _angleLocation;
        private int _shiftLocation;
        private int _color1Location;
        private int _color2Location;

        /// <summary>
        /// pattern() rotates the pixel position by angle * pi and wraps its rotated y by spacing,
        /// and main then picks a band inside one period of width w = left + line + right. From 0 to
        /// left the colour ramps from color2 up to color1, the next line_width is solid color1, the
        /// right ramp falls back to color2 at w, and anything past w stays color2. With default
        /// widths at full pulse (0.24, about 0.0078, 0.24), w is about 0.488 against a spacing of
        /// about 0.502, which leaves a thin background gap.
        /// </summary>
        private readonly string _fragmentShaderSource =
@"// based https://github.com/Vidvox/ISF-Files/blob/master/ISF/Lines.fs

#version 330 core

uniform float spacing;
uniform float line_width;
uniform float left_gradient_width;
uniform float right_gradient_width;
uniform float angle;
uniform float shift;
uniform vec4 color1;
uniform vec4 color2;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
uniform vec2 RENDERSIZE;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;

float pattern() {
	float s = sin(angle * pi);
	float c = cos(angle * pi);
	vec2 tex = isf_FragNormCoord * RENDERSIZE;
	float spaced = RENDERSIZE.y * spacing;
	vec2 point = vec2( c * tex.x - s * tex.y, s * tex.x + c * tex.y ) * max(1.0 / spaced, 0.001);
	float d = point.y;
	float w = left_gradient_width + right_gradient_width + line_width;
	float center = (left_gradient_width + line_width / 2.0) / w;
	return ( mod(d + shift * spacing + w * center, spacing) );
}
void main() {
	vec4 out_color = color2;
	float w = left_gradient_width + right_gradient_width + line_width;

	float pat = pattern();

	if ((left_gradient_width > 0)&&(pat > 0.0)&&(pat <= left_gradient_width))	{
		float percent = (1.0 - abs(left_gradient_width - 1.0 * pat) / left_gradient_width);
		percent = clamp(percent,0.0,1.0);
		out_color = mix(color2,color1,percent);
	}
	if ((pat > left_gradient_width)&&(pat <= left_gradient_width + line_width))	{
		out_color = color1;
	}
	if ((right_gradient_width > 0)&&(pat > left_gradient_width + line_width)&&(pat <= w))	{
		float percent = (1.0 - abs(right_gradient_width - 1.0 * (w - pat)) / right_gradient_width);
		percent = clamp(percent,0.0,1.0);
		out_color = mix(color2,color1,percent);
	}

	gl_FragColor = out_color;
}";
        protected override string FragmentShaderSource => _fragmentShaderSource;

        public LinesScene()
        {
            // Values are on the scale Render divides by: 255 for line width, spacing, angle and
            // colours, and 100 for the two gradient widths, which SetPhase reads.
            _lineWidth = new OpenGlSceneParameter { Name = "LineWidth", Value = 2, DefaultValue = 2 };
            _pulseFrequency = new OpenGlSceneParameter { Name = "PulseFrequency", Value = 4, DefaultValue = 4 };
            _leftGradientWidthParameter = new OpenGlSceneParameter { Name = "LeftGradientWidth", Value = 24, DefaultValue = 24 };
            _rightGradientWidthParameter = new OpenGlSceneParameter { Name = "RightGradientWidth", Value = 24, DefaultValue = 24 };

            _r1 = new OpenGlSceneParameter { Name = "LineRed", Value = 255, DefaultValue = 255 };
            _g1 = new OpenGlSceneParameter { Name = "LineGreen", Value = 255, DefaultValue = 255 };
            _b1 = new OpenGlSceneParameter { Name = "LineBlue", Value = 255, DefaultValue = 255 };
            _r2 = new OpenGlSceneParameter { Name = "BackgroundRed", Value = 0, DefaultValue = 0 };
            _g2 = new OpenGlSceneParameter { Name = "BackgroundGreen", Value = 0, DefaultValue = 0 };
            _b2 = new OpenGlSceneParameter { Name = "BackgroundBlue", Value = 0, DefaultValue = 0 };

            _angle = new OpenGlSceneParameter { Name = "Angle", Value = 191, DefaultValue = 191 };
            _spacing = new OpenGlSceneParameter { Name = "Spacing", Value = 128, DefaultValue = 128 };

            Parameters =
            [
                _lineWidth,
                _pulseFrequency,
                _leftGradientWidthParameter,
                _rightGradientWidthParameter,
                _r1,
                _g1,
                _b1,
                _r2,
                _g2,
                _b2,
                _angle,
                _spacing
            ];
        }


        /// <summary>
        /// Exposes the stripe offset directly, so setting it moves the scroll position as SetPhase
        /// does but leaves the gradient widths unchanged.
        /// </summary>
        public override double ElapsedTime
        {
            get => _shift;
            set => _shift = (float)value;
        }

        public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

        public override SceneType Scene => SceneType.Lines;

        /// <summary>
        /// Each name must match a uniform declared in the fragment source above.
        /// </summary>
        protected override void CacheUniformLocations()
        {
            ArgumentNullException.ThrowIfNull(_shader);

            _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");

            _spacingLocation = _shader.GetUniformLocation("spacing");
            _lineWidthLocation = _shader.GetUniformLocation("line_width");
            _leftGradientWidthLocation = _shader.GetUniformLocation("left_gradient_width");
            _rightGradientWidthLocation = _shader.GetUniformLocation("right_gradient_width");
            _angleLocation = _shader.GetUniformLocation("angle");
            _shiftLocation = _shader.GetUniformLocation("shift");
            _color1Location = _shader.GetUniformLocation("color1");
            _color2Location = _shader.GetUniformLocation("color2");
        }

        /// <summary>
        /// Every uniform is set between BeginRender and DrawQuad so the single draw uses this
        /// frame's values; all of them are recomputed from the parameters on each call.
        /// </summary>
        public override void Render(IGLContext gl, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(gl);
            ArgumentNullException.ThrowIfNull(_shader);

            BeginRender();

            _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

            // The default 128 gives about 0.502; the shader multiplies this by the render height,
            // so stripe distance scales with the output height.
            float spacing = _spacing.Value / 255.0f;
            _shader.SetUniform(_spacingLocation, spacing);

            float lineWidth = _lineWidth.Value / 255.0f;
            _shader.SetUniform(_lineWidthLocation, lineWidth);

            // Ramp widths come from the last SetPhase, not straight from the parameters, which is
            // what makes them pulse.
            _shader.SetUniform(_leftGradientWidthLocation, _gradientParameters.LeftGradientWidth);
            _shader.SetUniform(_rightGradientWidthLocation, _gradientParameters.RightGradientWidth);

            // Maps 0..255 to 0..2, which the shader multiplies by pi for a full turn; the default
            // 191 gives about 1.498, roughly 270 degrees.
            float angle = _angle.Value / (255 / 2.0f);
            _shader.SetUniform(_angleLocation, angle);

            _shader.SetUniform(_shiftLocation, _shift);

            float r1 = _r1.Value / 255.0f;
            float g1 = _g1.Value / 255.0f;
            float b1 = _b1.Value / 255.0f;

            float r2 = _r2.Value / 255.0f;
            float g2 = _g2.Value / 255.0f;
            float b2 = _b2.Value / 255.0f;

            _shader.SetUniform(_color1Location, new Vector4(r1, g1, b1, 1.0f));
            _shader.SetUniform(_color2Location, new Vector4(r2, g2, b2, 1.0f));

            DrawQuad(gl);
        }
        private void UpdateGradientWidth()
        {
            _gradientParameters = OpenGlUtils.UpdateGradientWidth(_gradientParameters, _pulseFrequency, _leftGradientWidthParameter, _rightGradientWidthParameter);
        }

        public void UpdateState(double deltaTime)
        {
        }

        /// <summary>
        /// Phase 0..1 times cyclesPerLoop becomes the stripe offset, so at phase 1 the offset is a
        /// whole number and the frame matches phase 0.
        /// </summary>
        public void SetPhase(float phase, int cyclesPerLoop)
        {
            _shift = phase * cyclesPerLoop;

            // Triangle wave of the looped position: 1 at each whole cycle and 0 halfway. For phase
            // 0.3 and 2 cycles, 0.6 stays 0.6, 2 * 0.6 - 1 = 0.2, so half is 0.2. A negative phase
            // makes the C# remainder negative and can push half above 1.
            float half = Math.Abs(2 * ((phase * cyclesPerLoop) % 1) - 1);
            float leftGradientWidth = (_leftGradientWidthParameter.Value / 100.0f);
            float rightGradientWidth = (_rightGradientWidthParameter.Value / 100.0f);
            // Direction is Backward once half passes 0.5. With the default 24 and half 0.2, each
            // ramp is 0.24 * 0.2 = 0.048 wide.
            _gradientParameters = new GradientParameters(half > 0.5f ? GradientDirection.Backward : GradientDirection.Forward, leftGradientWidth * half, rightGradientWidth * half);
        }



    }
}
