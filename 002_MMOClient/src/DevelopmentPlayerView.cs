/*
 * Builds and drives the visuals for one player: a capsule body, a facing arrow, an axe, a health
 * billboard, and an arc telegraph that is created only when needed. Initialize must run first,
 * because it builds the materials, transforms and selection target that ApplySnapshot and
 * RenderFrame use. ApplySnapshot records each server snapshot. The local player takes predicted or
 * snapshot movement directly, while remote players queue snapshots into a buffer that is sampled
 * at render time. RenderFrame then places and tints the body and times the telegraph and axe
 * against the presentation ticks set by the SetRenderServerTick and SetAbilityPresentationTick
 * calls.
 */
using MMO.ClientCore;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using UnityEngine;

namespace MMO.Client;

[DisallowMultipleComponent]
public sealed class DevelopmentPlayerView : MonoBehaviour
{
    /// <summary>
    /// Cached property id that lets SetMaterialColor write _BaseColor when the shader has it and
    /// fall back to material.color otherwise.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Filled only for remote players: ApplySnapshot pushes into it and TrySampleRemoteTransform
    /// samples it each frame.
    /// </summary>
    private readonly RemoteSnapshotBuffer _remoteSnapshots = new();
    /// <summary>
    /// Fed activation ids and spatial modes by ApplySnapshot; UpdateTelegraphPresentation asks it
    /// whether the current activation should be anchored in the world.
    /// </summary>
    private CarriedTelegraphAnchorTracker _telegraphAnchorTracker;
    private Material _bodyMaterial;
    private Material _indicatorMaterial;
    private Material _healthMaterial;
    private Material _healthBackgroundMaterial;
    private Mesh _indicatorMesh;
    private Shader _telegraphShader;
    private Transform _axePivot;
    private Transform _healthBarRoot;
    private Transform _healthFill;
    private DevelopmentArcTelegraph _telegraph;
    private Vector3 _targetPosition;
    private float _targetYaw;
    private float _renderedYaw;
    private Color _baseBodyColor;
    /// <summary>
    /// Starts at 100 so that a first snapshot below full health triggers the damage flash; the
    /// health bar fill also treats 100 as full.
    /// </summary>
    private ushort _health = 100;
    private float _damageFlashUntil;
    /// <summary>
    /// Kept as double so presentation can sit between whole server ticks.
    /// </summary>
    private double _renderServerTick;
    private double _movementBasePresentationTick;
    /// <summary>
    /// Zero means unset; ability timing then falls back to the integral _serverTick from the latest
    /// snapshot.
    /// </summary>
    private double _abilityPresentationTick;
    private ulong _serverTick;
    private uint _abilityActivationId;
    private AbilityId _activeAbilityId;
    private ulong _abilityStartTick;
    private ushort _abilityYaw;
    private int _abilityOriginXMillimetres;
    private int _abilityOriginYMillimetres;
    private int _abilityOriginZMillimetres;
    /// <summary>
    /// Cached so that a telegraph created later by EnsureTelegraph still receives the latest
    /// collision context.
    /// </summary>
    private ulong _telegraphCollisionTick;
    private ushort _telegraphOpenDoorMask;
    private bool _hasRenderedTransform;
    private uint _renderedPortalTraversalSerial;
    private byte _localMovementBaseHandle;
    /// <summary>
    /// False until the first snapshot, so that the first serial seen is recorded rather than
    /// treated as a portal traversal.
    /// </summary>
    private bool _hasPortalTraversalSerial;
    private bool _localIsGrounded;
    private bool _isSlowed;

    public ulong ConnectionId { get; private set; }
    public bool IsLocal { get; private set; }
    public ushort Health => _health;
    public ulong LastSnapshotTick { get; private set; }
    public ulong LastObservedSnapshotFrameRevision { get; private set; }
    public DevelopmentUnitSelectionTarget SelectionTarget { get; private set; }
    internal bool HasHealthBar => _healthBarRoot != null;
    internal RemoteSampleMode LastSampleMode { get; private set; }
    internal bool HasMotionBearingState { get; private set; }
    internal bool CombatVisualsReady => _telegraph != null;
    internal DevelopmentArcTelegraph CombatTelegraph => _telegraph;

    /// <summary>
    /// Assignment order matters: BuildVisuals reads ConnectionId, IsLocal and _baseBodyColor, and
    /// it creates the SelectionTarget that ApplySnapshot needs.
    /// </summary>
    public void Initialize(ulong connectionId, bool isLocal)
    {
        ConnectionId = connectionId;
        IsLocal = isLocal;
        name = isLocal ? $"Player_{connectionId}_Local" : $"Player_{connectionId}_Remote";
        _baseBodyColor = isLocal ? new Color(0.08f, 0.72f, 1.0f) : new Color(1.0f, 0.34f, 0.08f);
        BuildVisuals();
    }

    /// <summary>
    /// For the local player, predictedMovement replaces the snapshot pose whenever
    /// usePredictedMovement is true. Health, ability and slow state always come from the snapshot.
    /// </summary>
    public void ApplySnapshot(in PlayerSnapshot snapshot, bool usePredictedMovement, in MovementState predictedMovement)
    {
        _serverTick = snapshot.ServerTick;
        LastSnapshotTick = snapshot.ServerTick;
        if (IsLocal)
        {
            // Millimetre integers become metres, so a position of 1500 mm lands at 1.5 units.
            _targetPosition = usePredictedMovement
                ? ToUnityPosition(predictedMovement.PositionXMillimetres, predictedMovement.PositionYMillimetres, predictedMovement.PositionZMillimetres)
                : ToUnityPosition(snapshot.PositionXMillimetres, snapshot.PositionYMillimetres, snapshot.PositionZMillimetres);
            ushort predictedYaw = usePredictedMovement ? predictedMovement.FacingYaw : snapshot.FacingYaw;
            _targetYaw = YawToDegrees(predictedYaw);
            // The movement base handle and grounded flag feed RenderFrame, which pins the body's
            // height to the top of that base.
            _localMovementBaseHandle = usePredictedMovement
                ? predictedMovement.MovementBaseHandle
                : MovementBaseState.GetHandle(snapshot.MovementFlags);
            _localIsGrounded = usePredictedMovement
                ? predictedMovement.IsGrounded
                : (snapshot.MovementFlags & MovementStateFlags.Grounded) != 0;
            uint traversalSerial = usePredictedMovement ? predictedMovement.PortalTraversalSerial : snapshot.PortalTraversalSerial;
            // Only the discrete serial replaces continuous smoothing. Movement Grounded/Falling
            // is the ordinary bounded path used for gravity and soft snap-down.
            if (_hasPortalTraversalSerial && traversalSerial != _renderedPortalTraversalSerial)
            {
                // A changed traversal serial snaps the transform and yaw straight to the target
                // instead of carrying over the previous pose.
                transform.position = _targetPosition;
                _renderedYaw = _targetYaw;
                transform.rotation = Quaternion.AngleAxis(_renderedYaw, Vector3.up);
            }
            _renderedPortalTraversalSerial = traversalSerial;
            _hasPortalTraversalSerial = true;
        }
        else
        {
            _remoteSnapshots.Push(in snapshot);
        }

        // Compared against the previous health before it is overwritten below, so the flash fires
        // only on a drop. Unscaled time keeps the 0.18 s flash independent of the time scale.
        if (snapshot.Health < _health)
        {
            _damageFlashUntil = Time.unscaledTime + 0.18f;
        }

        _health = snapshot.Health;
        SelectionTarget.ApplyPlayerHealth(snapshot.Health);
        // Health 50 gives fill 0.5 and width 0.6, so the x offset is -0.6 + 0.3 = -0.3. That keeps
        // the bar's left edge at -0.6. Health above 100 clamps to a full bar.
        float fill = Mathf.Clamp01(_health / 100.0f);
        _healthFill.localScale = new Vector3(fill * 1.2f, 0.08f, 0.08f);
        _healthFill.localPosition = new Vector3(-0.6f + _healthFill.localScale.x * 0.5f, 0.0f, -0.06f);

        _abilityStartTick = snapshot.AbilityStartTick;
        _abilityActivationId = snapshot.AbilityActivationId;
        _activeAbilityId = snapshot.AbilityId;
        _abilityYaw = snapshot.AbilityYaw;
        _abilityOriginXMillimetres = snapshot.AbilityOriginXMillimetres;
        _abilityOriginYMillimetres = snapshot.AbilityOriginYMillimetres;
        _abilityOriginZMillimetres = snapshot.AbilityOriginZMillimetres;
        // The tracker only sees axe swipes with a nonzero activation id; the same two conditions
        // gate the telegraph and axe animation.
        if (snapshot.AbilityId == AbilityId.AxeSwipe && snapshot.AbilityActivationId != 0)
        {
            _telegraphAnchorTracker.Observe(snapshot.AbilityActivationId, snapshot.AbilitySpatialMode);
        }
        // Any move speed multiplier below the runtime default counts as slowed, which RenderFrame
        // turns into a blue tint.
        _isSlowed = snapshot.MoveSpeedMultiplierPermille < RoughDeltaWorldSimulationRuntime.DefaultMoveSpeedMultiplierPermille;
        // True when any one velocity component is nonzero.
        HasMotionBearingState = snapshot.VelocityXMillimetresPerTick != 0 ||
                                snapshot.VelocityYMillimetresPerTick != 0 ||
                                snapshot.VelocityZMillimetresPerTick != 0;
    }

    /// <summary>
    /// A zero amount is ignored. Otherwise the body flashes and floating text spawns at the current
    /// rendered position.
    /// </summary>
    public void ShowDamage(ushort amount, bool isIncoming)
    {
        if (amount == 0)
        {
            return;
        }

        _damageFlashUntil = Time.unscaledTime + 0.18f;
        DevelopmentFloatingCombatText.Spawn(transform.position, amount, isIncoming);
    }

    public void MarkObservedSnapshotFrame(ulong frameRevision)
    {
        LastObservedSnapshotFrameRevision = frameRevision;
    }

    /// <summary>
    /// Single-tick overload: movement base sampling uses the same tick as ordinary interpolation.
    /// </summary>
    public void SetRenderServerTick(double renderServerTick)
    {
        _renderServerTick = renderServerTick;
        _movementBasePresentationTick = renderServerTick;
    }

    public void SetRenderServerTick(double renderServerTick, double movementBasePresentationTick)
    {
        _renderServerTick = renderServerTick;
        _movementBasePresentationTick = movementBasePresentationTick;
    }

    public void SetAbilityPresentationTick(double abilityPresentationTick)
    {
        _abilityPresentationTick = abilityPresentationTick;
    }

    /// <summary>
    /// The context is stored even when no telegraph exists yet, and forwarded immediately when one
    /// does.
    /// </summary>
    public void SetTelegraphAuthorityContext(ulong simulationTick, ushort openDoorMask)
    {
        _telegraphCollisionTick = simulationTick;
        _telegraphOpenDoorMask = openDoorMask;
        if (_telegraph != null)
        {
            _telegraph.SetAuthorityCollisionContext(simulationTick, openDoorMask);
        }
    }

    /// <summary>
    /// Creates the telegraph ahead of the first swipe instead of waiting for
    /// UpdateTelegraphPresentation to need it.
    /// </summary>
    internal void PrepareCombatVisuals()
    {
        EnsureTelegraph();
    }

    public void RenderFrame(in Quaternion healthBarWorldRotation)
    {
        // The local path never samples the buffer, so it reports LatestHold through
        // LastSampleMode.
        RemoteSampleMode sampleMode = RemoteSampleMode.LatestHold;
        if (IsLocal)
        {
            Vector3 bodyPosition = _targetPosition;
            // When the player is grounded on a nonzero movement base, the body height comes from
            // that base's top at the movement base presentation tick. A top of 2350 mm gives y =
            // 2.35.
            if (_localIsGrounded &&
                _localMovementBaseHandle != 0 &&
                CombatLabArena.TryGetMovementBaseTopMillimetres(
                    _localMovementBaseHandle, _movementBasePresentationTick, out double groundTopMillimetres))
            {
                bodyPosition.y = (float)(groundTopMillimetres / 1000d);
            }

            // Both branches place the body at the same pose; the flag records that a transform has
            // been rendered at least once.
            if (!_hasRenderedTransform)
            {
                transform.position = bodyPosition;
                _renderedYaw = _targetYaw;
                _hasRenderedTransform = true;
            }
            else
            {
                transform.position = bodyPosition;
                _renderedYaw = _targetYaw;
            }

            transform.rotation = Quaternion.AngleAxis(_renderedYaw, Vector3.up);
        }
        else if (TrySampleRemoteTransform(out InterpolatedPlayerTransform sampledTransform, out sampleMode))
        {
            transform.position = new Vector3(
                (float)(sampledTransform.PositionXMillimetres / 1000.0d),
                (float)(sampledTransform.PositionYMillimetres / 1000.0d),
                (float)(sampledTransform.PositionZMillimetres / 1000.0d));
            transform.rotation = Quaternion.Euler(0.0f, YawToDegrees(sampledTransform.FacingYaw), 0.0f);
            _hasRenderedTransform = true;
        }

        if (_healthBarRoot != null)
        {
            _healthBarRoot.rotation = healthBarWorldRotation;
        }

        // Priority order: the damage flash turns the body white, otherwise slowed blends 58%
        // toward light blue, otherwise the base colour is used.
        Color bodyColor = Time.unscaledTime < _damageFlashUntil
            ? Color.white
            : _isSlowed ? Color.Lerp(_baseBodyColor, new Color(0.2f, 0.72f, 1.0f), 0.58f) : _baseBodyColor;
        SetMaterialColor(_bodyMaterial, bodyColor);
        UpdateTelegraphPresentation();
        AnimateAxe();
        LastSampleMode = sampleMode;
    }

    /// <summary>
    /// Uses the two-tick sampling overload only when the buffer holds movement base snapshots, so
    /// base-relative poses can follow the base's own presentation tick.
    /// </summary>
    private bool TrySampleRemoteTransform(out InterpolatedPlayerTransform transform, out RemoteSampleMode sampleMode)
    {
        if (!_remoteSnapshots.HasMovementBaseSnapshots)
        {
            return _remoteSnapshots.TrySample(_renderServerTick, out transform, out sampleMode);
        }

        return _remoteSnapshots.TrySample(
            _renderServerTick,
            _movementBasePresentationTick,
            out transform,
            out sampleMode);
    }

    /// <summary>
    /// Allows up to 0.1 degrees of difference; returns false when no health bar was built.
    /// </summary>
    internal bool IsHealthBarAligned(in Quaternion expectedWorldRotation)
    {
        return _healthBarRoot != null && Quaternion.Angle(_healthBarRoot.rotation, expectedWorldRotation) < 0.1f;
    }

    /// <summary>
    /// A telegraph that is still a child is destroyed along with this GameObject, so only a
    /// reparented one is destroyed here. The materials and mesh were created with new and are
    /// destroyed explicitly.
    /// </summary>
    private void OnDestroy()
    {
        if (_telegraph != null && _telegraph.transform.parent != transform)
        {
            Destroy(_telegraph.gameObject);
        }

        DestroyOwned(_bodyMaterial);
        DestroyOwned(_indicatorMaterial);
        DestroyOwned(_healthMaterial);
        DestroyOwned(_healthBackgroundMaterial);
        DestroyOwned(_indicatorMesh);
    }

    private void BuildVisuals()
    {
        // Prefers the URP shaders and falls back to Standard; the unlit materials fall back to the
        // lit shader.
        Shader litShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        Shader unlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? litShader;
        _bodyMaterial = CreateMaterial(litShader, _baseBodyColor);
        _indicatorMaterial = CreateMaterial(unlitShader, new Color(1.0f, 0.82f, 0.08f));
        _healthMaterial = CreateMaterial(unlitShader, new Color(0.12f, 0.9f, 0.28f));

        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.name = "Body";
        body.transform.SetParent(transform, false);
        body.transform.localPosition = new Vector3(0.0f, 1.0f, 0.0f);
        float width = 0.9f;
        body.transform.localScale = new Vector3(width, 1.0f, width);
        body.GetComponent<Renderer>().sharedMaterial = _bodyMaterial;
        // Colliders are stripped from every visual primitive so that none of them takes part in
        // physics.
        Destroy(body.GetComponent<Collider>());

        BuildFacingIndicator();
        BuildAxe();
        BuildHealthBar(unlitShader);

        // Stored so that EnsureTelegraph can build a telegraph with the unlit shader later.
        _telegraphShader = unlitShader;
        SelectionTarget = gameObject.AddComponent<DevelopmentUnitSelectionTarget>();
        SelectionTarget.InitializePlayer(ConnectionId, IsLocal);
    }

    private void BuildFacingIndicator()
    {
        _indicatorMesh = new Mesh
        {
            name = "Facing Arrow"
        };
        // A flat triangle in local space whose tip sits 1.25 ahead on +Z, so it turns with the
        // player's yaw.
        _indicatorMesh.vertices = new[]
        {
            new Vector3(-0.28f, 0.0f, 0.15f),
            new Vector3(0.0f, 0.0f, 1.25f),
            new Vector3(0.28f, 0.0f, 0.15f)
        };
        _indicatorMesh.triangles = new[] { 0, 1, 2 };
        _indicatorMesh.RecalculateNormals();
        _indicatorMesh.RecalculateBounds();

        GameObject arrow = new("Facing_Indicator");
        arrow.transform.SetParent(transform, false);
        arrow.transform.localPosition = new Vector3(0.0f, 1.05f, 0.0f);
        arrow.AddComponent<MeshFilter>().sharedMesh = _indicatorMesh;
        arrow.AddComponent<MeshRenderer>().sharedMaterial = _indicatorMaterial;
    }

    private void BuildAxe()
    {
        // Handle and head are children of this pivot, so AnimateAxe swings the whole axe with one
        // Y rotation.
        GameObject pivot = new("Axe_Swipe_Pivot");
        pivot.transform.SetParent(transform, false);
        pivot.transform.localPosition = new Vector3(0.0f, 1.1f, 0.1f);
        _axePivot = pivot.transform;

        GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
        handle.name = "Axe_Handle";
        handle.transform.SetParent(_axePivot, false);
        handle.transform.localPosition = new Vector3(0.62f, 0.2f, 0.15f);
        handle.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, -25.0f);
        handle.transform.localScale = new Vector3(0.09f, 1.05f, 0.09f);
        handle.GetComponent<Renderer>().sharedMaterial = _indicatorMaterial;
        Destroy(handle.GetComponent<Collider>());

        GameObject head = GameObject.CreatePrimitive(PrimitiveType.Cube);
        head.name = "Axe_Head";
        head.transform.SetParent(_axePivot, false);
        head.transform.localPosition = new Vector3(0.83f, 0.68f, 0.15f);
        head.transform.localScale = new Vector3(0.48f, 0.22f, 0.14f);
        head.GetComponent<Renderer>().sharedMaterial = _indicatorMaterial;
        Destroy(head.GetComponent<Collider>());
    }

    private void BuildHealthBar(Shader shader)
    {
        _healthBackgroundMaterial = CreateMaterial(shader, new Color(0.08f, 0.08f, 0.1f));

        GameObject root = new("Health_Billboard");
        root.transform.SetParent(transform, false);
        // Placed at 2.55, above the capsule's top at 2.0 (height 2 centred at 1.0). RenderFrame
        // overwrites its rotation each frame.
        root.transform.localPosition = new Vector3(0.0f, 2.55f, 0.0f);
        _healthBarRoot = root.transform;

        GameObject background = GameObject.CreatePrimitive(PrimitiveType.Cube);
        background.name = "Health_Background";
        background.transform.SetParent(_healthBarRoot, false);
        background.transform.localScale = new Vector3(1.3f, 0.12f, 0.1f);
        background.GetComponent<Renderer>().sharedMaterial = _healthBackgroundMaterial;
        Destroy(background.GetComponent<Collider>());

        GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
        fill.name = "Health_Fill";
        fill.transform.SetParent(_healthBarRoot, false);
        fill.GetComponent<Renderer>().sharedMaterial = _healthMaterial;
        Destroy(fill.GetComponent<Collider>());
        _healthFill = fill.transform;
        // Starts at full width, centred; ApplySnapshot rescales and shifts it from the left edge.
        _healthFill.localScale = new Vector3(1.2f, 0.08f, 0.08f);
        _healthFill.localPosition = new Vector3(0.0f, 0.0f, -0.06f);
    }

    /// <summary>
    /// Elapsed time first runs through the telegraph window, where progress climbs from 0 to 1, and
    /// then through the impact window, where progress holds at 1 and opacity fades from 1 to 0. For
    /// example, elapsed 5 of 10 telegraph ticks gives progress 0.5.
    /// </summary>
    private void UpdateTelegraphPresentation()
    {
        double elapsed = (_abilityPresentationTick > 0.0d ? _abilityPresentationTick : _serverTick) - _abilityStartTick;
        bool active = _activeAbilityId == AbilityId.AxeSwipe && _abilityActivationId != 0 && elapsed >= 0.0d && elapsed < AxeSwipeDefinition.TelegraphTicks;
        double riseElapsed = elapsed - AxeSwipeDefinition.TelegraphTicks;
        bool rising = _activeAbilityId == AbilityId.AxeSwipe && _abilityActivationId != 0 && riseElapsed >= 0.0d && riseElapsed < AxeSwipeDefinition.ImpactPresentationTicks;
        bool reserveTelegraph = active || rising;
        // No telegraph is created while nothing needs showing. Once one exists, it keeps following
        // the player and receives an inactive state.
        if (!reserveTelegraph && _telegraph == null)
        {
            return;
        }

        EnsureTelegraph();
        float progress = active ? Mathf.Clamp01((float)(elapsed / AxeSwipeDefinition.TelegraphTicks)) : rising ? 1.0f : 0.0f;
        float opacity = rising ? 1.0f - Mathf.Clamp01((float)(riseElapsed / AxeSwipeDefinition.ImpactPresentationTicks)) : 0f;
        if (reserveTelegraph)
        {
            // Anchored activations sit at the authoritative origin and yaw. Carried ones use that
            // authoritative pose on remote players and follow the live transform on the local
            // player.
            if (_telegraphAnchorTracker.ShouldAnchor(_abilityActivationId))
            {
                _telegraph.AnchorInWorld(
                    ToUnityPosition(
                        _abilityOriginXMillimetres,
                        _abilityOriginYMillimetres,
                        _abilityOriginZMillimetres),
                    YawToDegrees(_abilityYaw));
            }
            else if (!IsLocal)
            {
                _telegraph.PresentCarriedAtAuthoritativePose(
                    ToUnityPosition(
                        _abilityOriginXMillimetres,
                        _abilityOriginYMillimetres,
                        _abilityOriginZMillimetres),
                    YawToDegrees(_abilityYaw));
            }
            else
            {
                _telegraph.Follow(transform);
            }
        }
        else
        {
            _telegraph.Follow(transform);
        }
        _telegraph.SetState(reserveTelegraph, progress, opacity);
    }

    /// <summary>
    /// Idempotent. The new telegraph is parented to the player and receives the cached shader and
    /// collision context at once.
    /// </summary>
    private void EnsureTelegraph()
    {
        if (_telegraph != null)
        {
            return;
        }

        GameObject telegraphObject = new();
        telegraphObject.transform.SetParent(transform, false);
        _telegraph = telegraphObject.AddComponent<DevelopmentArcTelegraph>();
        _telegraph.Initialize(_telegraphShader);
        _telegraph.SetAuthorityCollisionContext(_telegraphCollisionTick, _telegraphOpenDoorMask);
    }

    private void AnimateAxe()
    {
        if (_axePivot == null)
        {
            return;
        }

        // Rest angle. During the recovery window after the telegraph, the axe sweeps from -95 to
        // 95 degrees, passing 0 halfway through.
        float targetAngle = -55.0f;
        double swipeElapsed = (_abilityPresentationTick > 0.0d ? _abilityPresentationTick : _serverTick) - _abilityStartTick - AxeSwipeDefinition.TelegraphTicks;
        if (_abilityActivationId != 0 && _activeAbilityId == AbilityId.AxeSwipe && swipeElapsed >= 0.0d && swipeElapsed < AxeSwipeDefinition.RecoveryTicks)
        {
            float t = Mathf.Clamp01((float)(swipeElapsed / AxeSwipeDefinition.RecoveryTicks));
            targetAngle = Mathf.Lerp(-95.0f, 95.0f, t);
        }

        _axePivot.localRotation = Quaternion.Euler(0.0f, targetAngle, 0.0f);
    }

    private static Material CreateMaterial(Shader shader, Color color)
    {
        Material material = new(shader);
        SetMaterialColor(material, color);
        return material;
    }

    private static void SetMaterialColor(Material material, Color color)
    {
        if (material.HasProperty(BaseColorId))
        {
            material.SetColor(BaseColorId, color);
        }
        else
        {
            material.color = color;
        }
    }

    /// <summary>
    /// Converts millimetres to Unity metres: 1500, -250 and 0 become 1.5, -0.25 and 0.
    /// </summary>
    private static Vector3 ToUnityPosition(int x, int y, int z)
    {
        return new Vector3(x / 1000.0f, y / 1000.0f, z / 1000.0f);
    }

    /// <summary>
    /// Treats yaw as 65536 steps per turn, so 16384 maps to 90 degrees and 32768 to 180.
    /// </summary>
    private static float YawToDegrees(double yaw)
    {
        return (float)(yaw * 360.0 / 65536.0);
    }

    /// <summary>
    /// Skips objects that were never created or are already destroyed.
    /// </summary>
    private static void DestroyOwned(Object ownedObject)
    {
        if (ownedObject != null)
        {
            Destroy(ownedObject);
        }
    }
}
