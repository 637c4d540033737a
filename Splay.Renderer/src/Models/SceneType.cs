/*
 * Enumerates the scene kinds; members take integer values from zero in declaration order, so
 * inserting or reordering entries renumbers later ones.
 */
namespace Splay.Renderer.Models;

public enum SceneType
{
  ColorfulVoronoi,
  Lines,
  TravellingTheSpace,
  RainbowLinear,
  Circles,
  EnergyRipples,
  SineWave,
  ColorGrid,
  BallsNeon,
  RotatingSpokes,
  RotatingGrid,
  Plasma,
  Checkerboard,
  NoiseElectric,
  Auroras,
  Fireworks,
  Kaleidoscope,
  Squares,
  RadialParticles,
  ParticlesParty,
  TunnelDisco,
  NoiseLava,
  Voronoi,
  ColorfulTris,
  StarfieldWarp,
  Shockwave,
  VideoScene,
  Wave,
  Rainfall,
  RadarSweep,
  Pie
}
