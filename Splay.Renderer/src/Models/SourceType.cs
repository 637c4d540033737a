/*
 * Names the four source kinds: shader, video, image and composition.
 */
namespace Splay.Renderer.Models;

public enum SourceType
{
  Shader,
  Video,
  Image,
  Composition
}
