/*
 * Declares the OpenGL entry points the renderer calls, grouped by object kind: shaders, programs,
 * uniforms, buffers, vertex arrays, framebuffers, textures, renderbuffers and general state.
 * Parameters are typed with Silk.NET's GL enums, and every object handle is a plain uint. Calls
 * follow the usual OpenGL order: create a handle, bind or attach it, fill or configure it, use it,
 * then delete it. Calls such as the Uniform setters and DrawArrays act on whatever program,
 * buffers and vertex array are currently in use or bound.
 */
using Silk.NET.OpenGL;

#pragma warning disable CA1720 // GL handle types are opaque uints; "uint" maps 1:1 to GLenum/GLuint in the OpenGL C API

namespace Splay.Renderer.Abstractions;

public interface IGLContext
{
    // Shaders
    uint CreateShader(ShaderType type);
    void ShaderSource(uint shader, string source);
    void CompileShader(uint shader);
    /// <summary>
    /// Writes the queried value into params; with CompileStatus a result of zero means compilation
    /// failed, and GetShaderInfoLog holds the reason.
    /// </summary>
    void GetShader(uint shader, ShaderParameterName pname, out int @params);
    string GetShaderInfoLog(uint shader);
    void DeleteShader(uint shader);

    // Programs
    uint CreateProgram();
    void AttachShader(uint program, uint shader);
    void LinkProgram(uint program);
    /// <summary>
    /// Takes a general GLEnum for pname; with LinkStatus a zero result means the link failed, and
    /// GetProgramInfoLog explains why.
    /// </summary>
    void GetProgram(uint program, GLEnum pname, out int @params);
    string GetProgramInfoLog(uint program);
    void DetachShader(uint program, uint shader);
    void UseProgram(uint program);
    void DeleteProgram(uint program);
    /// <summary>
    /// Returns -1 when the name is not an active uniform of the linked program, and the Uniform
    /// setters ignore location -1.
    /// </summary>
    int GetUniformLocation(uint program, string name);

    // Uniforms
    void Uniform1(int location, int v0);
    /// <summary>
    /// Each Uniform overload writes to the program last passed to UseProgram, so UseProgram has to
    /// come first.
    /// </summary>
    void Uniform1(int location, float v0);
    void Uniform2(int location, System.Numerics.Vector2 value);
    void Uniform3(int location, System.Numerics.Vector3 value);
    void Uniform4(int location, System.Numerics.Vector4 value);

    // Buffers
    uint GenBuffer();
    unsafe void GenBuffers(uint n, uint* buffers);
    void BindBuffer(BufferTargetARB target, uint buffer);
    unsafe void BufferData(BufferTargetARB target, nuint size, void* data, BufferUsageARB usage);
    /// <summary>
    /// The returned pointer is valid only until UnmapBuffer on the same target; UnmapBuffer returns
    /// false when the buffer contents were lost while mapped.
    /// </summary>
    unsafe void* MapBuffer(BufferTargetARB target, BufferAccessARB access);
    bool UnmapBuffer(BufferTargetARB target);
    void DeleteBuffer(uint buffer);
    unsafe void DeleteBuffers(uint n, uint* buffers);

    // Vertex Arrays
    uint GenVertexArray();
    void BindVertexArray(uint array);
    void DeleteVertexArray(uint array);
    unsafe void VertexAttribPointer(uint index, int size, VertexAttribPointerType type, bool normalized, uint stride, void* pointer);
    void EnableVertexAttribArray(uint index);
    void DrawArrays(PrimitiveType mode, int first, uint count);
    unsafe void DrawElements(PrimitiveType mode, uint count, DrawElementsType type, void* indices);

    // Framebuffers
    uint GenFramebuffer();
    void BindFramebuffer(FramebufferTarget target, uint framebuffer);
    void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, uint texture, int level);
    void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget renderbuffertarget, uint renderbuffer);
    GLEnum CheckFramebufferStatus(FramebufferTarget target);
    void DeleteFramebuffer(uint framebuffer);
    /// <summary>
    /// Copies a rectangle from the framebuffer bound for reading into the one bound for drawing,
    /// and scales it with filter when the two rectangles differ in size.
    /// </summary>
    void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, ClearBufferMask mask, BlitFramebufferFilter filter);

    // Textures
    void ActiveTexture(TextureUnit texture);
    uint GenTexture();
    void BindTexture(TextureTarget target, uint texture);
    unsafe void TexImage2D(TextureTarget target, int level, int internalformat, uint width, uint height, int border, PixelFormat format, PixelType type, void* pixels);
    void TexParameter(TextureTarget target, TextureParameterName pname, int param);
    void DeleteTexture(uint texture);

    // Renderbuffers
    uint GenRenderbuffer();
    void BindRenderbuffer(RenderbufferTarget target, uint renderbuffer);
    void RenderbufferStorage(RenderbufferTarget target, InternalFormat internalformat, uint width, uint height);
    void DeleteRenderbuffer(uint renderbuffer);

    // General
    void Viewport(int x, int y, uint width, uint height);
    void ClearColor(float red, float green, float blue, float alpha);
    void Clear(uint mask);
    void Flush();
    void Finish();
    void Enable(EnableCap cap);
    void Disable(EnableCap cap);
    unsafe void ReadPixels(int x, int y, uint width, uint height, PixelFormat format, PixelType type, void* pixels);
    unsafe byte* GetString(StringName name);
    GLEnum GetError();
}
