/*
 * Collects colour contributions for each LED in parallel per-channel arrays and turns them into
 * one colour per LED. RebuildFrom sets the LED list, a point-to-index map and each LED's blend
 * mode. Callers then resolve a point with GetIndex, feed samples through the Contribute methods,
 * and read the result with GetMergedColor, which returns the max, last, average or clamped sum
 * according to that LED's mode. All accumulators are indexed by the same LED position and are
 * sized together. Number arrays are rented from shared pools and returned on resize and Dispose.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Splay.Renderer.Models;

namespace Splay.Renderer.Core;

/// <summary>
/// SIMD対応のLEDバッファ操作ヘルパー
/// 合成時のビット演算を最適化し、大量のLED処理でも高速に動作
/// </summary>
public sealed class LedMergeBuffer : IDisposable
{
    /// <summary>
    /// Arrays rented from these shared pools can be longer than requested and can hold leftover
    /// data from earlier renters.
    /// </summary>
    private readonly ArrayPool<byte> _bytePool = ArrayPool<byte>.Shared;
    private readonly ArrayPool<int> _intPool = ArrayPool<int>.Shared;
    
    // Structure of Arrays（SoA）でSIMD最適化
    private byte[] _maxR = [];
    private byte[] _maxG = [];
    private byte[] _maxB = [];
    
    private byte[] _lastR = [];
    private byte[] _lastG = [];
    private byte[] _lastB = [];
    
    private int[] _sumR = [];
    private int[] _sumG = [];
    private int[] _sumB = [];
    
    /// <summary>
    /// Counts calls to every Contribute method, not only the summing ones. Average therefore
    /// divides by HTP and LTP contributions too, and relies on each contribution to that LED
    /// reaching the sums through ContributeSum or ContributeAll.
    /// </summary>
    private int[] _contributionCount = [];
    private bool[] _hasContributions = [];
    /// <summary>
    /// Holds a copy of each point's MergeMode taken at RebuildFrom or SyncMergeModes;
    /// GetMergedColor reads this copy, not the point.
    /// </summary>
    private LedBlendMode[] _mergeMode = [];
    
    // LedPoint参照（常に全て）
    private LedPoint[] _ledPoints = [];
    
    // Dictionaryによる高速逆引き
    private Dictionary<LedPoint, int> _ledPointToIndex = new();
    
    // SIMDアライメント
    private const int SimdAlignment = 32;
    
    private bool _disposed;
    
    /// <summary>
    /// Count is the number of LEDs in use. Capacity only grows, so a smaller rebuild keeps the
    /// larger arrays.
    /// </summary>
    public int Count { get; private set; }
    public int Capacity { get; private set; }
    
    // Read-only spans for iteration
    public ReadOnlySpan<byte> MaxR => _maxR.AsSpan(0, Count);
    public ReadOnlySpan<byte> MaxG => _maxG.AsSpan(0, Count);
    public ReadOnlySpan<byte> MaxB => _maxB.AsSpan(0, Count);
    public ReadOnlySpan<byte> LastR => _lastR.AsSpan(0, Count);
    public ReadOnlySpan<byte> LastG => _lastG.AsSpan(0, Count);
    public ReadOnlySpan<byte> LastB => _lastB.AsSpan(0, Count);
    public ReadOnlySpan<int> SumR => _sumR.AsSpan(0, Count);
    public ReadOnlySpan<int> SumG => _sumG.AsSpan(0, Count);
    public ReadOnlySpan<int> SumB => _sumB.AsSpan(0, Count);
    public ReadOnlySpan<int> ContributionCounts => _contributionCount.AsSpan(0, Count);
    public ReadOnlySpan<bool> HasContributions => _hasContributions.AsSpan(0, Count);
    public ReadOnlySpan<LedBlendMode> MergeModes => _mergeMode.AsSpan(0, Count);
    public ReadOnlySpan<LedPoint> LedPoints => _ledPoints.AsSpan(0, Count);

    /// <summary>
    /// Let code in this assembly write the accumulators directly. Like the read-only views, they
    /// cover only the first Count entries and hide the rest of the rented arrays.
    /// </summary>
    internal Span<byte> MaxRWritable => _maxR.AsSpan(0, Count);
    internal Span<byte> MaxGWritable => _maxG.AsSpan(0, Count);
    internal Span<byte> MaxBWritable => _maxB.AsSpan(0, Count);
    internal Span<byte> LastRWritable => _lastR.AsSpan(0, Count);
    internal Span<byte> LastGWritable => _lastG.AsSpan(0, Count);
    internal Span<byte> LastBWritable => _lastB.AsSpan(0, Count);
    internal Span<int> SumRWritable => _sumR.AsSpan(0, Count);
    internal Span<int> SumGWritable => _sumG.AsSpan(0, Count);
    internal Span<int> SumBWritable => _sumB.AsSpan(0, Count);
    internal Span<int> ContributionCountsWritable => _contributionCount.AsSpan(0, Count);
    internal Span<bool> HasContributionsWritable => _hasContributions.AsSpan(0, Count);

    /// <summary>
    /// 配列からSoA構造を構築
    /// モード切替に対応するため、常に全てのデータを再構築
    /// </summary>
    public void RebuildFrom(LedPoint[] ledPoints)
    {
        // Growing returns all number arrays and rents new ones, so their earlier contents are not
        // carried over.
        int n = ledPoints.Length;
        if (n > Capacity)
        {
            ResizeBuffers(n);
        }
        
        // Only the points, the map and the modes are refreshed here; the accumulator arrays keep
        // whatever they already held.
        Count = n;
        _ledPointToIndex.Clear();
        
        // データをコピー
        for (int i = 0; i < n; i++)
        {
            var led = ledPoints[i];
            _ledPoints[i] = led;
            // If an equal point appears twice, the map keeps the last index: [A, B, A] makes
            // GetIndex(A) return 2, and index 0 is then reachable only by position.
            _ledPointToIndex[led] = i;
            _mergeMode[i] = led.MergeMode;
        }
    }
    
    /// <summary>
    /// MergeModeを再同期（モード変更後に呼ぶ）
    /// </summary>
    public void SyncMergeModes()
    {
        for (int i = 0; i < Count; i++)
        {
            // Needed after a point's MergeMode changes, because GetMergedColor reads the cached
            // _mergeMode.
            _mergeMode[i] = _ledPoints[i].MergeMode;
        }
    }
    
    /// <summary>
    /// LedPointから対応するインデックスを取得（O(1)）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetIndex(LedPoint ledPoint)
    {
        // -1 marks a point that isn't in the current list. The Contribute and Get methods don't
        // check for it, so pass them only indices that were found.
        return _ledPointToIndex.TryGetValue(ledPoint, out int index) ? index : -1;
    }
    
    /// <summary>
    /// ピクセルがこのバッファに含まれているか確認
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Contains(LedPoint ledPoint)
    {
        return _ledPointToIndex.ContainsKey(ledPoint);
    }
    
    /// <summary>
    /// インデックスからLEDポイントを取得
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public LedPoint GetLedPoint(int index)
    {
        return _ledPoints[index];
    }
    
    /// <summary>
    /// インデックスからMergeModeを取得
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public LedBlendMode GetMergeMode(int index)
    {
        return _mergeMode[index];
    }
    
    /// <summary>
    /// インデックスのピクセルに貢献を記録
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void MarkContribution(int index)
    {
        _hasContributions[index] = true;
        _contributionCount[index]++;
    }
    
    /// <summary>
    /// インデックスのピクセルにHTP貢献
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ContributeHtp(int index, byte r, byte g, byte b)
    {
        // Works per channel, so samples (200,10,0) and (50,90,0) merge to (200,90,0), a colour
        // that neither sample had.
        if (r > _maxR[index]) _maxR[index] = r;
        if (g > _maxG[index]) _maxG[index] = g;
        if (b > _maxB[index]) _maxB[index] = b;
        MarkContribution(index);
    }
    
    /// <summary>
    /// インデックスのピクセルにLTP貢献（常に上書き）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ContributeLtp(int index, byte r, byte g, byte b)
    {
        // The last call wins, so the result depends on the order of contributions.
        _lastR[index] = r;
        _lastG[index] = g;
        _lastB[index] = b;
        MarkContribution(index);
    }
    
    /// <summary>
    /// インデックスのピクセルにSum貢献（平均計算用）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ContributeSum(int index, byte r, byte g, byte b)
    {
        // The sums are ints so that many full-brightness samples don't wrap; 255 + 100 stores 355.
        _sumR[index] += r;
        _sumG[index] += g;
        _sumB[index] += b;
        MarkContribution(index);
    }
    
    /// <summary>
    /// インデックスのピクセルに全モード貢献（統合最適化版）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ContributeAll(int index, byte r, byte g, byte b)
    {
        // HTP
        if (r > _maxR[index]) _maxR[index] = r;
        // Filling all three accumulators means whichever mode SyncMergeModes picks later already
        // has its data.
        if (g > _maxG[index]) _maxG[index] = g;
        if (b > _maxB[index]) _maxB[index] = b;
        
        // LTP
        _lastR[index] = r;
        _lastG[index] = g;
        _lastB[index] = b;
        
        // Sum
        _sumR[index] += r;
        _sumG[index] += g;
        _sumB[index] += b;
        
        // One call counts as a single contribution, so Average divides by the number of
        // ContributeAll calls.
        MarkContribution(index);
    }
    
    /// <summary>
    /// インデックスのピクセルの最終色を計算
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public (byte r, byte g, byte b, bool hasColor) GetMergedColor(int index)
    {
        // An LED with no contributions gives black with hasColor false, whatever its mode.
        if (!_hasContributions[index])
        {
            return (0, 0, 0, false);
        }
        
        LedBlendMode mode = _mergeMode[index];
        // Modes not listed fall back to the LTP values.
        return mode switch
        {
            LedBlendMode.HTP => (_maxR[index], _maxG[index], _maxB[index], true),
            LedBlendMode.LTP => (_lastR[index], _lastG[index], _lastB[index], true),
            LedBlendMode.Average => GetAverageColor(index),
            LedBlendMode.Additive => GetAdditiveColor(index),
            _ => (_lastR[index], _lastG[index], _lastB[index], true)
        };
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private (byte r, byte g, byte b, bool hasColor) GetAverageColor(int index)
    {
        // Integer division truncates: sums of 355 over 2 contributions give 177.
        int count = _contributionCount[index];
        if (count == 0) return (0, 0, 0, false);
        
        return (
            (byte)(_sumR[index] / count),
            (byte)(_sumG[index] / count),
            (byte)(_sumB[index] / count),
            true
        );
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private (byte r, byte g, byte b, bool hasColor) GetAdditiveColor(int index)
    {
        // The sums are clamped, not scaled: red sums of 200 + 100 give 255, while the other
        // channels keep their own values.
        return (
            (byte)Math.Min(_sumR[index], 255),
            (byte)Math.Min(_sumG[index], 255),
            (byte)Math.Min(_sumB[index], 255),
            true
        );
    }
    
    /// <summary>
    /// Rounds up to a multiple of SimdAlignment: 100 becomes (100 + 31) / 32 * 32 = 128, and 32
    /// stays 32.
    /// </summary>
    private void ResizeBuffers(int newCapacity)
    {
        // SIMDアライメント
        int alignedCapacity = (newCapacity + SimdAlignment - 1) / SimdAlignment * SimdAlignment;
        
        // 古いバッファを返却
        ReturnBuffers();
        
        // 新しいバッファを確保（アライメント付き）
        _maxR = _bytePool.Rent(alignedCapacity);
        _maxG = _bytePool.Rent(alignedCapacity);
        _maxB = _bytePool.Rent(alignedCapacity);
        
        _lastR = _bytePool.Rent(alignedCapacity);
        _lastG = _bytePool.Rent(alignedCapacity);
        _lastB = _bytePool.Rent(alignedCapacity);
        
        _sumR = _intPool.Rent(alignedCapacity);
        _sumG = _intPool.Rent(alignedCapacity);
        _sumB = _intPool.Rent(alignedCapacity);
        
        _contributionCount = _intPool.Rent(alignedCapacity);
        // These three arrays are created with new instead of rented, so they start cleared and are
        // not returned to any pool.
        _hasContributions = new bool[alignedCapacity];
        _mergeMode = new LedBlendMode[alignedCapacity];
        _ledPoints = new LedPoint[alignedCapacity];
        
        // Capacity records the rounded size, even though the rented arrays may be longer.
        Capacity = alignedCapacity;
    }
    
    private void ReturnBuffers()
    {
        // The starting and disposed empty arrays didn't come from the pool, and this length check
        // keeps them from being returned.
        if (_maxR.Length > 0)
        {
            // The arrays are returned without clearing, so the next renter may see these values.
            _bytePool.Return(_maxR);
            _bytePool.Return(_maxG);
            _bytePool.Return(_maxB);
            _bytePool.Return(_lastR);
            _bytePool.Return(_lastG);
            _bytePool.Return(_lastB);
            _intPool.Return(_sumR);
            _intPool.Return(_sumG);
            _intPool.Return(_sumB);
            _intPool.Return(_contributionCount);
        }
    }
    
    public void Dispose()
    {
        // Calling Dispose again does nothing.
        if (_disposed) return;
        _disposed = true;
        
        ReturnBuffers();
        
        // Empty arrays replace the returned ones, so a later ReturnBuffers skips them and the span
        // properties show nothing.
        _maxR = [];
        _maxG = [];
        _maxB = [];
        _lastR = [];
        _lastG = [];
        _lastB = [];
        _sumR = [];
        _sumG = [];
        _sumB = [];
        _contributionCount = [];
        _hasContributions = [];
        _mergeMode = [];
        _ledPoints = [];
        _ledPointToIndex.Clear();
        
        Count = 0;
        Capacity = 0;
    }
}
