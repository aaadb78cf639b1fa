/*
 * Builds and applies remote kinematic samples against authenticated player and NPC snapshots. The
 * create methods check that the current snapshot belongs to the same entity as a baseline and is
 * not older than it. They then turn it into a sample, normalize it through
 * RemoteKinematicBatchCodec.TryNormalizeSample so the sender holds the values a receiver will
 * decode, and report whether those values differ from the baseline. The apply methods build a
 * projected snapshot that takes kinematics, movement or NPC flags and the portal serial from the
 * sample and everything else from the baseline. TryProjectPlayerSemanticState goes the other way,
 * laying health and ability fields from the current snapshot over the baseline's kinematics.
 */
namespace MMO.Shared.Protocol;

using MMO.Shared.Simulation;

/// <summary>Creates the public simulation state that a quantized remote sample is authorized to represent.</summary>
public static class RemoteKinematicProjection
{
    public const uint PlayerKinematicStateMask = 4195326u;

    /// <summary>
    /// Bits of SnapshotDeltaCodec.GetPlayerChangeMask that PlayerSemanticStateMatches requires to
    /// be unchanged between current and baseline.
    /// </summary>
    public const uint PlayerSemanticStateMask = 171951104u;

    public const uint PlayerRemoteStateMask = 176146430u;

    public const ushort NpcKinematicStateMask = 4223;

    public static bool TryCreatePlayer(
        in PlayerSnapshot current,
        in PlayerSnapshot baseline,
        ushort compactHandle,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample sample,
        out PlayerSnapshot projected)
    {
        // A sample cannot carry the fields under PlayerSemanticStateMask, so any change there
        // makes a kinematic-only projection unrepresentable.
        if (current.ConnectionId == 0 ||
            current.ConnectionId != baseline.ConnectionId ||
            current.ServerTick < baseline.ServerTick ||
            !PlayerSemanticStateMatches(current, baseline))
        {
            sample = default;
            projected = default;
            return false;
        }

        return TryCreatePlayerKinematics(
            current,
            baseline,
            compactHandle,
            originXMillimetres,
            originYMillimetres,
            originZMillimetres,
            out sample,
            out projected);
    }

    /// <summary>
    /// Projects the current player's quantized kinematics onto the baseline, retaining all
    /// non-kinematic state of the baseline.
    /// </summary>
    public static bool TryCreatePlayerKinematics(
        in PlayerSnapshot current,
        in PlayerSnapshot projectionBaseline,
        ushort compactHandle,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample sample,
        out PlayerSnapshot projected)
    {
        PlayerSnapshot baseline = projectionBaseline;
        projected = default;
        // The changed result is not needed here; a projection is built either way.
        if (!TryCreatePlayerKinematicChange(
                current,
                baseline,
                compactHandle,
                originXMillimetres,
                originYMillimetres,
                originZMillimetres,
                out sample,
                out bool changed))
        {
            return false;
        }

        // TryApplyPlayer re-runs its own identity, tick and canonical checks on the normalized
        // sample.
        return TryApplyPlayer(sample, current.ServerTick, baseline, out projected);
    }

    public static bool TryCreatePlayerKinematicChange(
        in PlayerSnapshot current,
        in PlayerSnapshot projectionBaseline,
        ushort compactHandle,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample sample,
        out bool changed)
    {
        sample = default;
        changed = false;
        if (!CanProjectPlayer(current, projectionBaseline))
        {
            return false;
        }

        RemoteKinematicSample rawSample = RemoteKinematicSample.FromPlayer(current, compactHandle);
        // The projection uses the normalized values, so sender-side state matches what receivers
        // reconstruct from the wire.
        if (!RemoteKinematicBatchCodec.TryNormalizeSample(
                rawSample,
                RemoteKinematicKind.Player,
                originXMillimetres,
                originYMillimetres,
                originZMillimetres,
                out sample))
        {
            return false;
        }

        return TryClassifyPlayerKinematics(projectionBaseline, sample, out changed);
    }

    /// <summary>
    /// Classifies one already-normalized authenticated row without redundantly re-running the codec proof.
    /// The caller must have normalized the sample against the same coordinate origin.
    /// </summary>
    public static bool TryClassifyPreNormalizedPlayerKinematics(
        in PlayerSnapshot current,
        in PlayerSnapshot projectionBaseline,
        in RemoteKinematicSample sample,
        out bool changed)
    {
        changed = false;
        // The caller's normalization is trusted, so only identity and the token are checked: the
        // token must equal the low 16 bits of the current portal serial.
        if (!CanProjectPlayer(current, projectionBaseline) ||
            sample.EntityId != current.ConnectionId ||
            sample.DiscontinuityToken != (ushort)current.PortalTraversalSerial)
        {
            return false;
        }

        return TryClassifyPlayerKinematics(projectionBaseline, sample, out changed);
    }

    private static bool TryClassifyPlayerKinematics(
        in PlayerSnapshot projectionBaseline,
        in RemoteKinematicSample sample,
        out bool changed)
    {
        // The 16-bit token is widened back to a full serial by adding its wrapped distance from
        // the baseline. For example, baseline 65535 and token 1 give a delta of 2 and a serial of
        // 65537.
        uint portalSerialDelta = (ushort)(sample.DiscontinuityToken - (ushort)projectionBaseline.PortalTraversalSerial);
        uint projectedSerial = projectionBaseline.PortalTraversalSerial + portalSerialDelta;
        // A portal traversal counts as a change even when the kinematic fields match.
        changed = sample.PositionXMillimetres != projectionBaseline.PositionXMillimetres ||
                  sample.PositionYMillimetres != projectionBaseline.PositionYMillimetres ||
                  sample.PositionZMillimetres != projectionBaseline.PositionZMillimetres ||
                  sample.VelocityXMillimetresPerTick != projectionBaseline.VelocityXMillimetresPerTick ||
                  sample.VelocityYMillimetresPerTick != projectionBaseline.VelocityYMillimetresPerTick ||
                  sample.VelocityZMillimetresPerTick != projectionBaseline.VelocityZMillimetresPerTick ||
                  sample.FacingYaw != projectionBaseline.FacingYaw ||
                  sample.AimPitch != projectionBaseline.AimPitch ||
                  sample.MovementFlags != projectionBaseline.MovementFlags ||
                  projectedSerial != projectionBaseline.PortalTraversalSerial;
        return true;
    }

    private static bool CanProjectPlayer(in PlayerSnapshot current, in PlayerSnapshot projectionBaseline)
    {
        return current.ConnectionId != 0 &&
               current.ConnectionId == projectionBaseline.ConnectionId &&
               current.ServerTick >= projectionBaseline.ServerTick &&
               current.PortalTraversalSerial - projectionBaseline.PortalTraversalSerial <= ushort.MaxValue;
    }

    public static bool TryProjectPlayerSemanticState(
        in PlayerSnapshot current,
        in PlayerSnapshot baseline,
        out PlayerSnapshot projected)
    {
        PlayerSnapshot authoritative = baseline;
        projected = default;
        if (current.ConnectionId == 0 ||
            current.ConnectionId != authoritative.ConnectionId ||
            current.ServerTick < authoritative.ServerTick)
        {
            return false;
        }

        // Tick, health, ability fields, move-speed multiplier and ability spatial mode come from
        // current; kinematics, portal and dash bookkeeping, and processed-command ids stay as in
        // the baseline.
        projected = new PlayerSnapshot(
            current.ServerTick,
            authoritative.ConnectionId,
            authoritative.LastProcessedInput,
            authoritative.PositionXMillimetres,
            authoritative.PositionYMillimetres,
            authoritative.PositionZMillimetres,
            authoritative.VelocityXMillimetresPerTick,
            authoritative.VelocityYMillimetresPerTick,
            authoritative.VelocityZMillimetresPerTick,
            authoritative.FacingYaw,
            authoritative.AimPitch,
            authoritative.MovementFlags,
            current.Health,
            authoritative.DashCooldownTicks,
            authoritative.DashTicksRemaining,
            authoritative.InvulnerabilityTicksRemaining,
            current.AbilityActivationId,
            current.AbilityStartTick,
            current.AbilityYaw,
            current.AbilityPhase,
            current.AbilityResult,
            current.AbilityOriginXMillimetres,
            current.AbilityOriginYMillimetres,
            current.AbilityOriginZMillimetres,
            authoritative.PortalTraversalSerial,
            authoritative.PortalCooldownTicks,
            authoritative.LastPortalYawDelta,
            current.AbilityId,
            authoritative.LastProcessedAbilityCommandId,
            current.MoveSpeedMultiplierPermille,
            authoritative.SlowTicksRemaining,
            authoritative.LastProcessedInteractionRequestId,
            current.AbilitySpatialMode,
            authoritative.DashDirectionXMillionths,
            authoritative.DashDirectionZMillionths);
        return true;
    }

    /// <summary>Applies a decoded sample to an authenticated player baseline without using it as authority.</summary>
    public static bool TryApplyPlayer(
        in RemoteKinematicSample sample,
        ulong serverTick,
        in PlayerSnapshot baseline,
        out PlayerSnapshot projected)
    {
        projected = default;
        if (sample.EntityId == 0 ||
            sample.EntityId != baseline.ConnectionId ||
            serverTick < baseline.ServerTick ||
            !IsCanonicalDecodedSample(sample, RemoteKinematicKind.Player))
        {
            return false;
        }

        // This uses the same widening of the 16-bit token as the classification step.
        uint portalSerialDelta = (ushort)(sample.DiscontinuityToken - (ushort)baseline.PortalTraversalSerial);
        uint projectedSerial = baseline.PortalTraversalSerial + portalSerialDelta;
        // Only position, velocity, yaw, pitch, movement flags and the portal serial come from the
        // sample; everything else keeps the baseline value.
        projected = new PlayerSnapshot(
            serverTick,
            baseline.ConnectionId,
            baseline.LastProcessedInput,
            sample.PositionXMillimetres,
            sample.PositionYMillimetres,
            sample.PositionZMillimetres,
            sample.VelocityXMillimetresPerTick,
            sample.VelocityYMillimetresPerTick,
            sample.VelocityZMillimetresPerTick,
            sample.FacingYaw,
            sample.AimPitch,
            sample.MovementFlags,
            baseline.Health,
            baseline.DashCooldownTicks,
            baseline.DashTicksRemaining,
            baseline.InvulnerabilityTicksRemaining,
            baseline.AbilityActivationId,
            baseline.AbilityStartTick,
            baseline.AbilityYaw,
            baseline.AbilityPhase,
            baseline.AbilityResult,
            baseline.AbilityOriginXMillimetres,
            baseline.AbilityOriginYMillimetres,
            baseline.AbilityOriginZMillimetres,
            projectedSerial,
            baseline.PortalCooldownTicks,
            baseline.LastPortalYawDelta,
            baseline.AbilityId,
            baseline.LastProcessedAbilityCommandId,
            baseline.MoveSpeedMultiplierPermille,
            baseline.SlowTicksRemaining,
            baseline.LastProcessedInteractionRequestId,
            baseline.AbilitySpatialMode,
            baseline.DashDirectionXMillionths,
            baseline.DashDirectionZMillionths);
        return true;
    }

    public static bool TryCreateNpc(
        in NpcSnapshot current,
        in NpcSnapshot baseline,
        ushort compactHandle,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample sample,
        out NpcSnapshot projected)
    {
        NpcSnapshot projectionBaseline = baseline;
        projected = default;
        if (!TryCreateNpcKinematicChange(
                current,
                projectionBaseline,
                compactHandle,
                originXMillimetres,
                originYMillimetres,
                originZMillimetres,
                out sample,
                out bool changed))
        {
            return false;
        }

        return TryApplyNpc(sample, current.ServerTick, projectionBaseline, out projected);
    }

    public static bool TryCreateNpcKinematicChange(
        in NpcSnapshot current,
        in NpcSnapshot baseline,
        ushort compactHandle,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample sample,
        out bool changed)
    {
        sample = default;
        changed = false;
        // The sample carries no health, archetype or interaction data, so those fields must
        // already match the baseline for the projection to be exact.
        if (current.EntityId == 0 ||
            current.EntityId != baseline.EntityId ||
            current.ServerTick < baseline.ServerTick ||
            !NpcOmittedStateMatches(current, baseline))
        {
            return false;
        }

        RemoteKinematicSample rawSample = RemoteKinematicSample.FromNpc(current, compactHandle);
        if (!RemoteKinematicBatchCodec.TryNormalizeSample(
                rawSample,
                RemoteKinematicKind.NonPlayerCharacter,
                originXMillimetres,
                originYMillimetres,
                originZMillimetres,
                out sample))
        {
            return false;
        }

        // Compares the normalized values against the baseline, so movement smaller than the
        // quantization steps counts as unchanged.
        changed = sample.PositionXMillimetres != baseline.PositionXMillimetres ||
                  sample.PositionYMillimetres != baseline.PositionYMillimetres ||
                  sample.PositionZMillimetres != baseline.PositionZMillimetres ||
                  sample.VelocityXMillimetresPerTick != baseline.VelocityXMillimetresPerTick ||
                  sample.VelocityYMillimetresPerTick != baseline.VelocityYMillimetresPerTick ||
                  sample.VelocityZMillimetresPerTick != baseline.VelocityZMillimetresPerTick ||
                  sample.FacingYaw != baseline.FacingYaw ||
                  sample.NpcFlags != baseline.Flags;
        return true;
    }

    /// <summary>Applies a compact record to the public fields retained by authenticated replication.</summary>
    public static bool TryApplyNpc(
        in RemoteKinematicSample sample,
        ulong serverTick,
        in NpcSnapshot baseline,
        out NpcSnapshot projected)
    {
        projected = default;
        if (sample.EntityId == 0 ||
            sample.EntityId != baseline.EntityId ||
            serverTick < baseline.ServerTick ||
            !IsCanonicalDecodedSample(sample, RemoteKinematicKind.NonPlayerCharacter))
        {
            return false;
        }

        // Only position, velocity, yaw and NPC flags come from the sample; health, speed and
        // identity fields stay as in the baseline.
        projected = new NpcSnapshot(
            serverTick,
            baseline.EntityId,
            sample.PositionXMillimetres,
            sample.PositionYMillimetres,
            sample.PositionZMillimetres,
            sample.VelocityXMillimetresPerTick,
            sample.VelocityYMillimetresPerTick,
            sample.VelocityZMillimetresPerTick,
            sample.FacingYaw,
            baseline.Health,
            baseline.MaximumHealth,
            baseline.MoveSpeedMultiplierPermille,
            baseline.Archetype,
            baseline.InteractionKind,
            sample.NpcFlags);
        return true;
    }

    public static bool PlayerSemanticStateMatches(in PlayerSnapshot current, in PlayerSnapshot baseline)
    {
        return (SnapshotDeltaCodec.GetPlayerChangeMask(current, baseline) & PlayerSemanticStateMask) == 0;
    }

    /// <summary>
    /// These fields are absent from NPC records and are kept from the baseline on apply.
    /// </summary>
    private static bool NpcOmittedStateMatches(in NpcSnapshot current, in NpcSnapshot baseline)
    {
        return current.Health == baseline.Health &&
               current.MaximumHealth == baseline.MaximumHealth &&
               current.MoveSpeedMultiplierPermille == baseline.MoveSpeedMultiplierPermille &&
               current.Archetype == baseline.Archetype &&
               current.InteractionKind == baseline.InteractionKind;
    }

    /// <summary>Rejects decoded values that bypass the same integer quantization enforced at the wire boundary.</summary>
    private static bool IsCanonicalDecodedSample(in RemoteKinematicSample sample, RemoteKinematicKind kind)
    {
        // Using the sample's own position as origin makes each axis quantize to zero and return
        // unchanged. What this call tests is metadata, the velocity range and, for players, that
        // yaw already sits on the 32-unit grid.
        return RemoteKinematicBatchCodec.TryNormalizeSample(
                   sample,
                   kind,
                   sample.PositionXMillimetres,
                   sample.PositionYMillimetres,
                   sample.PositionZMillimetres,
                   out RemoteKinematicSample normalized) &&
               normalized.FacingYaw == sample.FacingYaw;
    }
}
