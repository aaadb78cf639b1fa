/*
 * Advances one character's deterministic movement by one 50 ms tick, using integer millimetre
 * state and a per-tick input. Step runs a fixed sequence: carry by the movement base, turn facing,
 * count timers down, then ladder handling (which can end the tick). Next come either dash or
 * walking, then portal or teleporter transition, vertical motion with jumping, gravity and
 * landing, then recovery from invalid positions, and finally recording a safe position. Every
 * world query goes through CombatLabArena with the same tick and door mask. Directions are
 * computed in floating point and rounded back to integers before they are stored.
 * MovementState.Flags derives the packed wire flags from this state.
 */
using System;

namespace MMO.Shared.Simulation;

/// <summary>
/// A fixed-point movement intent. Yaw uses the protocol's canonical Ushort Y-axis angle,
/// while pitch is reserved for aiming/presentation and never changes horizontal travel.
/// </summary>
public readonly struct MovementInput
{
    public MovementInput(short moveX, short moveZ, ushort facingYaw, short aimPitch, MovementButtons buttons)
    {
        MoveX = moveX;
        MoveZ = moveZ;
        FacingYaw = facingYaw;
        AimPitch = aimPitch;
        Buttons = buttons;
    }

    /// <summary>
    /// Strafe axis, scaled against MovementIntent.MaximumAxis and clamped to ±1 by the simulator.
    /// </summary>
    public short MoveX { get; }

    /// <summary>
    /// Forward/back axis; it also drives ladder climbing and mounting.
    /// </summary>
    public short MoveZ { get; }

    /// <summary>
    /// Target yaw only; the simulator turns toward it by at most 3277 units per tick.
    /// </summary>
    public ushort FacingYaw { get; }

    public short AimPitch { get; }

    public MovementButtons Buttons { get; }
}

/// <summary>
/// Authoritative movement state stored as integer millimetres and millimetres per 50 ms tick.
/// Shared owns every mutation so client prediction replays the same rules using a different presenter.
/// </summary>
public struct MovementState
{
    public int PositionXMillimetres;
    public int PositionYMillimetres;
    public int PositionZMillimetres;

    public int VelocityXMillimetresPerTick;
    public int VelocityYMillimetresPerTick;
    public int VelocityZMillimetresPerTick;

    /// <summary>
    /// Unit dash direction in world space, stored in millionths; a 45° diagonal is about 707107 on
    /// each axis.
    /// </summary>
    public int DashDirectionXMillionths;
    public int DashDirectionZMillionths;

    public ushort FacingYaw;
    public short AimPitch;

    /// <summary>
    /// Counts down once per dash tick; Flags reports Dashing while this is nonzero.
    /// </summary>
    public ushort DashTicksRemaining;
    public ushort InvulnerabilityTicksRemaining;
    public ushort DashCooldownTicksRemaining;

    /// <summary>
    /// When true, CarryByMovementBase and the support search keep the character on the ground under
    /// it.
    /// </summary>
    public bool IsGrounded;
    public bool IsClimbing;
    /// <summary>
    /// Last grounded, non-overlapping position on static ground; RecoverInvalidPosition restores it
    /// if it is still valid.
    /// </summary>
    public int SafePositionXMillimetres;
    public int SafePositionYMillimetres;
    public int SafePositionZMillimetres;
    public bool HasSafePosition;
    /// <summary>
    /// Incremented on each portal or teleport, so observers can detect a transition between two
    /// snapshots.
    /// </summary>
    public uint PortalTraversalSerial;
    public ushort PortalCooldownTicksRemaining;
    /// <summary>
    /// Yaw change of the latest transition; for a hard teleport it is the short turn from the old
    /// facing to the new one.
    /// </summary>
    public short LastPortalYawDelta;
    public bool LastPortalWasHardTeleport;
    /// <summary>
    /// Scales walking speed only; 0 counts as 1000 (unscaled), and dash speed ignores it.
    /// </summary>
    public ushort MoveSpeedMultiplierPermille;
    /// <summary>
    /// Stable authoritative object handle. 0 is the static geometry/no-object sentinel.
    /// This transport value is never a Server/Persistence ECS Entity.
    /// </summary>
    public byte MovementBaseHandle;

    /// <summary>
    /// Bits computed from the current fields, with the base handle packed above the four locomotion
    /// bits by MovementBaseState.Pack.
    /// </summary>
    public MovementStateFlags Flags
    {
        get
        {
            MovementStateFlags flags = MovementStateFlags.None;
            if (IsGrounded) flags |= MovementStateFlags.Grounded;
            if (DashTicksRemaining > 0) flags |= MovementStateFlags.Dashing;
            if (InvulnerabilityTicksRemaining > 0) flags |= MovementStateFlags.Invulnerable;
            if (IsClimbing) flags |= MovementStateFlags.Climbing;
            return MovementBaseState.Pack(flags, MovementBaseHandle);
        }
    }
}

/// <summary>
/// Deterministic movement rules for the combat-lab scene.
/// </summary>
public static class MovementSimulator
{
    /// <summary>
    /// Per-tick values come from integer division by 20. For example, 2340/20 gives 117 mm per
    /// tick, and every constant here divides exactly. Acceleration and gravity constants are
    /// velocity changes per tick: 12, 16 and 4 for ground, braking and air, and 7 for gravity. A
    /// 142 mm/tick jump therefore keeps rising for about 20 ticks.
    /// </summary>
    private const int TickRateHz = 20;
    private const int GroundSpeedMillimetresPerSecond = 2340;
    private const int GroundSpeedMillimetresPerTick = GroundSpeedMillimetresPerSecond / TickRateHz;
    private const int StrafeSpeedMillimetresPerSecond = 2160;
    private const int StrafeSpeedMillimetresPerTick = StrafeSpeedMillimetresPerSecond / TickRateHz;
    private const int BackpedalSpeedMillimetresPerSecond = 1500;
    private const int BackpedalSpeedMillimetresPerTick = BackpedalSpeedMillimetresPerSecond / TickRateHz;
    private const int AccelerationMillimetresPerSecond = 240;
    private const int AccelerationMillimetresPerTick = AccelerationMillimetresPerSecond / TickRateHz;
    private const int DecelerationMillimetresPerSecond = 320;
    private const int DecelerationMillimetresPerTick = DecelerationMillimetresPerSecond / TickRateHz;
    private const int AirAccelerationMillimetresPerSecond = 80;
    private const int AirAccelerationMillimetresPerTick = AirAccelerationMillimetresPerSecond / TickRateHz;
    /// <summary>
    /// Out of 65536 units per full turn, this is about 18° per tick, so a 180° turn takes about 10
    /// ticks.
    /// </summary>
    private const int YawTurnPerTick = 3277;
    private const int LadderAlignmentMillimetresPerTick = 90;
    private const int DashSpeedMillimetresPerSecond = 6000;
    private const int DashSpeedMillimetresPerTick = DashSpeedMillimetresPerSecond / TickRateHz;
    /// <summary>
    /// 18 ticks at 300 mm per tick gives at most 5400 mm per dash; the cooldown of 180 ticks is 9
    /// s.
    /// </summary>
    private const ushort DashDurationTicks = 18;
    private const ushort DashCooldownTicks = 180;
    private const int JumpSpeedMillimetresPerSecond = 2840;
    private const int JumpSpeedMillimetresPerTick = JumpSpeedMillimetresPerSecond / TickRateHz;
    private const int GravityMillimetresPerSecond = 140;
    private const int GravityMillimetresPerTick = GravityMillimetresPerSecond / TickRateHz;
    private const int PlayerRadiusMillimetres = 450;
    private const int PlayerHeightMillimetres = 2000;
    private const int MaximumStepUpMillimetres = 350;
    private const int MaximumStepDownMillimetres = 300;
    /// <summary>
    /// 12 ticks (0.6 s) during which no further portal or teleporter can trigger.
    /// </summary>
    private const ushort PortalCooldownTicks = 12;

    private const double YawToRadians = Math.PI * 2.0 / 65536.0;
    /// <summary>
    /// Turns a raw axis value into the range −1..1; the callers clamp it again in case the value
    /// goes beyond MaximumAxis.
    /// </summary>
    private const double AxisToUnit = 1.0 / MovementIntent.MaximumAxis;
    /// <summary>
    /// Scale for storing unit directions as integers; 0.7071 becomes 707100.
    /// </summary>
    private const int DirectionScale = 1000000;

    /// <summary>
    /// Advances one fixed simulation tick.
    /// </summary>
    public static void Step(ref MovementState state, in MovementInput input)
    {
        // Uses tick 0 and door mask 0 for every world query.
        Step(ref state, in input, 0);
    }

    public static void Step(ref MovementState state, in MovementInput input, ulong simulationTick)
    {
        Step(ref state, in input, simulationTick, 0);
    }

    public static void Step(
        ref MovementState state,
        in MovementInput input,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        // Base motion is applied first, so the start position used for portal crossing already
        // includes it.
        CarryByMovementBase(ref state, simulationTick, openDoorMask);
        int startX = state.PositionXMillimetres;
        int startY = state.PositionYMillimetres;
        int startZ = state.PositionZMillimetres;

        // Aim and movement are deliberately orthogonal, and aim can turn independently of feet.
        state.FacingYaw = MoveYawTowards(state.FacingYaw, input.FacingYaw, YawTurnPerTick);
        // Pitch is copied directly; only yaw is rate-limited.
        state.AimPitch = input.AimPitch;

        // Timers count down before the dash check, so a cooldown that reaches zero this tick
        // allows a dash in the same tick.
        if (state.DashCooldownTicksRemaining > 0) state.DashCooldownTicksRemaining--;
        if (state.InvulnerabilityTicksRemaining > 0) state.InvulnerabilityTicksRemaining--;
        if (state.PortalCooldownTicksRemaining > 0) state.PortalCooldownTicksRemaining--;

        // A ladder-handled tick skips dash, portals, gravity and recovery. A safe position is
        // recorded only if this tick completed a dismount onto static ground.
        bool handledByLadder = SimulateLadder(ref state, in input, simulationTick);
        if (handledByLadder)
        {
            RecordSafePosition(ref state, simulationTick, openDoorMask);
            return;
        }

        // A dash can start in the air as well. It cannot restart during a dash, because the
        // 180-tick cooldown outlasts the 18-tick dash.
        bool startedDash =
            (input.Buttons & MovementButtons.DashPressed) != 0
            && state.DashCooldownTicksRemaining == 0;
        if (startedDash) StartDash(ref state, in input);

        // While dashing, stick input is ignored and the stored dash direction moves the body.
        if (state.DashTicksRemaining > 0) SimulateDash(ref state, simulationTick, openDoorMask);
        else SimulateHorizontalMovement(ref state, in input, simulationTick, openDoorMask);

        // Transition runs after horizontal travel and before vertical motion, so a teleport's
        // grounded state feeds straight into the support search.
        ApplyWorldTransition(ref state, startX, startY, startZ);

        // startedDash blocks a jump in the same tick as a dash start.
        SimulateVerticalMovement(ref state, in input, startedDash, simulationTick, openDoorMask);
        // Recovery runs before recording, so an invalid position is never saved as safe.
        RecoverInvalidPosition(ref state, simulationTick, openDoorMask);
        RecordSafePosition(ref state, simulationTick, openDoorMask);
    }

    /// <summary>
    /// With no stick input (magnitude below 0.001), the dash goes straight forward along the
    /// facing. Otherwise the stick direction is normalised, then rotated by the facing. For
    /// example, full forward-right at yaw 0 stores (707107, 707107).
    /// </summary>
    private static void StartDash(ref MovementState state, in MovementInput input)
    {
        double localX = Math.Clamp(input.MoveX * AxisToUnit, -1.0, 1.0);
        double localZ = Math.Clamp(input.MoveZ * AxisToUnit, -1.0, 1.0);
        double magnitude = Math.Sqrt(localX * localX + localZ * localZ);
        if (magnitude < 0.001)
        {
            localZ = 1.0;
            magnitude = 1.0;
        }

        localX /= magnitude;
        localZ /= magnitude;
        ToWorldDirection(localX, localZ, state.FacingYaw, out double worldX, out double worldZ);
        state.DashDirectionXMillionths = (int)Math.Round(worldX * DirectionScale);
        state.DashDirectionZMillionths = (int)Math.Round(worldZ * DirectionScale);
        state.DashTicksRemaining = DashDurationTicks;
        // Invulnerability is set after this tick's countdown, so it lasts the full 18 ticks.
        state.InvulnerabilityTicksRemaining = DashDurationTicks;
        state.DashCooldownTicksRemaining = DashCooldownTicks;
    }

    private static void SimulateDash(ref MovementState state, ulong simulationTick, ushort openDoorMask)
    {
        // Truncates toward zero; 707107 × 300 / 1000000 gives 212 mm per tick on each axis.
        int velocityX = (int)(state.DashDirectionXMillionths * (long)DashSpeedMillimetresPerTick / DirectionScale);
        int velocityZ = (int)(state.DashDirectionZMillionths * (long)DashSpeedMillimetresPerTick / DirectionScale);
        state.VelocityXMillimetresPerTick = velocityX;
        state.VelocityZMillimetresPerTick = velocityZ;
        int movementStartX = state.PositionXMillimetres;
        int movementStartZ = state.PositionZMillimetres;
        var collisions = CombatLabArena.MoveHorizontal(
            ref state.PositionXMillimetres,
            ref state.PositionYMillimetres,
            ref state.PositionZMillimetres,
            velocityX,
            velocityZ,
            PlayerRadiusMillimetres,
            PlayerHeightMillimetres,
            MaximumStepUpMillimetres,
            simulationTick,
            state.IsGrounded,
            openDoorMask
        );
        ApplyHorizontalCollisionVelocity(ref state, collisions, movementStartX, movementStartZ);
        // A blocked dash ends at once; otherwise one tick is used. When the count reaches zero,
        // horizontal velocity is zeroed so the next tick of walking accelerates from rest.
        if ((collisions & HorizontalCollisionFlags.Stopped) != 0)
        {
            state.DashTicksRemaining = 0;
        }
        else
        {
            state.DashTicksRemaining--;
        }
        if (state.DashTicksRemaining == 0)
        {
            state.VelocityXMillimetresPerTick = 0;
            state.VelocityZMillimetresPerTick = 0;
        }
    }

    private static void SimulateHorizontalMovement(
        ref MovementState state,
        in MovementInput input,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        // Each axis is clamped, but the pair is normalised only when longer than 1. A partial tilt
        // keeps proportional speed, while a full diagonal (length 1.414) is scaled down to 1.
        double inputX = Math.Clamp(input.MoveX * AxisToUnit, -1.0, 1.0);
        double inputZ = Math.Clamp(input.MoveZ * AxisToUnit, -1.0, 1.0);
        double magnitude = Math.Sqrt(inputX * inputX + inputZ * inputZ);
        if (magnitude > 1.0)
        {
            inputX /= magnitude;
            inputZ /= magnitude;
        }

        // Any backward component uses the 75 mm backpedal speed for Z; sideways always uses 108.
        int axialSpeed = inputZ >= 0.0 ? GroundSpeedMillimetresPerTick : BackpedalSpeedMillimetresPerTick;
        // A multiplier of 2000 doubles full forward speed to 234 mm per tick.
        int authoritativeSpeedMultiplierPermille = state.MoveSpeedMultiplierPermille == 0
            ? 1_000
            : state.MoveSpeedMultiplierPermille;
        double localSpeedX = inputX * StrafeSpeedMillimetresPerTick * authoritativeSpeedMultiplierPermille / 1_000.0;
        double localSpeedZ = inputZ * axialSpeed * authoritativeSpeedMultiplierPermille / 1_000.0;
        ToWorldDirection(localSpeedX, localSpeedZ, state.FacingYaw, out double targetX, out double targetZ);

        // No input brakes at 16 mm per tick per tick, even in the air. With input, the ground rate
        // is 12 and the air rate is 4. From rest, full forward reaches 117 in 10 ticks.
        int acceleration = magnitude <= 0.001
            ? DecelerationMillimetresPerTick
            : state.IsGrounded ? AccelerationMillimetresPerTick : AirAccelerationMillimetresPerTick;
        MoveVelocityTowards(
            ref state.VelocityXMillimetresPerTick,
            ref state.VelocityZMillimetresPerTick,
            (int)Math.Round(targetX),
            (int)Math.Round(targetZ),
            acceleration
        );
        int movementStartX = state.PositionXMillimetres;
        int movementStartZ = state.PositionZMillimetres;
        var collisions = CombatLabArena.MoveHorizontal(
            ref state.PositionXMillimetres,
            ref state.PositionYMillimetres,
            ref state.PositionZMillimetres,
            state.VelocityXMillimetresPerTick,
            state.VelocityZMillimetresPerTick,
            PlayerRadiusMillimetres,
            PlayerHeightMillimetres,
            MaximumStepUpMillimetres,
            simulationTick,
            state.IsGrounded,
            openDoorMask
        );
        ApplyHorizontalCollisionVelocity(ref state, collisions, movementStartX, movementStartZ);
    }

    /// <summary>
    /// When any collision flag is set, velocity becomes the displacement actually achieved. For
    /// example, pushing 117 mm into a wall that stops the body after 40 mm leaves an X velocity of
    /// 40. Otherwise the requested velocity stays as it is.
    /// </summary>
    private static void ApplyHorizontalCollisionVelocity(
        ref MovementState state,
        HorizontalCollisionFlags collisions,
        int movementStartXMillimetres,
        int movementStartZMillimetres
    )
    {
        if ((collisions & (HorizontalCollisionFlags.X | HorizontalCollisionFlags.Z
            | HorizontalCollisionFlags.Rejected | HorizontalCollisionFlags.Stopped)) == 0)
        {
            return;
        }

        state.VelocityXMillimetresPerTick =
            state.PositionXMillimetres - movementStartXMillimetres;
        state.VelocityZMillimetresPerTick =
            state.PositionZMillimetres - movementStartZMillimetres;
    }

    private static void SimulateVerticalMovement(
        ref MovementState state,
        in MovementInput input,
        bool startedDash,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        // A grounded body follows support within 300 mm below or 350 mm above its feet, adopting
        // that support's height and base handle. This is how stairs and slopes are walked.
        if (state.IsGrounded
            && CombatLabArena.TryFindHighestSupport(
                state.PositionXMillimetres,
                state.PositionZMillimetres,
                PlayerRadiusMillimetres,
                state.PositionYMillimetres - MaximumStepDownMillimetres,
                state.PositionYMillimetres + MaximumStepUpMillimetres,
                simulationTick,
                out int followedSupportY,
                out byte followedMovementBaseHandle
            ))
        {
            state.PositionYMillimetres = followedSupportY;
            state.MovementBaseHandle = followedMovementBaseHandle;
            // Step height is a position adjustment, not a jump. Keeping vertical speed zero here
            // prevents the server from advertising airborne animation while walking up stairs.
            state.VelocityYMillimetresPerTick = 0;
        }
        else if (state.IsGrounded)
        {
            // Walking/running/sprinting off a platform is an air transition, never a jump.
            state.IsGrounded = false;
            // Vertical velocity is left as it was, so the fall starts from whatever value it had,
            // normally 0 on the ground.
            state.MovementBaseHandle = 0;
        }

        // The check runs after the support search, so walking off an edge in this tick already
        // prevents a jump.
        if (
            (input.Buttons & MovementButtons.JumpPressed) != 0
            && state.IsGrounded
            && !startedDash
        )
        {
            state.VelocityYMillimetresPerTick = JumpSpeedMillimetresPerTick;
            state.IsGrounded = false;
            state.MovementBaseHandle = 0;
        }

        if (!state.IsGrounded)
        {
            int startingY = state.PositionYMillimetres;
            // Position moves by the current velocity before gravity is applied. A jump therefore
            // first rises 142 mm, and velocity then drops to 135.
            int targetY = startingY + state.VelocityYMillimetresPerTick;

            // Only rising checks the ceiling. The head is clamped under the lowest ceiling in its
            // path, and vertical velocity is zeroed, so gravity starts the fall next tick.
            if (state.VelocityYMillimetresPerTick > 0
                && CombatLabArena.TryFindLowestCeiling(
                    state.PositionXMillimetres,
                    state.PositionZMillimetres,
                    PlayerRadiusMillimetres,
                    startingY + PlayerHeightMillimetres,
                    targetY + PlayerHeightMillimetres,
                    simulationTick,
                    out int ceilingMinimumY
                ))
            {
                state.PositionYMillimetres = ceilingMinimumY - PlayerHeightMillimetres;
                state.VelocityYMillimetresPerTick = 0;
            }
            else
            {
                // Only falling or level motion can land. For example, at Y 1000 with velocity −20,
                // a support at 990 lands the body at 990. If the body would overlap solid there,
                // it keeps falling to 980 instead.
                if (state.VelocityYMillimetresPerTick <= 0 && CombatLabArena.TryFindHighestLandingSupport(
                    state.PositionXMillimetres,
                    state.PositionZMillimetres,
                    PlayerRadiusMillimetres,
                    startingY,
                    targetY,
                    simulationTick,
                    out int landingY,
                    out byte landingMovementBaseHandle
                ))
                {
                    if (!CombatLabArena.IsBodyOverlappingSolid(
                        state.PositionXMillimetres,
                        landingY,
                        state.PositionZMillimetres,
                        PlayerRadiusMillimetres,
                        PlayerHeightMillimetres,
                        simulationTick,
                        openDoorMask
                    ))
                    {
                        state.PositionYMillimetres = landingY;
                        state.VelocityYMillimetresPerTick = 0;
                        state.IsGrounded = true;
                        state.MovementBaseHandle = landingMovementBaseHandle;
                    }
                    else
                    {
                        state.PositionYMillimetres = targetY;
                    }
                }
                else
                {
                    state.PositionYMillimetres = targetY;
                }
            }

            // Landing returns before gravity, so a grounded body keeps a vertical velocity of 0.
            if (state.IsGrounded)
                return;

            state.VelocityYMillimetresPerTick -= GravityMillimetresPerTick;
        }
    }

    /// <summary>
    /// Anchors the character's axis to the source ladder while allowing only forward/backward
    /// climbing and opposite-direction dismounts. Jump-cancelling instantly restores normal
    /// jump/gravity/mount rules. A held climb input transfers to the adjoining upper/lower
    /// traversal facet.
    /// </summary>
    private static bool SimulateLadder(
        ref MovementState state,
        in MovementInput input,
        ulong simulationTick
    )
    {
        // Three probes decide involvement: inside a ladder volume, on the adjoining traversal
        // facet (checked only while already climbing), or at a top-mount spot. When none match,
        // climbing is cleared and normal movement runs.
        bool onLadder = CombatLabArena.TryGetLadderAt(
            state.PositionXMillimetres,
            state.PositionYMillimetres,
            state.PositionZMillimetres,
            out ArenaLadder ladder);
        ArenaLadder traversingLadder = default;
        bool traversing = state.IsClimbing && CombatLabArena.TryGetLadderTraversalAt(
            state.PositionXMillimetres,
            state.PositionYMillimetres,
            state.PositionZMillimetres,
            PlayerRadiusMillimetres,
            out traversingLadder);
        bool mountingTop = CombatLabArena.TryGetLadderTopMountAt(
            state.PositionXMillimetres,
            state.PositionYMillimetres,
            state.PositionZMillimetres,
            PlayerRadiusMillimetres,
            out ArenaLadder topMountLadder);
        if (!onLadder && !traversing && !mountingTop)
        {
            state.IsClimbing = false;
            return false;
        }

        // Priority is traversal, then the ladder volume, then the top mount, so a held climb
        // carries over onto the adjoining facet.
        ArenaLadder attached = traversing
            ? traversingLadder
            : onLadder ? ladder : topMountLadder;
        int verticalIntent = Math.Sign(input.MoveZ);
        // The mount dead zone is a fifth of the axis range, using integer division.
        bool hasVerticalIntent = Math.Abs((int)input.MoveZ) > MovementIntent.MaximumAxis / 5;
        // Jump-cancel returns false, so the rest of Step runs this same tick and the body rises
        // with jump velocity under normal gravity.
        if ((input.Buttons & MovementButtons.JumpPressed) != 0 && state.IsClimbing)
        {
            state.IsClimbing = false;
            state.IsGrounded = false;
            state.VelocityYMillimetresPerTick = JumpSpeedMillimetresPerTick;
            return false;
        }
        if (!state.IsClimbing)
        {
            // A bottom mount needs upward intent and feet more than 350 mm below the ladder top. A
            // top mount needs downward intent.
            bool mount = onLadder
                && hasVerticalIntent
                && verticalIntent > 0
                && state.PositionYMillimetres < attached.MaximumYMillimetres
                    - MaximumStepUpMillimetres;
            bool topMount = mountingTop
                && hasVerticalIntent
                && verticalIntent < 0;
            if (!mount && !topMount)
                return false;
        }

        // Attaching clears dash, invulnerability, horizontal velocity and the base handle. It
        // snaps facing to the ladder's yaw, overriding this tick's turn.
        state.IsClimbing = true;
        state.IsGrounded = false;
        state.MovementBaseHandle = 0;
        state.DashTicksRemaining = 0;
        state.InvulnerabilityTicksRemaining = 0;
        state.VelocityXMillimetresPerTick = 0;
        state.VelocityZMillimetresPerTick = 0;
        state.FacingYaw = attached.ClimbFacingYaw;
        state.PositionXMillimetres = MoveIntegerTowards(
            state.PositionXMillimetres,
            attached.CentreXMillimetres,
            LadderAlignmentMillimetresPerTick);
        CombatLabArena.GetLadderDismountPosition(
            in attached,
            PlayerRadiusMillimetres,
            top: true,
            out int aboveDismountX,
            out int aboveDismountZ);
        CombatLabArena.GetLadderDismountPosition(
            in attached,
            PlayerRadiusMillimetres,
            top: false,
            out int belowDismountX,
            out int belowDismountZ);

        // At the top with upward intent, height is held while the body slides toward the upper
        // dismount point. It becomes grounded only when both axes arrive exactly.
        if (state.PositionYMillimetres >= attached.MaximumYMillimetres && verticalIntent > 0)
        {
            state.PositionYMillimetres = attached.MaximumYMillimetres;
            // Moving up therefore dismounts onto the source ladder's upper platform instead of
            // continuing onto the adjoining ladder's hidden geometry.
            MoveLadderHorizontalTowards(ref state, aboveDismountX, aboveDismountZ);
            if (state.PositionXMillimetres == aboveDismountX
                && state.PositionZMillimetres == aboveDismountZ)
            {
                FinishLadderDismount(ref state);
            }
            return true;
        }
        // The same happens at the bottom, using the lower dismount point.
        if (state.PositionYMillimetres <= attached.MinimumYMillimetres && verticalIntent < 0)
        {
            state.PositionYMillimetres = attached.MinimumYMillimetres;
            MoveLadderHorizontalTowards(ref state, belowDismountX, belowDismountZ);
            if (state.PositionXMillimetres == belowDismountX
                && state.PositionZMillimetres == belowDismountZ)
            {
                FinishLadderDismount(ref state);
            }
            return true;
        }

        // This is tested before Z is aligned, so a body still outside the ladder's Z extent first
        // slides toward the centre without climbing.
        bool reachesClimbPlane = Math.Abs(state.PositionZMillimetres - attached.CentreZMillimetres)
            <= attached.HalfSizeZMillimetres;
        state.PositionZMillimetres = MoveIntegerTowards(
            state.PositionZMillimetres,
            attached.CentreZMillimetres,
            LadderAlignmentMillimetresPerTick);
        // Math.Sign gives −1, 0 or 1, so climb speed is −70, 0 or 70 mm per tick (1400 mm/s)
        // regardless of stick size.
        state.VelocityYMillimetresPerTick = reachesClimbPlane ? verticalIntent * 70 : 0;
        if (reachesClimbPlane)
        {
            state.PositionYMillimetres = Math.Clamp(
                state.PositionYMillimetres + state.VelocityYMillimetresPerTick,
                attached.MinimumYMillimetres,
                attached.MaximumYMillimetres
            );
        }
        return true;
    }

    /// <summary>
    /// Each axis moves independently by up to 90 mm per tick, so the path is diagonal until one
    /// axis arrives.
    /// </summary>
    private static void MoveLadderHorizontalTowards(
        ref MovementState state,
        int targetXMillimetres,
        int targetZMillimetres)
    {
        state.PositionXMillimetres = MoveIntegerTowards(
            state.PositionXMillimetres,
            targetXMillimetres,
            LadderAlignmentMillimetresPerTick);
        state.PositionZMillimetres = MoveIntegerTowards(
            state.PositionZMillimetres,
            targetZMillimetres,
            LadderAlignmentMillimetresPerTick);
        state.VelocityYMillimetresPerTick = 0;
    }

    /// <summary>
    /// The base handle stays 0 here; the next tick's support search picks up any base underneath.
    /// </summary>
    private static void FinishLadderDismount(ref MovementState state)
    {
        state.IsClimbing = false;
        state.IsGrounded = true;
        state.MovementBaseHandle = 0;
        state.VelocityYMillimetresPerTick = 0;
    }

    /// <summary>
    /// Apply base motion after it has changed but before this tick's route. Body-only velocity
    /// estimation therefore sees the same river/lift/press displacement the server simulates.
    /// </summary>
    private static void CarryByMovementBase(
        ref MovementState state,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        // Only grounded bodies ride a base, and only its vertical delta is applied. An airborne
        // body, or a handle the arena no longer resolves, drops the handle.
        if (!state.IsGrounded)
        {
            state.MovementBaseHandle = 0;
            return;
        }

        if (state.MovementBaseHandle == 0)
            return;

        if (!CombatLabArena.TryGetMovementBaseVerticalDelta(
            state.MovementBaseHandle,
            simulationTick,
            out int deltaY))
        {
            state.MovementBaseHandle = 0;
            return;
        }
        if (deltaY == 0)
            return;

        int candidateY = state.PositionYMillimetres + deltaY;
        // A lift pushing the body into solid detaches it instead: it becomes airborne with zero
        // vertical velocity.
        if (!CombatLabArena.IsBodyOverlappingSolid(
            state.PositionXMillimetres,
            candidateY,
            state.PositionZMillimetres,
            PlayerRadiusMillimetres,
            PlayerHeightMillimetres,
            simulationTick,
            openDoorMask))
        {
            state.PositionYMillimetres = candidateY;
        }
        else
        {
            state.IsGrounded = false;
            state.MovementBaseHandle = 0;
            state.VelocityYMillimetresPerTick = 0;
        }
    }

    private static void ApplyWorldTransition(
        ref MovementState state,
        int previousXMillimetres,
        int previousYMillimetres,
        int previousZMillimetres
    )
    {
        // The cooldown prevents landing inside the destination volume from triggering again at
        // once.
        if (state.PortalCooldownTicksRemaining > 0)
        {
            return;
        }

        // A portal is checked first; the teleporter is checked only when no portal was crossed.
        // The portal test uses the end X and Z but the starting Y.
        var transitioned = CombatLabArena.TryTraversePortal(
                previousXMillimetres,
                previousYMillimetres,
                previousZMillimetres,
                state.PositionXMillimetres,
                state.PositionZMillimetres,
                PlayerRadiusMillimetres,
                PlayerHeightMillimetres,
                out PortalTraversal traversal
            )
            || CombatLabArena.TryUseTeleporter(
                previousXMillimetres,
                previousYMillimetres,
                previousZMillimetres,
                state.PositionXMillimetres,
                state.PositionYMillimetres,
                state.PositionZMillimetres,
                out traversal
            );
        if (!transitioned)
        {
            return;
        }

        int signedYawDelta;
        // Momentum-preserving portals rotate velocity, dash direction and facing by the same
        // delta, so the motion continues in the exit's frame.
        if (traversal.PreservesMomentum)
        {
            signedYawDelta = traversal.SignedYawDelta;
            CombatLabArena.RotateHorizontal(
                state.VelocityXMillimetresPerTick,
                state.VelocityZMillimetresPerTick,
                signedYawDelta,
                out state.VelocityXMillimetresPerTick,
                out state.VelocityZMillimetresPerTick);
            CombatLabArena.RotateHorizontal(
                state.DashDirectionXMillionths,
                state.DashDirectionZMillionths,
                signedYawDelta,
                out state.DashDirectionXMillionths,
                out state.DashDirectionZMillionths);
            state.FacingYaw = unchecked((ushort)(state.FacingYaw + signedYawDelta));
        }
        else
        {
            // A teleport is a hard cut. The absolute destination yaw is consumed once as the
            // character's new facing; momentum and abilities never leak across the cut.
            ushort destinationYaw = unchecked((ushort)traversal.SignedYawDelta);
            // For example, facing 60000 and destination 1000 gives 1000 − 60000 = −59000, which
            // wraps as a short to 6536: the short turn that is recorded.
            signedYawDelta = unchecked((short)(destinationYaw - state.FacingYaw));
            state.FacingYaw = destinationYaw;
            state.VelocityXMillimetresPerTick = 0;
            state.VelocityYMillimetresPerTick = 0;
            state.VelocityZMillimetresPerTick = 0;
            state.DashDirectionXMillionths = 0;
            state.DashDirectionZMillionths = 0;
            state.DashTicksRemaining = 0;
            state.InvulnerabilityTicksRemaining = 0;
            state.IsGrounded = true;
            state.IsClimbing = false;
        }

        // The destination position replaces the current one in both cases, and any base is
        // dropped.
        state.PositionXMillimetres = traversal.PositionXMillimetres;
        state.PositionYMillimetres = traversal.PositionYMillimetres;
        state.PositionZMillimetres = traversal.PositionZMillimetres;
        state.MovementBaseHandle = 0;
        state.LastPortalYawDelta = (short)signedYawDelta;
        state.LastPortalWasHardTeleport = !traversal.PreservesMomentum;
        // The serial increments and the cooldown restarts on every transition, whichever kind it
        // was.
        state.PortalTraversalSerial++;
        state.PortalCooldownTicksRemaining = PortalCooldownTicks;
    }

    private static void RecoverInvalidPosition(
        ref MovementState state,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        // A position is invalid when it is outside the horizontal bounds, below −5000 mm, or, when
        // not climbing, overlapping solid.
        bool insideWorld = IsInsideHorizontalWorld(state.PositionXMillimetres, state.PositionZMillimetres)
            && state.PositionYMillimetres >= -5000;
        bool overlapping = !state.IsClimbing && CombatLabArena.IsBodyOverlappingSolid(
            state.PositionXMillimetres,
            state.PositionYMillimetres,
            state.PositionZMillimetres,
            PlayerRadiusMillimetres,
            PlayerHeightMillimetres,
            simulationTick,
            openDoorMask
        );
        if (insideWorld && !overlapping)
            return;

        // The saved position is checked again because doors or moving geometry can make it invalid
        // now. If it fails, the body goes to (0, 0, 0).
        if (state.HasSafePosition
            && IsValidSafePosition(
                state.SafePositionXMillimetres,
                state.SafePositionYMillimetres,
                state.SafePositionZMillimetres,
                simulationTick,
                openDoorMask
            ))
        {
            state.PositionXMillimetres = state.SafePositionXMillimetres;
            state.PositionYMillimetres = state.SafePositionYMillimetres;
            state.PositionZMillimetres = state.SafePositionZMillimetres;
        }
        else
        {
            state.PositionXMillimetres = 0;
            state.PositionYMillimetres = 0;
            state.PositionZMillimetres = 0;
        }
        // Recovery clears all motion and leaves the body grounded, so the next tick starts from
        // rest.
        state.VelocityXMillimetresPerTick = 0;
        state.VelocityYMillimetresPerTick = 0;
        state.VelocityZMillimetresPerTick = 0;
        state.DashTicksRemaining = 0;
        state.InvulnerabilityTicksRemaining = 0;
        state.IsClimbing = false;
        state.IsGrounded = true;
        state.MovementBaseHandle = 0;
    }

    private static void RecordSafePosition(
        ref MovementState state,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        // Only grounded, non-climbing bodies on static ground (handle 0), inside bounds and not
        // overlapping solid are saved. Positions on moving bases are never recorded.
        if (
            !state.IsGrounded
            || state.IsClimbing
            || state.MovementBaseHandle != 0
            || state.PositionYMillimetres < -5000
            || !IsInsideHorizontalWorld(
                state.PositionXMillimetres,
                state.PositionZMillimetres
            )
            || CombatLabArena.IsBodyOverlappingSolid(
                state.PositionXMillimetres,
                state.PositionYMillimetres,
                state.PositionZMillimetres,
                PlayerRadiusMillimetres,
                PlayerHeightMillimetres,
                simulationTick,
                openDoorMask
            )
        )
        {
            return;
        }

        state.SafePositionXMillimetres = state.PositionXMillimetres;
        state.SafePositionYMillimetres = state.PositionYMillimetres;
        state.SafePositionZMillimetres = state.PositionZMillimetres;
        state.HasSafePosition = true;
    }

    private static bool IsValidSafePosition(
        int positionXMillimetres,
        int positionYMillimetres,
        int positionZMillimetres,
        ulong simulationTick,
        ushort openDoorMask
    )
    {
        if (
            positionYMillimetres < -5000
            || !IsInsideHorizontalWorld(positionXMillimetres, positionZMillimetres)
            || CombatLabArena.IsBodyOverlappingSolid(
                positionXMillimetres,
                positionYMillimetres,
                positionZMillimetres,
                PlayerRadiusMillimetres,
                PlayerHeightMillimetres,
                simulationTick,
                openDoorMask
            )
            || !CombatLabArena.TryFindHighestSupport(
                positionXMillimetres,
                positionZMillimetres,
                PlayerRadiusMillimetres,
                positionYMillimetres,
                positionYMillimetres,
                simulationTick,
                out int supportY
            )
        )
        {
            return false;
        }

        // The support search is given a window of exactly one height. A saved position counts only
        // if there is support exactly at its feet.
        return supportY == positionYMillimetres;
    }

    private static bool IsInsideHorizontalWorld(
        int positionXMillimetres,
        int positionZMillimetres
    )
    {
        // With the 450 mm radius, valid X is −95550..161550 and valid Z is −95550..95550.
        const int worldMinimumXMillimetres = -96000;
        const int worldMaximumXMillimetres = 162000;
        const int worldHalfSizeZMillimetres = 96000;
        const int playerHalfSizeMillimetres = PlayerRadiusMillimetres;
        const int limitZ = worldHalfSizeZMillimetres - playerHalfSizeMillimetres;
        return positionXMillimetres >= worldMinimumXMillimetres + playerHalfSizeMillimetres
            && positionXMillimetres <= worldMaximumXMillimetres - playerHalfSizeMillimetres
            && positionZMillimetres >= -limitZ
            && positionZMillimetres <= limitZ;
    }

    /// <summary>
    /// Rotates by facing, where yaw 0 is the identity. At 16384 (a quarter turn), local forward (0,
    /// 1) becomes world (1, 0).
    /// </summary>
    private static void ToWorldDirection(double localX, double localZ, ushort facingYaw, out double worldX, out double worldZ)
    {
        var yawRadians = facingYaw * YawToRadians;
        var sine = Math.Sin(yawRadians);
        var cosine = Math.Cos(yawRadians);
        worldX = localX * cosine + localZ * sine;
        worldZ = -localX * sine + localZ * cosine;
    }

    /// <summary>
    /// Moves the vector along a straight line toward the target by at most maximumDelta, and snaps
    /// once within reach. For example, (0, 0) toward (80, 60) with step 12 gives (10, 7).
    /// </summary>
    private static void MoveVelocityTowards(ref int currentX, ref int currentZ, int targetX, int targetZ, int maximumDelta)
    {
        long deltaX = (long)targetX - currentX;
        long deltaZ = (long)targetZ - currentZ;
        var distance = Math.Sqrt((double)deltaX * deltaX + (double)deltaZ * deltaZ);
        if (distance <= maximumDelta || distance < 0.001)
        {
            currentX = targetX;
            currentZ = targetZ;
            return;
        }

        long stepX = (long)Math.Round(deltaX * maximumDelta / distance);
        long stepZ = (long)Math.Round(deltaZ * maximumDelta / distance);
        currentX = (int)(currentX + stepX);
        currentZ = (int)(currentZ + stepZ);
    }

    private static ushort MoveYawTowards(ushort current, ushort target, int maximumDelta)
    {
        // Ushort arithmetic wraps as an angle. Using the shortest signed distance avoids a slow detour
        // through 360 degrees when the camera crosses the canonical yaw seam.
        int delta = (short)(target - current);
        // For example, from 65000 to 500 the signed distance is 1036, so the yaw wraps forward. An
        // exact half turn (32768) gives −32768 and turns in the negative direction.
        int clampedDelta = Math.Clamp(delta, -maximumDelta, maximumDelta);
        return unchecked((ushort)(current + clampedDelta));
    }

    /// <summary>
    /// Steps by a fixed amount and snaps once close; 1000 toward 0 by 90 gives 910.
    /// </summary>
    private static int MoveIntegerTowards(int current, int target, int maximumDelta)
    {
        int difference = target - current;
        if (Math.Abs(difference) <= maximumDelta)
            return target;
        return current + Math.Sign(difference) * maximumDelta;
    }
}
