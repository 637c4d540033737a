/*
 * Unit tests that need no engine: pixel format conversion, SIMD merge helpers, file header checks
 * and path validation. Each test instance creates its own temp directory and deletes it in
 * Dispose. The Write helper places files there for the validators to inspect.
 */
using System.Security;
using Splay.Renderer.Models;
using Splay.Renderer.Security;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Tests;

public sealed class UtilityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("splay-util").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void PixelFormatConversionsMoveTheRightBytes()
    {
        // 40 bytes: one 32-byte vector pass and two pixels on the scalar tail.
        var rgba = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        // The conversion runs in place and swaps bytes 0 and 2 of each pixel. For example, pixel
        // 1's bytes 4,5,6,7 become 6,5,4,7.
        PixelFormatUtils.ConvertRgbaToBgra(rgba);
        for (var p = 0; p < 10; p++)
            Assert.Equal(new byte[] { (byte)(p * 4 + 2), (byte)(p * 4 + 1), (byte)(p * 4), (byte)(p * 4 + 3) }, rgba[(p * 4)..(p * 4 + 4)]);

        var rgb = new byte[] { 1, 2, 3, 4, 5, 6 };
        var expanded = new byte[8];
        // Each RGB triple gains an alpha of 255, and converting back drops it again.
        PixelFormatUtils.ConvertRgbToRgba(rgb, expanded);
        Assert.Equal(new byte[] { 1, 2, 3, 255, 4, 5, 6, 255 }, expanded);
        var back = new byte[6];
        PixelFormatUtils.ConvertRgbaToRgb(expanded, back);
        Assert.Equal(rgb, back);

        // Three RGB pixels take 9 bytes, padded to the next multiple of 4, which is 12.
        Assert.Equal(12, PixelFormatUtils.GetStride(3, PixelFormat.RGB, alignment: 4));
        // Six bytes is not a whole number of RGBA pixels, and a 7-byte destination is short of the
        // 8 needed for two pixels.
        Assert.Throws<ArgumentException>(() => PixelFormatUtils.ConvertRgbaToBgra(new byte[6]));
        Assert.Throws<ArgumentException>(() => PixelFormatUtils.ConvertRgbToRgba(rgb, new byte[7]));
    }

    [Fact]
    public void SimdMergeOpsGiveTheRightBytesOnVectorAndTail()
    {
        // There are 40 bytes again, so both the vector pass and the scalar tail run. The expected
        // bytes are computed with plain LINQ.
        var current = Enumerable.Range(0, 40).Select(i => (byte)(i * 6)).ToArray();
        var incoming = Enumerable.Range(0, 40).Select(i => (byte)(240 - i * 6)).ToArray();

        var max = current.ToArray();
        SimdMergeOps.BatchMax(max, incoming);
        Assert.Equal(current.Zip(incoming, Math.Max), max);

        var sum = current.ToArray();
        SimdMergeOps.BatchAddSaturate(sum, incoming);
        Assert.Equal(current.Zip(incoming, (a, b) => (byte)Math.Min(255, a + b)), sum);

        var averages = new byte[4];
        // Each sum is divided by its count, truncating. For example, 300/4 = 75 and 301/3 = 100,
        // while a count of 0 gives 0.
        SimdMergeOps.BatchAverage(new[] { 0, 200, 300, 301 }, new[] { 0, 1, 4, 3 }, averages);
        Assert.Equal(new byte[] { 0, 200, 75, 100 }, averages);

        var clamped = new byte[3];
        // -5 clamps up to 0 and 900 clamps down to 255.
        SimdMergeOps.BatchClampToByte(new[] { -5, 100, 900 }, clamped);
        Assert.Equal(new byte[] { 0, 100, 255 }, clamped);

        // Spans of different lengths are rejected.
        Assert.Throws<ArgumentException>(() => SimdMergeOps.BatchMax(new byte[2], new byte[3]));
    }

    [Fact]
    public void FileHeaderValidatorAcceptsRealHeadersAndRejectsOthers()
    {
        var png = Write("a.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0]);
        var mp4 = Write("a.mp4", [0, 0, 0, 0x20, 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D]);
        // The .png file holds text, so its content fails the check.
        var fake = Write("fake.png", "not an image"u8.ToArray());
        // This file has the same leading bytes as the accepted .mp4 but is four bytes shorter, and
        // it is rejected as too short.
        var shortVideo = Write("short.mp4", [0, 0, 0, 0x20, 0x66, 0x74, 0x79, 0x70]);

        FileHeaderValidator.ValidateFileByExtension(png);
        FileHeaderValidator.ValidateFileByExtension(mp4);
        Assert.Throws<InvalidDataException>(() => FileHeaderValidator.ValidateFileByExtension(fake));
        Assert.Throws<InvalidDataException>(() => FileHeaderValidator.ValidateVideoFile(shortVideo));
        // An extension with no known header gives ArgumentException instead of
        // InvalidDataException, and a missing image file does too.
        Assert.Throws<ArgumentException>(() => FileHeaderValidator.ValidateFileByExtension(Write("a.txt", [1, 2])));
        Assert.Throws<ArgumentException>(() => FileHeaderValidator.ValidateImageFile(Path.Combine(_dir, "missing.png")));
    }

    [Fact]
    public void PathChecksAcceptPathsInsideAndRejectTraversalAndOutsiders()
    {
        var file = Write("clip.mp4", [0]);
        var other = Directory.CreateTempSubdirectory("splay-other").FullName;
        try
        {
            // A path inside the base directory comes back unchanged.
            Assert.Equal(file, InputValidator.ValidateFilePath(file, _dir));
            Assert.Throws<SecurityException>(() => InputValidator.ValidateFilePath(file, other));
            Assert.Throws<FileNotFoundException>(() => InputValidator.ValidateFilePath(Path.Combine(_dir, "none.mp4")));
            // A literal ".." segment is refused, and so is a percent-encoded one.
            Assert.Throws<SecurityException>(() => PathSanitizer.SanitizePath(_dir + "/../etc/passwd"));
            Assert.Throws<SecurityException>(() => PathSanitizer.SanitizePath("/tmp/%2e%2e/x"));
            Assert.Throws<ArgumentException>(() => PathSanitizer.SanitizePath(" "));
            Assert.True(PathSanitizer.IsWithinDirectory(file, _dir));
            // A sibling whose name merely starts with the directory's name is not inside it. A
            // path that differs only in letter case also counts as outside.
            Assert.False(PathSanitizer.IsWithinDirectory(_dir + "-sibling/x", _dir));
            Assert.False(PathSanitizer.IsWithinDirectory(_dir.ToUpperInvariant() + "/x", _dir));

            Assert.Equal(Path.Combine(_dir, "out.bin"), InputValidator.ValidateOutputFilePath(Path.Combine(_dir, "out.bin"), _dir));
            // An output path whose parent directory does not exist fails.
            Assert.Throws<DirectoryNotFoundException>(() => InputValidator.ValidateOutputFilePath(Path.Combine(_dir, "no", "out.bin")));
            // "MP4" comes back normalized to ".mp4" and is matched against an allowed list that
            // mixes ".mp4" and "mov".
            Assert.Equal(".mp4", InputValidator.ValidateFileExtension("MP4", ".mp4", "mov"));
            Assert.Throws<ArgumentException>(() => InputValidator.ValidateFileExtension(".exe", ".mp4"));
            // A maximum size of 0 rejects even this 1-byte file.
            Assert.Throws<ArgumentException>(() => InputValidator.ValidateFileSize(file, 0));
        }
        finally
        {
            // Only the extra directory is removed here, because Dispose deletes _dir.
            Directory.Delete(other);
        }
    }

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
