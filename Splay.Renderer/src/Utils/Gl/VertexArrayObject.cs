using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Utils.Gl;

/// <summary>
/// OpenGL vertex array object over one vertex buffer and one element buffer.
/// </summary>
/// <typeparam name="TVertexType">Vertex buffer element type.</typeparam>
/// <typeparam name="TIndexType">Index buffer element type.</typeparam>
public sealed class VertexArrayObject<TVertexType, TIndexType> : IDisposable
    where TVertexType : unmanaged
    where TIndexType : unmanaged
{
    private readonly IGLContext _gl;
    private readonly uint _handle;

    /// <summary>
    /// Creates and binds the vertex array, then binds both buffers so it records them.
    /// </summary>
    public VertexArrayObject(IGLContext gl, BufferObject<TVertexType> vbo, BufferObject<TIndexType> ebo)
    {
        _gl = gl;
        _handle = _gl.GenVertexArray();
        Bind();
        vbo.Bind();
        ebo.Bind();
    }

    /// <summary>
    /// Describes one attribute; count, vertexSize and offset are in elements of TVertexType.
    /// </summary>
    public unsafe void VertexAttributePointer(uint index, int count, VertexAttribPointerType type, uint vertexSize, int offset)
    {
        _gl.VertexAttribPointer(index, count, type, false, vertexSize * (uint)sizeof(TVertexType),
            (void*)(offset * sizeof(TVertexType)));
        _gl.EnableVertexAttribArray(index);
    }

    public void Bind() => _gl.BindVertexArray(_handle);

    public void Dispose() => _gl.DeleteVertexArray(_handle);
}
