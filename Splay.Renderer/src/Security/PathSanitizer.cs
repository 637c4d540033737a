// SECURITY: Path traversal protection and sanitization utilities
// This addresses CWE-22: Improper Limitation of a Pathname to a Restricted Directory

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace Splay.Renderer.Security;

/// <summary>
/// Provides path sanitization utilities to prevent path traversal attacks.
/// </summary>
/// <remarks>
/// Path traversal attacks allow attackers to access files outside intended directories
/// by using sequences like "../" or absolute paths. This class provides methods to
/// validate and normalize paths to ensure they remain within allowed boundaries.
/// </remarks>
public static class PathSanitizer
{
    /// <summary>
    /// Characters that are invalid in file paths on the current platform.
    /// </summary>
    private static readonly char[] InvalidPathChars = Path.GetInvalidPathChars();
    
    /// <summary>
    /// Sequences that indicate path traversal attempts.
    /// </summary>
    private static readonly string[] DangerousSequences = 
    [
        "../",      // Relative parent directory traversal
        "..\\",     // Windows backslash variant
        "..",       // Any parent directory reference (strict mode)
        "%2e%2e",   // URL encoded ".."
        "%252e",    // Double encoded "."
    ];
    
    /// <summary>
    /// Sanitizes a file path by rejecting dangerous sequences and normalizing format.
    /// </summary>
    /// <param name="path">The untrusted path to sanitize.</param>
    /// <returns>Normalized, sanitized path.</returns>
    /// <exception cref="ArgumentException">Thrown when path contains invalid characters.</exception>
    /// <exception cref="SecurityException">Thrown when path contains dangerous sequences.</exception>
    public static string SanitizePath(string path)
    {
        // Null, empty and whitespace-only paths are rejected up front.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path cannot be null or empty", nameof(path));
        }
        
        // Check for invalid path characters
        if (path.IndexOfAny(InvalidPathChars) >= 0)
        {
            throw new ArgumentException($"Path contains invalid characters: {path}", nameof(path));
        }
        
        // Check for dangerous sequences (case-insensitive)
        string lowerPath = path.ToLowerInvariant();
        // This runs on the raw input before GetFullPath, which would otherwise collapse ".." and
        // hide it. Because the list contains ".." on its own, any path with two dots in a row is
        // rejected, including file names such as "a..b.mp4".
        foreach (string dangerous in DangerousSequences)
        {
            if (lowerPath.Contains(dangerous))
            {
                throw new SecurityException($"Path contains potentially dangerous sequence '{dangerous}': {path}");
            }
        }
        
        // Normalize the path to remove any remaining relative components
        string normalizedPath;
        try
        {
            // A relative path resolves against the process's current working directory.
            normalizedPath = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            // Format errors from GetFullPath are rethrown as ArgumentException, keeping the
            // original as the inner exception.
            throw new ArgumentException($"Invalid path format: {path}", nameof(path), ex);
        }
        
        return normalizedPath;
    }
    
    /// <summary>
    /// Validates that a path is within an allowed directory boundary.
    /// </summary>
    /// <param name="path">The path to validate.</param>
    /// <param name="allowedDirectory">The directory that must contain the path.</param>
    /// <returns>True if the path is within the allowed directory, false otherwise.</returns>
    /// <exception cref="ArgumentException">Thrown when paths are invalid.</exception>
    public static bool IsWithinDirectory(string path, string allowedDirectory)
    {
        // Both sides become full paths so the prefix comparison below compares like with like.
        string normalizedPath = SanitizePath(path);
        string normalizedAllowed = SanitizePath(allowedDirectory);
        
        // Ensure the allowed directory path ends with separator for accurate comparison
        if (!normalizedAllowed.EndsWith(Path.DirectorySeparatorChar))
        {
            // The trailing separator stops "C:\media" from matching "C:\media2\clip.mp4". The
            // comparison below ignores case only where the file system does (Windows, macOS).
            normalizedAllowed += Path.DirectorySeparatorChar;
        }
        
        // Check if the normalized path starts with the allowed directory
        return normalizedPath.StartsWith(normalizedAllowed,
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
    
    /// <summary>
    /// Validates that a path is within any of the provided allowed directories.
    /// </summary>
    /// <param name="path">The path to validate.</param>
    /// <param name="allowedDirectories">Array of directories that are permitted.</param>
    /// <returns>True if the path is within any of the allowed directories, false otherwise.</returns>
    /// <exception cref="ArgumentException">Thrown when allowedDirectories is empty or paths are invalid.</exception>
    public static bool IsWithinAnyDirectory(string path, params string[] allowedDirectories)
    {
        // Callers must pass at least one directory; InputValidator checks the length before
        // calling.
        if (allowedDirectories.Length == 0)
        {
            throw new ArgumentException("At least one allowed directory must be specified", nameof(allowedDirectories));
        }
        
        // The path is made absolute once here. IsWithinDirectory sanitizes it again, which leaves
        // an already full path unchanged.
        string normalizedPath = SanitizePath(path);
        
        foreach (string allowedDir in allowedDirectories)
        {
            if (IsWithinDirectory(normalizedPath, allowedDir))
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Gets the cross-platform path separator character.
    /// </summary>
    public static char PathSeparator => Path.DirectorySeparatorChar;
    
    /// <summary>
    /// Normalizes path separators to use the platform-specific separator.
    /// </summary>
    /// <param name="path">The path to normalize.</param>
    /// <returns>Path with platform-appropriate separators.</returns>
    public static string NormalizeSeparators(string path)
    {
        // Null or whitespace input is returned unchanged, not rejected.
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }
        
        // Only separators are swapped; the path is not otherwise checked or normalized.
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
            ? path.Replace('/', '\\')
            : path.Replace('\\', '/');
    }
}
