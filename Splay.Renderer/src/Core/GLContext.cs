/*
 * Exposes OpenGL through the IGLContext interface by passing each call unchanged to one Silk.NET
 * GL instance, grouped into shaders, programs, uniforms, buffers, vertex arrays, framebuffers,
 * textures, renderbuffers and general state. No forwarding method adds checks, state tracking or
 * error handling, so GL failures surface only through GetError or the status queries. Every call
 * acts on the context current on the calling thread, so it must be made where that context is
 * current, and call-order rules are those of OpenGL itself.
 */
using Silk.NET.OpenGL;

namespace Splay.Renderer.Core;

/// <summary>
/// OpenGLコンテキストの管理と安全な操作を提供
/// </summary>
public sealed class GLContext : Splay.Renderer.Abstractions.IGLContext
{
    private readonly GL _gl;
    
    public GLContext(GL gl)
    {
        // Null is rejected once here so that every later call can use _gl without checking it.
        _gl = gl ?? throw new ArgumentNullException(nameof(gl));
    }
    
    // --- シェーダー ---
    
    public uint CreateShader(ShaderType type) => _gl.CreateShader(type);
    
    public void ShaderSource(uint shader, string source) => _gl.ShaderSource(shader, source);
    
    /// <summary>
    /// A failed compile doesn't throw. Query CompileStatus through GetShader and read
    /// GetShaderInfoLog to find the reason.
    /// </summary>
    public void CompileShader(uint shader) => _gl.CompileShader(shader);
    
    public void GetShader(uint shader, ShaderParameterName pname, out int @params) 
        => _gl.GetShader(shader, pname, out @params);
    
    public string GetShaderInfoLog(uint shader) => _gl.GetShaderInfoLog(shader);
    
    /// <summary>
    /// A shader still attached to a program is only flagged for deletion here; GL frees it once it
    /// is detached.
    /// </summary>
    public void DeleteShader(uint shader) => _gl.DeleteShader(shader);
    
    // --- プログラム ---
    
    public uint CreateProgram() => _gl.CreateProgram();
    
    public void AttachShader(uint program, uint shader) => _gl.AttachShader(program, shader);
    
    /// <summary>
    /// Like compiling, a failed link is reported through GetProgram with LinkStatus and through
    /// GetProgramInfoLog, not through an exception.
    /// </summary>
    public void LinkProgram(uint program) => _gl.LinkProgram(program);
    
    public void GetProgram(uint program, GLEnum pname, out int @params) 
        => _gl.GetProgram(program, pname, out @params);
    
    public string GetProgramInfoLog(uint program) => _gl.GetProgramInfoLog(program);
    
    public void DetachShader(uint program, uint shader) => _gl.DetachShader(program, shader);
    
    public void UseProgram(uint program) => _gl.UseProgram(program);
    
    public void DeleteProgram(uint program) => _gl.DeleteProgram(program);
    
    // --- ユニフォーム ---
    
    public int GetUniformLocation(uint program, string name) => _gl.GetUniformLocation(program, name);
    
    /// <summary>
    /// The Uniform setters write to the program last bound with UseProgram. GL silently ignores a
    /// location of -1, which GetUniformLocation returns for a name it can't find.
    /// </summary>
    public void Uniform1(int location, int v0) => _gl.Uniform1(location, v0);
    
    public void Uniform1(int location, float v0) => _gl.Uniform1(location, v0);
    
    public void Uniform2(int location, System.Numerics.Vector2 value) => _gl.Uniform2(location, value);
    
    public void Uniform3(int location, System.Numerics.Vector3 value) => _gl.Uniform3(location, value);
    
    public void Uniform4(int location, System.Numerics.Vector4 value) => _gl.Uniform4(location, value);
    
    // --- バッファ ---
    
    public uint GenBuffer() => _gl.GenBuffer();
    
    public unsafe void GenBuffers(uint n, uint* buffers) => _gl.GenBuffers(n, buffers);
    
    public void BindBuffer(BufferTargetARB target, uint buffer) => _gl.BindBuffer(target, buffer);
    
    /// <summary>
    /// A null data pointer allocates size bytes of uninitialized storage for the bound buffer,
    /// replacing any earlier store.
    /// </summary>
    public unsafe void BufferData(BufferTargetARB target, nuint size, void* data, BufferUsageARB usage) 
        => _gl.BufferData(target, size, data, usage);
    
    /// <summary>
    /// The returned pointer is valid only until UnmapBuffer on the same target. UnmapBuffer returns
    /// false if the store's contents were corrupted while mapped, and the data must then be
    /// uploaded again.
    /// </summary>
    public unsafe void* MapBuffer(BufferTargetARB target, BufferAccessARB access) 
        => _gl.MapBuffer(target, access);
    
    public bool UnmapBuffer(BufferTargetARB target) => _gl.UnmapBuffer(target);
    
    public void DeleteBuffer(uint buffer) => _gl.DeleteBuffer(buffer);
    
    public unsafe void DeleteBuffers(uint n, uint* buffers) => _gl.DeleteBuffers(n, buffers);
    
    // --- 頂点配列 ---
    
    public uint GenVertexArray() => _gl.GenVertexArray();
    
    public void BindVertexArray(uint array) => _gl.BindVertexArray(array);
    
    public void DeleteVertexArray(uint array) => _gl.DeleteVertexArray(array);
    
    /// <summary>
    /// Records the buffer bound to ArrayBuffer at call time into the bound vertex array, with
    /// pointer read as a byte offset into that buffer.
    /// </summary>
    public unsafe void VertexAttribPointer(uint index, int size, VertexAttribPointerType type, 
        bool normalized, uint stride, void* pointer) 
        => _gl.VertexAttribPointer(index, size, type, normalized, stride, pointer);
    
    public void EnableVertexAttribArray(uint index) => _gl.EnableVertexAttribArray(index);
    
    public void DrawArrays(PrimitiveType mode, int first, uint count) 
        => _gl.DrawArrays(mode, first, count);
    
    /// <summary>
    /// When an element buffer is bound to the vertex array, indices is a byte offset into that
    /// buffer.
    /// </summary>
    public unsafe void DrawElements(PrimitiveType mode, uint count, DrawElementsType type, void* indices) 
        => _gl.DrawElements(mode, count, type, indices);
    
    // --- フレームバッファ ---
    
    public uint GenFramebuffer() => _gl.GenFramebuffer();
    
    public void BindFramebuffer(FramebufferTarget target, uint framebuffer) 
        => _gl.BindFramebuffer(target, framebuffer);
    
    public void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, 
        TextureTarget textarget, uint texture, int level) 
        => _gl.FramebufferTexture2D(target, attachment, textarget, texture, level);
    
    public void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, 
        RenderbufferTarget renderbuffertarget, uint renderbuffer) 
        => _gl.FramebufferRenderbuffer(target, attachment, renderbuffertarget, renderbuffer);
    
    /// <summary>
    /// Any result other than FramebufferComplete means the current attachments can't be rendered
    /// to.
    /// </summary>
    public GLEnum CheckFramebufferStatus(FramebufferTarget target) => _gl.CheckFramebufferStatus(target);
    
    public void DeleteFramebuffer(uint framebuffer) => _gl.DeleteFramebuffer(framebuffer);
    
    /// <summary>
    /// Copies from the framebuffer bound for reading into the one bound for drawing. Linear
    /// filtering is allowed only when mask holds the color bit alone.
    /// </summary>
    public void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, 
        int dstX1, int dstY1, ClearBufferMask mask, BlitFramebufferFilter filter) 
        => _gl.BlitFramebuffer(srcX0, srcY0, srcX1, srcY1, dstX0, dstY0, dstX1, dstY1, mask, filter);
    
    // --- テクスチャ ---
    
    public void ActiveTexture(TextureUnit texture) => _gl.ActiveTexture(texture);
    
    public uint GenTexture() => _gl.GenTexture();
    
    public void BindTexture(TextureTarget target, uint texture) => _gl.BindTexture(target, texture);
    
    /// <summary>
    /// A null pixels pointer allocates the texture level without uploading data; internalformat is
    /// the raw int that Silk.NET takes.
    /// </summary>
    public unsafe void TexImage2D(TextureTarget target, int level, int internalformat, 
        uint width, uint height, int border, PixelFormat format, PixelType type, void* pixels) 
        => _gl.TexImage2D(target, level, internalformat, width, height, border, format, type, pixels);
    
    public void TexParameter(TextureTarget target, TextureParameterName pname, int param) 
        => _gl.TexParameter(target, pname, param);
    
    public void DeleteTexture(uint texture) => _gl.DeleteTexture(texture);
    
    // --- レンダーバッファ ---
    
    public uint GenRenderbuffer() => _gl.GenRenderbuffer();
    
    public void BindRenderbuffer(RenderbufferTarget target, uint renderbuffer) 
        => _gl.BindRenderbuffer(target, renderbuffer);
    
    public void RenderbufferStorage(RenderbufferTarget target, InternalFormat internalformat, 
        uint width, uint height) 
        => _gl.RenderbufferStorage(target, internalformat, width, height);
    
    public void DeleteRenderbuffer(uint renderbuffer) => _gl.DeleteRenderbuffer(renderbuffer);
    
    // --- その他 ---
    
    public void Viewport(int x, int y, uint width, uint height) => _gl.Viewport(x, y, width, height);
    
    public void ClearColor(float red, float green, float blue, float alpha) 
        => _gl.ClearColor(red, green, blue, alpha);
    
    /// <summary>
    /// Takes the raw bit mask, for example the color and depth bits OR-ed together, not a typed
    /// enum.
    /// </summary>
    public void Clear(uint mask) => _gl.Clear(mask);
    
    /// <summary>
    /// Flush only submits the queued commands, while Finish below blocks until all of them have
    /// completed.
    /// </summary>
    public void Flush() => _gl.Flush();

    public void Finish() => _gl.Finish();
    
    public void Enable(EnableCap cap) => _gl.Enable(cap);
    
    public void Disable(EnableCap cap) => _gl.Disable(cap);
    
    /// <summary>
    /// Reads from the framebuffer bound for reading into caller-owned memory, which must hold width
    /// × height pixels of the given format and type.
    /// </summary>
    public unsafe void ReadPixels(int x, int y, uint width, uint height, 
        PixelFormat format, PixelType type, void* pixels) 
        => _gl.ReadPixels(x, y, width, height, format, type, pixels);
    
    /// <summary>
    /// Returns a pointer to a null-terminated string owned by GL, which callers may read but must
    /// not free.
    /// </summary>
    public unsafe byte* GetString(StringName name) => _gl.GetString(name);
    
    /// <summary>
    /// Returns one pending error flag and clears it. Several flags can be pending, so call
    /// repeatedly until NoError to drain them.
    /// </summary>
    public GLEnum GetError() => _gl.GetError();
}
