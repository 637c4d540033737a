/*
 * Renders short-lived random sparkles from a fixed pool of 64 particles. UpdateState ages each
 * active particle and spawns new ones at rate per second through a fractional accumulator. Render
 * re-evaluates the effect parameters, packs the active particles into the shader's uniform array
 * and draws one full-frame quad, in which each particle adds a soft dot that fades as its life
 * runs out. Render stores rate and lifetime in fields, so a change to either takes effect at the
 * next UpdateState and on particles spawned after it.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;

namespace Splay.Renderer.Composition.Effects;

public sealed class SparkleEffect : Effect
{
    private const int MaxParticles = 64;

    /// <summary>
    /// MaxLife keeps the lifetime that was in force at spawn, so later lifetime changes do not
    /// alter the fade of particles already alive.
    /// </summary>
    private struct Particle
    {
        public float X, Y, Life, MaxLife, Hue;
        public bool Active;
    }

    private readonly Particle[] _particles = new Particle[MaxParticles];
    private readonly Random _rng = new();
    private float _spawnAccumulator;
    private float _rate = 10f;
    private float _lifetime = 0.8f;

    private int _uIntensity, _uColorMode, _uColor, _uColorTime, _uColorSpeed;
    private int _uAspect, _uParticleCount, _uParticleSize;
    /// <summary>
    /// Each array element has its own uniform location, looked up by the name uParticles[i], so the
    /// lookup runs once per pool slot.
    /// </summary>
    private readonly int[] _uParticles = new int[MaxParticles];

    protected override string FragmentShaderSource => """
        #version 330 core
        in vec2 vUV;
        out vec4 fragColor;
        uniform float uIntensity;
        uniform int uColorMode;
        uniform vec4 uColor;
        uniform float uColorTime;
        uniform float uColorSpeed;
        uniform float uAspect;
        uniform int uParticleCount;
        uniform vec4 uParticles[64]; // xy=pos, z=life(0-1), w=hue
        uniform float uParticleSize;

        vec3 hsl2rgb(float h) {
            return clamp(abs(mod(h * 6.0 + vec3(0, 4, 2), 6.0) - 3.0) - 1.0, 0.0, 1.0);
        }

        void main() {
            vec2 uv = vUV;
            uv.x *= uAspect;
            vec3 totalCol = vec3(0.0);
            float totalAlpha = 0.0;

            for (int i = 0; i < 64; i++) {
                if (i >= uParticleCount) break;
                vec4 p = uParticles[i];
                if (p.z <= 0.0) continue;
                vec2 pc = vec2(p.x * uAspect, p.y);
                float d = distance(uv, pc);
                float a = (1.0 - smoothstep(0.0, uParticleSize, d)) * p.z;
                vec3 col;
                if (uColorMode == 0) {
                    col = uColor.rgb;
                } else {
                    col = hsl2rgb(p.w);
                }
                totalCol += col * a;
                totalAlpha = max(totalAlpha, a);
            }

            fragColor = vec4(totalCol * uIntensity, totalAlpha * uIntensity);
        }
        """;

    protected override void CacheUniformLocations()
    {
        _uIntensity = _shader.GetUniformLocation("uIntensity");
        _uColorMode = _shader.GetUniformLocation("uColorMode");
        _uColor = _shader.GetUniformLocation("uColor");
        _uColorTime = _shader.GetUniformLocation("uColorTime");
        _uColorSpeed = _shader.GetUniformLocation("uColorSpeed");
        _uAspect = _shader.GetUniformLocation("uAspect");
        _uParticleCount = _shader.GetUniformLocation("uParticleCount");
        _uParticleSize = _shader.GetUniformLocation("uParticleSize");
        for (int i = 0; i < MaxParticles; i++)
            _uParticles[i] = _shader.GetUniformLocation($"uParticles[{i}]");
    }

    public override void UpdateState(double deltaTime)
    {
        float dt = (float)deltaTime;

        // Age particles
        for (int i = 0; i < MaxParticles; i++)
        {
            if (!_particles[i].Active) continue;
            _particles[i].Life -= dt;
            if (_particles[i].Life <= 0)
                _particles[i].Active = false;
        }

        // Spawn new particles
        _spawnAccumulator += _rate * dt;
        // Fractional spawns carry over between frames: at rate 10 and dt 0.016 the accumulator
        // gains 0.16 per frame and reaches 1.12 on the seventh frame, which spawns one particle
        // and leaves 0.12.
        while (_spawnAccumulator >= 1f)
        {
            _spawnAccumulator -= 1f;
            SpawnParticle();
        }
    }

    /// <summary>
    /// Fills the first inactive slot; when all 64 slots are active the spawn is dropped rather than
    /// replacing a live particle.
    /// </summary>
    private void SpawnParticle()
    {
        for (int i = 0; i < MaxParticles; i++)
        {
            if (_particles[i].Active) continue;
            _particles[i] = new Particle
            {
                X = (float)_rng.NextDouble(),
                Y = (float)_rng.NextDouble(),
                Life = _lifetime,
                MaxLife = _lifetime,
                Hue = (float)_rng.NextDouble(),
                Active = true
            };
            return;
        }
    }

    protected override void Render(IGLContext gl, int width, int height,
        EffectDefinition definition, float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        _rate = Eval(definition, "rate", time, duration, loop, 10f);
        _lifetime = Eval(definition, "lifetime", time, duration, loop, 0.8f);

        BeginRender();

        float intensity = Eval(definition, "intensity", time, duration, loop, 1f);
        float particleSize = Eval(definition, "particleSize", time, duration, loop, 0.05f);
        float r = Eval(definition, "red", time, duration, loop, 1f);
        float g = Eval(definition, "green", time, duration, loop, 1f);
        float b = Eval(definition, "blue", time, duration, loop, 1f);
        float colorSpeed = Eval(definition, "colorSpeed", time, duration, loop, 1f);

        _shader.SetUniform(_uIntensity, intensity);
        // The shader gives every dot the red/green/blue color when ColorMode is 0, and for any
        // other value colors each dot by its own random Hue.
        _shader.SetUniform(_uColorMode, (int)definition.ColorMode);
        _shader.SetUniform(_uColor, new System.Numerics.Vector4(r, g, b, 1f));
        _shader.SetUniform(_uColorTime, time);
        _shader.SetUniform(_uColorSpeed, colorSpeed);
        // Scaling x by width/height in both the fragment position and the particle center keeps
        // the dots round; at 1920x1080 the factor is about 1.78.
        _shader.SetUniform(_uAspect, (float)width / height);
        _shader.SetUniform(_uParticleSize, particleSize);

        // Active particles are packed into the first count slots whatever their pool index. The
        // shader stops at uParticleCount, so stale values left in higher slots from earlier frames
        // are never read.
        int count = 0;
        for (int i = 0; i < MaxParticles; i++)
        {
            if (!_particles[i].Active) continue;
            var p = _particles[i];
            // lifeRatio runs from 1 at spawn toward 0 at death and scales each dot's alpha; for
            // example, 0.4 seconds left out of 0.8 gives half brightness.
            float lifeRatio = p.MaxLife > 0 ? p.Life / p.MaxLife : 0;
            _shader.SetUniform(_uParticles[count], new System.Numerics.Vector4(p.X, p.Y, lifeRatio, p.Hue));
            count++;
        }
        _shader.SetUniform(_uParticleCount, count);

        DrawQuad();
    }
}
