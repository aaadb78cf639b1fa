namespace MMO.Shared.Protocol;

/// <summary>
/// Bit index of each player field in a SnapshotDeltaCodec change mask, in wire order.
/// </summary>
public enum PlayerSnapshotDeltaField
{
    LastProcessedInput = 0,
    PositionX = 1,
    PositionY = 2,
    PositionZ = 3,
    VelocityX = 4,
    VelocityY = 5,
    VelocityZ = 6,
    FacingYaw = 7,
    AimPitch = 8,
    MovementFlags = 9,
    Health = 10,
    DashCooldown = 11,
    DashRemaining = 12,
    Invulnerability = 13,
    AbilityActivation = 14,
    AbilityStart = 15,
    AbilityYaw = 16,
    AbilityPresentation = 17,
    AbilityResult = 18,
    AbilityOriginX = 19,
    AbilityOriginY = 20,
    AbilityOriginZ = 21,
    PortalTraversalSerial = 22,
    PortalCooldown = 23,
    LastPortalYawDelta = 24,
    ActiveAbilityId = 25,
    LastProcessedAbilityCommandId = 26,
    MoveSpeedMultiplier = 27,
    SlowRemaining = 28,
    LastProcessedInteractionRequestId = 29,
    DashDirectionX = 30,
    DashDirectionZ = 31,
}

/// <summary>
/// Bit index of each NPC field in a SnapshotDeltaCodec change mask, in wire order; Flags stays last.
/// </summary>
public enum NpcSnapshotDeltaField
{
    PositionX = 0,
    PositionY = 1,
    PositionZ = 2,
    VelocityX = 3,
    VelocityY = 4,
    VelocityZ = 5,
    FacingYaw = 6,
    Health = 7,
    MaximumHealth = 8,
    MoveSpeedMultiplier = 9,
    Archetype = 10,
    InteractionKind = 11,
    Flags = 12,
}

/// <summary>
/// Bit index of each area-effect field in a SnapshotDeltaCodec change mask, in wire order; EndTick
/// stays last.
/// </summary>
public enum AreaEffectDeltaField
{
    SourceEntity = 0,
    Activation = 1,
    Ability = 2,
    Flags = 3,
    CentreX = 4,
    CentreY = 5,
    CentreZ = 6,
    Radius = 7,
    StartTick = 8,
    EndTick = 9,
}
