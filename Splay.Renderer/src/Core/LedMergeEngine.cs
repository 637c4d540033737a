using System.Buffers;
using Microsoft.Extensions.Logging;
using Splay.Renderer.Models;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace Splay.Renderer.Core;

/// <summary>
/// Orchestrates LED color merging with normalized rectangular coordinates.
/// </summary>
public sealed class LedMergeEngine : IDisposable
{
    private readonly LedMergeBuffer _buffer = new();
    private readonly ILogger<LedMergeEngine> _logger;

    // Cached layout validation
    private LedPoint[]? _lastLedPoints;
    private int _lastLedPointsVersion;
    private bool _disposed;
    private long _frameNumber = 0;

    // Separated temp buffers for commit performance
    private byte[] _tempR = [];
    private byte[] _tempG = [];
    private byte[] _tempB = [];

    // Thread-safe snapshot system with double buffering
    private LedMergeOutputSnapshot _outputSnapshot = LedMergeOutputSnapshot.Empty;
    private LedMergeOutputSnapshot _lastValidSnapshot = LedMergeOutputSnapshot.Empty;
    private volatile bool _hasEverProducedValidOutput;
    private int _snapshotBufferIndex;

    // Double-buffered arrays for thread-safe snapshots
    private byte[] _snapshotR_A = [], _snapshotG_A = [], _snapshotB_A = [];
    private bool[] _snapshotHasContrib_A = [];
    private byte[] _snapshotR_B = [], _snapshotG_B = [], _snapshotB_B = [];
    private bool[] _snapshotHasContrib_B = [];

    public LedMergeEngine(ILogger<LedMergeEngine>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<LedMergeEngine>.Instance;
    }

    /// <summary>
    /// Gets the current number of LEDs being managed.
    /// </summary>
    public int LedCount => _buffer.Count;

    /// <summary>
    /// Gets read-only access to the underlying merge buffer.
    /// </summary>
    public LedMergeBuffer Buffer => _buffer;

    /// <summary>
    /// Gets the current thread-safe output snapshot for consumption by output providers.
    /// Falls back to the last valid snapshot when the current one is empty.
    /// </summary>
    public LedMergeOutputSnapshot GetOutputSnapshot()
    {
        // Read into a local once so both the check and the return use the same snapshot even if a
        // commit swaps the field in between.
        var currentSnapshot = _outputSnapshot;

        // Return current snapshot if it has data
        if (currentSnapshot.HasData)
        {
            return currentSnapshot;
        }

        // If current snapshot is empty but we had valid output before, return the last valid snapshot
        if (_hasEverProducedValidOutput && _lastValidSnapshot.HasData)
        {
            return _lastValidSnapshot;
        }

        // Return current snapshot (empty) if no valid output has ever been produced
        return currentSnapshot;
    }

    /// <summary>
    /// Ensures the merge buffer layout matches the provided LED points.
    /// Optimized with reference equality check for cheap validation.
    /// </summary>
    /// <param name="ledPoints">The LED points collection (total count in the logical canvas).</param>
    /// <returns>True if layout was rebuilt, false if it was already correct.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool RebuildIfNeeded(LedPoint[] ledPoints)
    {
        // Cheap layout validation using reference equality and count check
        if (ReferenceEquals(_lastLedPoints, ledPoints) && ledPoints.Length == _buffer.Count)
        {
            return false; // Layout unchanged, no rebuild needed
        }

        Rebuild(ledPoints);
        return true;
    }

    /// <summary>
    /// Force rebuild of the merge buffer layout.
    /// </summary>
    /// <param name="ledPoints">The LED points collection (total count in the logical canvas).</param>
    public void Rebuild(LedPoint[] ledPoints)
    {
        _buffer.RebuildFrom(ledPoints);

        // Update validation tracking
        _lastLedPoints = ledPoints;
        _lastLedPointsVersion++;

        // Ensure temp array is large enough for our needs
        if (_tempR.Length < ledPoints.Length)
        {
            _tempR = new byte[ledPoints.Length];
            _tempG = new byte[ledPoints.Length];
            _tempB = new byte[ledPoints.Length];
        }

        _logger.LogDebug("Rebuilt merge buffer with {Count} LED points", ledPoints.Length);
    }

    /// <summary>
    /// Resets all merge state for the next accumulation cycle.
    /// Optimized for maximum throughput with minimal branches.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void BatchReset()
    {
        // An empty layout has nothing to clear, so the method returns before touching the writable
        // spans.
        if (_buffer.Count == 0)
        {
            return;
        }

        // Batch clear all merge state using vectorized operations
        _buffer.MaxRWritable.Clear();
        _buffer.MaxGWritable.Clear();
        _buffer.MaxBWritable.Clear();
        _buffer.LastRWritable.Clear();
        _buffer.LastGWritable.Clear();
        _buffer.LastBWritable.Clear();
        _buffer.SumRWritable.Clear();
        _buffer.SumGWritable.Clear();
        _buffer.SumBWritable.Clear();
        _buffer.ContributionCountsWritable.Clear();
        _buffer.HasContributionsWritable.Clear();
    }

    /// <summary>
    /// Batch contribution for all LEDs at once.
    /// Uses runtime dispatch on the merge mode instead of per-LED mode checks.
    /// </summary>
    /// <param name="r">Red intensities for all LEDs in buffer order.</param>
    /// <param name="g">Green intensities for all LEDs in buffer order.</param>
    /// <param name="b">Blue intensities for all LEDs in buffer order.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void BatchContributeAll(ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b)
    {
        var count = _buffer.Count;

        // An empty red span is treated as no contribution and skips the length check, even when
        // the green or blue span is non-empty.
        if (count == 0 || r.Length == 0)
        {
            return;
        }

        if (r.Length != count || g.Length != count || b.Length != count)
        {
            throw new ArgumentException($"Color spans must match buffer count ({count})");
        }

        // Determine dominant merge mode for runtime dispatch
        var dominantMode = DetermineDominantMergeMode();

        // Runtime dispatch based on merge mode complexity
        if (dominantMode != null)
        {
            BatchContributeHomogeneous(r, g, b, dominantMode.Value);
        }
        else
        {
            BatchContributeMixed(r, g, b);
        }

        // Update contribution tracking (same for all modes) - vectorized
        _buffer.HasContributionsWritable.Fill(true);
        BatchIncrementCounts(_buffer.ContributionCountsWritable);
    }

    /// <summary>
    /// Sparse batch contribution for partial frame updates.
    /// Only affects LEDs at the specified indices - optimized for segmented rendering.
    /// </summary>
    /// <param name="indices">Buffer indices of LEDs to update.</param>
    /// <param name="r">Red intensities for LEDs at the specified indices.</param>
    /// <param name="g">Green intensities for LEDs at the specified indices.</param>
    /// <param name="b">Blue intensities for LEDs at the specified indices.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void BatchContributeSparse(ReadOnlySpan<int> indices, ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b)
    {
        if (indices.Length == 0)
        {
            return;
        }

        if (r.Length != indices.Length || g.Length != indices.Length || b.Length != indices.Length)
        {
            throw new ArgumentException("Color spans must match indices length");
        }

        // Process each sparse contribution using the buffer's single-LED contribution method
        for (var i = 0; i < indices.Length; i++)
        {
            var bufferIndex = indices[i];
            // Out-of-range indices are skipped silently instead of throwing, so one bad index does
            // not drop the rest of the sparse batch.
            if (bufferIndex >= 0 && bufferIndex < _buffer.Count)
            {
                _buffer.ContributeAll(bufferIndex, r[i], g[i], b[i]);
            }
        }
    }

    /// <summary>
    /// Contributes a color to a specific LED using its buffer index.
    /// Single-contribution API - prefer batch operations for performance.
    /// </summary>
    /// <param name="index">Buffer index of the LED.</param>
    /// <param name="r">Red component.</param>
    /// <param name="g">Green component.</param>
    /// <param name="b">Blue component.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Contribute(int index, byte r, byte g, byte b)
    {
        // Out-of-range indices are ignored silently, matching the sparse path.
        if (index < 0 || index >= _buffer.Count)
        {
            return;
        }

        _buffer.ContributeAll(index, r, g, b);
    }

    /// <summary>
    /// Contributes a color to a specific LED using its LED point definition.
    /// Single-contribution API - prefer batch operations for performance.
    /// </summary>
    /// <param name="ledPoint">The LED point definition.</param>
    /// <param name="r">Red component.</param>
    /// <param name="g">Green component.</param>
    /// <param name="b">Blue component.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Contribute(LedPoint ledPoint, byte r, byte g, byte b)
    {
        var index = _buffer.GetIndex(ledPoint);

        // GetIndex returns -1 for an unknown point, so such contributions are dropped.
        if (index >= 0)
        {
            _buffer.ContributeAll(index, r, g, b);
        }
    }

    /// <summary>
    /// Batch commit with merge mode specialization.
    /// Computes the final colors and publishes a new output snapshot.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void BatchCommit()
    {
        // An empty layout publishes the empty snapshot directly and does not advance the frame
        // number.
        if (_buffer.Count == 0)
        {
            _outputSnapshot = LedMergeOutputSnapshot.Empty;
            return;
        }

        // Incremented before the snapshot is built, so the first published frame is 1 and never
        // collides with the -1 of Empty.
        _frameNumber++;

        var dominantMode = DetermineDominantMergeMode();

        // Runtime dispatch to optimal commit implementation
        if (dominantMode != null)
        {
            BatchCommitHomogeneous(dominantMode.Value);
        }
        else
        {
            BatchCommitMixed();
        }

        // Create thread-safe snapshot after merge processing
        CreateOutputSnapshot();
    }

    /// <summary>
    /// Creates a thread-safe output snapshot using double buffering.
    /// Buffers are only reallocated when the LED count grows.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void CreateOutputSnapshot()
    {
        var count = _buffer.Count;

        // When there is nothing to publish after output has been produced, the current snapshot is
        // left as it was so readers keep the held colours.
        if (count == 0 || _lastLedPoints == null)
        {
            // Only set empty snapshot if we never had valid output
            if (!_hasEverProducedValidOutput)
            {
                _outputSnapshot = LedMergeOutputSnapshot.Empty;
            }
            return;
        }

        // Double buffering: alternate between two buffer sets for thread safety
        var useBufferA = _snapshotBufferIndex == 0;
        // The index flips after choosing the target, so consecutive commits write alternate array
        // sets; a reader holding the previous snapshot is only overwritten two commits later, not
        // by the very next one.
        _snapshotBufferIndex = (_snapshotBufferIndex + 1) % 2;

        byte[] targetR, targetG, targetB;
        bool[] targetHasContrib;

        if (useBufferA)
        {
            targetR = _snapshotR_A;
            targetG = _snapshotG_A;
            targetB = _snapshotB_A;
            targetHasContrib = _snapshotHasContrib_A;
        }
        else
        {
            targetR = _snapshotR_B;
            targetG = _snapshotG_B;
            targetB = _snapshotB_B;
            targetHasContrib = _snapshotHasContrib_B;
        }

        // Ensure target arrays are large enough - allocate larger buffer to avoid frequent reallocations
        if (targetR.Length < count)
        {
            // Growth at least doubles, so for example a set of 100 that must hold 150 becomes 200,
            // and a later grow to 180 reuses it without allocating.
            var newSize = Math.Max(count, targetR.Length * 2); // Double the size to reduce future reallocations
            if (useBufferA)
            {
                _snapshotR_A = new byte[newSize];
                _snapshotG_A = new byte[newSize];
                _snapshotB_A = new byte[newSize];
                _snapshotHasContrib_A = new bool[newSize];
                targetR = _snapshotR_A;
                targetG = _snapshotG_A;
                targetB = _snapshotB_A;
                targetHasContrib = _snapshotHasContrib_A;
            }
            else
            {
                _snapshotR_B = new byte[newSize];
                _snapshotG_B = new byte[newSize];
                _snapshotB_B = new byte[newSize];
                _snapshotHasContrib_B = new bool[newSize];
                targetR = _snapshotR_B;
                targetG = _snapshotG_B;
                targetB = _snapshotB_B;
                targetHasContrib = _snapshotHasContrib_B;
            }
        }

        // Direct copy to target buffers - no stack allocation needed
        _tempR.AsSpan(0, count).CopyTo(targetR.AsSpan(0, count));
        _tempG.AsSpan(0, count).CopyTo(targetG.AsSpan(0, count));
        _tempB.AsSpan(0, count).CopyTo(targetB.AsSpan(0, count));
        _buffer.HasContributions.CopyTo(targetHasContrib.AsSpan(0, count));

        // Create snapshot struct
        var newSnapshot = new LedMergeOutputSnapshot(
            targetR, targetG, targetB, targetHasContrib,
            count, _lastLedPoints, _frameNumber);

        // Update tracking of valid snapshots
        _lastValidSnapshot = newSnapshot;
        // Set after _lastValidSnapshot is assigned, so a reader that sees the flag as true also
        // finds a snapshot to fall back to.
        _hasEverProducedValidOutput = true;

        // Atomically update the snapshot reference
        _outputSnapshot = newSnapshot;
    }

    /// <summary>
    /// Highly optimized commit for homogeneous merge modes using direct span operations.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void BatchCommitHomogeneous(LedBlendMode mode)
    {
        var count = _buffer.Count;

        switch (mode)
        {
            case LedBlendMode.HTP:
                _buffer.MaxR.Slice(0, count).CopyTo(_tempR.AsSpan(0, count));
                _buffer.MaxG.Slice(0, count).CopyTo(_tempG.AsSpan(0, count));
                _buffer.MaxB.Slice(0, count).CopyTo(_tempB.AsSpan(0, count));
                break;

            case LedBlendMode.LTP:
                _buffer.LastR.Slice(0, count).CopyTo(_tempR.AsSpan(0, count));
                _buffer.LastG.Slice(0, count).CopyTo(_tempG.AsSpan(0, count));
                _buffer.LastB.Slice(0, count).CopyTo(_tempB.AsSpan(0, count));
                break;

            // Average and Additive read the sums and counts, so they depend on BatchReset having
            // cleared them at the start of the cycle.
            case LedBlendMode.Average:
                ComputeAverageColors();
                break;

            case LedBlendMode.Additive:
                ComputeAdditiveColors();
                break;

            // A mode without its own case takes the latest-value result.
            default:
                // Fallback to LTP behavior
                _buffer.LastR.Slice(0, count).CopyTo(_tempR.AsSpan(0, count));
                _buffer.LastG.Slice(0, count).CopyTo(_tempG.AsSpan(0, count));
                _buffer.LastB.Slice(0, count).CopyTo(_tempB.AsSpan(0, count));
                break;
        }
    }

    /// <summary>
    /// Optimized commit for mixed merge modes with per-LED dispatch.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void BatchCommitMixed()
    {
        var count = _buffer.Count;
        Span<byte> tempR = _tempR.AsSpan(0, count);
        Span<byte> tempG = _tempG.AsSpan(0, count);
        Span<byte> tempB = _tempB.AsSpan(0, count);

        for (var i = 0; i < count; i++)
        {
            var (r, g, b, _) = _buffer.GetMergedColor(i);
            tempR[i] = r;
            tempG[i] = g;
            tempB[i] = b;
        }
    }

    /// <summary>
    /// Optimized average computation using direct span access and inlined division
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void ComputeAverageColors()
    {
        var count = _buffer.Count;

        // Use direct span access for better performance
        ReadOnlySpan<int> sumR = _buffer.SumR;
        ReadOnlySpan<int> sumG = _buffer.SumG;
        ReadOnlySpan<int> sumB = _buffer.SumB;
        ReadOnlySpan<int> contributionCounts = _buffer.ContributionCounts;

        Span<byte> tempR = _tempR.AsSpan(0, count);
        Span<byte> tempG = _tempG.AsSpan(0, count);
        Span<byte> tempB = _tempB.AsSpan(0, count);

        // Inline average computation for better performance
        for (var i = 0; i < count; i++)
        {
            var contributionCount = contributionCounts[i];

            // An LED with no contributions this cycle outputs black rather than dividing by zero.
            if (contributionCount > 0)
            {
                // Direct division is faster than method call for simple operations
                tempR[i] = (byte)(sumR[i] / contributionCount);
                tempG[i] = (byte)(sumG[i] / contributionCount);
                tempB[i] = (byte)(sumB[i] / contributionCount);
            }
            else
            {
                tempR[i] = 0;
                tempG[i] = 0;
                tempB[i] = 0;
            }
        }
    }

    /// <summary>
    /// Optimized additive computation using direct span access
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void ComputeAdditiveColors()
    {
        var count = _buffer.Count;

        // Use direct span access for better performance
        ReadOnlySpan<int> sumR = _buffer.SumR;
        ReadOnlySpan<int> sumG = _buffer.SumG;
        ReadOnlySpan<int> sumB = _buffer.SumB;

        Span<byte> tempR = _tempR.AsSpan(0, count);
        Span<byte> tempG = _tempG.AsSpan(0, count);
        Span<byte> tempB = _tempB.AsSpan(0, count);

        // Inline additive computation with saturation
        for (var i = 0; i < count; i++)
        {
            // Sums clamp at 255, so contributions 200 and 100 give 255 rather than wrapping to 44.
            tempR[i] = (byte)Math.Min(sumR[i], 255);
            tempG[i] = (byte)Math.Min(sumG[i], 255);
            tempB[i] = (byte)Math.Min(sumB[i], 255);
        }
    }

    /// <summary>
    /// Specialized contribution for homogeneous merge modes.
    /// Eliminates per-LED mode dispatch by processing all LEDs with the same algorithm.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void BatchContributeHomogeneous(ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b, LedBlendMode mode)
    {
        switch (mode)
        {
            case LedBlendMode.HTP:
                // Per-channel max operations
                BatchMax(_buffer.MaxRWritable, r);
                BatchMax(_buffer.MaxGWritable, g);
                BatchMax(_buffer.MaxBWritable, b);
                break;

            case LedBlendMode.LTP:
                // Direct overwrite using optimized copy
                r.CopyTo(_buffer.LastRWritable);
                g.CopyTo(_buffer.LastGWritable);
                b.CopyTo(_buffer.LastBWritable);
                break;

            case LedBlendMode.Average:
            // Both modes share the same sums; they differ only at commit, where Average divides
            // and Additive clamps.
            case LedBlendMode.Additive:
                // Per-channel sum operations
                BatchAccumulateSum(_buffer.SumRWritable, r);
                BatchAccumulateSum(_buffer.SumGWritable, g);
                BatchAccumulateSum(_buffer.SumBWritable, b);
                break;
        }
    }

    /// <summary>
    /// Mixed contribution with unified processing path.
    /// Applies every merge operation to all LEDs so no per-LED mode dispatch is needed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void BatchContributeMixed(ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b)
    {
        // Execute all operations across all LEDs - no per-LED mode checks
        BatchMax(_buffer.MaxRWritable, r);
        BatchMax(_buffer.MaxGWritable, g);
        BatchMax(_buffer.MaxBWritable, b);

        r.CopyTo(_buffer.LastRWritable);
        g.CopyTo(_buffer.LastGWritable);
        b.CopyTo(_buffer.LastBWritable);

        BatchAccumulateSum(_buffer.SumRWritable, r);
        BatchAccumulateSum(_buffer.SumGWritable, g);
        BatchAccumulateSum(_buffer.SumBWritable, b);
    }

    /// <summary>
    /// Determines if all LEDs use the same merge mode for runtime dispatch optimization.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private LedBlendMode? DetermineDominantMergeMode()
    {
        var count = _buffer.Count;
        if (count == 0)
        {
            return null;
        }

        ReadOnlySpan<LedBlendMode> modes = _buffer.MergeModes;

        // Check for uniform merge mode
        var firstMode = modes[0];
        for (var i = 1; i < count; i++)
        {
            if (modes[i] != firstMode)
            {
                return null; // Mixed modes detected
            }
        }

        return firstMode; // All LEDs use same mode
    }

    /// <summary>
    /// Maximum operation for HTP mode processing.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private static void BatchMax(Span<byte> dest, ReadOnlySpan<byte> src)
    {
        // Iterates over the destination length, so src must be at least as long; the public
        // callers ensure both equal the buffer count.
        var length = dest.Length;

        for (var i = 0; i < length; i++)
        {
            if (src[i] > dest[i])
            {
                dest[i] = src[i];
            }
        }
    }

    /// <summary>
    /// Accumulation operation for Average/Additive mode processing.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private static void BatchAccumulateSum(Span<int> dest, ReadOnlySpan<byte> src)
    {
        var length = dest.Length;

        for (var i = 0; i < length; i++)
        {
            // Sums are int, so one byte per batch can accumulate far past 255 without overflow in
            // any realistic frame.
            dest[i] += src[i];
        }
    }

    /// <summary>
    /// Count increment operation for contribution tracking.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private static void BatchIncrementCounts(Span<int> counts)
    {
        var length = counts.Length;

        for (var i = 0; i < length; i++)
        {
            counts[i]++;
        }
    }

    /// <summary>
    /// Gets the buffer index for a specific LED point.
    /// </summary>
    /// <param name="ledPoint">The LED point to find.</param>
    /// <returns>The buffer index, or -1 if not found.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public int GetIndex(LedPoint ledPoint)
    {
        return _buffer.GetIndex(ledPoint);
    }

    /// <summary>
    /// Checks if the merge buffer contains a specific LED point.
    /// </summary>
    /// <param name="ledPoint">The LED point to check.</param>
    /// <returns>True if the LED point is in the buffer.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool Contains(LedPoint ledPoint)
    {
        return _buffer.Contains(ledPoint);
    }

    /// <summary>
    /// Clears held state, resetting the engine to a clean initial state.
    /// </summary>
    public void ClearHeldState()
    {
        // Clear last valid snapshot (held colors from previous performance)
        _lastValidSnapshot = LedMergeOutputSnapshot.Empty;
        _hasEverProducedValidOutput = false;

        // Clear current snapshot to empty to prevent immediate restoration of held colors
        _outputSnapshot = LedMergeOutputSnapshot.Empty;
    }

    /// <summary>
    /// Disposes the merge engine and releases its resources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _buffer.Dispose();

        // Clear cached references
        _lastLedPoints = null;

        // Clear large arrays to help GC
        _tempR = [];
        _tempG = [];
        _tempB = [];
    }
}
