// Stand-in for the Unity engine's particle system (UnityEngine.ParticleSystemModule.dll), which
// can't be had here. Particles are emitted and kept, never simulated; as in the engine, the
// modules are structs holding the system, so a write through any copy reaches it.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    public sealed class ParticleSystem : Component {
        private readonly List<Particle> particles = new List<Particle>();
        private readonly Dictionary<ParticleSystemCustomData, MinMaxGradient> customColours = new Dictionary<ParticleSystemCustomData, MinMaxGradient>();
        private readonly Dictionary<ParticleSystemCustomData, ParticleSystemCustomDataMode> customModes = new Dictionary<ParticleSystemCustomData, ParticleSystemCustomDataMode>();
        /// <summary>
        /// A fixed seed makes every system emit the same sequence of seeds and start colours on
        /// each run; Unity picks a new random seed for each system unless automatic seeding is
        /// turned off.
        /// </summary>
        private readonly Random seeds = new Random(1);
        private MinMaxGradient startColor = new MinMaxGradient(Color.white), lifetimeColor = new MinMaxGradient(Color.white),
            speedColor = new MinMaxGradient(Color.white), trailLifetimeColor = new MinMaxGradient(Color.white), trailColor = new MinMaxGradient(Color.white);
        private bool customDataEnabled;

        public MainModule main { get { return new MainModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public ColorBySpeedModule colorBySpeed { get { return new ColorBySpeedModule(this); } }
        public TrailModule trails { get { return new TrailModule(this); } }
        public CustomDataModule customData { get { return new CustomDataModule(this); } }
        public int particleCount { get { return particles.Count; } }

        /// <summary>
        /// Each new particle takes main.startColor at its seed, as a time from 0 to 1.
        /// </summary>
        public void Emit(int count) {
            for (int i = 0; i < count; i++) {
                uint seed = (uint)seeds.Next();
                float t = seed % 65536u / 65535f;
                particles.Add(new Particle { randomSeed = seed, startColor = startColor.Evaluate(t, t) });
            }
        }

        public int GetParticles(Particle[] destination) {
            int count = Math.Min(destination.Length, particles.Count);
            particles.CopyTo(0, destination, 0, count);
            return count;
        }

        public void SetParticles(Particle[] source, int size) {
            particles.Clear();
            for (int i = 0; i < size && i < source.Length; i++) particles.Add(source[i]);
        }

        /// <summary>
        /// The argument is ignored and only this system's particles are cleared; Unity with
        /// withChildren true also clears the child particle systems.
        /// </summary>
        public void Clear(bool withChildren) { particles.Clear(); }

        public struct Particle {
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct MainModule {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }
        }

        public struct ColorOverLifetimeModule {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient color { get { return system.lifetimeColor; } set { system.lifetimeColor = value; } }
        }

        public struct ColorBySpeedModule {
            private readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient color { get { return system.speedColor; } set { system.speedColor = value; } }
        }

        public struct TrailModule {
            private readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient colorOverLifetime { get { return system.trailLifetimeColor; } set { system.trailLifetimeColor = value; } }
            public MinMaxGradient colorOverTrail { get { return system.trailColor; } set { system.trailColor = value; } }
        }

        public struct CustomDataModule {
            private readonly ParticleSystem system;
            internal CustomDataModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get { return system.customDataEnabled; } set { system.customDataEnabled = value; } }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) {
                ParticleSystemCustomDataMode mode;
                return system.customModes.TryGetValue(stream, out mode) ? mode : ParticleSystemCustomDataMode.Disabled;
            }
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) {
                MinMaxGradient colour;
                return system.customColours.TryGetValue(stream, out colour) ? colour : new MinMaxGradient(Color.white);
            }
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) { system.customColours[stream] = gradient; }
        }

        public struct MinMaxGradient {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public Color Evaluate(float time, float lerpFactor) {
                switch (mode) {
                    case ParticleSystemGradientMode.Gradient: return gradient.Evaluate(time);
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin.Evaluate(time), gradientMax.Evaluate(time), lerpFactor);
                    case ParticleSystemGradientMode.RandomColor: return gradient.Evaluate(lerpFactor);
                    default: return color;
                }
            }
        }
    }
}
