namespace Mmo.Shared;

/// Game-wide constants shared by the server and every client.
public static class GameConstants
{
    public const int ProtocolVersion = 1;
    public const int DefaultPort = 7777;

    public const string MapName = "Emberfall";

    public const float PlayerSpeed = 4.6f;
    public const float PlayerRadius = 0.42f;

    public const int TickRate = 20;
    /// <summary>
    /// At 20 ticks per second this is 0.05 seconds per tick.
    /// </summary>
    public const float TickSeconds = 1f / TickRate;

    public const int MaxChatLength = 160;
    public const int MaxNameLength = 16;

    /// Clients render remote players this far behind the latest snapshot so that
    /// motion is interpolated between two known positions instead of extrapolated.
    public const float RemoteInterpolationDelay = 0.12f;

    /// Camera angles used by all clients.
    public const float CameraYawRadians = 0.7853982f; // 45 degrees
    public const float CameraPitchRadians = 0.5759587f; // ~33 degrees

    public static readonly string[] Appearances = { "vanguard", "arcanist", "ranger" };

    /// Deterministic appearance per name (FNV-1a, nonnegative modulo), so every client
    /// agrees on each player's avatar without transmitting it.
    public static string AppearanceFor(string name)
    {
        // 32-bit FNV-1a offset basis; the multiply below wraps modulo 2^32 instead of throwing, in
        // the default unchecked context.
        uint hash = 2166136261;
        foreach (char c in name)
        {
            hash ^= c;
            hash *= 16777619;
        }

        // Unsigned modulo keeps the index inside the array for any hash value.
        return Appearances[hash % (uint)Appearances.Length];
    }
}
