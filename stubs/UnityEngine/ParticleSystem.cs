// Stand-in for the Unity engine: a particle system whose modules (structs, as in the engine) write
// their settings through to the system. Nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14 }

    public struct MinMaxCurve
    {
        /// <summary>
        /// Keeps only a constant; Unity's curve also has a mode, curves and ranges.
        /// </summary>
        public float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
    }

    public sealed class ParticleSystem : Component
    {
        internal readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
        T Get<T>(string key, T fallback) { return Settings.TryGetValue(key, out object v) ? (T)v : fallback; }

        /// <summary>Not an engine member: reads back a setting a module wrote, e.g. "main.maxParticles".</summary>
        public object Setting(string key) { return Settings.TryGetValue(key, out object v) ? v : null; }

        public struct Module
        {
            readonly ParticleSystem system; readonly string name;
            internal Module(ParticleSystem system, string name) { this.system = system; this.name = name; }
            /// <summary>
            /// An unset module reads as enabled; in a new Unity system every one of these modules
            /// starts disabled.
            /// </summary>
            public bool enabled { get { return system.Get(name + ".enabled", true); } set { system.Settings[name + ".enabled"] = value; } }
        }

        public struct LightsModule
        {
            readonly ParticleSystem s;
            internal LightsModule(ParticleSystem s) { this.s = s; }
            /// <summary>
            /// Reads true until set; Unity's lights module starts disabled.
            /// </summary>
            public bool enabled { get { return s.Get("lights.enabled", true); } set { s.Settings["lights.enabled"] = value; } }
            public float intensityMultiplier { get { return s.Get("lights.intensityMultiplier", 1f); } set { s.Settings["lights.intensityMultiplier"] = value; } }
            public float rangeMultiplier { get { return s.Get("lights.rangeMultiplier", 1f); } set { s.Settings["lights.rangeMultiplier"] = value; } }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            /// <summary>
            /// Defaults to World; a new Unity particle system simulates in Local space.
            /// </summary>
            public ParticleSystemSimulationSpace simulationSpace { get { return s.Get("main.simulationSpace", ParticleSystemSimulationSpace.World); } set { s.Settings["main.simulationSpace"] = value; } }
            public MinMaxCurve startSpeed { get { return s.Get("main.startSpeed", new MinMaxCurve(5)); } set { s.Settings["main.startSpeed"] = value; } }
            public MinMaxCurve startLifetime { get { return s.Get("main.startLifetime", new MinMaxCurve(5)); } set { s.Settings["main.startLifetime"] = value; } }
            public bool startSize3D { get { return s.Get("main.startSize3D", false); } set { s.Settings["main.startSize3D"] = value; } }
            public MinMaxCurve startSize { get { return s.Get("main.startSize", new MinMaxCurve(1)); } set { s.Settings["main.startSize"] = value; } }
            public MinMaxCurve gravityModifier { get { return s.Get("main.gravityModifier", new MinMaxCurve(0)); } set { s.Settings["main.gravityModifier"] = value; } }
            public int maxParticles { get { return s.Get("main.maxParticles", 1000); } set { s.Settings["main.maxParticles"] = value; } }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get { return s.Get("shape.shapeType", ParticleSystemShapeType.Cone); } set { s.Settings["shape.shapeType"] = value; } }
            public float radius { get { return s.Get("shape.radius", 1f); } set { s.Settings["shape.radius"] = value; } }
            public Vector3 scale { get { return s.Get("shape.scale", Vector3.one); } set { s.Settings["shape.scale"] = value; } }
        }

        public LightsModule lights { get { return new LightsModule(this); } }
        public MainModule main { get { return new MainModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public Module velocityOverLifetime { get { return new Module(this, "velocityOverLifetime"); } }
        public Module forceOverLifetime { get { return new Module(this, "forceOverLifetime"); } }
        public Module noise { get { return new Module(this, "noise"); } }
        public Module externalForces { get { return new Module(this, "externalForces"); } }
        public Module trails { get { return new Module(this, "trails"); } }
        public Module sizeOverLifetime { get { return new Module(this, "sizeOverLifetime"); } }
        public Module sizeBySpeed { get { return new Module(this, "sizeBySpeed"); } }
        public Module subEmitters { get { return new Module(this, "subEmitters"); } }
    }
}
