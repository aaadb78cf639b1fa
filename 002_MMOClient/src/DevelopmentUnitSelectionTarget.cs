/*
 * Gives a unit's GameObject what the client needs to pick it as a target: an identity, a display
 * name, health, flags, a trigger collider for selection and two ground rings built only when first
 * needed. InitializePlayer or InitializeNpc must run first. Both call Initialize, which sets every
 * field and builds a capsule collider; for a door NPC, InitializeNpc then replaces that capsule
 * with a box sized from the arena door. Later updates come through ApplyPlayerHealth or
 * ApplyNpcSnapshot, and ApplyNpcSnapshot also switches the collider with the targetable flag.
 * SetSelectionState shows or hides the target and focus rings, and OnDestroy releases the two
 * materials the rings use.
 */
using System;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace MMO.Client
{
    [DisallowMultipleComponent]
    public sealed class DevelopmentUnitSelectionTarget : MonoBehaviour
    {
        /// <summary>
        /// Number of points on each ring; consecutive points are 2π/48 radians (7.5°) apart.
        /// </summary>
        private const int RingSegments = 48;
        /// <summary>
        /// Cached property ID for the URP base colour; CreateMaterial checks it before falling back
        /// to Material.color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Holds whichever collider is current: the capsule from BuildSelectionCollider or the door
        /// box that replaces it.
        /// </summary>
        private Collider _selectionCollider;
        private LineRenderer _targetRing;
        private LineRenderer _focusRing;
        private Material _targetMaterial;
        private Material _focusMaterial;

        public CombatEntityId CombatId { get; private set; }

        public string DisplayName { get; private set; }

        public ushort Health { get; private set; }

        public ushort MaximumHealth { get; private set; }

        public bool IsTargetable { get; private set; }

        public bool IsAttackable { get; private set; }

        public bool IsAlive => Health > 0;

        public NpcInteractionKind InteractionKind { get; private set; }

        /// <summary>
        /// Point 1.15 m above the unit's pivot.
        /// </summary>
        public Vector3 AimPoint => transform.position + Vector3.up * 1.15f;

        public bool IsSelectable => IsTargetable;

        public void InitializePlayer(ulong connectionId, bool isLocal)
        {
            // The local character is created neither targetable nor attackable, so its capsule
            // starts disabled; every player starts at 100 of 100 health.
            Initialize(
                new CombatEntityId(CombatEntityKind.Player, connectionId),
                isLocal ? "Eigener Charakter" : $"Spieler {connectionId}",
                100,
                !isLocal,
                !isLocal,
                NpcInteractionKind.None);
        }

        public void InitializeNpc(in NpcSnapshot snapshot)
        {
            Initialize(
                new CombatEntityId(CombatEntityKind.NonPlayerCharacter, snapshot.EntityId),
                GetNpcDisplayName(snapshot.Archetype, snapshot.EntityId),
                snapshot.MaximumHealth,
                (snapshot.Flags & NpcFlags.Targetable) != 0,
                (snapshot.Flags & NpcFlags.Attackable) != 0,
                snapshot.InteractionKind);
            // Initialize has already added a capsule by this point; only doors with a known arena
            // index replace it.
            if (snapshot.Archetype == NpcArchetype.Door &&
                CombatLabArena.TryGetDoorIndex(snapshot.EntityId, out int doorIndex))
            {
                // Remove the capsule fallback and select the door volume instead.
                Destroy(_selectionCollider);
                ArenaDoor door = CombatLabArena.GetDoor(doorIndex);
                BoxCollider gate = gameObject.AddComponent<BoxCollider>();
                gate.isTrigger = true;
                // Door dimensions are in millimetres and the box is placed so its base sits at the
                // pivot: a 2400 mm door gives a centre at 1.2 m and a height of 2.4 m.
                gate.center = new Vector3(0f, door.HeightMillimetres / 2000f, 0f);
                // Dividing a half-size by 500 gives the full width in metres, e.g. a 1500 mm
                // half-size gives a 3 m box side.
                gate.size = new Vector3(
                    door.HalfSizeXMillimetres / 500f,
                    door.HeightMillimetres / 1000f,
                    door.HalfSizeZMillimetres / 500f);
                _selectionCollider = gate;
            }
            // Replaces the full-health value set by Initialize with the snapshot's current health
            // and applies the targetable flag to whichever collider is now current.
            ApplyNpcSnapshot(snapshot);
        }

        public void ApplyPlayerHealth(ushort health)
        {
            // Only current health changes; MaximumHealth keeps the value set during
            // initialization.
            Health = health;
        }

        public void ApplyNpcSnapshot(in NpcSnapshot snapshot)
        {
            Health = snapshot.Health;
            MaximumHealth = snapshot.MaximumHealth;
            IsTargetable = (snapshot.Flags & NpcFlags.Targetable) != 0;
            IsAttackable = (snapshot.Flags & NpcFlags.Attackable) != 0;
            InteractionKind = snapshot.InteractionKind;
            if (_selectionCollider != null)
            {
                // Keeps the selection trigger active only while the unit is targetable.
                _selectionCollider.enabled = IsTargetable;
            }
        }

        public void SetSelectionState(bool isTarget, bool isFocus)
        {
            // Rings are created on the first selection only and both are built together, so a call
            // with both flags false never allocates them.
            if (isTarget || isFocus)
            {
                if (_targetRing == null || _focusRing == null)
                {
                    BuildRings();
                }
            }

            if (_targetRing != null)
            {
                _targetRing.enabled = isTarget;
            }

            if (_focusRing != null)
            {
                _focusRing.enabled = isFocus;
            }
        }

        public static string GetNpcDisplayName(NpcArchetype archetype, ulong entityId)
        {
            // Numbered names subtract a fixed offset per archetype, e.g. a training dummy with
            // entity ID 1103 becomes "Trainingspuppe 3".
            return archetype switch
            {
                NpcArchetype.Merchant => "Mara – Händlerin",
                NpcArchetype.Auctioneer => "Oskar – Auktionator",
                NpcArchetype.TrainingDummy => $"Trainingspuppe {entityId - 1100ul}",
                NpcArchetype.Wanderer => $"Kampfläufer {entityId - 1200ul}",
                NpcArchetype.Door => $"Testtür {entityId - 1300ul}",
                _ => $"NPC {entityId}"
            };
        }

        private void Initialize(CombatEntityId combatId, string displayName, ushort maximumHealth, bool isTargetable, bool isAttackable, NpcInteractionKind interactionKind)
        {
            CombatId = combatId;
            DisplayName = displayName;
            Health = maximumHealth;
            MaximumHealth = maximumHealth;
            IsTargetable = isTargetable;
            IsAttackable = isAttackable;
            InteractionKind = interactionKind;
            BuildSelectionCollider();
        }

        private void BuildSelectionCollider()
        {
            // Reuses a capsule already on the object instead of adding a second one.
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            if (capsule == null)
            {
                capsule = gameObject.AddComponent<CapsuleCollider>();
            }

            capsule.isTrigger = true;
            // With direction 1 (the Y axis), centre 1 m and height 2.2 m, the capsule reaches from
            // 0.1 m below the pivot to 2.1 m above it.
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.radius = .58f;
            capsule.height = 2.2f;
            capsule.direction = 1;
            capsule.enabled = IsTargetable;
            _selectionCollider = capsule;
        }

        private void BuildRings()
        {
            // Tries the URP unlit shader first, then two built-in shaders, since Shader.Find
            // returns null when a shader is absent.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            _targetMaterial = CreateMaterial(shader, new Color(1f, .78f, .08f, 1f));
            _focusMaterial = CreateMaterial(shader, new Color(.12f, .95f, .28f, 1f));
            // The focus ring has a larger radius and a thinner line than the target ring, so both
            // stay visible when shown together.
            _targetRing = CreateRing("Target_Ring", .78f, .055f, _targetMaterial);
            _focusRing = CreateRing("Focus_Ring", .94f, .035f, _focusMaterial);
        }

        private LineRenderer CreateRing(string objectName, float radius, float width, Material material)
        {
            GameObject ringObject = new GameObject(objectName);
            ringObject.transform.SetParent(transform, false);
            // Lifted slightly above the pivot; positions are local, so the ring moves with the
            // unit.
            ringObject.transform.localPosition = new Vector3(0f, .035f, 0f);
            LineRenderer line = ringObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = RingSegments;
            line.startWidth = width;
            line.endWidth = width;
            line.sharedMaterial = material;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            for (int i = 0; i < RingSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / RingSegments;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            // Starts hidden; SetSelectionState decides visibility.
            line.enabled = false;
            return line;
        }

        private void OnDestroy()
        {
            // Materials made with new Material are not released along with the GameObject, unlike
            // the ring child objects, so they are destroyed here.
            DestroyOwned(_targetMaterial);
            DestroyOwned(_focusMaterial);
        }

        private static Material CreateMaterial(Shader shader, Color color)
        {
            Material material = new Material(shader);
            // URP shaders expose _BaseColor; other shaders fall back to the main colour property.
            if (material.HasProperty(BaseColorId))
            {
                material.SetColor(BaseColorId, color);
            }
            else
            {
                material.color = color;
            }

            return material;
        }

        private static void DestroyOwned(UnityEngine.Object ownedObject)
        {
            if (ownedObject != null)
            {
                Destroy(ownedObject);
            }
        }
    }
}
