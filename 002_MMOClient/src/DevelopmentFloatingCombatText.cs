/*
 * Keeps a pool of up to 64 world-space TextMesh labels that show an amount rising above a unit and
 * fading out. A singleton component is created on first use and owns the pool. PrepareOne can
 * build entries ahead of time, one per call. Spawn takes a free entry; if none is free it builds a
 * new one, and once all 64 exist it reuses the entry with the lowest spawn sequence. Update ages,
 * lifts, turns, scales and fades each active entry, then deactivates it at the end of its
 * lifetime, which returns it to the pool.
 */
using System;
using UnityEngine;

namespace MMO.Client
{
    [DisallowMultipleComponent]
    public sealed class DevelopmentFloatingCombatText : MonoBehaviour
    {
        public const int MaximumVisibleEntries = 64;
        private const float LifetimeSeconds = 1.15f;
        private const float RiseMetresPerSecond = 1.25f;

        /// <summary>
        /// Set by EnsureInstance and cleared in OnDestroy, so the next call after destruction
        /// builds a fresh pool.
        /// </summary>
        private static DevelopmentFloatingCombatText _instance;
        private readonly Entry[] _entries = new Entry[MaximumVisibleEntries];
        /// <summary>
        /// Slots below this count hold created entries and the rest are null, so every loop over
        /// live entries stops here.
        /// </summary>
        private int _createdEntries;
        /// <summary>
        /// Pre-incremented before each use, so the first spawn gets sequence 1; a lower value
        /// always means an earlier spawn.
        /// </summary>
        private ulong _nextSequence;

        public static int ActiveEntries => _instance == null ? 0 : _instance.CountActiveEntries();
        public static bool IsFullyPrepared => _instance != null && _instance._createdEntries >= MaximumVisibleEntries;
        /// <summary>
        /// Counts spawns that had to take over a still-visible label because all 64 were in use; it
        /// is static, so it keeps counting across pool instances.
        /// </summary>
        public static ulong RecycledEntries { get; private set; }

        /// <summary>
        /// Builds at most one entry per call and returns true once the pool is full; further calls
        /// only return true.
        /// </summary>
        public static bool PrepareOne()
        {
            DevelopmentFloatingCombatText instance = EnsureInstance();
            if (instance._createdEntries < MaximumVisibleEntries)
            {
                int index = instance._createdEntries;
                instance._entries[index] = instance.CreateEntry(index);
                instance._createdEntries++;
            }

            return instance._createdEntries >= MaximumVisibleEntries;
        }

        public static void Spawn(Vector3 unitGroundPosition, int amount, bool isIncoming)
        {
            EnsureInstance().SpawnInternal(unitGroundPosition, amount, isIncoming);
        }

        private static DevelopmentFloatingCombatText EnsureInstance()
        {
            if (_instance != null)
            {
                return _instance;
            }

            GameObject owner = new GameObject("FloatingCombatTextPool");
            _instance = owner.AddComponent<DevelopmentFloatingCombatText>();
            return _instance;
        }

        private void SpawnInternal(Vector3 unitGroundPosition, int amount, bool isIncoming)
        {
            Entry entry = AcquireEntry();
            ulong sequence = ++_nextSequence;
            entry.Sequence = sequence;
            entry.Age = 0f;
            entry.BaseColor = isIncoming
                ? new Color(1f, 0.25f, 0.20f, 1f)
                : new Color(1f, 0.82f, 0.16f, 1f);
            entry.Text.text = FormatAmount(amount);
            entry.Text.color = entry.BaseColor;

            // Deterministic, small horizontal jitter that does not consume UnityEngine.Random.
            uint hashedSequence = unchecked((uint)(sequence * 2654435761UL));
            float xJitter = ((hashedSequence & 0xFFFF) / 65535f - 0.5f) * 0.36f;
            float zJitter = (((hashedSequence >> 16) & 0xFFFF) / 65535f - 0.5f) * 0.16f;
            entry.Transform.SetPositionAndRotation(
                unitGroundPosition + new Vector3(xJitter, 2.25f, zJitter),
                Quaternion.identity);
            entry.Transform.localScale = Vector3.one;
            entry.GameObject.SetActive(true);
        }

        /// <summary>
        /// Prefers an inactive created entry, then a newly built one, and last the oldest visible
        /// one.
        /// </summary>
        private Entry AcquireEntry()
        {
            for (int index = 0; index < _createdEntries; index++)
            {
                if (!_entries[index].GameObject.activeSelf)
                {
                    return _entries[index];
                }
            }

            if (_createdEntries < _entries.Length)
            {
                PrepareOne();
                // PrepareOne has just raised _createdEntries through the singleton, so the new
                // entry sits at the last created index.
                return _entries[_createdEntries - 1];
            }

            // Reached only when all 64 entries exist and are active; sequences are unique, so the
            // lowest one is the earliest spawn.
            int oldestIndex = 0;
            ulong oldestSequence = _entries[0].Sequence;
            for (int index = 1; index < _entries.Length; index++)
            {
                if (_entries[index].Sequence < oldestSequence)
                {
                    oldestIndex = index;
                    oldestSequence = _entries[index].Sequence;
                }
            }

            RecycledEntries++;
            return _entries[oldestIndex];
        }

        private Entry CreateEntry(int index)
        {
            GameObject owner = new GameObject(string.Format("DamageText_{0:00}", index));
            owner.transform.SetParent(transform, false);

            TextMesh mesh = owner.AddComponent<TextMesh>();
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.fontSize = 72;
            mesh.characterSize = 0.065f;

            MeshRenderer renderer = owner.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = 100;

            // New entries start inactive, so AcquireEntry treats them as free.
            owner.SetActive(false);
            return new Entry(owner, owner.transform, mesh);
        }

        private void Update()
        {
            // Unscaled time keeps labels moving and expiring even when Time.timeScale is zero or
            // slowed.
            float deltaTime = Time.unscaledDeltaTime;
            Camera cam = Camera.main;
            Vector3 cameraPosition = cam == null ? Vector3.zero : cam.transform.position;
            for (int index = 0; index < _createdEntries; index++)
            {
                Entry entry = _entries[index];
                if (!entry.GameObject.activeSelf)
                {
                    continue;
                }

                entry.Age += deltaTime;
                entry.Transform.position += Vector3.up * (RiseMetresPerSecond * deltaTime);

                if (cam != null)
                {
                    Vector3 cameraForward = entry.Transform.position - cameraPosition;
                    // Skips the rotation when the label sits on the camera position, where the
                    // direction would be near zero.
                    if (cameraForward.sqrMagnitude > 0.0001f)
                    {
                        entry.Transform.rotation = Quaternion.LookRotation(cameraForward);
                    }
                }

                float normalizedAge = Mathf.Clamp01(entry.Age / LifetimeSeconds);
                // The scale rises and falls on a sine curve: 1.0 at spawn, 1.28 at half the
                // lifetime (about 0.575 s) and 1.0 again at the end.
                float popScale = 1.0f + 0.28f * Mathf.Sin(normalizedAge * Mathf.PI);
                entry.Transform.localScale = Vector3.one * popScale;

                Color color = entry.BaseColor;
                // Alpha stays at 1 until 55% of the lifetime (about 0.63 s), then eases to 0; at a
                // normalized age of 0.775 it is 0.5.
                color.a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, normalizedAge));
                entry.Text.color = color;

                if (entry.Age >= LifetimeSeconds)
                {
                    // Deactivating the label hands it back to AcquireEntry.
                    entry.GameObject.SetActive(false);
                }
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static field, so destroying a second copy
            // leaves the live pool in place.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private int CountActiveEntries()
        {
            int activeEntries = 0;
            for (int index = 0; index < _createdEntries; index++)
            {
                if (_entries[index].GameObject.activeSelf)
                {
                    activeEntries++;
                }
            }

            return activeEntries;
        }

        private static string FormatAmount(int amount)
        {
            switch (amount)
            {
                case 1: return "1";
                case 5: return "5";
                default: return amount.ToString();
            }
        }

        /// <summary>
        /// Holds one label's cached object, transform and text together with its changing animation
        /// state.
        /// </summary>
        private sealed class Entry
        {
            public Entry(GameObject gameObject, Transform transform, TextMesh text)
            {
                GameObject = gameObject;
                Transform = transform;
                Text = text;
            }

            public GameObject GameObject { get; }
            public Transform Transform { get; }
            public TextMesh Text { get; }
            public Color BaseColor { get; set; }
            public float Age { get; set; }
            public ulong Sequence { get; set; }
        }
    }
}
