using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Utils.Gl;

/// <summary>
/// OpenGL buffer object wrapper.
/// </summary>
/// <typeparam name="TDataType">Buffer data type (must be unmanaged).</typeparam>
public sealed class BufferObject<TDataType> : IDisposable
    where TDataType : unmanaged
{
    private BufferTargetARB _bufferType;
    private IGLContext _gl;

    /// <summary>
    /// OpenGL buffer handle.
    /// </summary>
    public uint Handle { get; }

    /// <summary>
    /// Initializes a new buffer object with data.
    /// </summary>
    /// <param name="gl">OpenGL context.</param>
    /// <param name="data">Initial buffer data.</param>
    /// <param name="bufferType">Buffer target type.</param>
    public unsafe BufferObject(IGLContext gl, Span<TDataType> data, BufferTargetARB bufferType)
    {
        _gl = gl;
        _bufferType = bufferType;

        // Bind comes before BufferData because in OpenGL BufferData fills whichever buffer is
        // bound to the target. Without it the upload would go into another buffer.
        Handle = _gl.GenBuffer();
        Bind();
        fixed (void* d = &data.GetPinnableReference())
        {
            // The size is in bytes: 6 uint indices upload 24 bytes. StaticDraw marks the data as
            // set once and drawn many times.
            _gl.BufferData(bufferType, (nuint)(data.Length * sizeof(TDataType)), d, BufferUsageARB.StaticDraw);
        }
    }

    /// <summary>
    /// Binds this buffer for use.
    /// </summary>
    public void Bind()
    {
        _gl.BindBuffer(_bufferType, Handle);
    }

    /// <summary>
    /// Disposes the buffer.
    /// </summary>
    public void Dispose()
    {
        _gl.DeleteBuffer(Handle);
    }
}
