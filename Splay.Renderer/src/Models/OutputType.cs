namespace Splay.Renderer.Models;

/// <summary>
/// Tells hardware mapping apart from on-screen preview.
/// </summary>
public enum OutputType
{
    LedMapping,   // External hardware (shmem to ESP32 / network LED controller)
    Preview       // Visual preview window
}
