/*
 * Names the two directions a gradient can run: forward or backward.
 */
namespace Splay.Renderer.Utils.Gl;

public enum GradientDirection
{
  Forward,
  Backward
}
