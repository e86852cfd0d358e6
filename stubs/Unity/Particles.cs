// Stand-in for UnityEngine.ParticleSystem: its main, emission and shape modules and a particle list that
// Emit, GetParticles and SetParticles work on. Particles are not simulated beyond being kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        public sealed class Settings
        {
            public bool loop;
            public bool emitting = true;
            public float rate = 10f;
            public float lifetime = 1f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace space;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemShapeMultiModeValue arcMode;
            public float arcSpread;
            public float radius = 1f;
            public float radiusThickness = 1f;
        }

        public Settings settings = new Settings();
        private readonly List<Particle> alive = new List<Particle>();

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);

        public void Play(bool withChildren) { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) alive.Clear();
        }

        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && alive.Count < settings.maxParticles; i++)
                alive.Add(new Particle { position = p.position, startColor = new Color32(255, 255, 255, 255) });
        }

        public int GetParticles(Particle[] buffer)
        {
            int n = Math.Min(buffer.Length, alive.Count);
            alive.CopyTo(0, buffer, 0, n);
            return n;
        }

        public void SetParticles(Particle[] buffer, int count)
        {
            alive.Clear();
            for (int i = 0; i < count; i++) alive.Add(buffer[i]);
        }

        public struct MinMaxCurve
        {
            public float constant;
            public float constantMax => constant;
            public MinMaxCurve(float value) { constant = value; }
            public static implicit operator MinMaxCurve(float value) => new MinMaxCurve(value);
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public MinMaxCurve startLifetime { get => s.lifetime; set => s.lifetime = value.constant; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emitting; set => s.emitting = value; }
            public MinMaxCurve rateOverTime { get => s.rate; set => s.rate = value.constant; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public ParticleSystemShapeMultiModeValue arcMode { get => s.arcMode; set => s.arcMode = value; }
            public float arcSpread { get => s.arcSpread; set => s.arcSpread = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
        }

        public struct EmitParams
        {
            public Vector3 position;
            public bool applyShapeToPosition;
        }

        public struct Particle
        {
            public Vector3 position;
            public Color32 startColor;
        }
    }
}
