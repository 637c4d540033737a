using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer;

/// <summary>
/// A linked GLSL program of one vertex and one fragment shader. It sits in the root namespace so
/// that it wins over Silk.NET.OpenGL's own Shader type in every file under Splay.Renderer.
/// </summary>
public sealed class Shader : IDisposable
{
    private readonly IGLContext _gl;
    private readonly uint _handle;

    /// <summary>Compiles and links both stages; throws with GL's info log on failure.</summary>
    public Shader(IGLContext gl, string vertexSource, string fragmentSource)
    {
        _gl = gl;
        var vertex = Compile(ShaderType.VertexShader, vertexSource);
        uint fragment;
        try
        {
            fragment = Compile(ShaderType.FragmentShader, fragmentSource);
        }
        catch
        {
            gl.DeleteShader(vertex);
            throw;
        }

        _handle = gl.CreateProgram();
        gl.AttachShader(_handle, vertex);
        gl.AttachShader(_handle, fragment);
        gl.LinkProgram(_handle);
        gl.GetProgram(_handle, GLEnum.LinkStatus, out var linked);

        gl.DetachShader(_handle, vertex);
        gl.DetachShader(_handle, fragment);
        gl.DeleteShader(vertex);
        gl.DeleteShader(fragment);

        if (linked == 0)
        {
            var log = gl.GetProgramInfoLog(_handle);
            gl.DeleteProgram(_handle);
            throw new InvalidOperationException($"Shader program linking failed: {log}");
        }
    }

    private uint Compile(ShaderType type, string source)
    {
        var shader = _gl.CreateShader(type);
        _gl.ShaderSource(shader, source);
        _gl.CompileShader(shader);
        _gl.GetShader(shader, ShaderParameterName.CompileStatus, out var compiled);
        if (compiled == 0)
        {
            var log = _gl.GetShaderInfoLog(shader);
            _gl.DeleteShader(shader);
            throw new InvalidOperationException($"{type} compilation failed: {log}");
        }
        return shader;
    }

    public int GetUniformLocation(string name) => _gl.GetUniformLocation(_handle, name);

    public void Use() => _gl.UseProgram(_handle);

    // Location -1 names a uniform the program does not use; GL ignores writes to it.
    public void SetUniform(int location, int value) => _gl.Uniform1(location, value);

    public void SetUniform(int location, float value) => _gl.Uniform1(location, value);

    public void SetUniform(int location, Vector2 value) => _gl.Uniform2(location, value);

    public void SetUniform(int location, Vector3 value) => _gl.Uniform3(location, value);

    public void SetUniform(int location, Vector4 value) => _gl.Uniform4(location, value);

    public void SetUniform(string name, Vector4 value) => SetUniform(GetUniformLocation(name), value);

    public void Dispose() => _gl.DeleteProgram(_handle);
}
