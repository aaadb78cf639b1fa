/*
 * Turns server NPC snapshots into a primitive-built visual that moves, recolours and animates each
 * frame. Initialize picks the colours, builds the child objects and then applies the first
 * snapshot. After that the owner calls ApplySnapshot for each new snapshot and SetRenderServerTick
 * before each RenderFrame. ApplySnapshot buffers transforms and caches health, slow and door
 * state. RenderFrame samples the buffer at the stored tick, then eases the door panel, turns the
 * health bar and picks the body colour. OnDestroy releases the runtime-created materials.
 */
using System;
using UnityEngine;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using MMO.ClientCore;

namespace MMO.Client
{
    /// <summary>
    /// Renders a server NPC snapshot as placeholder primitives.
    ///
    /// Owns visuals only. Authority lives on the server.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevelopmentNpcView : MonoBehaviour
    {
        /// <summary>
        /// Cached property ID for the base-colour property used by URP shaders; SetMaterialColor
        /// falls back to Material.color when a shader lacks it.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Holds received snapshots so RenderFrame can sample a transform at a fractional server
        /// tick instead of snapping to the latest one.
        /// </summary>
        private readonly NpcSnapshotBuffer _snapshotBuffer = new NpcSnapshotBuffer();

        private Material _bodyMaterial;
        private Material _detailMaterial;
        private Material _healthMaterial;
        private Material _healthBackgroundMaterial;
        private Transform _healthBarRoot;
        private Transform _healthFill;
        private Transform _doorPanel;
        private BoxCollider _doorSolidCollider;
        private Color _baseColor;
        private ushort _health;
        private ushort _maximumHealth;
        /// <summary>
        /// Deadline in Time.unscaledTime; while the clock is below it, RenderFrame paints the body
        /// white.
        /// </summary>
        private float _damageFlashUntil;
        /// <summary>
        /// Set by SetRenderServerTick and read by RenderFrame as the sample time, so it must be set
        /// before each render.
        /// </summary>
        private double _renderServerTick;
        private bool _isSlowed;
        private bool _isDoor;
        private bool _isDoorOpen;
        /// <summary>
        /// The open and closed positions are set only for doors that resolve to an arena door
        /// index; RenderFrame eases _doorPanel between them.
        /// </summary>
        private Vector3 _doorClosedLocalPosition;
        private Vector3 _doorOpenLocalPosition;

        public ulong EntityId { get; private set; }
        public ulong LastSnapshotTick { get; private set; }
        public ulong LastObservedSnapshotFrameRevision { get; private set; }
        public DevelopmentUnitSelectionTarget SelectionTarget { get; private set; }
        internal bool HasHealthBar => _healthBarRoot != null;
        internal RemoteSampleMode LastSampleMode { get; private set; }
        internal bool HasMotionBearingState { get; private set; }

        /// <summary>
        /// Order matters here. _baseColor must exist before BuildVisuals creates the body material.
        /// BuildVisuals must run before ApplySnapshot, which uses SelectionTarget, the door
        /// collider and the health fill that BuildVisuals creates.
        /// </summary>
        public void Initialize(in NpcSnapshot snapshot)
        {
            EntityId = snapshot.EntityId;
            name = $"NPC_{snapshot.EntityId}_{snapshot.Archetype}";
            _baseColor = GetBodyColor(snapshot.Archetype);
            BuildVisuals(in snapshot);
            ApplySnapshot(in snapshot);
        }

        public void ApplySnapshot(in NpcSnapshot snapshot)
        {
            LastSnapshotTick = snapshot.ServerTick;
            _snapshotBuffer.Push(in snapshot);
            // Flashes only when health drops from the previous snapshot. On the first snapshot
            // _health is still 0, and an unsigned value can't be lower, so spawning never flashes.
            if (snapshot.Health < _health) _damageFlashUntil = Time.unscaledTime + 0.18f;
            _health = snapshot.Health;
            _maximumHealth = snapshot.MaximumHealth;
            // Any multiplier below the runtime default counts as slowed; RenderFrame then tints
            // the body light blue.
            _isSlowed = snapshot.MoveSpeedMultiplierPermille < RoughDeltaWorldSimulationRuntime.DefaultMoveSpeedMultiplierPermille;
            HasMotionBearingState = snapshot.VelocityXMillimetresPerTick != 0
                || snapshot.VelocityYMillimetresPerTick != 0
                || snapshot.VelocityZMillimetresPerTick != 0;
            _isDoorOpen = (snapshot.Flags & NpcFlags.DoorOpen) != 0;
            // The door's box collider blocks movement only while the server reports the door
            // closed.
            if (_doorSolidCollider != null) _doorSolidCollider.enabled = !_isDoorOpen;
            SelectionTarget.ApplyNpcSnapshot(in snapshot);
            UpdateHealthBar();
        }

        public void MarkObservedSnapshotFrame(ulong frameRevision)
        {
            LastObservedSnapshotFrameRevision = frameRevision;
        }

        public void SetRenderServerTick(double renderServerTick) => _renderServerTick = renderServerTick;

        /// <summary>
        /// An amount of zero does nothing, with no flash and no floating text. Otherwise the body
        /// flashes for 0.18 seconds of unscaled time, the same as a health drop in ApplySnapshot.
        /// </summary>
        public void ShowDamage(ushort amount, bool isIncoming)
        {
            if (amount == 0) return;
            _damageFlashUntil = Time.unscaledTime + 0.18f;
            DevelopmentFloatingCombatText.Spawn(
                transform.position,
                amount,
                isIncoming);
        }

        public void RenderFrame(in Quaternion healthBarWorldRotation)
        {
            var sampleMode = default(RemoteSampleMode);
            // The local is named transform, which hides the component property, so the writes
            // below go through this.transform. If sampling fails, the object keeps its last pose,
            // but LastSampleMode still records the default mode.
            if (_snapshotBuffer.TrySample(_renderServerTick, out var transform, out
                    sampleMode))
            {
                // Snapshot positions are integer millimetres; dividing by 1000 gives Unity metres,
                // so 2500 becomes 2.5.
                this.transform.position = new Vector3(
                    (float)(transform.PositionXMillimetres / 1000.0),
                    (float)(transform.PositionYMillimetres / 1000.0),
                    (float)(transform.PositionZMillimetres / 1000.0));
                // Quaternion.Euler takes degrees, so the factor scales FacingYaw to degrees; for
                // example, 16384 gives 90 degrees of yaw.
                this.transform.rotation = Quaternion.Euler(
                    0.0f,
                    (float)(transform.FacingYaw * 0.0054931640625),
                    0.0f);
            }

            if (_doorPanel != null)
            {
                var target = _isDoorOpen ? _doorOpenLocalPosition : _doorClosedLocalPosition;
                // The lerp factor 1 - exp(-12·dt) makes the easing depend on time rather than
                // frame rate. At 60 fps dt is about 0.0167 and the factor is about 0.18, so the
                // panel covers roughly 18 percent of the remaining gap each frame.
                _doorPanel.localPosition = Vector3.Lerp(_doorPanel.localPosition, target, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            }
            if (_healthBarRoot != null)
            {
                _healthBarRoot.rotation = healthBarWorldRotation;
            }
            // The tints are checked in priority order: the damage flash beats the dead darkening
            // (65 percent toward black), which beats the slowed blue tint.
            var color = Time.unscaledTime < _damageFlashUntil
                ? Color.white
                : _health == 0 ? Color.Lerp(_baseColor, Color.black, 0.65f)
                : _isSlowed ? Color.Lerp(_baseColor, new Color(0.2f, 0.72f, 1f), 0.58f)
                : _baseColor;
            SetMaterialColor(_bodyMaterial, color);
            LastSampleMode = sampleMode;
        }

        /// <summary>
        /// Returns false for NPCs without a health bar, such as doors; otherwise true when the bar
        /// is within 0.1 degrees of the expected rotation.
        /// </summary>
        internal bool IsHealthBarAligned(in Quaternion expectedWorldRotation)
            => _healthBarRoot != null
                && Quaternion.Angle(_healthBarRoot.rotation, expectedWorldRotation) < 0.1f;

        private void BuildVisuals(in NpcSnapshot snapshot)
        {
            // Falls back to the built-in Standard shader when URP Lit is missing. Unlit materials
            // fall back to whichever lit shader was found.
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var unlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? shader;
            _bodyMaterial = CreateMaterial(shader, _baseColor);
            _detailMaterial = CreateMaterial(shader, GetDetailColor(snapshot.Archetype));
            _healthMaterial = CreateMaterial(unlitShader, new Color(0.12f, 0.9f, 0.28f));
            _healthBackgroundMaterial = CreateMaterial(unlitShader, new Color(0.08f, 0.08f, 0.1f));

            _isDoor = snapshot.Archetype == NpcArchetype.Door;
            // Doors are cubes, HostileTarget is a cylinder, and every other archetype is a
            // capsule.
            var body = GameObject.CreatePrimitive(_isDoor ? PrimitiveType.Cube : snapshot.Archetype == NpcArchetype.HostileTarget ? PrimitiveType.Cylinder : PrimitiveType.Capsule);
            body.name = "Body";
            body.transform.SetParent(transform, false);
            if (_isDoor && CombatLabArena.TryGetDoorIndex(snapshot.EntityId, out var doorIndex))
            {
                var door = CombatLabArena.GetDoor(doorIndex);
                var doorHeight = door.HeightMillimetres / 1000f;
                _doorClosedLocalPosition = new Vector3(0f, doorHeight * 0.5f, 0f);
                // For a door of height h, the closed cube spans 0..h. The open centre at 1.5h +
                // 0.2 lifts it to span h + 0.2 .. 2h + 0.2, fully above its closed span. For h = 3
                // the centre moves from 1.5 to 4.7.
                _doorOpenLocalPosition = new Vector3(0f, doorHeight * 1.5f + 0.2f, 0f);
                body.transform.localPosition = _doorClosedLocalPosition;
                // Dividing a half-size in millimetres by 500 gives the full size in metres: a 1000
                // mm half-size becomes a scale of 2.
                body.transform.localScale = new Vector3(door.HalfSizeXMillimetres / 500f, doorHeight,
                    door.HalfSizeZMillimetres / 500f);
                _doorPanel = body.transform;
                // The cube primitive's own BoxCollider is kept as the door's solid blocker, and
                // ApplySnapshot toggles it.
                _doorSolidCollider = body.GetComponent<BoxCollider>();
            }
            else
            {
                body.transform.localPosition = Vector3.up;
                var radiusScale = 0.9f;
                body.transform.localScale = new Vector3(radiusScale, 1f, radiusScale);
            }
            body.GetComponent<Renderer>().sharedMaterial = _bodyMaterial;
            // CreatePrimitive adds a collider; non-door bodies drop theirs so only doors block
            // movement.
            if (!_isDoor) Destroy(body.GetComponent<Collider>());

            if (_isDoor)
                BuildDoorHandle();
            else
            {
                BuildArchetypeDetail(snapshot.Archetype);
                BuildHealthBar();
            }
            SelectionTarget = gameObject.AddComponent<DevelopmentUnitSelectionTarget>();
            SelectionTarget.InitializeNpc(in snapshot);
        }

        private void BuildDoorHandle()
        {
            var handle = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            handle.name = "Door_Handle";
            handle.transform.SetParent(_doorPanel, false);
            // The handle is parented to the panel, so it rises and falls with the door.
            handle.transform.localPosition = new Vector3(0f, 0f, -0.58f);
            handle.transform.localScale = new Vector3(0.14f, 0.14f, 0.14f);
            handle.GetComponent<Renderer>().sharedMaterial = _detailMaterial;
            Destroy(handle.GetComponent<Collider>());
        }

        private void BuildArchetypeDetail(NpcArchetype archetype)
        {
            // HostileTarget gets a flat bar-shaped cube; every other archetype gets a sphere
            // marker.
            var detail = GameObject.CreatePrimitive(
                archetype == NpcArchetype.HostileTarget
                    ? PrimitiveType.Cube
                        : PrimitiveType.Sphere);
            detail.name = "Archetype_Indicator";
            detail.transform.SetParent(transform, false);
            detail.GetComponent<Renderer>().sharedMaterial = _detailMaterial;
            Destroy(detail.GetComponent<Collider>());
            switch (archetype)
            {
                case NpcArchetype.NeutralPillar:
                    detail.transform.localPosition = new Vector3(0f, 2.15f, 0f);
                    detail.transform.localScale = new Vector3(0.65f, 0.22f, 0.65f);
                    break;
                case NpcArchetype.AggressiveCube:
                    detail.transform.localPosition = new Vector3(0f, 2.10f, 0f);
                    detail.transform.localScale = new Vector3(0.50f, 0.50f, 0.50f);
                    break;
                case NpcArchetype.HostileTarget:
                    detail.transform.localPosition = new Vector3(0f, 1.45f, 0f);
                    detail.transform.localScale = new Vector3(1.5f, 0.18f, 0.18f);
                    break;
                // Unlisted archetypes get a small sphere set slightly forward on z.
                default:
                    detail.transform.localPosition = new Vector3(0f, 1.8f, 0.25f);
                    detail.transform.localScale = new Vector3(0.35f, 0.35f, 0.35f);
                    break;
            }
        }

        private void BuildHealthBar()
        {
            // The empty root is the part RenderFrame rotates, so the background and fill face the
            // camera together.
            var root = new GameObject("Health_Billboard");
            root.transform.SetParent(transform, false);
            root.transform.localPosition = new Vector3(0f, 2.55f, 0f);
            _healthBarRoot = root.transform;
            var background = GameObject.CreatePrimitive(PrimitiveType.Cube);
            background.name = "Health_Background";
            background.transform.SetParent(_healthBarRoot, false);
            background.transform.localScale = new Vector3(1.3f, 0.12f, 0.1f);
            background.GetComponent<Renderer>().sharedMaterial = _healthBackgroundMaterial;
            Destroy(background.GetComponent<Collider>());
            var fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fill.name = "Health_Fill";
            fill.transform.SetParent(_healthBarRoot, false);
            fill.GetComponent<Renderer>().sharedMaterial = _healthMaterial;
            Destroy(fill.GetComponent<Collider>());
            _healthFill = fill.transform;
        }

        private void UpdateHealthBar()
        {
            if (_healthFill == null) return;
            // A maximum of zero gives an empty bar instead of a division by zero; Clamp01 caps
            // health above the maximum at full.
            var ratio = _maximumHealth == 0 ? 0f : Mathf.Clamp01(_health / (float)_maximumHealth);
            _healthFill.localScale = new Vector3(ratio * 1.2f, 0.08f, 0.08f);
            // The fill is anchored to the left edge at -0.6 and grows rightward up to 1.2 wide. At
            // half health the width is 0.6 and the centre is -0.3, spanning -0.6..0. The z offset
            // of -0.06 pushes it past the background's -z face at -0.05.
            _healthFill.localPosition = new Vector3(-0.6f + _healthFill.localScale.x * 0.5f, 0f, -0.06f);
        }

        /// <summary>
        /// Materials made with new Material are not destroyed with the GameObject, so they are
        /// released here; the primitive children go with their parent.
        /// </summary>
        private void OnDestroy()
        {
            DestroyOwned(_bodyMaterial);
            DestroyOwned(_detailMaterial);
            DestroyOwned(_healthMaterial);
            DestroyOwned(_healthBackgroundMaterial);
        }

        /// <summary>
        /// Unlisted archetypes get a red body; doors are blue.
        /// </summary>
        private static Color GetBodyColor(NpcArchetype archetype) =>
            archetype switch
            {
                NpcArchetype.NeutralPillar => new Color(0.12f, 0.72f, 0.30f),
                NpcArchetype.AggressiveCube => new Color(0.58f, 0.24f, 0.90f),
                NpcArchetype.HostileTarget => new Color(0.55f, 0.30f, 0.12f),
                NpcArchetype.Door => new Color(0.18f, 0.42f, 0.64f),
                _ => new Color(0.85f, 0.16f, 0.12f),
            };

        private static Color GetDetailColor(NpcArchetype archetype) =>
            archetype switch
            {
                NpcArchetype.NeutralPillar => new Color(1.00f, 0.82f, 0.08f),
                NpcArchetype.AggressiveCube => new Color(0.22f, 0.90f, 1.00f),
                NpcArchetype.HostileTarget => new Color(0.82f, 0.72f, 0.48f),
                NpcArchetype.Door => new Color(1.00f, 0.70f, 0.12f),
                _ => new Color(0.1f, 0.1f, 0.12f),
            };

        private static Material CreateMaterial(Shader shader, Color color)
        {
            var material = new Material(shader);
            SetMaterialColor(material, color);
            return material;
        }

        private static void SetMaterialColor(Material material, Color color)
        {
            // URP shaders expose the base-colour property; the Standard shader uses Material.color
            // instead.
            if (material.HasProperty(BaseColorId))
                material.SetColor(BaseColorId, color);
            else
                material.color = color;
        }

        private static void DestroyOwned(UnityEngine.Object ownedObject)
        {
            if (ownedObject != null) Destroy(ownedObject);
        }
    }
}
