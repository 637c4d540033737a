namespace Splay.Renderer.Models;

/// <summary>
/// How a resolution group's OutputPipeline drives the content source.
/// </summary>
public enum PlaybackMode
{
    /// <summary>
    /// Content drives time forward at wall-clock rate when active.
    /// </summary>
    Auto,

    /// <summary>
    /// Content plays at wall-clock rate (paused on mouse down in UI).
    /// </summary>
    ManualPlay,

    /// <summary>
    /// Content frozen at current time.
    /// </summary>
    ManualPause,

    /// <summary>
    /// Content drives time forward at wall-clock rate whether or not an output is active
    /// (auto-tick allowed).
    /// </summary>
    Preview
}
