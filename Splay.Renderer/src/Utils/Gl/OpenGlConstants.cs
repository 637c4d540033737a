namespace Splay.Renderer.Utils.Gl;

/// <summary>
/// OpenGL constants for shader parameter updates and uniform queries.
/// </summary>
public static class OpenGlConstants
{
    /// <summary>
    /// Shader uniform types.
    /// </summary>
    public static class ParameterTypes
    {
        public const string Float = "float";
        public const string Point2d = "point2D";
        public const string Color = "color";
    }

    /// <summary>
    /// OpenGL error codes for uniform query results.
    /// </summary>
    public const int NotFoundIndex = -1;

    /// <summary>
    /// OpenGL pixel format constants.
    /// </summary>
    public const int RgbaSize = 4;
    /// <summary>
    /// These are the OpenGL enum values for 32-bit signed and unsigned integer data. RgbaSize above
    /// is a byte count, not an enum.
    /// </summary>
    public const int GL_INT = 0x1404;
    public const int GL_UNSIGNED_INT = 0x1405;

    /// <summary>
    /// OpenGL rectangle vertex indices for EBO.
    /// </summary>
    public static readonly uint[] Indices =
        { 0u, 1u, 3u, 1u, 2u, 3u };
}
