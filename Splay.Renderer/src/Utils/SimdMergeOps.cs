using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Intrinsics.Arm;

namespace Splay.Renderer.Utils;

/// <summary>
/// High-performance SIMD-accelerated operations for pixel data merging.
/// Provides batch operations for common framebuffer composition patterns.
/// Automatically falls back to scalar operations on platforms without SIMD support.
/// </summary>
public static class SimdMergeOps
{
    /// <summary>
    /// SIMD capability level for diagnostics.
    /// </summary>
    public enum SimdLevel
    {
        /// <summary>No SIMD support (scalar operations only).</summary>
        Scalar,
        /// <summary>ARM NEON 128-bit SIMD.</summary>
        Neon,
        /// <summary>x86 SSE2 128-bit SIMD.</summary>
        Sse2,
        /// <summary>x86 AVX2 256-bit SIMD.</summary>
        Avx2
    }

    /// <summary>
    /// Gets the current SIMD acceleration level available on this platform.
    /// Prefers 256-bit operations (AVX2) over 128-bit operations.
    /// </summary>
    public static SimdLevel CurrentSimdLevel
    {
        get
        {
            // Check from highest to lowest SIMD width
            if (Avx2.IsSupported)
                return SimdLevel.Avx2;
            if (AdvSimd.IsSupported)
                return SimdLevel.Neon;
            // AVX2 support implies SSE2, so Avx2 is checked first or it would never be reported.
            // Sse2 is a diagnostic level only: the merge methods below have no SSE2 path and run
            // scalar when SSE2 is all there is.
            if (Sse2.IsSupported)
                return SimdLevel.Sse2;

            return SimdLevel.Scalar;
        }
    }

    /// <summary>
    /// Indicates whether SIMD acceleration is available on this platform.
    /// </summary>
    public static bool IsSimdAccelerated => Avx2.IsSupported || AdvSimd.IsSupported;

    /// <summary>
    /// Gets diagnostic information about SIMD capabilities.
    /// Useful for debugging performance issues (e.g., "Why is span merging slow on macOS?").
    /// </summary>
    public static string GetSimdDiagnostics()
    {
        var level = CurrentSimdLevel;
        int vectorWidth;
        string expectedSpeedup;

        // Widths are bytes per vector operation. The speedup strings are fixed text, not
        // measurements.
        switch (level)
        {
            case SimdLevel.Avx2:
                vectorWidth = 32;
                expectedSpeedup = "~32x";
                break;
            case SimdLevel.Neon:
                vectorWidth = 16;
                expectedSpeedup = "~16x";
                break;
            case SimdLevel.Sse2:
                vectorWidth = 16;
                expectedSpeedup = "~16x";
                break;
            default: // Scalar
                vectorWidth = 1;
                expectedSpeedup = "1x (no acceleration)";
                break;
        }

        // Build detailed diagnostic string
        return $"SIMD Level: {level}, " +
               $"Vector Width: {vectorWidth} bytes, " +
               $"Expected Speedup: {expectedSpeedup}, " +
               $"AVX2={Avx2.IsSupported}, NEON={AdvSimd.IsSupported}, SSE2={Sse2.IsSupported}";
    }

    /// <summary>
    /// Logs SIMD capabilities at initialization for troubleshooting.
    /// </summary>
    public static void LogSimdCapabilities(Action<string> logAction)
    {
        // logAction is called twice, once for each line of output.
        logAction($"[SimdMergeOps] {GetSimdDiagnostics()}");

        // Platform-specific hints
        logAction($"[SimdMergeOps] Processor: {Environment.ProcessorCount} cores, " +
                 $"{(Environment.Is64BitProcess ? "64-bit" : "32-bit")} process");
    }

    /// <summary>
    /// Batch max operation: performs element-wise max(a[i], b[i]) for entire pixel buffers.
    /// Used for High-Water Mark and Environmental Backstop merge rules.
    /// </summary>
    /// <param name="current">Current buffer (modified in-place to contain max values)</param>
    /// <param name="incoming">Incoming buffer (read-only, must be same length as current)</param>
    /// <param name="count">Number of bytes to process</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchMax(byte* current, byte* incoming, int count)
    {
        // The pointer form does no length check, so both buffers must hold count bytes. A count of
        // 0 or less skips every loop.
        int i = 0;

        // Use AVX2 for 256-bit vectors (32 bytes at a time) if available
        if (Avx2.IsSupported)
        {
            // Process 32 bytes at a time with AVX2
            for (; i <= count - 32; i += 32)
            {
                var vecA = Avx.LoadVector256(current + i);
                var vecB = Avx.LoadVector256(incoming + i);
                // Byte lanes compare as unsigned, so 200 beats 100 here just as it does in the
                // scalar tail.
                var result = Avx2.Max(vecA, vecB);
                Avx.Store(current + i, result);
            }
        }
        // Fall back to AdvSimd.Max for 128-bit vectors (16 bytes at a time) if available
        else if (AdvSimd.IsSupported)
        {
            // Process 16 bytes at a time with NEON
            for (; i <= count - 16; i += 16)
            {
                var vecA = AdvSimd.LoadVector128(current + i);
                var vecB = AdvSimd.LoadVector128(incoming + i);
                var result = AdvSimd.Max(vecA, vecB);
                AdvSimd.Store(current + i, result);
            }
        }

        // Process remaining bytes (< 16 or 32) with scalar operations
        for (; i < count; i++)
        {
            if (incoming[i] > current[i])
                current[i] = incoming[i];
        }
    }

    /// <summary>
    /// Batch max operation with Span parameters (convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchMax(Span<byte> current, ReadOnlySpan<byte> incoming)
    {
        // This check supplies the pointer form's precondition, and the shared length becomes
        // count. Empty spans pin to null pointers with a count of 0, so nothing is read.
        if (current.Length != incoming.Length)
            throw new ArgumentException("Spans must have equal length", nameof(incoming));

        fixed (byte* pCurrent = &current.GetPinnableReference())
        fixed (byte* pIncoming = &incoming.GetPinnableReference())
        {
            BatchMax(pCurrent, pIncoming, current.Length);
        }
    }

    /// <summary>
    /// Batch additive saturation operation: performs element-wise min(a[i] + b[i], 255).
    /// Used for WLED additive composition mode.
    /// Uses SIMD saturating add for automatic 255 clamping.
    /// </summary>
    /// <param name="accumulator">Accumulator buffer (modified in-place with saturated sum)</param>
    /// <param name="incoming">Incoming buffer to add (read-only, must be same length as accumulator)</param>
    /// <param name="count">Number of bytes to process</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAddSaturate(byte* accumulator, byte* incoming, int count)
    {
        // Both buffers must hold count bytes. The scalar tail adds in int, so 200 + 100 = 300
        // clamps to 255 instead of wrapping to 44, matching the vector saturating add.
        int i = 0;

        // Use AVX2 for 256-bit vectors (32 bytes at a time) if available
        if (Avx2.IsSupported)
        {
            // Process 32 bytes at a time with AVX2 saturating add
            for (; i <= count - 32; i += 32)
            {
                var vecA = Avx.LoadVector256(accumulator + i);
                var vecB = Avx.LoadVector256(incoming + i);
                var vecResult = Avx2.AddSaturate(vecA, vecB);
                Avx.Store(accumulator + i, vecResult);
            }
        }
        // Fall back to NEON for 128-bit vectors (16 bytes at a time) if available
        else if (AdvSimd.IsSupported)
        {
            // Process 16 bytes at a time with NEON saturating add
            for (; i <= count - 16; i += 16)
            {
                var vecA = AdvSimd.LoadVector128(accumulator + i);
                var vecB = AdvSimd.LoadVector128(incoming + i);
                var vecResult = AdvSimd.AddSaturate(vecA, vecB);
                AdvSimd.Store(accumulator + i, vecResult);
            }
        }

        // Process remaining bytes (< 16 or 32) with scalar saturating add
        for (; i < count; i++)
        {
            var sum = accumulator[i] + incoming[i];
            accumulator[i] = (byte)(sum > 255 ? 255 : sum);
        }
    }

    /// <summary>
    /// Batch additive saturation operation with Span parameters (convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAddSaturate(Span<byte> accumulator, ReadOnlySpan<byte> incoming)
    {
        if (accumulator.Length != incoming.Length)
            throw new ArgumentException("Spans must have equal length", nameof(incoming));

        fixed (byte* pAccumulator = &accumulator.GetPinnableReference())
        fixed (byte* pIncoming = &incoming.GetPinnableReference())
        {
            BatchAddSaturate(pAccumulator, pIncoming, accumulator.Length);
        }
    }

    /// <summary>
    /// Batch zero operation: performs efficient memset-like operation using SIMD.
    /// Used for resetting accumulator buffers.
    /// </summary>
    /// <param name="buffer">Buffer to zero (modified in-place)</param>
    /// <param name="count">Number of bytes to zero</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(byte* buffer, int count)
    {
        // Vector stores cover whole 32- or 16-byte blocks, and the final loop clears what is left
        // one byte at a time.
        int i = 0;

        // Use AVX2 for 256-bit vectors (32 bytes at a time) if available
        if (Avx2.IsSupported)
        {
            var zeroVec = Vector256<byte>.Zero;

            // Process 32 bytes at a time with AVX2
            for (; i <= count - 32; i += 32)
            {
                Avx.Store(buffer + i, zeroVec);
            }
        }
        // Fall back to NEON for 128-bit vectors (16 bytes at a time) if available
        else if (AdvSimd.IsSupported)
        {
            var zeroVec = Vector128<byte>.Zero;

            // Process 16 bytes at a time with NEON
            for (; i <= count - 16; i += 16)
            {
                AdvSimd.Store(buffer + i, zeroVec);
            }
        }

        // Process remaining bytes (< 16 or 32) with scalar operations
        for (; i < count; i++)
        {
            buffer[i] = 0;
        }
    }

    /// <summary>
    /// Batch zero operation for int buffers: performs efficient memset-like operation using SIMD.
    /// Used for resetting accumulation buffers.
    /// </summary>
    /// <param name="buffer">Buffer to zero (modified in-place)</param>
    /// <param name="count">Number of ints to zero</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(int* buffer, int count)
    {
        // count is in ints, not bytes, so the steps of 8 and 4 are element counts that fill one
        // 32- or 16-byte store.
        int i = 0;

        // Use AVX2 for 256-bit vectors (8 ints at a time) if available
        if (Avx2.IsSupported)
        {
            var zeroVec = Vector256<int>.Zero;

            // Process 8 ints (32 bytes) at a time with AVX2
            for (; i <= count - 8; i += 8)
            {
                Avx.Store(buffer + i, zeroVec);
            }
        }
        // Fall back to NEON for 128-bit vectors (4 ints at a time) if available
        else if (AdvSimd.IsSupported)
        {
            var zeroVec = Vector128<int>.Zero;

            // Process 4 ints (16 bytes) at a time with NEON
            for (; i <= count - 4; i += 4)
            {
                AdvSimd.Store(buffer + i, zeroVec);
            }
        }

        // Process remaining ints with scalar operations
        for (; i < count; i++)
        {
            buffer[i] = 0;
        }
    }

    /// <summary>
    /// Batch zero operation with Span parameter (byte, convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(Span<byte> buffer)
    {
        // An empty span gives a null pointer with a count of 0, which no loop touches.
        fixed (byte* pBuffer = &buffer.GetPinnableReference())
        {
            BatchZero(pBuffer, buffer.Length);
        }
    }

    /// <summary>
    /// Batch zero operation with Span parameter (int, convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(Span<int> buffer)
    {
        fixed (int* pBuffer = &buffer.GetPinnableReference())
        {
            BatchZero(pBuffer, buffer.Length);
        }
    }

    /// <summary>
    /// Batch average operation: performs element-wise division of sum[i] / count[i].
    /// Used to extract averaged LED colors from an accumulator.
    /// </summary>
    /// <param name="sums">Sum buffer (int array accumulated over multiple contributions)</param>
    /// <param name="counts">Count of contributions per element</param>
    /// <param name="output">Output buffer for averaged values (byte, 0-255)</param>
    /// <param name="ledCount">Number of LEDs to process</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAverage(int* sums, int* counts, byte* output, int ledCount)
    {
        // LED count is typically small, so a scalar loop is used
        for (int i = 0; i < ledCount; i++)
        {
            // A count of 0 outputs 0 rather than dividing by zero.
            int count = counts[i];
            if (count == 0)
            {
                output[i] = 0;
            }
            else if (count == 1)
            {
                // Optimization: no division needed for single contribution
                output[i] = (byte)sums[i];
            }
            else if ((count & (count - 1)) == 0)
            {
                // Optimization: power-of-2 counts can use right shift instead of division
                int log2 = System.Numerics.BitOperations.Log2((uint)count);
                // For non-negative sums the shift equals the division: a sum of 600 with a count
                // of 4 shifts by 2 to give 150. The byte cast keeps only the low 8 bits, so a
                // result fits only while each contribution was at most 255.
                output[i] = (byte)(sums[i] >> log2);
            }
            else
            {
                // General case: division required
                output[i] = (byte)(sums[i] / count);
            }
        }
    }

    /// <summary>
    /// Batch average operation with Span parameters (convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAverage(
        ReadOnlySpan<int> sums,
        ReadOnlySpan<int> counts,
        Span<byte> output)
    {
        // There is one output byte per sum and count. The message names no parameter because any
        // of the three lengths may differ.
        if (sums.Length != counts.Length || sums.Length != output.Length)
            throw new ArgumentException("All spans must have equal length");

        fixed (int* pSums = &sums.GetPinnableReference())
        fixed (int* pCounts = &counts.GetPinnableReference())
        fixed (byte* pOutput = &output.GetPinnableReference())
        {
            BatchAverage(pSums, pCounts, pOutput, sums.Length);
        }
    }

    /// <summary>
    /// Batch copy operation: copies byte data from source to destination.
    /// </summary>
    /// <param name="source">Source buffer (read-only)</param>
    /// <param name="destination">Destination buffer</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BatchCopy(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        // Span.CopyTo() is already optimized with SIMD on modern .NET
        source.CopyTo(destination);
    }

    /// <summary>
    /// Batch accumulate operation: adds byte values to int buffer element-wise.
    /// Used in WLED additive mode to accumulate color components: sums[i] += incoming[i]
    /// </summary>
    /// <param name="sums">Int accumulator buffer (modified in-place)</param>
    /// <param name="incoming">Incoming byte values to add (read-only, must be same length)</param>
    /// <param name="count">Number of elements to process</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAccumulateSum(int* sums, byte* incoming, int count)
    {
        // LED count is typically small, so a scalar loop is used
        for (int i = 0; i < count; i++)
        {
            // Each addition adds at most 255, so an int sum holds over 8.4 million full-scale
            // additions (int.MaxValue / 255) before it would overflow.
            sums[i] += incoming[i];
        }
    }

    /// <summary>
    /// Batch accumulate operation with Span parameters (convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAccumulateSum(Span<int> sums, ReadOnlySpan<byte> incoming)
    {
        if (sums.Length != incoming.Length)
            throw new ArgumentException("Spans must have equal length", nameof(incoming));

        fixed (int* pSums = &sums.GetPinnableReference())
        fixed (byte* pIncoming = &incoming.GetPinnableReference())
        {
            BatchAccumulateSum(pSums, pIncoming, sums.Length);
        }
    }

    /// <summary>
    /// Batch clamp and cast operation: clamps int values to byte range [0, 255] and stores as byte.
    /// Used in WLED additive composition to store accumulated sums.
    /// </summary>
    /// <param name="sums">Int sum buffer (read-only)</param>
    /// <param name="output">Output byte buffer (clamped to 0-255)</param>
    /// <param name="count">Number of elements to process</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchClampToByte(int* sums, byte* output, int count)
    {
        // LED count is typically small, scalar is sufficient
        for (int i = 0; i < count; i++)
        {
            var sum = sums[i];
            // Out-of-range sums clamp rather than wrap: 300 becomes 255 and -5 becomes 0.
            output[i] = (byte)(sum > 255 ? 255 : (sum < 0 ? 0 : sum));
        }
    }

    /// <summary>
    /// Batch clamp and cast operation with Span parameters (convenience wrapper).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchClampToByte(ReadOnlySpan<int> sums, Span<byte> output)
    {
        if (sums.Length != output.Length)
            throw new ArgumentException("Spans must have equal length", nameof(output));

        fixed (int* pSums = &sums.GetPinnableReference())
        fixed (byte* pOutput = &output.GetPinnableReference())
        {
            BatchClampToByte(pSums, pOutput, sums.Length);
        }
    }

    /// <summary>
    /// Batch increment counts operation: increments all counts by 1 using SIMD.
    /// Used for marking enabled channels: counts[i]++
    /// </summary>
    /// <param name="counts">Count buffer (modified in-place)</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchIncrementCounts(Span<int> counts)
    {
        // Every element grows by exactly 1 per call, whether it falls in a vector block or the
        // scalar tail.
        fixed (int* pCounts = &counts.GetPinnableReference())
        {
            int i = 0;
            int count = counts.Length;

            // Use AVX2 for 256-bit vectors (8 ints at a time) if available
            if (Avx2.IsSupported)
            {
                // Creates eight int lanes of 1, matching the int elements loaded below.
                var oneVec = Vector256.Create(1);

                // Process 8 ints (32 bytes) at a time with AVX2
                for (; i <= count - 8; i += 8)
                {
                    var vec = Avx.LoadVector256(pCounts + i);
                    var result = Avx2.Add(vec, oneVec);
                    Avx.Store(pCounts + i, result);
                }
            }
            // Fall back to NEON for 128-bit vectors (4 ints at a time) if available
            else if (AdvSimd.IsSupported)
            {
                var oneVec = Vector128.Create(1);

                // Process 4 ints (16 bytes) at a time with NEON
                for (; i <= count - 4; i += 4)
                {
                    var vec = AdvSimd.LoadVector128(pCounts + i);
                    var result = AdvSimd.Add(vec, oneVec);
                    AdvSimd.Store(pCounts + i, result);
                }
            }

            // Process remaining ints with scalar operations
            for (; i < count; i++)
            {
                pCounts[i]++;
            }
        }
    }
}
