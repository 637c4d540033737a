// Stand-in for Silk.NET.Windowing, which no registry here serves. It holds only what the renderer
// uses: a hidden "window" that owns a real OpenGL context, made with EGL on Mesa's surfaceless
// platform (no X server, no GPU needed). GL functions are resolved with eglGetProcAddress.

using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

public enum ContextAPI
{
    None,
    OpenGL,
}

public enum ContextProfile
{
    Core,
    Compatability,
}

public enum ContextFlags
{
    Default = 0,
    ForwardCompatible = 2,
}

public readonly record struct APIVersion(int MajorVersion, int MinorVersion);

public readonly record struct GraphicsAPI(ContextAPI API, ContextProfile Profile, ContextFlags Flags, APIVersion Version);

public record struct WindowOptions(Vector2D<int> Size, bool IsVisible, bool VSync, GraphicsAPI API)
{
    public static WindowOptions Default { get; } = new(
        new Vector2D<int>(1280, 720), true, true,
        new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible, new APIVersion(3, 3)));
}

/// <summary>A window that only owns a GL context.</summary>
public interface IWindow : IGLContextSource, IDisposable
{
    void Initialize();

    void MakeCurrent();
}

public static class Window
{
    /// <summary>
    /// IsVisible and VSync in the options are never read here, and Silk.NET's other windowing
    /// options have no counterpart in this stub.
    /// </summary>
    public static IWindow Create(WindowOptions options) => new EglWindow(options);
}

/// <summary>An OpenGL context on an EGL display of Mesa's surfaceless platform.</summary>
internal sealed class EglWindow : IWindow, IGLContext
{
    private const string Egl = "libEGL.so.1";
    private const int EGL_NONE = 0x3038;
    private const int EGL_RENDERABLE_TYPE = 0x3040;
    private const int EGL_OPENGL_BIT = 0x0008;
    private const int EGL_OPENGL_API = 0x30A2;
    private const int EGL_CONTEXT_MAJOR_VERSION = 0x3098;
    private const int EGL_CONTEXT_MINOR_VERSION = 0x30FB;
    private const int EGL_CONTEXT_OPENGL_PROFILE_MASK = 0x30FD;
    private const int EGL_CONTEXT_OPENGL_CORE_PROFILE_BIT = 0x1;
    private const int EGL_CONTEXT_OPENGL_COMPATIBILITY_PROFILE_BIT = 0x2;
    private const int EGL_CONTEXT_OPENGL_FORWARD_COMPATIBLE = 0x31B1;
    private const int EGL_PLATFORM_SURFACELESS_MESA = 0x31DD;

    private readonly WindowOptions _options;
    private nint _display;
    private nint _context;

    public EglWindow(WindowOptions options) => _options = options;

    public IGLContext? GLContext => _context == 0 ? null : this;

    public nint Handle => _context;

    public IGLContextSource? Source => this;

    public bool IsCurrent => _context != 0 && eglGetCurrentContext() == _context;

    public unsafe void Initialize()
    {
        if (_context != 0)
            return;

        var getPlatformDisplay = (delegate* unmanaged<int, nint, nint*, nint>)eglGetProcAddress("eglGetPlatformDisplayEXT");
        if (getPlatformDisplay == null)
            throw new InvalidOperationException("EGL has no eglGetPlatformDisplayEXT (libegl1, libegl-mesa0 needed)");

        _display = getPlatformDisplay(EGL_PLATFORM_SURFACELESS_MESA, 0, null);
        if (_display == 0 || !eglInitialize(_display, out _, out _))
            throw new InvalidOperationException($"EGL surfaceless display failed: 0x{eglGetError():X}");

        var api = _options.API;
        if (api.API != ContextAPI.OpenGL)
            throw new NotSupportedException($"Only OpenGL contexts are made here, not {api.API}");
        if (!eglBindAPI(EGL_OPENGL_API))
            throw new InvalidOperationException($"eglBindAPI failed: 0x{eglGetError():X}");

        int* configAttribs = stackalloc int[] { EGL_RENDERABLE_TYPE, EGL_OPENGL_BIT, EGL_NONE };
        nint config = 0;
        // With no matching config the context is made without one (EGL_KHR_no_config_context).
        if (!eglChooseConfig(_display, configAttribs, &config, 1, out var configCount) || configCount == 0)
            config = 0;

        int* attribs = stackalloc int[]
        {
            EGL_CONTEXT_MAJOR_VERSION, api.Version.MajorVersion,
            EGL_CONTEXT_MINOR_VERSION, api.Version.MinorVersion,
            EGL_CONTEXT_OPENGL_PROFILE_MASK, api.Profile == ContextProfile.Core
                ? EGL_CONTEXT_OPENGL_CORE_PROFILE_BIT
                : EGL_CONTEXT_OPENGL_COMPATIBILITY_PROFILE_BIT,
            EGL_CONTEXT_OPENGL_FORWARD_COMPATIBLE, api.Flags == ContextFlags.ForwardCompatible ? 1 : 0,
            EGL_NONE,
        };
        _context = eglCreateContext(_display, config, 0, attribs);
        if (_context == 0)
            throw new InvalidOperationException($"eglCreateContext failed: 0x{eglGetError():X}");

        MakeCurrent();
    }

    public void MakeCurrent()
    {
        if (!eglMakeCurrent(_display, 0, 0, _context))
            throw new InvalidOperationException($"eglMakeCurrent failed: 0x{eglGetError():X}");
    }

    /// <summary>Releases the context from the calling thread, so another thread can take it.</summary>
    public void Clear()
    {
        if (_display != 0)
            eglMakeCurrent(_display, 0, 0, 0);
    }

    /// <summary>
    /// Does nothing in this stub, unlike Silk.NET, where it sets the swap interval that controls
    /// vsync.
    /// </summary>
    public void SwapInterval(int interval)
    {
    }

    /// <summary>
    /// Empty in this stub, since the context has no surface; in Silk.NET it swaps the front and
    /// back buffers to present a frame.
    /// </summary>
    public void SwapBuffers()
    {
    }

    public nint GetProcAddress(string proc, int? slot = null) =>
        TryGetProcAddress(proc, out var address, slot)
            ? address
            : throw new EntryPointNotFoundException(proc);

    public bool TryGetProcAddress(string proc, out nint address, int? slot = null)
    {
        address = eglGetProcAddress(proc);
        return address != 0;
    }

    public void Dispose()
    {
        if (_context != 0)
        {
            if (IsCurrent)
                Clear();
            eglDestroyContext(_display, _context);
            _context = 0;
        }
        if (_display != 0)
        {
            eglTerminate(_display);
            _display = 0;
        }
    }

    [DllImport(Egl)] private static extern nint eglGetProcAddress(string name);
    [DllImport(Egl)] private static extern bool eglInitialize(nint display, out int major, out int minor);
    [DllImport(Egl)] private static extern bool eglBindAPI(int api);
    [DllImport(Egl)] private static extern unsafe bool eglChooseConfig(nint display, int* attribs, nint* configs, int size, out int count);
    [DllImport(Egl)] private static extern unsafe nint eglCreateContext(nint display, nint config, nint share, int* attribs);
    [DllImport(Egl)] private static extern bool eglMakeCurrent(nint display, nint draw, nint read, nint context);
    [DllImport(Egl)] private static extern nint eglGetCurrentContext();
    [DllImport(Egl)] private static extern bool eglDestroyContext(nint display, nint context);
    [DllImport(Egl)] private static extern bool eglTerminate(nint display);
    [DllImport(Egl)] private static extern int eglGetError();
}
