using Splay.Renderer.Models;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace Splay.Renderer.Core;

/// <summary>
/// Immutable snapshot of LED merge output data for thread-safe consumption by output providers.
/// Contains processed LED colors without contribution counts as they are internal merge artifacts.
/// </summary>
public sealed class LedMergeOutputSnapshot
{
    /// <summary>
    /// LED red component data.
    /// </summary>
    public ReadOnlyMemory<byte> R { get; }

    /// <summary>
    /// LED green component data.
    /// </summary>
    public ReadOnlyMemory<byte> G { get; }

    /// <summary>
    /// LED blue component data.
    /// </summary>
    public ReadOnlyMemory<byte> B { get; }

    /// <summary>
    /// LED contribution status indicating which LEDs received color updates during the last merge operation.
    /// </summary>
    public ReadOnlyMemory<bool> HasContributions { get; }

    /// <summary>
    /// LED point array for which the data corresponds (not stored in merge buffer for output optimization).
    /// </summary>
    public IReadOnlyList<LedPoint> LedPoints { get; }

    /// <summary>
    /// Gets the count of LED points represented in this snapshot.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Gets the frame counter when this snapshot was created.
    /// </summary>
    public long FrameNumber { get; }

    /// <summary>
    /// Gets a value indicating whether this snapshot contains valid data.
    /// </summary>
    public bool HasData => Count > 0 && FrameNumber >= 0;

    /// <summary>
    /// Empty snapshot instance for cases where no valid data is available.
    /// </summary>
    public static readonly LedMergeOutputSnapshot Empty = new LedMergeOutputSnapshot(
        ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty,
        ReadOnlySpan<bool>.Empty, [], -1);

    /// <summary>
    /// Initializes a new instance of the LedMergeOutputSnapshot class.
    /// </summary>
    /// <param name="r">Red component data.</param>
    /// <param name="g">Green component data.</param>
    /// <param name="b">Blue component data.</param>
    /// <param name="hasContributions">Contribution status data.</param>
    /// <param name="ledPoints">LED points</param>
    /// <param name="frameNumber">Frame counter of the snapshot.</param>
    public LedMergeOutputSnapshot(
        ReadOnlySpan<byte> r,
        ReadOnlySpan<byte> g,
        ReadOnlySpan<byte> b,
        ReadOnlySpan<bool> hasContributions,
        LedPoint[] ledPoints,
        long frameNumber)
    {
        ArgumentNullException.ThrowIfNull(ledPoints);

        if (r.Length != g.Length || g.Length != b.Length || b.Length != hasContributions.Length)
        {
            throw new ArgumentException("All arrays must have the same length");
        }

        // The public constructor requires one colour entry per LED point, so a snapshot never
        // holds colours for points it cannot name.
        if (r.Length != ledPoints.Length)
        {
            throw new ArgumentException("Color arrays must match LED points count");
        }

        // The public constructor copies the spans, so its snapshot stays unchanged when the
        // caller's source memory is reused.
        R = r.ToArray();
        G = g.ToArray();
        B = b.ToArray();
        HasContributions = hasContributions.ToArray();
        LedPoints = ledPoints;
        Count = ledPoints.Length;
        FrameNumber = frameNumber;
    }

    /// <summary>
    /// Initializes a new instance of the LedMergeOutputSnapshot class using pre-allocated snapshot buffers.
    /// Creates a view of the first <paramref name="count"/> elements of the pre-allocated arrays without copying.
    /// </summary>
    /// <param name="rBuffer">Red component buffer</param>
    /// <param name="gBuffer">Green component buffer</param>
    /// <param name="bBuffer">Blue component buffer</param>
    /// <param name="hasContributionsBuffer">Contribution buffer</param>
    /// <param name="count">Count of actual data elements to use</param>
    /// <param name="ledPoints">LED points</param>
    /// <param name="frameNumber">Frame counter of the snapshot.</param>
    internal LedMergeOutputSnapshot(
        byte[] rBuffer,
        byte[] gBuffer,
        byte[] bBuffer,
        bool[] hasContributionsBuffer,
        int count,
        LedPoint[] ledPoints,
        long frameNumber)
    {
        // Memory over the first count elements hides any larger tail of the pooled arrays; no
        // validation is done here, so count must not exceed any array length.
        R = new Memory<byte>(rBuffer, 0, count);
        G = new Memory<byte>(gBuffer, 0, count);
        B = new Memory<byte>(bBuffer, 0, count);
        HasContributions = new Memory<bool>(hasContributionsBuffer, 0, count);
        // The point array is stored by reference, so consumers see the same array the engine was
        // rebuilt from.
        LedPoints = ledPoints;
        Count = count;
        FrameNumber = frameNumber;
    }

    /// <summary>
    /// Gets the LED color data at a specific index.
    /// </summary>
    /// <param name="index">LED index</param>
    /// <returns>LED color components (R, G, B, HasContribution)</returns>
    public (byte R, byte G, byte B, bool HasContribution) GetColor(int index)
    {
        if (index < 0 || index >= Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // The index check above keeps a valid index within Count, so an index that lands in a
        // larger pooled array's tail is rejected.
        return (R.Span[index], G.Span[index], B.Span[index], HasContributions.Span[index]);
    }

    /// <summary>
    /// Gets the LED point at a specific index.
    /// </summary>
    /// <param name="index">LED index</param>
    /// <returns>LED point</returns>
    public LedPoint GetLedPoint(int index)
    {
        if (index < 0 || index >= Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return LedPoints[index];
    }
}
