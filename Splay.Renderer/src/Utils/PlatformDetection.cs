using System.Runtime.InteropServices;

namespace Splay.Renderer.Utils;

/// <summary>
/// Centralized platform detection using RuntimeInformation.
/// Provides cached platform checks.
/// </summary>
public static class PlatformDetection
{
    /// <summary>
    /// Indicates whether the application is running on Windows.
    /// </summary>
    public static bool IsWindows { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Indicates whether the application is running on macOS (OSX).
    /// </summary>
    public static bool IsMacOS { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Indicates whether the application is running on Linux.
    /// </summary>
    public static bool IsLinux { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    /// <summary>
    /// Gets the current platform name as a human-readable string.
    /// </summary>
    public static string PlatformName
    {
        // The three flags are read once at type initialization, so this getter only picks a name.
        // Windows is checked first, and an OS none of them match reports Unknown.
        get
        {
            if (IsWindows) return "Windows";
            if (IsMacOS) return "macOS";
            if (IsLinux) return "Linux";
            return "Unknown";
        }
    }
}
