/*
 * Holds one reusable snapshot of replicated players, NPCs and area effects, stamped with a frame
 * id and a server tick. A caller starts a frame with Reset and adds records with TryAdd. It then
 * calls SortAndValidate to order each array by identity and reject duplicates, or
 * ValidateSortedAndUnique when the records went in already ordered. The TryFind methods
 * binary-search those ordered arrays and can only be relied on after one of the two validation
 * calls has succeeded. The arrays grow on demand up to the protocol caps and are never shrunk, so
 * a frame can be recycled through Reset, CopyFrom and Invalidate.
 */
using System;

namespace MMO.Shared.Protocol
{
    public sealed class SnapshotStateFrame
    {
        /// <summary>
        /// Only the first PlayerCount, NpcCount and AreaEffectCount entries are live; later slots
        /// may still hold records from earlier frames, because Reset and Invalidate do not clear
        /// them.
        /// </summary>
        private PlayerSnapshot[] _players;
        private NpcSnapshot[] _npcs;
        private AreaEffectSnapshot[] _areaEffects;

        /// <summary>
        /// Reserves every protocol cap up front: 256 player, 64 NPC and 32 area-effect slots.
        /// </summary>
        public SnapshotStateFrame()
            : this(
                ProtocolConstants.MaxReplicatedPlayers,
                ProtocolConstants.MaxReplicatedNpcs,
                ProtocolConstants.MaxReplicatedAreaEffects)
        {
        }

        /// <summary>
        /// Takes a precomputed capacity bucket, so a frame can start smaller than the caps and grow
        /// later.
        /// </summary>
        public SnapshotStateFrame(in SnapshotStateFrameCapacity capacity)
            : this(capacity.PlayerCapacity, capacity.NpcCapacity, capacity.AreaEffectCapacity)
        {
        }

        public SnapshotStateFrame(int initialPlayerCapacity, int initialNpcCapacity, int initialAreaEffectCapacity)
        {
            // Each capacity must lie in 1..its cap, and any violation is reported under the player
            // parameter's name, including an NPC or area-effect one.
            if (initialPlayerCapacity < 1 ||
                initialPlayerCapacity > ProtocolConstants.MaxReplicatedPlayers ||
                initialNpcCapacity < 1 ||
                initialNpcCapacity > ProtocolConstants.MaxReplicatedNpcs ||
                initialAreaEffectCapacity < 1 ||
                initialAreaEffectCapacity > ProtocolConstants.MaxReplicatedAreaEffects)
            {
                throw new ArgumentOutOfRangeException(nameof(initialPlayerCapacity));
            }

            _players = new PlayerSnapshot[initialPlayerCapacity];
            _npcs = new NpcSnapshot[initialNpcCapacity];
            _areaEffects = new AreaEffectSnapshot[initialAreaEffectCapacity];
        }

        /// <summary>
        /// Zero marks an invalid frame: Reset refuses it and Invalidate sets it.
        /// </summary>
        public uint FrameId { get; private set; }
        /// <summary>
        /// TryAdd accepts only records whose own ServerTick is at or below this value.
        /// </summary>
        public ulong ServerTick { get; private set; }
        public int PlayerCount { get; private set; }
        public int NpcCount { get; private set; }
        public int AreaEffectCount { get; private set; }
        public int PlayerCapacity => _players.Length;
        public int NpcCapacity => _npcs.Length;
        public int AreaEffectCapacity => _areaEffects.Length;
        public bool IsValid => FrameId != 0;

        /// <summary>
        /// Zeroes the three counts without clearing the arrays, so old records become unreachable
        /// through the getters and searches.
        /// </summary>
        public void Reset(uint frameId, ulong serverTick)
        {
            // Zero is reserved for the invalid state, so it cannot start a frame.
            if (frameId == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frameId));
            }

            FrameId = frameId;
            ServerTick = serverTick;
            PlayerCount = 0;
            NpcCount = 0;
            AreaEffectCount = 0;
        }

        /// <summary>
        /// Returns false, rather than throwing, for connection id zero, a record stamped later than
        /// the frame, or a 257th player. Duplicates and ordering are not checked here and only
        /// surface in SortAndValidate or ValidateSortedAndUnique.
        /// </summary>
        public bool TryAdd(in PlayerSnapshot snapshot)
        {
            // Example: after Reset with tick 100, records stamped 100 or 97 are accepted and one
            // stamped 101 is refused.
            if (snapshot.ConnectionId == 0 ||
                snapshot.ServerTick > ServerTick ||
                PlayerCount >= ProtocolConstants.MaxReplicatedPlayers)
            {
                return false;
            }

            // Growth happens before the write; for example, a full 32-slot array becomes 64 slots
            // when the 33rd player arrives.
            EnsurePlayerCapacity(PlayerCount + 1);
            _players[PlayerCount++] = snapshot;
            return true;
        }

        /// <summary>
        /// Same rules as the player overload, keyed by EntityId and capped at 64.
        /// </summary>
        public bool TryAdd(in NpcSnapshot snapshot)
        {
            if (snapshot.EntityId == 0 ||
                snapshot.ServerTick > ServerTick ||
                NpcCount >= ProtocolConstants.MaxReplicatedNpcs)
            {
                return false;
            }

            EnsureNpcCapacity(NpcCount + 1);
            _npcs[NpcCount++] = snapshot;
            return true;
        }

        /// <summary>
        /// Same rules, keyed by the 32-bit EffectId and capped at 32.
        /// </summary>
        public bool TryAdd(in AreaEffectSnapshot snapshot)
        {
            if (snapshot.EffectId == 0 ||
                snapshot.ServerTick > ServerTick ||
                AreaEffectCount >= ProtocolConstants.MaxReplicatedAreaEffects)
            {
                return false;
            }

            EnsureAreaEffectCapacity(AreaEffectCount + 1);
            _areaEffects[AreaEffectCount++] = snapshot;
            return true;
        }

        /// <summary>
        /// Sorts each live prefix in ascending identity order and then checks for duplicates. If a
        /// duplicate exists, it throws InvalidOperationException, leaving the arrays sorted and the
        /// counts unchanged.
        /// </summary>
        public void SortAndValidate()
        {
            // With a count of zero or one, the right bound is -1 or 0, so the sort loop does not
            // run.
            SortPlayers(_players, 0, PlayerCount - 1);
            SortNpcs(_npcs, 0, NpcCount - 1);
            SortAreaEffects(_areaEffects, 0, AreaEffectCount - 1);
            EnsureUniqueIdentities();
        }

        /// <summary>
        /// Sorts nothing; it only confirms that each prefix is already strictly ascending, which
        /// also rules out duplicates.
        /// </summary>
        public void ValidateSortedAndUnique()
        {
            EnsureStrictlyIncreasingIdentities();
        }

        /// <summary>
        /// The uint cast folds the negative check into one comparison: index -1 becomes 4294967295
        /// and fails against any count.
        /// </summary>
        public PlayerSnapshot GetPlayer(int index)
        {
            if ((uint)index >= (uint)PlayerCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _players[index];
        }

        public NpcSnapshot GetNpc(int index)
        {
            if ((uint)index >= (uint)NpcCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _npcs[index];
        }

        public AreaEffectSnapshot GetAreaEffect(int index)
        {
            if ((uint)index >= (uint)AreaEffectCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _areaEffects[index];
        }

        /// <summary>
        /// Binary search over the live prefix, which must already be ascending by ConnectionId; on
        /// a miss it returns false with a default snapshot. Example with ids 3, 8, 15 when
        /// searching for 9: the middle index 1 holds 8, so lower moves to 2; index 2 holds 15, so
        /// upper drops to 1 and the loop ends.
        /// </summary>
        public bool TryFindPlayer(ulong connectionId, out PlayerSnapshot snapshot)
        {
            int lower = 0;
            int upper = PlayerCount - 1;
            while (lower <= upper)
            {
                // Adding half the span to lower avoids computing lower + upper, which could
                // overflow int.
                int middle = lower + ((upper - lower) / 2);
                PlayerSnapshot candidate = _players[middle];
                if (candidate.ConnectionId == connectionId)
                {
                    snapshot = candidate;
                    return true;
                }

                if (candidate.ConnectionId < connectionId)
                {
                    lower = middle + 1;
                }
                else
                {
                    upper = middle - 1;
                }
            }

            snapshot = default;
            return false;
        }

        /// <summary>
        /// Same search keyed by EntityId; the NPC prefix must be sorted.
        /// </summary>
        public bool TryFindNpc(ulong entityId, out NpcSnapshot snapshot)
        {
            int lower = 0;
            int upper = NpcCount - 1;
            while (lower <= upper)
            {
                int middle = lower + ((upper - lower) / 2);
                NpcSnapshot candidate = _npcs[middle];
                if (candidate.EntityId == entityId)
                {
                    snapshot = candidate;
                    return true;
                }

                if (candidate.EntityId < entityId)
                {
                    lower = middle + 1;
                }
                else
                {
                    upper = middle - 1;
                }
            }

            snapshot = default;
            return false;
        }

        /// <summary>
        /// Same search over area effects, keyed by the 32-bit EffectId.
        /// </summary>
        public bool TryFindAreaEffect(uint effectId, out AreaEffectSnapshot snapshot)
        {
            int lower = 0;
            int upper = AreaEffectCount - 1;
            while (lower <= upper)
            {
                int middle = lower + ((upper - lower) / 2);
                AreaEffectSnapshot candidate = _areaEffects[middle];
                if (candidate.EffectId == effectId)
                {
                    snapshot = candidate;
                    return true;
                }

                if (candidate.EffectId < effectId)
                {
                    lower = middle + 1;
                }
                else
                {
                    upper = middle - 1;
                }
            }

            snapshot = default;
            return false;
        }

        /// <summary>
        /// Copies source's frame id, tick, counts and live records into this frame, keeping their
        /// order, so a sorted source yields a sorted copy. Entries beyond the counts are not
        /// copied, and this frame's arrays are never shrunk to match.
        /// </summary>
        public void CopyFrom(SnapshotStateFrame source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            FrameId = source.FrameId;
            ServerTick = source.ServerTick;
            PlayerCount = source.PlayerCount;
            NpcCount = source.NpcCount;
            AreaEffectCount = source.AreaEffectCount;
            // Growth must precede Array.Copy, which throws if the destination is shorter than the
            // count.
            EnsurePlayerCapacity(PlayerCount);
            EnsureNpcCapacity(NpcCount);
            EnsureAreaEffectCapacity(AreaEffectCount);
            Array.Copy(source._players, _players, PlayerCount);
            Array.Copy(source._npcs, _npcs, NpcCount);
            Array.Copy(source._areaEffects, _areaEffects, AreaEffectCount);
        }

        /// <summary>
        /// Clears the identity and counts but keeps the arrays. Afterwards ServerTick is 0, so only
        /// records stamped at tick 0 pass TryAdd's tick check.
        /// </summary>
        public void Invalidate()
        {
            FrameId = 0;
            ServerTick = 0;
            PlayerCount = 0;
            NpcCount = 0;
            AreaEffectCount = 0;
        }

        private void EnsurePlayerCapacity(int required)
        {
            EnsureCapacity(ref _players, required, ProtocolConstants.MaxReplicatedPlayers);
        }

        private void EnsureNpcCapacity(int required)
        {
            EnsureCapacity(ref _npcs, required, ProtocolConstants.MaxReplicatedNpcs);
        }

        private void EnsureAreaEffectCapacity(int required)
        {
            EnsureCapacity(ref _areaEffects, required, ProtocolConstants.MaxReplicatedAreaEffects);
        }

        /// <summary>
        /// Grows to double the current length, or to the required size if that is larger, never
        /// past maximum; Array.Resize keeps existing entries. Example: length 32 and required 33
        /// give 64, while length 200 and required 201 give min(256, 400) = 256.
        /// </summary>
        private static void EnsureCapacity<T>(ref T[] values, int required, int maximum)
        {
            if (required <= values.Length)
            {
                return;
            }

            int doubled = values.Length * 2;
            int capacity = Math.Min(maximum, Math.Max(required, doubled));
            Array.Resize(ref values, capacity);
        }

        /// <summary>
        /// Because the arrays were just sorted, equal ids are adjacent, so comparing each entry
        /// with its predecessor finds every duplicate. Players are checked first, then NPCs, then
        /// area effects, so the first kind with a duplicate decides the message.
        /// </summary>
        private void EnsureUniqueIdentities()
        {
            for (int index = 1; index < PlayerCount; index++)
            {
                if (_players[index - 1].ConnectionId == _players[index].ConnectionId)
                {
                    throw new InvalidOperationException("Duplicate player in snapshot state.");
                }
            }

            for (int index = 1; index < NpcCount; index++)
            {
                if (_npcs[index - 1].EntityId == _npcs[index].EntityId)
                {
                    throw new InvalidOperationException("Duplicate NPC in snapshot state.");
                }
            }

            for (int index = 1; index < AreaEffectCount; index++)
            {
                if (_areaEffects[index - 1].EffectId == _areaEffects[index].EffectId)
                {
                    throw new InvalidOperationException("Duplicate area effect in snapshot state.");
                }
            }
        }

        /// <summary>
        /// Using &gt;= rejects both a descending pair and a duplicate with one comparison; for
        /// example, ids 4, 4 and ids 5, 4 both throw.
        /// </summary>
        private void EnsureStrictlyIncreasingIdentities()
        {
            for (int index = 1; index < PlayerCount; index++)
            {
                if (_players[index - 1].ConnectionId >= _players[index].ConnectionId)
                {
                    throw new InvalidOperationException(
                        "Players are not strictly ordered in snapshot state.");
                }
            }

            for (int index = 1; index < NpcCount; index++)
            {
                if (_npcs[index - 1].EntityId >= _npcs[index].EntityId)
                {
                    throw new InvalidOperationException(
                        "NPCs are not strictly ordered in snapshot state.");
                }
            }

            for (int index = 1; index < AreaEffectCount; index++)
            {
                if (_areaEffects[index - 1].EffectId >= _areaEffects[index].EffectId)
                {
                    throw new InvalidOperationException(
                        "Area effects are not strictly ordered in snapshot state.");
                }
            }
        }

        /// <summary>
        /// In-place quicksort of values[left..right] by ConnectionId, partitioning around the
        /// middle element's id. It is not stable, which has no effect here because SortAndValidate
        /// rejects equal ids afterwards.
        /// </summary>
        private static void SortPlayers(PlayerSnapshot[] values, int left, int right)
        {
            while (left < right)
            {
                int scanLeft = left;
                int scanRight = right;
                // The pivot id is copied out, so it stays fixed when its slot is swapped.
                ulong pivot = values[left + ((right - left) / 2)].ConnectionId;
                // Example with ids 5, 1, 4, 2, 3: the pivot is 4. The scans stop at 5 and 3 and
                // swap them to give 3, 1, 4, 2, 5. They then stop at 4 and 2 and swap again to
                // give 3, 1, 2, 4, 5, which leaves scanLeft 3 and scanRight 2.
                while (scanLeft <= scanRight)
                {
                    // The scans need no bounds checks: the pivot value lies inside the range, and
                    // each swap leaves entries that stop both scans before they pass its ends.
                    while (values[scanLeft].ConnectionId < pivot)
                    {
                        scanLeft++;
                    }

                    while (values[scanRight].ConnectionId > pivot)
                    {
                        scanRight--;
                    }

                    if (scanLeft <= scanRight)
                    {
                        PlayerSnapshot swap = values[scanLeft];
                        values[scanLeft] = values[scanRight];
                        values[scanRight] = swap;
                        scanLeft++;
                        scanRight--;
                    }
                }

                // Once partitioning ends, scanRight is below scanLeft. Entries
                // strictly between the two already equal the pivot and need no further sorting.
                int leftDistance = scanRight - left;
                // In the example above, leftDistance 2 exceeds rightDistance 1, so indices 3..4 go
                // to the recursive call and the loop continues on 0..2.
                int rightDistance = right - scanLeft;
                // Recursing into the shorter side and looping on the longer keeps the stack depth
                // within about log2 of the count, roughly 8 calls for 256 players.
                if (leftDistance < rightDistance)
                {
                    if (left < scanRight)
                    {
                        SortPlayers(values, left, scanRight);
                    }

                    left = scanLeft;
                }
                else
                {
                    if (scanLeft < right)
                    {
                        SortPlayers(values, scanLeft, right);
                    }

                    right = scanRight;
                }
            }
        }

        /// <summary>
        /// Same quicksort as SortPlayers, keyed by EntityId.
        /// </summary>
        private static void SortNpcs(NpcSnapshot[] values, int left, int right)
        {
            while (left < right)
            {
                int scanLeft = left;
                int scanRight = right;
                ulong pivot = values[left + ((right - left) / 2)].EntityId;
                while (scanLeft <= scanRight)
                {
                    while (values[scanLeft].EntityId < pivot)
                    {
                        scanLeft++;
                    }

                    while (values[scanRight].EntityId > pivot)
                    {
                        scanRight--;
                    }

                    if (scanLeft <= scanRight)
                    {
                        NpcSnapshot swap = values[scanLeft];
                        values[scanLeft] = values[scanRight];
                        values[scanRight] = swap;
                        scanLeft++;
                        scanRight--;
                    }
                }

                int leftDistance = scanRight - left;
                int rightDistance = right - scanLeft;
                if (leftDistance < rightDistance)
                {
                    if (left < scanRight)
                    {
                        SortNpcs(values, left, scanRight);
                    }

                    left = scanLeft;
                }
                else
                {
                    if (scanLeft < right)
                    {
                        SortNpcs(values, scanLeft, right);
                    }

                    right = scanRight;
                }
            }
        }

        /// <summary>
        /// Same quicksort, keyed by the 32-bit EffectId.
        /// </summary>
        private static void SortAreaEffects(AreaEffectSnapshot[] values, int left, int right)
        {
            while (left < right)
            {
                int scanLeft = left;
                int scanRight = right;
                uint pivot = values[left + ((right - left) / 2)].EffectId;
                while (scanLeft <= scanRight)
                {
                    while (values[scanLeft].EffectId < pivot)
                    {
                        scanLeft++;
                    }

                    while (values[scanRight].EffectId > pivot)
                    {
                        scanRight--;
                    }

                    if (scanLeft <= scanRight)
                    {
                        AreaEffectSnapshot swap = values[scanLeft];
                        values[scanLeft] = values[scanRight];
                        values[scanRight] = swap;
                        scanLeft++;
                        scanRight--;
                    }
                }

                int leftDistance = scanRight - left;
                int rightDistance = right - scanLeft;
                if (leftDistance < rightDistance)
                {
                    if (left < scanRight)
                    {
                        SortAreaEffects(values, left, scanRight);
                    }

                    left = scanLeft;
                }
                else
                {
                    if (scanLeft < right)
                    {
                        SortAreaEffects(values, scanLeft, right);
                    }

                    right = scanRight;
                }
            }
        }
    }
}
