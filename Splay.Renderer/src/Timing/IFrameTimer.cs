/*
 * Declares a disposable frame timer that sets a target rate, marks frame starts and waits between
 * frames.
 */
using System;

namespace Splay.Renderer.Timing;

public interface IFrameTimer : IDisposable
{
  void SetTargetFps(double fps);
  void BeginFrame();
  void WaitForNextFrame();
  double ActualFps { get; }
  double FrameTimeMs { get; }
  double TargetFrameTimeMs { get; }
}
