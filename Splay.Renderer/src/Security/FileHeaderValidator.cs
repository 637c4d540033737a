// SECURITY: File header validation to detect extension spoofing
// This helps prevent attacks where malicious files are disguised

using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Splay.Renderer.Security;

/// <summary>
/// Provides validation for file extensions by checking actual file header signatures.
/// This prevents attacks where malicious files are disguised with safe extensions.
/// </summary>
/// <remarks>
/// File signatures (magic bytes):
/// https://en.wikipedia.org/wiki/List_of_file_signatures
/// </remarks>
public static class FileHeaderValidator
{
    /// <summary>
    /// Magic bytes for common video formats.
    /// </summary>
    private static readonly byte[] FTYP_MAGIC = [0x66, 0x74, 0x79, 0x70]; // "ftyp" for MP4/MOV
    private static readonly byte[] AVI_RIFF = [0x52, 0x49, 0x46, 0x46]; // "RIFF" for AVI
    private static readonly byte[] AVI_AVI = [0x41, 0x56, 0x49, 0x20]; // "AVI " for AVI
    private static readonly byte[] MOV_MOOV = [0x6D, 0x6F, 0x6F, 0x76]; // "moov" for MOV
    private static readonly byte[] MOV_MDAT = [0x6D, 0x64, 0x61, 0x74]; // "mdat" for MOV
    
    /// <summary>
    /// Magic bytes for common image formats.
    /// </summary>
    private static readonly byte[] PNG_HEADER = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] JPG_HEADER = [0xFF, 0xD8, 0xFF];
    private static readonly byte[] BMP_HEADER = [0x42, 0x4D]; // "BM"
    private static readonly byte[] GIF_HEADER_87A = [0x47, 0x49, 0x46, 0x38, 0x37, 0x61]; // "GIF87a"
    private static readonly byte[] GIF_HEADER_89A = [0x47, 0x49, 0x46, 0x38, 0x39, 0x61]; // "GIF89a"
    
    /// <summary>
    /// Validates that a file is a valid video file by checking its header signature.
    /// </summary>
    /// <param name="filePath">The path to the file to validate.</param>
    /// <exception cref="ArgumentException">Thrown when the file cannot be read.</exception>
    /// <exception cref="InvalidDataException">Thrown when the file header doesn't match any known video format.</exception>
    public static void ValidateVideoFile(string filePath)
    {
        // 32 bytes covers every fixed offset checked below (up to byte 11) and gives the moov/mdat
        // scan a small window. A shorter file fills only part of it, so later checks go by
        // bytesRead, not the span length.
        Span<byte> header = stackalloc byte[32];
        int bytesRead = ReadFileHeader(filePath, header);
        
        // 12 bytes is the most any fixed-offset check reads (the RIFF form type at bytes 8..11),
        // so shorter files are rejected before any format test.
        if (bytesRead < 12)
        {
            throw new InvalidDataException($"File is too small to be a valid video file: {filePath}");
        }
        
        // Check for MP4/MOV: ISO Base Media File format (uses 4-byte box size + "ftyp" marker)
        // The ftyp box is typically at offset 4-11
        if (bytesRead >= 8 && StartsWith(header.Slice(4, 4), FTYP_MAGIC))
        {
            // ISO media files begin with a box of a 4-byte big-endian size followed by the 4-byte
            // type, so "ftyp" sits at bytes 4..7, e.g. 00 00 00 20 'f' 't' 'y' 'p'.
            return; // Valid MP4/MOV
        }
        
        // Check for AVI: RIFF container with "AVI " form type
        if (StartsWith(header, AVI_RIFF) && bytesRead >= 12 && StartsWith(header.Slice(8, 4), AVI_AVI))
        {
            // Both RIFF at 0..3 and the "AVI " form type at 8..11 are required, so other RIFF
            // files such as WAV do not pass as video.
            return; // Valid AVI
        }
        
        // Check for MOV: QuickTime container
        if (ContainsSequence(header.Slice(0, bytesRead), MOV_MOOV) || 
            ContainsSequence(header.Slice(0, bytesRead), MOV_MDAT))
        {
            return; // Likely MOV
        }
        
        // Reached only when no video signature matched; the extension alone never passes a file.
        throw new InvalidDataException(
            $"File does not have a valid video file header (MP4/AVI/MOV): {filePath}");
    }
    
    /// <summary>
    /// Validates that a file is a valid image file by checking its header signature.
    /// </summary>
    /// <param name="filePath">The path to the file to validate.</param>
    /// <exception cref="ArgumentException">Thrown when the file cannot be read.</exception>
    /// <exception cref="InvalidDataException">Thrown when the file header doesn't match any known image format.</exception>
    public static void ValidateImageFile(string filePath)
    {
        // 16 bytes holds the longest image signature checked here (PNG, 8 bytes).
        Span<byte> header = stackalloc byte[16];
        int bytesRead = ReadFileHeader(filePath, header);
        
        // 2 bytes is the shortest signature checked (BMP "BM"), so anything smaller cannot match
        // any format.
        if (bytesRead < 2)
        {
            throw new InvalidDataException($"File is too small to be a valid image file: {filePath}");
        }
        
        // Check for PNG
        if (bytesRead >= 8 && StartsWith(header, PNG_HEADER))
        {
            return; // Valid PNG
        }
        
        // Check for JPG
        if (StartsWith(header, JPG_HEADER))
        {
            return; // Valid JPEG
        }
        
        // Check for BMP
        if (StartsWith(header, BMP_HEADER))
        {
            return; // Valid BMP
        }
        
        // Check for GIF
        if (bytesRead >= 6 && StartsWithAny(header, GIF_HEADER_87A, GIF_HEADER_89A))
        {
            return; // Valid GIF
        }
        
        throw new InvalidDataException(
            $"File does not have a valid image file header (PNG/JPG/BMP/GIF): {filePath}");
    }
    
    /// <summary>
    /// Validates a file based on its extension and signature.
    /// </summary>
    /// <param name="filePath">The path to the file to validate.</param>
    /// <exception cref="ArgumentException">Thrown when the file extension is unsupported or the file cannot be read.</exception>
    /// <exception cref="InvalidDataException">Thrown when the file header is invalid.</exception>
    public static void ValidateFileByExtension(string filePath)
    {
        // Lowercased so ".MP4" and ".mp4" match the same case. A path with no extension yields ""
        // and falls through to the default branch.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        
        switch (extension)
        {
            // Every video extension goes through the same signature check, so a .mov file carrying
            // an MP4 or AVI header is also accepted.
            case ".mp4":
            case ".m4v":
            case ".mov":
            case ".avi":
                ValidateVideoFile(filePath);
                break;
            
            case ".jpg":
            case ".png":
            case ".bmp":
            case ".gif":
            case ".jpeg":
                ValidateImageFile(filePath);
                break;
            
            default:
                throw new ArgumentException(
                    $"Unsupported file extension: {extension}", 
                    nameof(filePath));
        }
    }
    
    /// <summary>
    /// Reads the file header bytes for validation.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="buffer">The buffer to read into.</param>
    /// <returns>The number of bytes read.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ReadFileHeader(string filePath, Span<byte> buffer)
    {
        // Any open or read failure is rethrown as ArgumentException with the original kept as the
        // inner exception, so callers see one exception type for unreadable files.
        try
        {
            using var fs = File.OpenRead(filePath);
            // A single Read may return fewer bytes than the buffer holds; callers rely on the
            // returned count, never on the buffer length.
            return fs.Read(buffer);
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"Cannot read file header: {filePath}", nameof(filePath), ex);
        }
    }
    
    /// <summary>
    /// Checks if data starts with a specific prefix.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool StartsWith(ReadOnlySpan<byte> data, ReadOnlySpan<byte> prefix)
    {
        if (data.Length < prefix.Length)
        {
            return false;
        }
        return data.Slice(0, prefix.Length).SequenceEqual(prefix);
    }
    
    /// <summary>
    /// Checks if data starts with the given prefix.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool StartsWithAny(ReadOnlySpan<byte> data, ReadOnlySpan<byte> prefix1)
    {
        return StartsWith(data, prefix1);
    }
    
    /// <summary>
    /// Checks if data starts with any of the given prefixes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool StartsWithAny(ReadOnlySpan<byte> data, 
        ReadOnlySpan<byte> prefix1, ReadOnlySpan<byte> prefix2)
    {
        return StartsWith(data, prefix1) || StartsWith(data, prefix2);
    }
    
    /// <summary>
    /// Checks if data contains a sequence at any position.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ContainsSequence(ReadOnlySpan<byte> data, ReadOnlySpan<byte> sequence)
    {
        if (data.Length < sequence.Length)
        {
            return false;
        }
        
        // The bound is inclusive so that a match ending on the last byte is found, e.g. 12 bytes
        // and a 4-byte sequence test offsets 0 through 8.
        for (int i = 0; i <= data.Length - sequence.Length; i++)
        {
            if (data.Slice(i, sequence.Length).SequenceEqual(sequence))
            {
                return true;
            }
        }
        
        return false;
    }
}
