/*
 * Renders one pooled area effect as a ring outline plus falling ice particles, with the size taken
 * from a snapshot radius in millimetres. Initialize builds the visuals on first use only,
 * activates the object, restarts emission and then applies the snapshot. ApplySnapshot moves the
 * effect onto the ground and records the server and end ticks. Update compares the end tick with
 * the tick given to SetPresentationTick and turns emission off once the effect is over.
 * PrepareForPool and ReturnToPool stop the particles, zero the id and ticks, and deactivate the
 * object so it can be reused, and OnDestroy frees the two materials each instance creates.
 */
using System;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.Rendering;

namespace MMO.Client
{
    /// <summary>
    /// A short-lived renderer selected from the inert area-effect lane.  It owns only
    /// effect-local visuals and never creates replayable or authoritative effect state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevelopmentFrozenRainView : MonoBehaviour
    {
        /// <summary>
        /// Property ids are cached once for the type. The colour ids are written only where a
        /// shader has them, and the blend ids are handled the same way, so one path serves every
        /// fallback shader.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
        private static readonly int BlendId = Shader.PropertyToID("_Blend");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int SrcBlendAlphaId = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int DstBlendAlphaId = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        /// <summary>
        /// Ring point count. With loop on, 64 points make 64 segments, each 360/64 = 5.625 degrees
        /// apart.
        /// </summary>
        private const int CircleSegments = 64;
        private Material _circleMaterial;
        private Material _particleMaterial;
        private ParticleSystem _particles;
        private ParticleSystemRenderer _particleRenderer;
        private LineRenderer _circleRenderer;
        /// <summary>
        /// _endTick comes from the last snapshot and _presentationTick from SetPresentationTick.
        /// Update compares the two.
        /// </summary>
        private ulong _endTick;
        private double _presentationTick;
        public uint EffectId { get; private set; }
        public ulong LastSnapshotTick { get; private set; }
        public ulong LastObservedSnapshotFrameRevision { get; private set; }

        /// <summary>
        /// Because particleCount must be above zero, this reads false after ReturnToPool clears the
        /// particles and stays false until a particle spawns again.
        /// </summary>
        public bool IsRenderable =>
            // Scene-name checks prove routing, not visibility.  These conditions prove the
            // object, a supported shader, one visible circle ring, particle emission, and
            // one visible particle renderer bound to a material.
            gameObject.activeInHierarchy &&
            _circleMaterial != null && _circleMaterial.shader != null && _circleMaterial.shader.isSupported
            && _circleRenderer != null && _circleRenderer.enabled
            && _particleMaterial != null && _particleMaterial.shader != null && _particleMaterial.shader.isSupported
            && _particleMaterial.renderQueue >= (int)RenderQueue.Transparent
            && _particles != null && _particles.isPlaying && _particles.particleCount > 0
            && _particleRenderer != null && _particleRenderer.enabled;
        /// <summary>
        /// Returns an empty string when there is no particle material or it has no shader.
        /// </summary>
        public string ParticleShaderName =>
            _particleMaterial == null || _particleMaterial.shader == null
                ? string.Empty
                : _particleMaterial.shader.name;

        /// <summary>
        /// The snapshot is passed by readonly reference and forwarded the same way to
        /// ApplySnapshot.
        /// </summary>
        public void Initialize(in AreaEffectSnapshot snapshot)
        {
            EffectId = snapshot.EffectId;
            gameObject.name = $"FrozenRain_{EffectId}";
            // Visuals are built once per instance from the first radius, for example 2500 mm
            // becomes 2.5 m. A reused instance keeps the radius it was built with, because nothing
            // here rebuilds the ring or the spawn circle.
            if (_particles == null)
                BuildVisuals(snapshot.RadiusMillimetres / 1000f);
            // The object is activated before Play so the particle system starts on an active
            // object. Emission is enabled again because Update may have switched it off for the
            // previous effect.
            gameObject.SetActive(true);
            var emission = _particles.emission;
            emission.enabled = true;
            _particles.Play(true);
            // Applied last so the position and end tick belong to this snapshot.
            ApplySnapshot(in snapshot);
        }

        /// <summary>
        /// Pre-builds the visuals with the given radius, then parks the instance inactive and
        /// reset.
        /// </summary>
        internal void PrepareForPool(float radius)
        {
            if (_particles == null) BuildVisuals(radius);
            ReturnToPool();
        }

        internal void ReturnToPool()
        {
            // StopEmittingAndClear removes the live particles at once, so no ice stays at the old
            // spot when the instance is reused.
            if (_particles != null) _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Zeroing the id and ticks stops stale values from carrying over into the next
            // Initialize.
            EffectId = 0; LastSnapshotTick = 0; LastObservedSnapshotFrameRevision = 0;
            _endTick = 0; _presentationTick = 0;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Converts millimetres to metres and lifts the effect 0.04 m, so a centre Y of 1200 mm
        /// becomes 1.24 m. AlignToGround may then replace that height and tilt the effect. The
        /// radius and emission are left as they are.
        /// </summary>
        public void ApplySnapshot(in AreaEffectSnapshot snapshot)
        {
            LastSnapshotTick = snapshot.ServerTick;
            _endTick = snapshot.EndTick;
            transform.position = new Vector3(
                snapshot.CentreXMillimetres / 1000f,
                snapshot.CentreYMillimetres / 1000f + 0.04f,
                snapshot.CentreZMillimetres / 1000f);
            AlignToGround();
        }

        /// <summary>
        /// The presentation tick is a double, so a fractional tick can be compared with the
        /// whole-number end tick.
        /// </summary>
        public void SetPresentationTick(double presentationTick) => _presentationTick = presentationTick;

        private void Update()
        {
            // Emission stops only once the presentation tick is strictly past the end tick. With
            // an end tick of 500, a tick of 500.0 still emits and 500.1 stops it. Particles
            // already falling live out their 0.85 to 1.15 s lifetime, and only Initialize turns
            // emission back on.
            if (_presentationTick <= _endTick || _particles == null) return;
            var emission = _particles.emission;
            emission.enabled = false;
        }

        /// <summary>Marks one received snapshot frame as rendered.</summary>
        public void MarkObservedSnapshotFrame(ulong frameRevision) =>
            LastObservedSnapshotFrameRevision = frameRevision;
        /// <summary>
        /// Only the two materials are destroyed here. The child objects holding the ring and the
        /// particles are destroyed along with this GameObject.
        /// </summary>
        private void OnDestroy()
        {
            DestroyOwned(_circleMaterial);
            DestroyOwned(_particleMaterial);
        }

        private void BuildVisuals(float radius)
        {
            // The first shader found wins. The same shader is the last fallback for the particle
            // material.
            var visualShader = Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Standard");
            _circleMaterial = new Material(visualShader);
            SetMaterialColor(_circleMaterial, new Color(0.18f, 0.76f, 1.0f, 0.92f));

            // The ring is a child object drawn in local space, so it follows this transform's
            // position and the tilt from ground alignment.
            var circle = new GameObject("Frozen_Area_Outline");
            circle.transform.SetParent(transform, false);
            var line = circle.AddComponent<LineRenderer>();
            _circleRenderer = line;
            line.sharedMaterial = _circleMaterial;
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = CircleSegments;
            line.startWidth = 0.1f;
            line.endWidth = 0.1f;
            line.numCornerVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // The points lie on the local XZ plane. Point 0 is (0, 0, radius), and point 16 (angle
            // pi/2) is (radius, 0, 0).
            for (int i = 0; i < CircleSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / CircleSegments;
                line.SetPosition(i, new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius));
            }

            var particleObject = new GameObject("Falling_Ice_Spheres");
            particleObject.transform.SetParent(transform, false);
            // Particles spawn 4.6 m above the effect centre.
            particleObject.transform.localPosition = Vector3.up * 4.6f;
            _particles = particleObject.AddComponent<ParticleSystem>();
            // Stopped and cleared straight after creation because the main module's duration can
            // only be set while the system is not playing.
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _particles.main;
            main.loop = true;
            main.duration = 3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.15f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.20f, 0.36f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.72f, 0.94f, 1.0f, 0.95f), Color.white);
            main.gravityModifier = 0.85f;
            // World simulation leaves released particles where they spawned when the effect is
            // moved by a later snapshot.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 95 particles per second and at most 1.15 s of life, about 109 particles are alive
            // at once, well under the 400 cap.
            main.maxParticles = 400;

            var emission = _particles.emission;
            emission.rateOverTime = 95f;

            // The spawn circle is the entire Frozen Rain area.
            var shape = _particles.shape;
            // radiusThickness 1 spreads spawns across the whole disc, not just its edge. The 90
            // degree X rotation lays the circle flat to match the ring on XZ.
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 1.0f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var velocity = _particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(-5.2f, -4.2f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            // The ParticleSystemRenderer is added along with the ParticleSystem, so it is fetched
            // here rather than added.
            _particleRenderer = particleObject.GetComponent<ParticleSystemRenderer>();
            // A shader in Resources is tried first, then named shaders, and finally the ring's
            // shader.
            var particleShader = Resources.Load<Shader>("FrozenRainParticle")
                ?? Shader.Find("MMO/Frozen Rain Particle")
                ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? visualShader;
            _particleMaterial = new Material(particleShader);
            // Transparency is configured before the colour. Both write to the same new material.
            ConfigureTransparentParticleMaterial(_particleMaterial);
            SetMaterialColor(_particleMaterial, new Color(0.65f, 0.92f, 1.0f, 0.95f));
            _particleRenderer.sharedMaterial = _particleMaterial;
            // Active spell effects are not shadow casters.
            _particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            _particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _particleRenderer.receiveShadows = false;

            _particles.Play(true);
        }

        /// <summary>
        /// The shader named here only needs the tag and the queue. Any other shader gets surface,
        /// blend and depth-write settings where it exposes them, while the keywords and pass
        /// switches are applied in every case.
        /// </summary>
        private static void ConfigureTransparentParticleMaterial(Material material)
        {
            material.SetOverrideTag("RenderType", "Transparent");
            if (material.shader.name == "MMO/Frozen Rain Particle")
            {
                material.renderQueue = (int)RenderQueue.Transparent;
                return;
            }

            SetFloatIfPresent(material, SurfaceId, 1);
            SetFloatIfPresent(material, BlendId, 0);
            SetFloatIfPresent(material, SrcBlendId, (float)BlendMode.SrcAlpha);
            SetFloatIfPresent(material, DstBlendId, (float)BlendMode.OneMinusSrcAlpha);
            SetFloatIfPresent(material, SrcBlendAlphaId, (float)BlendMode.One);
            SetFloatIfPresent(material, DstBlendAlphaId, (float)BlendMode.OneMinusSrcAlpha);
            SetFloatIfPresent(material, ZWriteId, 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHAMODULATE_ON");
            material.SetShaderPassEnabled("ShadowCaster", false);
            material.SetShaderPassEnabled("DepthOnly", false);
            // The Transparent queue is what IsRenderable checks for.
            material.renderQueue = (int)RenderQueue.Transparent;
        }

        private static void SetFloatIfPresent(Material material, int propertyId, float value)
        {
            if (material.HasProperty(propertyId)) material.SetFloat(propertyId, value);
        }

        /// <summary>
        /// Casts 3 m down from 1.5 m above the effect, so ground between 1.5 m above and 1.5 m
        /// below the position is found. Hits whose normal Y is 0.35 or less (steeper than about
        /// 69.5 degrees) and missed casts leave the position and the previous rotation as they are.
        /// </summary>
        private void AlignToGround()
        {
            const float rayDistance = 3.0f;
            const float embedHeight = 0.035f;
            var origin = transform.position + Vector3.up * 1.5f;
            if (Physics.Raycast(
                    origin,
                    Vector3.down,
                    out RaycastHit hit,
                    rayDistance,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.35f)
            {
                // A hit replaces the 0.04 m lift with a 0.035 m offset along the surface normal
                // and tilts the effect to match the slope.
                transform.SetPositionAndRotation(
                    hit.point + hit.normal * embedHeight,
                    Quaternion.FromToRotation(Vector3.up, hit.normal));
            }
        }

        /// <summary>
        /// Writes both the _BaseColor and _Color properties where present, so render-pipeline and
        /// built-in shaders both pick up the colour.
        /// </summary>
        private static void SetMaterialColor(Material material, Color color)
        {
            if (material.HasProperty(BaseColorId)) material.SetColor(BaseColorId, color);
            if (material.HasProperty(ColorId)) material.SetColor(ColorId, color);
        }

        private static void DestroyOwned(UnityEngine.Object ownedObject)
        {
            if (ownedObject != null) UnityEngine.Object.Destroy(ownedObject);
        }
    }
}
