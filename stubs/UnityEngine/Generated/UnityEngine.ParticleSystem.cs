// Generated skeleton of the Unity API stand-in (from survey/unity-api-used.md): replace with real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class ParticleSystem : Component
    {
        public void Clear() { }
        public void Emit(int count) { }
        public void Emit(ParticleSystem.EmitParams emitParams, int count) { }
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime { get; set; }
        public ParticleSystem.EmissionModule emission { get; set; }
        public ParticleSystem.MainModule main { get; set; }
        public ParticleSystem.NoiseModule noise { get; set; }
        public ParticleSystem.RotationOverLifetimeModule rotationOverLifetime { get; set; }
        public ParticleSystem.ShapeModule shape { get; set; }
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime { get; set; }
        public ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime { get; set; }
        public partial struct ColorOverLifetimeModule
        {
            public ParticleSystem.MinMaxGradient color { get; set; }
            public bool enabled { get; set; }
        }
        public partial struct EmissionModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve rateOverTime { get; set; }
        }
        public partial struct EmitParams
        {
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            public Vector3 startSize3D { get; set; }
            public Vector3 velocity { get; set; }
        }
        public partial struct MainModule
        {
            public float duration { get; set; }
            public ParticleSystem.MinMaxCurve gravityModifier { get; set; }
            public bool loop { get; set; }
            public int maxParticles { get; set; }
            public bool playOnAwake { get; set; }
            public bool prewarm { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystem.MinMaxGradient startColor { get; set; }
            public ParticleSystem.MinMaxCurve startLifetime { get; set; }
            public ParticleSystem.MinMaxCurve startRotation { get; set; }
            public ParticleSystem.MinMaxCurve startSize { get; set; }
            public bool startSize3D { get; set; }
            public ParticleSystem.MinMaxCurve startSizeX { get; set; }
            public ParticleSystem.MinMaxCurve startSizeY { get; set; }
            public ParticleSystem.MinMaxCurve startSizeZ { get; set; }
            public ParticleSystem.MinMaxCurve startSpeed { get; set; }
        }
        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max) : this() { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { }
            public static implicit operator ParticleSystem.MinMaxCurve(float constant) { return default; }
        }
        public partial struct MinMaxGradient
        {
            public static implicit operator ParticleSystem.MinMaxGradient(Color color) { return default; }
            public static implicit operator ParticleSystem.MinMaxGradient(Gradient gradient) { return default; }
        }
        public partial struct NoiseModule
        {
            public bool enabled { get; set; }
            public float frequency { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; }
            public ParticleSystem.MinMaxCurve strength { get; set; }
        }
        public partial struct RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public ParticleSystem.MinMaxCurve x { get; set; }
            public ParticleSystem.MinMaxCurve y { get; set; }
            public ParticleSystem.MinMaxCurve z { get; set; }
        }
        public partial struct ShapeModule
        {
            public float angle { get; set; }
            public float radius { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
        }
        public partial struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve size { get; set; }
        }
        public partial struct VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve x { get; set; }
            public ParticleSystem.MinMaxCurve y { get; set; }
            public ParticleSystem.MinMaxCurve z { get; set; }
        }
    }
}
