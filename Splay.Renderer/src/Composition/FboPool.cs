/*
 * Owns three same-sized framebuffer and texture pairs: A and B alternate as source and destination
 * while compositing, and the layer pair receives each effect's own render. Initialize creates all
 * three, Resize recreates them only when the size changes, and Dispose deletes them and resets
 * their handles to zero.
 */
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Composition;

/// <summary>
/// Manages a pool of ping-pong FBOs for effect layer compositing.
/// Resizes all textures together when render resolution changes.
/// </summary>
public sealed class FboPool : IDisposable
{
    private IGLContext? _gl;

    /// <summary>Ping-pong FBO A</summary>
    public uint FboA { get; private set; }

    /// <summary>Ping-pong texture A</summary>
    public uint TexA { get; private set; }

    /// <summary>Ping-pong FBO B</summary>
    public uint FboB { get; private set; }

    /// <summary>Ping-pong texture B</summary>
    public uint TexB { get; private set; }

    /// <summary>Shared layer FBO for new effect input (single shared instance)</summary>
    public uint FboLayer { get; private set; }

    /// <summary>Shared layer texture</summary>
    public uint TexLayer { get; private set; }

    /// <summary>Current pool dimensions</summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    public void Initialize(IGLContext gl, int width, int height)
    {
        _gl = gl;
        Width = width;
        Height = height;

        (FboA, TexA) = CreateFbo(gl, width, height);
        (FboB, TexB) = CreateFbo(gl, width, height);
        (FboLayer, TexLayer) = CreateFbo(gl, width, height);
    }

    public void Resize(IGLContext gl, int width, int height)
    {
        // The pool starts at 0x0, so a first call at 1920x1080 creates everything; a first call at
        // 0x0 returns with nothing created.
        if (width == Width && height == Height)
            return;

        // Dispose returns at once when not yet initialized, so Initialize then creates the pool
        // from scratch.
        Dispose();
        Initialize(gl, width, height);
    }

    private static unsafe (uint fbo, uint tex) CreateFbo(IGLContext gl, int width, int height)
    {
        var fbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);

        var tex = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, tex);
        // Null data allocates storage without uploading pixels, so contents stay undefined until
        // drawn.
        gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba8,
            (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, tex, 0);

        // An incomplete attachment throws instead of returning a handle that would fail later
        // draws.
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
            throw new InvalidOperationException($"Composition FBO incomplete: {status}");

        // Rebinding the default framebuffer leaves no pool framebuffer bound after creation.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        return (fbo, tex);
    }

    public void Dispose()
    {
        // Nothing was created yet, so there is nothing to delete.
        if (_gl is null)
            return;

        DeleteFbo(_gl, FboA, TexA);
        DeleteFbo(_gl, FboB, TexB);
        DeleteFbo(_gl, FboLayer, TexLayer);

        // Zeroed handles stop the properties from exposing deleted names.
        FboA = TexA = FboB = TexB = FboLayer = TexLayer = 0;
        _gl = null;
    }

    private static void DeleteFbo(IGLContext gl, uint fbo, uint tex)
    {
        // Zero handles are skipped because they name no object.
        if (fbo != 0) gl.DeleteFramebuffer(fbo);
        if (tex != 0) gl.DeleteTexture(tex);
    }
}
