/*
 * Scene constructors call this with a scene type, a variation name and their parameter list.
 */
using Splay.Renderer.Models;
using System.Collections.Generic;

namespace Splay.Renderer.Sources.Gl.Scenes;

public static class SceneVariationManager
{
    public static void ApplyVariation(SceneType sceneType, string variationName, IEnumerable<OpenGlSceneParameter> parameters)
    {
    }
}
