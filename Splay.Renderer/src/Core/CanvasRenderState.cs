/*
 * Holds one canvas's shared render state: its GL object handles, content source and render
 * settings, its output targets, playback status, bake progress and a resolution-change request.
 * Outputs change under one lock and are read through a cached array that is rebuilt only after a
 * change, so per-frame readers don't copy the list. Playback is derived from the mode and, in Auto
 * mode, from whether any output is active, and each change raises IsPlayingChanged on the thread
 * pool. CalculateOptimalResolution sizes the canvas to the largest active output request.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;

namespace Splay.Renderer.Core;

/// <summary>
/// CanvasのレンダリングスレッドとUIスレッド間で共有されるスレッドセーフな状態
/// 各Canvasが独立したFBO/ColorTextureと設定を持つ
/// </summary>
public sealed class CanvasRenderState
{
    // プレイバック制御用ロック
    private readonly object _playbackLock = new();
    
    // Canvas識別
    public required string Id { get; init; }
    public required string Name { get; init; }
    
    // 内部リソース（GLContext経由でDispose）
    internal uint Fbo { get; set; }
    public uint ColorTexture { get; internal set; }
    internal uint DepthRenderbuffer { get; set; }
    
    public IContentSource? Source { get; set; }
    public RenderConfiguration Configuration { get; set; } = new();

    // スレッドセーフな出力リスト
    public List<IOutputTarget> Outputs { get; } = [];
    /// <summary>
    /// Guards Outputs and the dirty flag. ShouldPlay takes this lock while holding _playbackLock,
    /// and no code here takes the two in the other order.
    /// </summary>
    private readonly object _outputsLock = new();

    /// <summary>
    /// Every GetOutputsSnapshot caller gets this same array until the list changes. A rebuild makes
    /// a new array instead of refilling this one, so arrays already handed out stay unchanged.
    /// </summary>
    private IOutputTarget[] _cachedOutputSnapshot = [];
    /// <summary>
    /// volatile so that the unlocked first check in GetOutputsSnapshot sees a true written under
    /// the lock by another thread.
    /// </summary>
    private volatile bool _outputSnapshotDirty = true;
    
    private int _outputSnapshotVersion;
    
    public void AddOutput(IOutputTarget output)
    {
        lock (_outputsLock)
        {
            Outputs.Add(output);
            // Because the flag is set inside the same lock as the add, the next snapshot rebuild
            // is sure to include this output.
            _outputSnapshotDirty = true;
        }
    }

    public bool RemoveOutput(IOutputTarget output)
    {
        lock (_outputsLock)
        {
            var removed = Outputs.Remove(output);
            // A failed removal leaves the list unchanged, so the cached snapshot stays valid and
            // isn't invalidated.
            if (removed)
            {
                _outputSnapshotDirty = true;
            }
            return removed;
        }
    }

    public void ClearOutputs()
    {
        lock (_outputsLock)
        {
            Outputs.Clear();
            _outputSnapshotDirty = true;
        }
    }

    /// <summary>
    /// Outputsのスナップショットを取得（スレッドセーフ・キャッシュ済み）
    /// 毎フレームのallocationを削減
    /// </summary>
    public IOutputTarget[] GetOutputsSnapshot()
    {
        // Double-checked: when nothing has changed, the cached array returns without locking. The
        // second check inside the lock stops two racing callers from both rebuilding.
        if (_outputSnapshotDirty)
        {
            lock (_outputsLock)
            {
                if (_outputSnapshotDirty)
                {
                    _cachedOutputSnapshot = Outputs.ToArray();
                    // The flag is cleared only after the new array is stored, so a reader that
                    // sees false also sees the fresh array.
                    _outputSnapshotDirty = false;
                    _outputSnapshotVersion++;
                }
            }
        }
        return _cachedOutputSnapshot;
    }
    
    // --- プレイバック制御 ---
    
    /// <summary>プレイバックモード</summary>
    public PlaybackMode PlaybackMode { get; private set; } = PlaybackMode.Auto;
    
    /// <summary>現在の再生状態</summary>
    public bool IsPlaying { get; private set; } = true;
    
    /// <summary>再生状態が変わった時に発火（スレッドプール上で呼ばれる）</summary>
    public event EventHandler<bool>? IsPlayingChanged;
    
    /// <summary>プレイバックモードを設定</summary>
    public void SetPlaybackMode(PlaybackMode mode)
    {
        lock (_playbackLock)
        {
            PlaybackMode = mode;
        }
    }
    
    /// <summary>
    /// 手動でIsPlayingを設定
    /// ManualPlay/ManualPauseモードと組み合わせて使用
    /// </summary>
    public void SetIsPlaying(bool isPlaying)
    {
        lock (_playbackLock)
        {
            // Only a real change notifies; setting the current value again raises no event.
            if (IsPlaying != isPlaying)
            {
                IsPlaying = isPlaying;
                FireIsPlayingChanged(isPlaying);
            }
        }
    }
    
    /// <summary>
    /// プレイバック状態を計算する
    /// </summary>
    private bool ShouldPlay()
    {
        lock (_playbackLock)
        {
            // Auto plays while at least one output reports IsActive, so it pauses with no outputs
            // or none active. ManualPlay and Preview always play, ManualPause never does, and any
            // other value pauses.
            return PlaybackMode switch
            {
                PlaybackMode.Auto =>
                    GetOutputsSnapshot().Any(o => o.IsActive),
                PlaybackMode.ManualPlay => true,
                PlaybackMode.ManualPause => false,
                PlaybackMode.Preview => true,
                _ => false
            };
        }
    }
    
    /// <summary>
    /// プレイバック状態を更新する
    /// Autoモードの場合はOutputsの状態に基づいて決定
    /// </summary>
    internal void UpdatePlaybackState()
    {
        // The decision is computed first and then applied under the lock. This runs in every mode,
        // so a value from SetIsPlaying that disagrees with the mode is overwritten; for example,
        // SetIsPlaying(false) under ManualPlay goes back to true here.
        bool shouldPlay = ShouldPlay();
        
        lock (_playbackLock)
        {
            if (IsPlaying != shouldPlay)
            {
                IsPlaying = shouldPlay;
                FireIsPlayingChanged(shouldPlay);
            }
        }
    }
    
    private void FireIsPlayingChanged(bool isPlaying)
    {
        // UIスレッドへのマーシャリングを避けるためTask.Runで実行
        // ハンドラ内で必要に応じてInvokeを使用すること
        var handler = IsPlayingChanged;
        // The handler is copied to a local so an unsubscribe between the check and the call can't
        // null it. Each notification is its own queued task, so handlers run outside the lock and
        // their order is up to the thread pool.
        if (handler != null)
        {
            Task.Run(() => handler(this, isPlaying));
        }
    }

    /// <summary>
    /// Bake progress is kept in plain properties with no locking. BeginBake resets it,
    /// AdvanceBakeFrame counts frames, and EndBake only clears IsBaking, leaving the counters
    /// readable.
    /// </summary>
    public bool IsBaking { get; private set; }
    public int BakeFps { get; private set; }
    public int BakeFrameIndex { get; private set; }
    public int BakeTotalFrames { get; private set; }
    public bool IsLoopBake { get; private set; }
    public int BakeCyclesPerLoop { get; private set; } = 1;

    /// <summary>
    /// ベイク中の位相（0.0～1.0、全フレームに対する進行度）
    /// </summary>
    public float BakePhase => BakeTotalFrames > 0 ? (float)BakeFrameIndex / BakeTotalFrames : 0;

    public void BeginBake(int fps, double durationSeconds, bool loop, int cyclesPerLoop)
    {
        BakeFps = fps;
        // Truncates toward zero: 2.5 s at 30 fps gives 75 frames and 1.01 s gives 30. Frame 15 of
        // 75 gives a BakePhase of 0.2, and a total of zero keeps BakePhase at 0.
        BakeTotalFrames = (int)(durationSeconds * fps);
        BakeFrameIndex = 0;
        IsLoopBake = loop;
        // Values below 1 are raised to 1, so a cycle count of zero or less means one cycle.
        BakeCyclesPerLoop = Math.Max(1, cyclesPerLoop);
        IsBaking = true;
    }

    public void AdvanceBakeFrame() => BakeFrameIndex++;

    public void EndBake() => IsBaking = false;
    
    // --- 解像度最適化 ---
    
    /// <summary>
    /// 解像度最適化が要求されているかどうか
    /// スレッドセーフにはvolatileを使用
    /// </summary>
    public volatile bool ResolutionOptimizationRequested;

    /// <summary>
    /// 解像度最適化を要求
    /// 前回の要求がまだ処理されていない場合は上書きされる
    /// </summary>
    public void RequestResolutionOptimization()
    {
        // Repeated requests made before the flag is consumed merge into one; nothing here clears
        // the flag.
        ResolutionOptimizationRequested = true;
    }

    /// <summary>
    /// Canvasに接続されているアクティブな出力の要求解像度の最大値を取得
    /// </summary>
    /// <returns>
    /// (Width, Height) タプル。アクティブな出力がない場合、または現在の解像度と同じ場合はnull。
    /// </returns>
    public (int Width, int Height)? CalculateOptimalResolution()
    {
        // Works on the cached snapshot, so no lock is held while the outputs are queried.
        var activeOutputs = GetOutputsSnapshot()
            .Where(o => o.IsActive)
            .ToArray();
        
        if (activeOutputs.Length == 0)
            return null;
        
        // The width and height maxima are taken separately, so outputs of 1920x1080 and 1280x1440
        // give 1920x1440, which may match no single output.
        int maxWidth = activeOutputs.Max(o => o.RequestedWidth);
        int maxHeight = activeOutputs.Max(o => o.RequestedHeight);
        
        // 最小解像度を確保
        maxWidth = Math.Max(maxWidth, RenderConfiguration.MinWidth);
        maxHeight = Math.Max(maxHeight, RenderConfiguration.MinHeight);
        
        // 上限をクランプ（4K以下）
        maxWidth = Math.Clamp(maxWidth, RenderConfiguration.MinWidth, RenderConfiguration.MaxWidth);
        maxHeight = Math.Clamp(maxHeight, RenderConfiguration.MinHeight, RenderConfiguration.MaxHeight);
        
        // 現在の解像度と同じなら変更不要
        if (maxWidth == Configuration.Width && maxHeight == Configuration.Height)
            return null;
        
        return (maxWidth, maxHeight);
    }
}
