// SECURITY: Centralized input validation for all file operations
// This helps prevent path traversal and other injection attacks

using System;
using System.IO;
using System.Linq;
using System.Security;

namespace Splay.Renderer.Security;

/// <summary>
/// Provides centralized validation for user/system input to prevent security vulnerabilities.
/// </summary>
public static class InputValidator
{
    /// <summary>
    /// Validates that a file path exists and is safe to use.
    /// </summary>
    /// <param name="filePath">The path to validate.</param>
    /// <param name="allowedDirectories">Optional array of directories that are allowed. If empty, no restriction is applied.</param>
    /// <returns>The validated, sanitized path.</returns>
    /// <exception cref="ArgumentException">Thrown when the path contains dangerous characters or patterns.</exception>
    /// <exception cref="SecurityException">Thrown when the path is outside allowed directories.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the file does not exist.</exception>
    public static string ValidateFilePath(string filePath, params string[] allowedDirectories)
    {
        // Sanitizing first means the existence and directory checks below both run on the full,
        // normalized path, and that is the path returned.
        string sanitizedPath = PathSanitizer.SanitizePath(filePath);
        
        // The existence check runs before the directory check, so a missing file outside the
        // allowed folders reports FileNotFoundException, not SecurityException.
        if (!File.Exists(sanitizedPath))
        {
            throw new FileNotFoundException($"File not found: {sanitizedPath}", sanitizedPath);
        }
        
        // An empty list means no restriction. The length check is also required because
        // IsWithinAnyDirectory throws when it is given no directories.
        if (allowedDirectories.Length > 0 && !PathSanitizer.IsWithinAnyDirectory(sanitizedPath, allowedDirectories))
        {
            throw new SecurityException($"File path is outside allowed directories: {sanitizedPath}");
        }
        
        return sanitizedPath;
    }
    
    /// <summary>
    /// Validates that a directory path exists and is safe to use.
    /// </summary>
    /// <param name="directoryPath">The path to validate.</param>
    /// <returns>The validated, sanitized path.</returns>
    /// <exception cref="ArgumentException">Thrown when the path contains dangerous characters or patterns.</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the directory does not exist.</exception>
    public static string ValidateDirectoryPath(string directoryPath)
    {
        // The directory must already exist; no allowed-folder restriction is applied here.
        string sanitizedPath = PathSanitizer.SanitizePath(directoryPath);
        
        if (!Directory.Exists(sanitizedPath))
        {
            throw new DirectoryNotFoundException($"Directory not found: {sanitizedPath}");
        }
        
        return sanitizedPath;
    }
    
    /// <summary>
    /// Validates an output file path by checking the parent directory exists.
    /// </summary>
    /// <param name="filePath">The path to validate.</param>
    /// <param name="allowedDirectories">Optional array of directories that are allowed.</param>
    /// <returns>The validated, sanitized path.</returns>
    /// <exception cref="ArgumentException">Thrown when the path contains dangerous characters.</exception>
    /// <exception cref="SecurityException">Thrown when the path is outside allowed directories.</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the parent directory does not exist.</exception>
    public static string ValidateOutputFilePath(string filePath, params string[] allowedDirectories)
    {
        string sanitizedPath = PathSanitizer.SanitizePath(filePath);
        // The output file itself need not exist, only its parent. GetDirectoryName returns null
        // for a root path, which the next check rejects.
        string? parentDir = Path.GetDirectoryName(sanitizedPath);
        
        if (string.IsNullOrEmpty(parentDir))
        {
            throw new ArgumentException($"Cannot determine parent directory for: {sanitizedPath}", nameof(filePath));
        }
        
        if (!Directory.Exists(parentDir))
        {
            throw new DirectoryNotFoundException($"Parent directory does not exist: {parentDir}");
        }
        
        // The directory check runs on the file path itself, so the file must sit inside an allowed
        // folder, not merely next to one.
        if (allowedDirectories.Length > 0 && !PathSanitizer.IsWithinAnyDirectory(sanitizedPath, allowedDirectories))
        {
            throw new SecurityException($"File path is outside allowed directories: {sanitizedPath}");
        }
        
        return sanitizedPath;
    }
    
    /// <summary>
    /// Validates a file extension against a whitelist.
    /// </summary>
    /// <param name="extension">The file extension (e.g., ".mp4").</param>
    /// <param name="allowedExtensions">Array of allowed extensions (with or without leading dot).</param>
    /// <returns>The validated extension with leading dot and lowercase.</returns>
    /// <exception cref="ArgumentException">Thrown when the extension is not in the allowed list.</exception>
    public static string ValidateFileExtension(string? extension, params string[] allowedExtensions)
    {
        // Null, empty and whitespace-only extensions are all rejected before normalizing.
        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new ArgumentException("Extension cannot be null or empty", nameof(extension));
        }
        
        // Normalize: lowercase, ensure leading dot
        string normalizedExtension = extension.ToLowerInvariant();
        // "mp4", ".mp4" and ".MP4" all become ".mp4".
        if (!normalizedExtension.StartsWith('.'))
        {
            normalizedExtension = "." + normalizedExtension;
        }
        
        // With an empty allow-list any extension passes. Allowed entries are normalized the same
        // way on every call, so callers may pass "MP4" or ".mp4".
        if (allowedExtensions.Length > 0 && !allowedExtensions.Any(allowed =>
        {
            string normalizedAllowed = allowed.ToLowerInvariant();
            if (!normalizedAllowed.StartsWith('.'))
            {
                normalizedAllowed = "." + normalizedAllowed;
            }
            return normalizedExtension == normalizedAllowed;
        }))
        {
            throw new ArgumentException(
                $"Extension '{normalizedExtension}' is not in the allowed list: {string.Join(", ", allowedExtensions)}", 
                nameof(extension));
        }
        
        return normalizedExtension;
    }
    
    /// <summary>
    /// Validates that a file size doesn't exceed a maximum.
    /// </summary>
    /// <param name="filePath">The path to check.</param>
    /// <param name="maxSizeBytes">Maximum allowed size in bytes.</param>
    /// <exception cref="ArgumentException">Thrown when the file size exceeds the maximum.</exception>
    public static void ValidateFileSize(string filePath, long maxSizeBytes)
    {
        // FileInfo reads the length from disk here; a missing file throws FileNotFoundException
        // from FileInfo rather than ArgumentException.
        var fileInfo = new FileInfo(filePath);
        
        // A file exactly maxSizeBytes long is allowed.
        if (fileInfo.Length > maxSizeBytes)
        {
            throw new ArgumentException(
                $"File size ({fileInfo.Length:N0} bytes) exceeds maximum allowed size ({maxSizeBytes:N0} bytes): {filePath}",
                nameof(filePath));
        }
    }
}
