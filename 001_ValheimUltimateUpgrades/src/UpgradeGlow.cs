/*
 * Suppresses the glow of effects attached to items and to characters' gear. After
 * ParticleIntensityScaler.SetQuality or ApplyIntensity, Apply marks scalers found under an
 * ItemDrop or Humanoid. When the feature is active, it switches off their lights and shrinks their
 * particle systems into small, short-lived particles in local space. Because Apply runs after
 * every refresh, these settings are reapplied each time the scaler updates.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class UpgradeGlow
    {
        private sealed class Mark { }
        /// <summary>
        /// Marks are never removed, so a scaler stays treated as equipment even if it later leaves
        /// its item or character.
        /// </summary>
        private static readonly ConditionalWeakTable<ParticleIntensityScaler, Mark> Equipment = new ConditionalWeakTable<ParticleIntensityScaler, Mark>();
        internal static float DimIntensity(float value) => Mathf.Clamp(value, 0f, 0.08f);
        internal static float DimRange(float value) => Mathf.Clamp(value, 0f, 1.25f);

        [HarmonyPatch(typeof(ParticleIntensityScaler), "SetQuality")]
        private static class Quality
        {
            [HarmonyPostfix]
            private static void Postfix(ParticleIntensityScaler __instance) => Apply(__instance);
        }

        [HarmonyPatch(typeof(ParticleIntensityScaler), "ApplyIntensity")]
        private static class Refresh
        {
            [HarmonyPostfix]
            private static void Postfix(ParticleIntensityScaler __instance) => Apply(__instance);
        }

        internal static void Apply(ParticleIntensityScaler scaler)
        {
            // Effects that sit on an item or on a character's equipment are marked on first sight.
            if (scaler && (scaler.GetComponentInParent<ItemDrop>() || scaler.GetComponentInParent<Humanoid>())) Equipment.GetValue(scaler, _ => new Mark());
            // Marking happens even while inactive, so turning the feature on later still finds
            // every scaler seen so far.
            if (!StationLimits.Active || !scaler || !Equipment.TryGetValue(scaler, out Mark ignored)) return;
            // Includes inactive children; intensity, range and bounce are zeroed and shadows
            // turned off.
            foreach (Light light in scaler.GetComponentsInChildren<Light>(true))
            {
                light.intensity = 0f;
                light.range = 0f;
                light.bounceIntensity = 0f;
                light.shadows = LightShadows.None;
            }
            foreach (ParticleSystem system in scaler.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Unity particle modules are handles, so setting properties on these local copies
                // changes the system itself.
                var lights = system.lights;
                lights.enabled = false;
                lights.intensityMultiplier = 0f;
                lights.rangeMultiplier = 0f;
                var main = system.main;
                // Local space keeps particles with the item as it moves. Zero speed, no gravity
                // and a 0.3 second life keep them near the emitter.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startSpeed = 0f;
                main.startLifetime = .3f;
                main.startSize3D = false;
                main.startSize = .045f;
                main.gravityModifier = 0f;
                main.maxParticles = 32;
                var velocity = system.velocityOverLifetime; velocity.enabled = false;
                var force = system.forceOverLifetime; force.enabled = false;
                var noise = system.noise; noise.enabled = false;
                var external = system.externalForces; external.enabled = false;
                var trails = system.trails; trails.enabled = false;
                var size = system.sizeOverLifetime; size.enabled = false;
                var speed = system.sizeBySpeed; speed.enabled = false;
                var children = system.subEmitters; children.enabled = false;
                var shape = system.shape;
                // Mesh-based shapes keep their mesh size; every other shape is shrunk to a small
                // emitter.
                if (shape.shapeType != ParticleSystemShapeType.Mesh
                    && shape.shapeType != ParticleSystemShapeType.MeshRenderer
                    && shape.shapeType != ParticleSystemShapeType.SkinnedMeshRenderer)
                {
                    shape.radius = .03f;
                    shape.scale = new Vector3(.06f, .06f, .06f);
                }
            }
        }
    }
}
