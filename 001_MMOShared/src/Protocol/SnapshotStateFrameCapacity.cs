/*
 * Turns expected player, NPC and area-effect counts into starting array sizes for
 * SnapshotStateFrame, and builds frames with them. ForKnownCounts rejects any count outside 0..its
 * cap, rounds each count up to a multiple of its quantum, clamps it to the cap, and substitutes a
 * fixed fallback for zero. CreateFrame passes the three sizes to the frame constructor, and the
 * frame can still grow beyond them later.
 */
using System;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Object-store capacities for reusable state frames. Replication limits remain protocol limits;
    /// these buckets only prevent every new world from reserving every possible snapshot record.
    /// </summary>
    public readonly struct SnapshotStateFrameCapacity
    {
        /// <summary>
        /// Sizes used when the corresponding count is zero.
        /// </summary>
        private const int InitialPlayerCapacity = 32;
        private const int InitialNpcCapacity = 16;
        private const int InitialAreaEffectCapacity = 8;
        /// <summary>
        /// Rounding steps: player capacities are multiples of 16, and NPC and area-effect
        /// capacities are multiples of 8.
        /// </summary>
        private const int PlayerCapacityQuantum = 16;
        private const int NpcCapacityQuantum = 8;
        private const int AreaEffectCapacityQuantum = 8;

        private SnapshotStateFrameCapacity(
            int playerCapacity,
            int npcCapacity,
            int areaEffectCapacity)
        {
            PlayerCapacity = playerCapacity;
            NpcCapacity = npcCapacity;
            AreaEffectCapacity = areaEffectCapacity;
        }

        public int PlayerCapacity { get; }
        public int NpcCapacity { get; }
        public int AreaEffectCapacity { get; }

        public static SnapshotStateFrameCapacity ForKnownCounts(
            int playerCount,
            int npcCount,
            int areaEffectCount)
        {
            ValidateCount(playerCount, ProtocolConstants.MaxReplicatedPlayers, nameof(playerCount));
            ValidateCount(npcCount, ProtocolConstants.MaxReplicatedNpcs, nameof(npcCount));
            ValidateCount(
                areaEffectCount,
                ProtocolConstants.MaxReplicatedAreaEffects,
                nameof(areaEffectCount));

            return new SnapshotStateFrameCapacity(
                GetInitialCapacity(
                    playerCount,
                    InitialPlayerCapacity,
                    PlayerCapacityQuantum,
                    ProtocolConstants.MaxReplicatedPlayers),
                GetInitialCapacity(
                    npcCount,
                    InitialNpcCapacity,
                    NpcCapacityQuantum,
                    ProtocolConstants.MaxReplicatedNpcs),
                GetInitialCapacity(
                    areaEffectCount,
                    InitialAreaEffectCapacity,
                    AreaEffectCapacityQuantum,
                    ProtocolConstants.MaxReplicatedAreaEffects));
        }

        /// <summary>
        /// A default-initialized struct has all capacities zero, so calling CreateFrame on it makes
        /// the frame constructor throw.
        /// </summary>
        public SnapshotStateFrame CreateFrame()
        {
            return new SnapshotStateFrame(
                PlayerCapacity,
                NpcCapacity,
                AreaEffectCapacity);
        }

        private static void ValidateCount(int count, int maximum, string parameterName)
        {
            if (count < 0 || count > maximum)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static int GetInitialCapacity(
            int count,
            int fallbackCapacity,
            int quantum,
            int maximum)
        {
            // A zero count returns the fallback, because a capacity of zero would make the frame
            // constructor throw.
            if (count == 0)
            {
                return fallbackCapacity;
            }

            // Ceiling division, then multiplication: 20 players give (20 + 15) / 16 = 2, times 16
            // = 32. A single player gives 16, fewer than the fallback of 32, and 250 players give
            // 256.
            int rounded = checked((count + quantum - 1) / quantum * quantum);
            return Math.Min(maximum, rounded);
        }
    }
}
