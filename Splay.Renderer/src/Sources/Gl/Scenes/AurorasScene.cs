using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Auroras - Northern lights shader using triNoise2d and aurora animation.
/// Converted from Shadertoy/ISF.
/// Parameters: speed (64), complexity (128), intensity (128), hue (0), rotationX (230), rotationY (153)
/// </summary>
public sealed class AurorasScene : BaseShaderScene, IStatefulScene
{
    // Shader parameters with default values
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _complexity;
    private readonly OpenGlSceneParameter _intensity;
    private readonly OpenGlSceneParameter _hue;
    private readonly OpenGlSceneParameter _rotationX;
    private readonly OpenGlSceneParameter _rotationY;

    // Time tracking for animation (calculated from update, not real-time)
    private float _time;

    // Uniform locations (cached for performance)
    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _complexityLocation;
    private int _intensityLocation;
    private int _hueLocation;
    private int _rotationXLocation;
    private int _rotationYLocation;
    
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float complexity;
uniform float intensity;
uniform float hue;
uniform float rotationX;
uniform float rotationY;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

#define time (TIME * 10.0)

mat2 mm2(in float a){float c = cos(a), s = sin(a);return mat2(c,s,-s,c);}
mat2 m2 = mat2(0.95534, 0.29552, -0.29552, 0.95534);
float tri(in float x){return clamp(abs(fract(x)-.5),0.01,0.49);}
vec2 tri2(in vec2 p){return vec2(tri(p.x)+tri(p.y),tri(p.y+tri(p.x)));}

float triNoise2d(in vec2 p, float spd)
{
    float z=1.8;
    float z2=2.5;
    float rz = 0.;
    p *= mm2(p.x*0.06);
    vec2 bp = p;

    for (int i=0; i<3; i++ )
    {
        vec2 dg = tri2(bp*1.85)*.75;
        dg *= mm2(time*spd);
        p -= dg/z2;

        bp *= 1.3;
        z2 *= .45;
        z *= .42;
        p *= 1.21 + (rz-1.0)*.02;

        rz += tri(p.x+tri(p.y))*z;
        p*= -m2;
    }
    return clamp(1./pow(rz*29., 1.3),0.,.55);
}

float hash21(in vec2 n){ return fract(sin(dot(n, vec2(12.9898, 4.1414))) * 43758.5453); }

// Hue shift function - rotates color in HSV space
vec3 hueShift(vec3 color, float hueOffset)
{
    const vec3 k = vec3(0.57735, 0.57735, 0.57735);
    float cosAngle = cos(hueOffset);
    return vec3(color * cosAngle + cross(k, color) * sin(hueOffset) + k * dot(k, color) * (1.0 - cosAngle));
}

vec4 aurora(vec3 ro, vec3 rd)
{
    vec4 col = vec4(0);
    vec4 avgCol = vec4(0);
    float count = min(50., complexity * 14.);
    for(float i=0.;i<count;i++)
    {
        float of = 0.007*hash21(gl_FragCoord.xy)*smoothstep(0.,15., i);
        float pt = ((.8+pow(i,1.4)*.002)-ro.y)/(rd.y*2.+0.4);
        pt -= of;
        vec3 bpos = ro + pt*rd;
        vec2 p = bpos.zx;
        float rzt = triNoise2d(p, 0.06);
        vec4 col2 = vec4(0,0,0, rzt);
        vec3 baseColor = (sin(1.-vec3(2.15,-.5, 1.2)+i*0.043)*0.5+0.5)*rzt;
        col2.rgb = hueShift(baseColor, hue);
        avgCol =  mix(avgCol, col2, .5);
        col += avgCol*exp2(-i*0.065 - 2.5)*smoothstep(0.,5., i);

    }

    col *= (clamp(rd.y*15.+.4,0.,1.));

    return col*1.8;
}

// From Sam_Sample (https://shaders.example/view/sample)
vec3 hash33(vec3 p)
{
    p = fract(p * vec3(443.8975,397.2973, 491.1871));
    p += dot(p.zxy, p.yxz+19.27);
    return fract(vec3(p.x * p.y, p.z*p.x, p.y*p.z));
}

vec3 stars(in vec3 p)
{
    vec3 c = vec3(0.);
    float res = RENDERSIZE.x*1.;

    for (float i=0.;i<4.;i++)
    {
        vec3 q = fract(p*(.15*res))-0.5;
        vec3 id = floor(p*(.15*res));
        vec2 rn = hash33(id).xy;
        float c2 = 1.-smoothstep(0.,.6,length(q));
        c2 *= step(rn.x,.0005+i*i*0.001);
        c += c2*(mix(vec3(1.0,0.49,0.1),vec3(0.75,0.9,1.),rn.y)*0.1+0.9);
        p *= 1.3;
    }
    return c*c*.8;
}

vec3 bg(in vec3 rd)
{
    float sd = dot(normalize(vec3(-0.5, -0.6, 0.9)), rd)*0.5+0.5;
    sd = pow(sd, 5.);
    vec3 col = mix(vec3(0.05,0.1,0.2), vec3(0.1,0.05,0.2), sd);
    return col*.63;
}

void main()
{
    vec2 p = (gl_FragCoord.xy / RENDERSIZE.xy-0.5);
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x/RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y/RENDERSIZE.x;
    }

    vec3 ro = vec3(0,0,-6.7);
    vec3 rd = normalize(vec3(p,1.3));

    // Use rotation parameters instead of mouse
    vec2 mo = vec2(rotationX, rotationY);
    mo.x *= RENDERSIZE.x/RENDERSIZE.y;
    rd.yz *= mm2(mo.y);
    rd.xz *= mm2(mo.x + (time*0.004));

    vec3 col = vec3(0.);
    vec3 brd = rd;
    float power = pow(intensity/5., 2.2);
    float fade = (smoothstep(0.,0.01,abs(brd.y))*0.1+0.9)*power;

    col = bg(rd)*fade;

    if (rd.y > 0.){
        vec4 aur = smoothstep(0.,1.5,aurora(ro,rd))*fade;
        if(complexity>4.0) col += stars(rd);
        col = col*(1.-aur.a) + aur.rgb;
    }
    else // Reflections
    {
        rd.y = abs(rd.y);
        col = bg(rd)*fade*.5;
        vec4 aur = smoothstep(0.0,2.5,aurora(ro,rd));
        if(complexity>4.0) col += stars(rd)*0.2;
        col = col*(1.-aur.a) + aur.rgb*power;
        if(complexity>4.0)
        {
            vec3 pos = ro + ((0.5-ro.y)/rd.y)*rd;
            float nz2 = triNoise2d(pos.xz*vec2(.5,.7), 0.);
            col += mix(vec3(0.2,0.25,0.5)*0.08,vec3(0.3,0.3,0.5)*0.7, nz2*0.4);
        }
    }

    gl_FragColor = vec4(col, 1.);
}";

    /// <summary>
    /// The fragment shader GLSL source code for auroras.
    /// </summary>
    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Gets the scene type identifier.
    /// </summary>
    public override SceneType Scene => SceneType.Auroras;

    /// <summary>
    /// Gets the shader parameters for speed, complexity, intensity, hue, and rotation.
    /// </summary>
    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// Initializes a new instance of the aurora scene.
    /// </summary>
    public AurorasScene()
    {
        // Initialize shader parameters with default values
        _speed = new OpenGlSceneParameter { Name = "Speed", Value = 64, DefaultValue = 64 };
        _complexity = new OpenGlSceneParameter { Name = "Complexity", Value = 128, DefaultValue = 128 };
        _intensity = new OpenGlSceneParameter { Name = "Intensity", Value = 128, DefaultValue = 128 };
        _hue = new OpenGlSceneParameter { Name = "Hue", Value = 0, DefaultValue = 0 };
        _rotationX = new OpenGlSceneParameter { Name = "RotationX", Value = 230, DefaultValue = 230 };
        _rotationY = new OpenGlSceneParameter { Name = "RotationY", Value = 153, DefaultValue = 153 };

        // The order here is the order in which parameters are exposed to callers.
        Parameters = [_speed, _complexity, _intensity, _hue, _rotationX, _rotationY];
    }

    /// <summary>
    /// Gets or sets the elapsed time for animation.
    /// </summary>
    public override double ElapsedTime
    {
        get => _time;
        // Narrowing to float loses sub-millisecond precision once the accumulated time grows
        // large, which can make long runs look stepped.
        set => _time = (float)value;
    }

    /// <summary>
    /// Caches uniform locations after shader compilation.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        // Requires the base class to have compiled _shader before this is called.
        ArgumentNullException.ThrowIfNull(_shader);
        _timeLocation = _shader.GetUniformLocation("TIME");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation = _shader.GetUniformLocation("speed");
        _complexityLocation = _shader.GetUniformLocation("complexity");
        _intensityLocation = _shader.GetUniformLocation("intensity");
        _hueLocation = _shader.GetUniformLocation("hue");
        _rotationXLocation = _shader.GetUniformLocation("rotationX");
        _rotationYLocation = _shader.GetUniformLocation("rotationY");
    }

    /// <summary>
    /// Renders the aurora fullscreen quad by setting uniforms and drawing.
    /// </summary>
    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        // BeginRender has to run before any SetUniform so the scene's program is current when
        // uniforms are written.
        BeginRender();

        // Set the time uniform
        _shader.SetUniform(_timeLocation, _time);

        // Set the render size uniform
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Convert and set shader-specific parameters from OpenGlSceneParameter (0-255) to shader range
        
        // Speed: 64 -> 1.0 (default speed)
        float speed = _speed.Value / 64f;
        // At the default 64, speed is 1.0; 128 doubles it and 0 freezes the motion. UpdateState
        // applies it to TIME, so the shader's time does not multiply by it again.
        _shader.SetUniform(_speedLocation, speed);
        
        // Complexity: 0-255 -> 1-10 range
        float complexity = 1f + _complexity.Value / 255f * 9f;
        // With the default 128, complexity is about 5.52; the shader draws stars only above 4.0
        // and clamps the aurora loop at min(50, complexity*14).
        _shader.SetUniform(_complexityLocation, complexity);
        
        // Intensity: 0-255 -> 1-10 range
        float intensity = 1f + _intensity.Value / 255f * 9f;
        // The default 128 gives about 5.52; the shader raises intensity/5 to the power 2.2, so
        // brightness rises steeply across the range.
        _shader.SetUniform(_intensityLocation, intensity);
        
        // Hue: 0-255 -> 0 to 2*PI range
        float hue = _hue.Value / 255f * (float)(Math.PI * 2);
        // 255 maps to a full 2π turn, so 0 and 255 give the same colour.
        _shader.SetUniform(_hueLocation, hue);
        
        // RotationX: 0-255 -> -1 to 1 range
        float rotationX = _rotationX.Value / 255f * 2f - 1f;
        // The default 230 gives about 0.80 radians of horizontal view rotation; the shader also
        // multiplies it by the aspect ratio.
        _shader.SetUniform(_rotationXLocation, rotationX);
        
        // RotationY: 0-255 -> -1 to 1 range
        float rotationY = _rotationY.Value / 255f * 2f - 1f;
        // The default 153 gives 0.2 radians of vertical tilt.
        _shader.SetUniform(_rotationYLocation, rotationY);

        // Draws only after every uniform is set, because the draw uses whatever values are current
        // on the program.
        DrawQuad(gl);
    }

    /// <summary>
    /// Updates the animation state based on elapsed time.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        // Convert shader parameters for animation speed calculation
        float shaderSpeed = _speed.Value / 64f;
        
        // Update time for animation
        _time += (float)(deltaTime * 60.0) * 0.01f * shaderSpeed; // Normalize to ~60fps
    } 
}
