/*
 * Stages one server snapshot frame at a time from chunked datagrams into fixed, preallocated
 * arrays of players, NPCs and area effects, each kept sorted by id. A caller first passes every
 * chunk header to BeginChunk, which validates it, starts or restarts staging (optionally seeded
 * from a committed baseline frame), and rejects stale or repeated chunks. The caller then stages
 * records with the TryAdd, kinematic and removal methods, and finishes with CompleteChunk. Once
 * IsComplete holds, TryCopyTo copies the staged entities into a destination frame and
 * MarkPublished frees the slot for the next frame. Per-frame operation sets make sure each entity
 * is touched at most once per kind of operation.
 */
using System;
using MMO.Shared.Protocol;

namespace MMO.ClientCore
{
    /// <summary>
    /// Client-side staging maps the generic server <see cref="MmoRealtimeChunk"/> carrier into
    /// single immutable published/disposable replacement frames. Assembly, authorized semantic merge,
    /// and exhaustive freshness/known-entity validation are allocation-free and immutability-preserving.
    /// </summary>
    public sealed class AtomicSnapshotAssembler
    {
        /// <summary>
        /// Staging storage for players, kept sorted by ConnectionId in the first PlayerCount slots.
        /// The length of 512 is the hard cap that TryAddPlayer checks before inserting.
        /// </summary>
        private readonly PlayerSnapshot[] _players = new PlayerSnapshot[512];
        /// <summary>
        /// NPC staging storage, sorted by EntityId over the first NpcCount slots, with a cap of
        /// 128.
        /// </summary>
        private readonly NpcSnapshot[] _npcs = new NpcSnapshot[128];
        /// <summary>
        /// Area effect staging storage, sorted by EffectId over the first AreaEffectCount slots,
        /// with a cap of 64.
        /// </summary>
        private readonly AreaEffectSnapshot[] _areaEffects = new AreaEffectSnapshot[64];
        /// <summary>
        /// Ids whose player state has already been claimed in this frame. Full adds, semantic
        /// merges and removals each claim here, so a second state operation on the same id is
        /// refused.
        /// </summary>
        private readonly FixedUlongSet _playerStateOperations = new(512);
        /// <summary>
        /// Ids whose player movement has already been claimed in this frame. Full player adds,
        /// kinematic samples and removals claim here, so a full add rules out a later kinematic
        /// sample for the same player.
        /// </summary>
        private readonly FixedUlongSet _playerKinematicOperations = new(512);
        /// <summary>
        /// A single claim set for NPCs, shared by full NPC adds, NPC kinematic samples and NPC
        /// removals. Only one of these can succeed per NPC per frame.
        /// </summary>
        private readonly FixedUlongSet _npcOperations = new(128);
        private readonly FixedUlongSet _areaEffectOperations = new(64);
        /// <summary>
        /// One bit per chunk index that CompleteChunk has recorded. For example, bit 2 is set once
        /// chunk 2 completes.
        /// </summary>
        private uint _receivedChunkBits;

        /// <summary>
        /// True while a frame is being staged. It is cleared by MarkPublished and Invalidate, and
        /// set again by Initialize.
        /// </summary>
        public bool IsActive { get; private set; }
        public uint FrameId { get; private set; }
        public uint BaselineFrameId { get; private set; }
        public ulong ServerTick { get; private set; }
        public ushort ChunkCount { get; private set; }
        public ushort ExpectedPlayerCount { get; private set; }
        public ushort ExpectedNpcCount { get; private set; }
        public ushort ExpectedAreaEffectCount { get; private set; }
        public ushort ReplicationBudgetBytes { get; private set; }
        public ushort ReplicationBytesUsed { get; private set; }
        public ushort DeferredEntityCount { get; private set; }
        public ushort BudgetDeferredEntityCount { get; private set; }
        public ushort HighFrequencyEntityCount { get; private set; }
        public ushort MediumFrequencyEntityCount { get; private set; }
        public ushort LowFrequencyEntityCount { get; private set; }
        public SnapshotFrameFlags FrameFlags { get; private set; }
        public byte AcknowledgementSlot { get; private set; }
        public int PlayerCount { get; private set; }
        public int NpcCount { get; private set; }
        public int AreaEffectCount { get; private set; }

        public SnapshotChunkBeginResult BeginChunk(
            in SnapshotChunkHeader header, uint lastPublishedFrameId, out bool discardedIncompleteFrame)
        {
            return BeginChunk(in header, lastPublishedFrameId, null, out discardedIncompleteFrame);
        }

        public SnapshotChunkBeginResult BeginChunk(
            in SnapshotChunkHeader header, uint lastPublishedFrameId,
            SnapshotStateFrame baseline, out bool discardedIncompleteFrame)
        {
            return BeginChunk(
                in header,
                lastPublishedFrameId,
                baseline,
                out discardedIncompleteFrame,
                out _);
        }

        // Internal seam lets transport-owned diagnostics observe the exact
        // staging discard without making the public client API larger.
        internal SnapshotChunkBeginResult BeginChunk(
            in SnapshotChunkHeader header, uint lastPublishedFrameId,
            SnapshotStateFrame baseline, out bool discardedIncompleteFrame,
            out IncompleteSnapshotFrameDiscard discard)
        {
            // Both out values are assigned first, so every early return leaves them in a defined
            // "no discard" state.
            discardedIncompleteFrame = false;
            discard = default;
            if (!IsHeaderValid(in header))
            {
                return SnapshotChunkBeginResult.Invalid;
            }

            // Already-published data is stale even if it was never cleared.
            if (lastPublishedFrameId != 0 &&
                !SequenceMath.IsNewer(header.FrameId, lastPublishedFrameId))
            {
                return SnapshotChunkBeginResult.Ignored;
            }

            // Four cases follow. If nothing is staged, the header starts a new frame. If the frame
            // id matches, the header must repeat the staged metadata. If the frame is newer, the
            // incomplete frame is dropped and replaced. If it is older, the chunk is ignored.
            if (!IsActive)
            {
                if (!Initialize(in header, baseline))
                {
                    return SnapshotChunkBeginResult.Invalid;
                }
            }
            else if (header.FrameId == FrameId)
            {
                // A chunk that claims the current frame id but carries different metadata makes
                // the whole staged frame untrustworthy, so everything staged so far is discarded.
                if (!MetadataMatches(in header))
                {
                    Invalidate();
                    return SnapshotChunkBeginResult.Invalid;
                }
            }
            else if (SequenceMath.IsNewer(header.FrameId, FrameId))
            {
                // At this point ChunkCount and _receivedChunkBits still describe the old frame.
                // Example: with ChunkCount 3 the mask is 0b111; if bits 0b101 were received, the
                // missing bits reported are 0b010.
                discardedIncompleteFrame = true;
                // A count of 32 is handled separately because C# masks a uint shift count to five
                // bits. That makes 1u << 32 equal 1, and subtracting one would give 0 instead of a
                // full mask.
                var mask = ChunkCount == 32
                    ? uint.MaxValue
                    : (1u << ChunkCount) - 1u;
                discard = new IncompleteSnapshotFrameDiscard(
                    FrameId, ServerTick, ChunkCount, _receivedChunkBits,
                    mask & ~_receivedChunkBits, header.FrameId, header.ServerTick,
                    NonZeroSequenceDistance(header.FrameId, FrameId), FrameFlags);
                // The discard record is built before Initialize overwrites FrameId, ServerTick and
                // the chunk bits it reads from.
                if (!Initialize(in header, baseline))
                {
                    return SnapshotChunkBeginResult.Invalid;
                }
            }
            else
            {
                return SnapshotChunkBeginResult.Ignored;
            }

            // Returning Ignored for an index that already completed keeps a repeated chunk from
            // staging its entries a second time. ChunkIndex is below ChunkCount here, so the shift
            // selects a single distinct bit.
            var bit = 1u << header.ChunkIndex;
            return (_receivedChunkBits & bit) == 0
                ? SnapshotChunkBeginResult.Accepted
                : SnapshotChunkBeginResult.Ignored;
        }

        /// <summary>
        /// Gives the forward distance from older to newer, allowing the uint counter to have
        /// wrapped. Example: older = uint.MaxValue − 5 and newer = 3 gives MaxValue − (MaxValue −
        /// 5) + 3 = 8. Without wrap, 10 and 7 give 3.
        /// </summary>
        private static uint NonZeroSequenceDistance(uint newer, uint older)
        {
            return newer < older ? uint.MaxValue - older + newer : newer - older;
        }

        /// <summary>Adds one complete authoritative player observation. Callers enforce operation budgets before decode.</summary>
        public bool TryAddPlayer(in PlayerSnapshot snapshot)
        {
            // Passing true claims both the state and movement slots. A full observation therefore
            // also blocks any later kinematic sample for this player in the same frame.
            if (!CanProcessPlayerState(snapshot.ConnectionId, snapshot.ServerTick, true))
            {
                return false;
            }

            // The binary search returns the lower bound. If the id is already staged, for example
            // from the baseline, the snapshot replaces that entry in place; otherwise it is
            // inserted at this index to keep the array sorted.
            var index = FindPlayerInsertionIndex(snapshot.ConnectionId);
            if (index < PlayerCount && _players[index].ConnectionId == snapshot.ConnectionId)
            {
                _players[index] = snapshot;
                return true;
            }

            // The operation claims made above stay in place even when this capacity check rejects
            // the insert.
            if (PlayerCount >= _players.Length)
            {
                return false;
            }

            InsertPlayer(index, in snapshot);
            return true;
        }

        /// <summary>
        /// Merges a semantic-only observation through the authorization boundary.
        /// It never modifies/claims movement and never stages a synthetic entity for an absent target.
        /// </summary>
        public bool TryAddPlayerSemantic(in PlayerSnapshot snapshot)
        {
            // The lookup runs first, so a semantic merge for an absent player fails before any
            // claim is made. Only the state slot is claimed, which leaves the movement slot free
            // for a kinematic sample.
            int index = FindPlayer(snapshot.ConnectionId);
            if (index < 0 ||
                !CanProcessPlayerState(snapshot.ConnectionId, snapshot.ServerTick, false))
            {
                return false;
            }

            _players[index] = snapshot;
            return true;
        }

        public bool TryAddNpc(in NpcSnapshot snapshot)
        {
            // CanProcess claims the id in the shared NPC set. A kinematic sample for the same NPC
            // later in this frame is then refused as a duplicate operation.
            if (!CanProcess(snapshot.EntityId, snapshot.ServerTick, _npcOperations))
            {
                return false;
            }

            var index = FindNpcInsertionIndex(snapshot.EntityId);
            if (index < NpcCount && _npcs[index].EntityId == snapshot.EntityId)
            {
                _npcs[index] = snapshot;
                return true;
            }

            if (NpcCount >= _npcs.Length)
            {
                return false;
            }

            InsertNpc(index, in snapshot);
            return true;
        }

        public bool TryAddAreaEffect(in AreaEffectSnapshot snapshot)
        {
            if (!CanProcess(snapshot.EffectId, snapshot.ServerTick, _areaEffectOperations))
            {
                return false;
            }

            // Same lower-bound replace-or-insert pattern as for players, keyed by the 32-bit
            // EffectId.
            var index = FindAreaEffectInsertionIndex(snapshot.EffectId);
            if (index < AreaEffectCount && _areaEffects[index].EffectId == snapshot.EffectId)
            {
                _areaEffects[index] = snapshot;
                return true;
            }

            if (AreaEffectCount >= _areaEffects.Length)
            {
                return false;
            }

            InsertAreaEffect(index, in snapshot);
            return true;
        }

        /// <summary>
        /// Applies one authoritative movement sample only against a committed baseline and only
        /// during exact full-pose rendering. The staged presentation derives deterministically
        /// from the published-baseline pose plus elapsed server sample time.
        /// </summary>
        public bool TryAddPlayerKinematic(in RemoteKinematicSample sample)
        {
            return TryAddPlayerKinematicDetailed(in sample) == SnapshotKinematicApplyResult.Accepted;
        }

        /// <summary>Same atomic movement claim as <see cref="TryAddPlayerKinematic"/> with a bounded failure cause.</summary>
        public SnapshotKinematicApplyResult TryAddPlayerKinematicDetailed(
            in RemoteKinematicSample sample)
        {
            // The lookup happens before the activity check. This is harmless because an inactive
            // assembler has PlayerCount 0, so the index would be -1 anyway.
            var index = FindPlayer(sample.EntityId);
            if (!IsActive)
            {
                return SnapshotKinematicApplyResult.InactiveFrame;
            }
            // Kinematic samples need a baseline pose to project from. Full frames (BaselineFrameId
            // 0) reject them, even for players added in full earlier in the same frame.
            if (BaselineFrameId == 0)
            {
                return SnapshotKinematicApplyResult.MissingBaseline;
            }
            if (index < 0)
            {
                return SnapshotKinematicApplyResult.MissingEntity;
            }
            // The movement slot is claimed before projecting. A sample whose projection fails
            // still uses up the single movement operation for this player.
            if (!_playerKinematicOperations.TryAdd(sample.EntityId))
            {
                return SnapshotKinematicApplyResult.DuplicateOperation;
            }

            var replacement = default(PlayerSnapshot);
            // The projection starts from the currently staged entry and the frame's ServerTick. On
            // success the tuple expression writes the replacement into the array and yields
            // Accepted; on failure the staged entry is left unchanged.
            return RemoteKinematicProjection.TryApplyPlayer(
                in sample, ServerTick, in _players[index], out replacement)
                ? (_players[index] = replacement, SnapshotKinematicApplyResult.Accepted).Item2
                : SnapshotKinematicApplyResult.InvalidProjection;
        }

        public bool TryAddNpcKinematic(in RemoteKinematicSample sample)
        {
            return TryAddNpcKinematicDetailed(in sample) == SnapshotKinematicApplyResult.Accepted;
        }

        /// <summary>Same atomic movement claim as <see cref="TryAddNpcKinematic"/> with a bounded failure cause.</summary>
        public SnapshotKinematicApplyResult TryAddNpcKinematicDetailed(
            in RemoteKinematicSample sample)
        {
            var index = FindNpc(sample.EntityId);
            if (!IsActive)
            {
                return SnapshotKinematicApplyResult.InactiveFrame;
            }
            if (BaselineFrameId == 0)
            {
                return SnapshotKinematicApplyResult.MissingBaseline;
            }
            if (index < 0)
            {
                return SnapshotKinematicApplyResult.MissingEntity;
            }
            // This uses the same claim set as TryAddNpc and NPC removal. A full NPC observation
            // and a kinematic sample for the same NPC therefore cannot both be applied in one
            // frame.
            if (!_npcOperations.TryAdd(sample.EntityId))
            {
                return SnapshotKinematicApplyResult.DuplicateOperation;
            }

            var replacement = default(NpcSnapshot);
            return RemoteKinematicProjection.TryApplyNpc(
                in sample, ServerTick, in _npcs[index], out replacement)
                ? (_npcs[index] = replacement, SnapshotKinematicApplyResult.Accepted).Item2
                : SnapshotKinematicApplyResult.InvalidProjection;
        }

        // Receivers already retain committed replicated entities. These accessors
        // let sample handling choose its preserving presentation velocity policy.
        public bool TryGetPlayerBaseline(ulong connectionId, out PlayerSnapshot snapshot)
        {
            // Returns the currently staged entry, which starts as the baseline copy but may
            // already have been replaced by an earlier operation in this frame. A full frame
            // (BaselineFrameId 0) never reports a baseline.
            var index = FindPlayer(connectionId);
            if (!IsActive || BaselineFrameId == 0 || index < 0)
            {
                snapshot = default;
                return false;
            }

            snapshot = _players[index];
            return true;
        }

        public bool TryGetNpcBaseline(ulong entityId, out NpcSnapshot snapshot)
        {
            var index = FindNpc(entityId);
            if (!IsActive || BaselineFrameId == 0 || index < 0)
            {
                snapshot = default;
                return false;
            }

            snapshot = _npcs[index];
            return true;
        }

        public bool TryGetAreaEffectBaseline(uint effectId, out AreaEffectSnapshot snapshot)
        {
            var index = FindAreaEffect(effectId);
            if (!IsActive || BaselineFrameId == 0 || index < 0)
            {
                snapshot = default;
                return false;
            }

            snapshot = _areaEffects[index];
            return true;
        }

        public bool TryRemove(in ReplicatedEntityRemove removal)
        {
            // Id 0 is never a valid entity, matching the nonzero checks used by the add paths.
            if (!IsActive || removal.EntityId == 0)
            {
                return false;
            }

            // Each arm claims its operation slots before checking that the entity exists. A
            // removal of an absent id therefore still uses up that id's slots for this frame. For
            // players, a successful state claim followed by a failed movement claim leaves the
            // state claim in place.
            return removal.Kind switch
            {
                ReplicatedEntityKind.Player =>
                    _playerStateOperations.TryAdd(removal.EntityId) &&
                    _playerKinematicOperations.TryAdd(removal.EntityId) &&
                    RemovePlayer(removal.EntityId),
                ReplicatedEntityKind.NonPlayerCharacter =>
                    _npcOperations.TryAdd(removal.EntityId) && RemoveNpc(removal.EntityId),
                ReplicatedEntityKind.AreaEffect =>
                    removal.EntityId <= uint.MaxValue &&
                    _areaEffectOperations.TryAdd(removal.EntityId) &&
                    RemoveAreaEffect((uint)removal.EntityId),
                _ => false
            };
        }

        /// <summary>
        /// Removes a batch all-or-nothing. Every id is checked to be sorted, unclaimed and present
        /// before anything changes, so a rejected batch leaves the staging arrays and claim sets
        /// untouched.
        /// </summary>
        public bool TryRemoveBatch(ReplicatedEntityKind kind, ReadOnlySpan<ulong> entityIds)
        {
            // An empty batch returns false. This also guarantees that the area effect validator
            // can read the last element.
            if (!IsActive || entityIds.IsEmpty)
            {
                return false;
            }

            switch (kind)
            {
                case ReplicatedEntityKind.Player:
                    if (!ValidatePlayerRemovalBatch(entityIds))
                    {
                        return false;
                    }
                    // Commit operation claims only after all preflight checks.
                    ClaimOperations(entityIds, _playerStateOperations, _playerKinematicOperations);
                    // Compaction can run as a single merge pass because validation proved the ids
                    // are strictly increasing and all present.
                    CompactPlayers(entityIds);
                    return true;

                case ReplicatedEntityKind.NonPlayerCharacter:
                    if (!ValidateNpcRemovalBatch(entityIds))
                    {
                        return false;
                    }
                    ClaimOperations(entityIds, _npcOperations);
                    CompactNpcs(entityIds);
                    return true;

                case ReplicatedEntityKind.AreaEffect:
                    if (!ValidateAreaEffectRemovalBatch(entityIds))
                    {
                        return false;
                    }
                    ClaimOperations(entityIds, _areaEffectOperations);
                    CompactAreaEffects(entityIds);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>Records an accepted chunk whose entries were already staged exactly once.</summary>
        public bool CompleteChunk(in SnapshotChunkHeader header, int entriesReceived)
        {
            // Any mismatch, including a chunk whose decoded entry count differs from its header,
            // invalidates the whole staged frame rather than just this chunk.
            if (!IsActive || !MetadataMatches(in header) || entriesReceived != header.EntriesInChunk)
            {
                Invalidate();
                return false;
            }

            // Setting the bit only here, after all entries were staged, is what lets BeginChunk
            // treat a chunk as already received.
            _receivedChunkBits |= 1u << header.ChunkIndex;
            return true;
        }

        /// <summary>
        /// Requires every chunk and exact entity counts. A frame whose chunks all arrived but whose
        /// adds and removals do not produce the advertised totals never becomes complete.
        /// </summary>
        public bool IsComplete => IsActive && HasAllChunks &&
            PlayerCount == ExpectedPlayerCount &&
            NpcCount == ExpectedNpcCount &&
            AreaEffectCount == ExpectedAreaEffectCount;

        /// <summary>True when every advertised byte stream finished, including streams that carry no records.</summary>
        public bool HasAllChunks
        {
            get
            {
                if (!IsActive)
                {
                    return false;
                }

                // Example: ChunkCount 5 expects 0b11111. A count of 32 uses the full mask because
                // 1u << 32 wraps to 1 in C#.
                var expectedMask = ChunkCount == 32
                    ? uint.MaxValue
                    : (1u << ChunkCount) - 1u;
                return _receivedChunkBits == expectedMask;
            }
        }

        public PlayerSnapshot GetPlayer(int index)
        {
            // The unsigned comparison rejects negative indexes and indexes at or above the count
            // in one test.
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
        /// Copies a completed staging frame into a destination that the caller will
        /// atomically publish. The destination is invalidated on failure and the source
        /// remains complete so no partially published state ever becomes visible.
        /// </summary>
        public bool TryCopyTo(SnapshotStateFrame destination)
        {
            if (!IsComplete || destination == null)
            {
                return false;
            }

            // The destination is reset to this frame's id and tick before any records are added.
            // Every failure path therefore leaves it reset-then-invalidated rather than holding a
            // mix of frames.
            destination.Reset(FrameId, ServerTick);
            for (var i = 0; i < PlayerCount; i++)
            {
                // Each record is copied into a local because the destination's TryAdd takes it by
                // ref, so the staged array element is not passed directly.
                var snapshot = _players[i];
                if (!destination.TryAdd(ref snapshot))
                {
                    destination.Invalidate();
                    return false;
                }
            }
            for (var i = 0; i < NpcCount; i++)
            {
                var snapshot = _npcs[i];
                if (!destination.TryAdd(ref snapshot))
                {
                    destination.Invalidate();
                    return false;
                }
            }
            for (var i = 0; i < AreaEffectCount; i++)
            {
                var snapshot = _areaEffects[i];
                if (!destination.TryAdd(ref snapshot))
                {
                    destination.Invalidate();
                    return false;
                }
            }

            // The three families are added one after another, so the destination is asked to sort
            // and validate the combined set before the caller publishes it.
            destination.SortAndValidate();
            return true;
        }

        // The source remains retained until the caller has atomically published
        // the copied immutable frame. Marking it inactive only lets the next
        // datagram reactivate this same preallocated staging slot.
        public void MarkPublished()
        {
            // Only the activity flag, chunk bits and counts are cleared. Metadata properties keep
            // their last values, and the claim sets are reset by the next Initialize.
            IsActive = false;
            _receivedChunkBits = 0;
            PlayerCount = 0;
            NpcCount = 0;
            AreaEffectCount = 0;
        }

        public void Invalidate()
        {
            // Invalidation and publication clear exactly the same state. In both cases the staged
            // frame simply stops being active.
            MarkPublished();
        }

        /// <summary>
        /// Copies every header field that MetadataMatches later compares, clears the counts and
        /// claim sets, then seeds the arrays from the baseline for a delta frame. It returns false
        /// and leaves the assembler inactive if the baseline does not fit.
        /// </summary>
        private bool Initialize(
            in SnapshotChunkHeader header, SnapshotStateFrame baseline)
        {
            IsActive = true;
            FrameId = header.FrameId;
            BaselineFrameId = header.BaselineFrameId;
            ServerTick = header.ServerTick;
            ChunkCount = header.ChunkCount;
            ExpectedPlayerCount = header.PlayerCount;
            ExpectedNpcCount = header.NpcCount;
            ExpectedAreaEffectCount = header.AreaEffectCount;
            ReplicationBudgetBytes = header.ReplicationBudgetBytes;
            ReplicationBytesUsed = header.ReplicationBytesUsed;
            DeferredEntityCount = header.DeferredEntityCount;
            BudgetDeferredEntityCount = header.BudgetDeferredEntityCount;
            HighFrequencyEntityCount = header.HighFrequencyEntityCount;
            MediumFrequencyEntityCount = header.MediumFrequencyEntityCount;
            LowFrequencyEntityCount = header.LowFrequencyEntityCount;
            FrameFlags = header.FrameFlags;
            AcknowledgementSlot = header.AcknowledgementSlot;
            _receivedChunkBits = 0;
            PlayerCount = 0;
            NpcCount = 0;
            AreaEffectCount = 0;
            // FixedUlongSet.Reset is an O(1) generation bump and preserves its
            // non-allocating reusable duplicate-sequence guard for this frame.
            _playerStateOperations.Reset();
            _playerKinematicOperations.Reset();
            _npcOperations.Reset();
            _areaEffectOperations.Reset();

            // A baseline id of 0 marks a full frame, which is staged from empty.
            if (BaselineFrameId == 0)
            {
                return true;
            }

            // The supplied baseline must be the exact committed frame the header names, and the
            // server tick may not move backwards relative to it.
            if (baseline == null ||
                !baseline.IsValid ||
                baseline.FrameId != BaselineFrameId ||
                ServerTick < baseline.ServerTick)
            {
                Invalidate();
                return false;
            }

            // Baseline records are contiguous, sorted, nonzero, duplicate-free, and
            // bounded by both entity families independently from the delta operation caps.
            for (var i = 0; i < baseline.PlayerCount; i++)
            {
                // Copying in order preserves the baseline's sorting, so the staged arrays start
                // out sorted and the binary searches stay correct.
                _players[PlayerCount++] = baseline.GetPlayer(i);
            }
            for (var i = 0; i < baseline.NpcCount; i++)
            {
                _npcs[NpcCount++] = baseline.GetNpc(i);
            }
            for (var i = 0; i < baseline.AreaEffectCount; i++)
            {
                _areaEffects[AreaEffectCount++] = baseline.GetAreaEffect(i);
            }

            return true;
        }

        private bool MetadataMatches(in SnapshotChunkHeader header)
        {
            // Every header field except EntriesInChunk must equal the staged value. ChunkIndex is
            // only range-checked, since it varies per chunk.
            return header.FrameId == FrameId &&
                   header.BaselineFrameId == BaselineFrameId &&
                   header.ServerTick == ServerTick &&
                   header.ChunkCount == ChunkCount &&
                   header.PlayerCount == ExpectedPlayerCount &&
                   header.NpcCount == ExpectedNpcCount &&
                   header.AreaEffectCount == ExpectedAreaEffectCount &&
                   header.ReplicationBudgetBytes == ReplicationBudgetBytes &&
                   header.ReplicationBytesUsed == ReplicationBytesUsed &&
                   header.DeferredEntityCount == DeferredEntityCount &&
                   header.BudgetDeferredEntityCount == BudgetDeferredEntityCount &&
                   header.HighFrequencyEntityCount == HighFrequencyEntityCount &&
                   header.MediumFrequencyEntityCount == MediumFrequencyEntityCount &&
                   header.LowFrequencyEntityCount == LowFrequencyEntityCount &&
                   header.FrameFlags == FrameFlags &&
                   header.AcknowledgementSlot == AcknowledgementSlot &&
                   header.ChunkIndex < ChunkCount;
        }

        private static bool IsHeaderValid(in SnapshotChunkHeader header)
        {
            bool acknowledgementRequested = (header.FrameFlags & SnapshotFrameFlags.AcknowledgementRequested) != 0;
            // Header limits: frame id nonzero, baseline older than the frame, between 1 and 32
            // chunks (one bit each in the received mask), entity totals within the wire caps, no
            // reserved flags set, a split flag only when there is more than one chunk, and an
            // acknowledgement slot below 8 when an acknowledgement is requested and 0 otherwise.
            return header.FrameId != 0 &&
                   (header.BaselineFrameId == 0 ||
                    SequenceMath.IsNewer(header.FrameId, header.BaselineFrameId)) &&
                   header.ChunkCount >= 1 && header.ChunkCount <= ProtocolConstants.MaxSnapshotChunksPerFrame &&
                   header.ChunkIndex < header.ChunkCount &&
                   header.PlayerCount <= ProtocolConstants.MaxReplicatedPlayers &&
                   header.NpcCount <= ProtocolConstants.MaxReplicatedNpcs &&
                   header.AreaEffectCount <= ProtocolConstants.MaxReplicatedAreaEffects &&
                   header.ReplicationBytesUsed <= header.ReplicationBudgetBytes &&
                   header.BudgetDeferredEntityCount <= header.DeferredEntityCount &&
                   header.HighFrequencyEntityCount +
                   header.MediumFrequencyEntityCount +
                   header.LowFrequencyEntityCount <= 352 &&
                   header.EntriesInChunk <= 352 &&
                   (header.FrameFlags & (SnapshotFrameFlags)0xFC) == 0 &&
                   ((header.FrameFlags & SnapshotFrameFlags.IndependentRemoteKinematics) == 0 ||
                    header.ChunkCount > 1) &&
                   (acknowledgementRequested
                       ? header.AcknowledgementSlot < ProtocolConstants.SnapshotAcknowledgementHistoryCapacity
                       : header.AcknowledgementSlot == 0);
        }

        private bool CanProcess(ulong entityId, ulong serverTick, FixedUlongSet operations)
        {
            // The claim is attempted last, so a record rejected for being inactive, having id 0 or
            // carrying a different tick does not use up its operation slot.
            return IsActive && entityId != 0 && serverTick == ServerTick && operations.TryAdd(entityId);
        }

        private bool CanProcessPlayerState(
            ulong entityId, ulong serverTick, bool claimKinematics)
        {
            // The state slot is claimed before the movement slot. When claimKinematics is true and
            // the movement slot is already taken, the state claim stays recorded even though the
            // call fails.
            return IsActive && entityId != 0 && serverTick == ServerTick &&
                   _playerStateOperations.TryAdd(entityId) &&
                   (!claimKinematics || _playerKinematicOperations.TryAdd(entityId));
        }

        private int FindPlayer(ulong connectionId)
        {
            // Turns the lower bound into an exact match or -1. Example: ids [10, 20, 30] and a
            // search for 25 give index 2, which holds 30, so the result is -1.
            var index = FindPlayerInsertionIndex(connectionId);
            return index < PlayerCount && _players[index].ConnectionId == connectionId ? index : -1;
        }

        private int FindNpc(ulong entityId)
        {
            var index = FindNpcInsertionIndex(entityId);
            return index < NpcCount && _npcs[index].EntityId == entityId ? index : -1;
        }

        private int FindAreaEffect(uint effectId)
        {
            var index = FindAreaEffectInsertionIndex(effectId);
            return index < AreaEffectCount && _areaEffects[index].EffectId == effectId ? index : -1;
        }

        private int FindPlayerInsertionIndex(ulong connectionId)
        {
            // Lower-bound binary search over the sorted prefix. For [10, 20, 30] and key 25:
            // middle 1 has 20 < 25, so low becomes 2; middle 2 has 30 ≥ 25, so high becomes 2; the
            // result is 2. The midpoint is computed as low plus half the gap.
            int low = 0, high = PlayerCount;
            while (low < high)
            {
                var middle = low + ((high - low) >> 1);
                if (_players[middle].ConnectionId < connectionId)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return low;
        }

        private int FindNpcInsertionIndex(ulong entityId)
        {
            int low = 0, high = NpcCount;
            while (low < high)
            {
                var middle = low + ((high - low) >> 1);
                if (_npcs[middle].EntityId < entityId)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return low;
        }

        private int FindAreaEffectInsertionIndex(uint effectId)
        {
            int low = 0, high = AreaEffectCount;
            while (low < high)
            {
                var middle = low + ((high - low) >> 1);
                if (_areaEffects[middle].EffectId < effectId)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return low;
        }

        private void InsertPlayer(int index, in PlayerSnapshot snapshot)
        {
            // Callers check capacity before calling. The overlapping Array.Copy shifts the tail
            // one slot right to open the gap, and it handles overlap correctly.
            var moved = PlayerCount - index;
            if (moved > 0)
            {
                Array.Copy(_players, index, _players, index + 1, moved);
            }

            _players[index] = snapshot;
            PlayerCount++;
        }

        private void InsertNpc(int index, in NpcSnapshot snapshot)
        {
            var moved = NpcCount - index;
            if (moved > 0)
            {
                Array.Copy(_npcs, index, _npcs, index + 1, moved);
            }

            _npcs[index] = snapshot;
            NpcCount++;
        }

        private void InsertAreaEffect(int index, in AreaEffectSnapshot snapshot)
        {
            var moved = AreaEffectCount - index;
            if (moved > 0)
            {
                Array.Copy(_areaEffects, index, _areaEffects, index + 1, moved);
            }

            _areaEffects[index] = snapshot;
            AreaEffectCount++;
        }

        private bool RemovePlayer(ulong connectionId)
        {
            var index = FindPlayer(connectionId);
            if (index < 0)
            {
                return false;
            }

            // The number of trailing entries is computed before the count drops. Those entries
            // then shift left over the removed slot; the stale last slot beyond the new count is
            // ignored.
            var moved = PlayerCount - index - 1;
            PlayerCount--;
            if (moved > 0)
            {
                Array.Copy(_players, index + 1, _players, index, moved);
            }

            return true;
        }

        private bool RemoveNpc(ulong entityId)
        {
            var index = FindNpc(entityId);
            if (index < 0)
            {
                return false;
            }

            var moved = NpcCount - index - 1;
            NpcCount--;
            if (moved > 0)
            {
                Array.Copy(_npcs, index + 1, _npcs, index, moved);
            }

            return true;
        }

        private bool RemoveAreaEffect(uint effectId)
        {
            var index = FindAreaEffect(effectId);
            if (index < 0)
            {
                return false;
            }

            var moved = AreaEffectCount - index - 1;
            AreaEffectCount--;
            if (moved > 0)
            {
                Array.Copy(_areaEffects, index + 1, _areaEffects, index, moved);
            }

            return true;
        }

        private bool ValidatePlayerRemovalBatch(ReadOnlySpan<ulong> entityIds)
        {
            // The checks are ordered from cheapest to most expensive. The length bound fails fast
            // before the ordering, claim and membership scans run.
            return entityIds.Length <= PlayerCount &&
                   AreStrictlyIncreasing(entityIds) &&
                   AreOperationsAvailable(entityIds, _playerStateOperations, _playerKinematicOperations) &&
                   ContainsEveryPlayer(entityIds);
        }

        private bool ValidateNpcRemovalBatch(ReadOnlySpan<ulong> entityIds)
        {
            return entityIds.Length <= NpcCount &&
                   AreStrictlyIncreasing(entityIds) &&
                   AreOperationsAvailable(entityIds, _npcOperations) &&
                   ContainsEveryNpc(entityIds);
        }

        private bool ValidateAreaEffectRemovalBatch(ReadOnlySpan<ulong> entityIds)
        {
            return entityIds.Length <= AreaEffectCount &&
                   entityIds[entityIds.Length - 1] <= uint.MaxValue &&
                   AreStrictlyIncreasing(entityIds) &&
                   AreOperationsAvailable(entityIds, _areaEffectOperations) &&
                   ContainsEveryAreaEffect(entityIds);
        }

        private bool ContainsEveryPlayer(ReadOnlySpan<ulong> entityIds)
        {
            // Merge walk over two sorted sequences: the cursor only moves forward, so the check
            // costs O(n + m) instead of a search per id. Advancing past each match also rejects an
            // id that appears twice.
            var current = 0;
            for (var i = 0; i < entityIds.Length; i++)
            {
                var entityId = entityIds[i];
                while (current < PlayerCount && _players[current].ConnectionId < entityId)
                {
                    current++;
                }

                if (current >= PlayerCount || _players[current].ConnectionId != entityId)
                {
                    return false;
                }
                current++;
            }

            return true;
        }

        private bool ContainsEveryNpc(ReadOnlySpan<ulong> entityIds)
        {
            var current = 0;
            for (var i = 0; i < entityIds.Length; i++)
            {
                var entityId = entityIds[i];
                while (current < NpcCount && _npcs[current].EntityId < entityId)
                {
                    current++;
                }

                if (current >= NpcCount || _npcs[current].EntityId != entityId)
                {
                    return false;
                }
                current++;
            }

            return true;
        }

        private bool ContainsEveryAreaEffect(ReadOnlySpan<ulong> entityIds)
        {
            var current = 0;
            for (var i = 0; i < entityIds.Length; i++)
            {
                var entityId = entityIds[i];
                while (current < AreaEffectCount && _areaEffects[current].EffectId < entityId)
                {
                    current++;
                }

                if (current >= AreaEffectCount || _areaEffects[current].EffectId != entityId)
                {
                    return false;
                }
                current++;
            }

            return true;
        }

        private void CompactPlayers(ReadOnlySpan<ulong> entityIds)
        {
            // Stable in-place compaction. Kept entries are copied down to the write position, and
            // the remove cursor advances only on a match, which relies on the batch being sorted
            // and fully present.
            var write = 0;
            var remove = 0;
            for (var read = 0; read < PlayerCount; read++)
            {
                var snapshot = _players[read];
                if (remove < entityIds.Length && entityIds[remove] == snapshot.ConnectionId)
                {
                    remove++;
                    continue;
                }

                _players[write++] = snapshot;
            }

            PlayerCount = write;
        }

        private void CompactNpcs(ReadOnlySpan<ulong> entityIds)
        {
            var write = 0;
            var remove = 0;
            for (var read = 0; read < NpcCount; read++)
            {
                var snapshot = _npcs[read];
                if (remove < entityIds.Length && entityIds[remove] == snapshot.EntityId)
                {
                    remove++;
                    continue;
                }

                _npcs[write++] = snapshot;
            }

            NpcCount = write;
        }

        private void CompactAreaEffects(ReadOnlySpan<ulong> entityIds)
        {
            var write = 0;
            var remove = 0;
            for (var read = 0; read < AreaEffectCount; read++)
            {
                var snapshot = _areaEffects[read];
                if (remove < entityIds.Length && entityIds[remove] == snapshot.EffectId)
                {
                    remove++;
                    continue;
                }

                _areaEffects[write++] = snapshot;
            }

            AreaEffectCount = write;
        }

        private static bool AreStrictlyIncreasing(ReadOnlySpan<ulong> entityIds)
        {
            // Rejecting a zero first id, together with strict increase, makes every id nonzero and
            // unique.
            if (entityIds.IsEmpty || entityIds[0] == 0)
            {
                return false;
            }

            for (var i = 1; i < entityIds.Length; i++)
            {
                if (entityIds[i] <= entityIds[i - 1])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AreOperationsAvailable(ReadOnlySpan<ulong> entityIds, FixedUlongSet first)
        {
            for (var i = 0; i < entityIds.Length; i++)
            {
                // Contains does not modify the set, so preflight can reject a batch without
                // leaving any partial claims behind.
                if (first.Contains(entityIds[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AreOperationsAvailable(
            ReadOnlySpan<ulong> entityIds, FixedUlongSet first, FixedUlongSet second)
        {
            for (var i = 0; i < entityIds.Length; i++)
            {
                var entityId = entityIds[i];
                if (first.Contains(entityId) || second.Contains(entityId))
                {
                    return false;
                }
            }

            return true;
        }

        private static void ClaimOperations(ReadOnlySpan<ulong> entityIds, FixedUlongSet operations)
        {
            for (var i = 0; i < entityIds.Length; i++)
            {
                // After validation each id is expected to be absent, so a failed insert throws
                // instead of silently skipping the claim.
                operations.AddKnownAbsent(entityIds[i]);
            }
        }

        private static void ClaimOperations(
            ReadOnlySpan<ulong> entityIds, FixedUlongSet first, FixedUlongSet second)
        {
            for (var i = 0; i < entityIds.Length; i++)
            {
                var entityId = entityIds[i];
                first.AddKnownAbsent(entityId);
                second.AddKnownAbsent(entityId);
            }
        }

        /// <summary>Small allocation-free open-addressed set with O(1) per-staging reset.</summary>
        private sealed class FixedUlongSet
        {
            /// <summary>
            /// A slot counts as occupied only when its generation equals _generation. Stale keys
            /// from earlier frames are therefore ignored without being cleared.
            /// </summary>
            private readonly ulong[] _keys;
            private readonly uint[] _generations;
            private readonly int _mask;
            /// <summary>
            /// Starts at 1 while every slot's generation starts at 0, so a new set begins empty.
            /// </summary>
            private uint _generation = 1;

            public FixedUlongSet(int capacity)
            {
                // Capacity must be a power of two of at least 2 so that "& _mask" can replace a
                // modulo when wrapping probe indexes.
                if (capacity < 2 || (capacity & (capacity - 1)) != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(capacity));
                }

                _keys = new ulong[capacity];
                _generations = new uint[capacity];
                _mask = capacity - 1;
            }

            public bool TryAdd(ulong key)
            {
                // Linear probing from the hashed slot. The first empty slot takes the key; a slot
                // holding the same key means the key is a duplicate.
                var index = (int)Mix(key) & _mask;
                for (var attempt = 0; attempt < _keys.Length; attempt++)
                {
                    if (_generations[index] != _generation)
                    {
                        _generations[index] = _generation;
                        _keys[index] = key;
                        return true;
                    }

                    if (_keys[index] == key)
                    {
                        return false;
                    }

                    index = (index + 1) & _mask;
                }

                // Also returns false after every slot has been probed with no empty slot. A full
                // table is therefore indistinguishable from a duplicate.
                return false;
            }

            public bool Contains(ulong key)
            {
                var index = (int)Mix(key) & _mask;
                for (var attempt = 0; attempt < _keys.Length; attempt++)
                {
                    // Stopping at the first empty slot is correct because keys are never deleted
                    // individually, so a probe chain never has holes before the reset.
                    if (_generations[index] != _generation)
                    {
                        return false;
                    }

                    if (_keys[index] == key)
                    {
                        return true;
                    }

                    index = (index + 1) & _mask;
                }

                return false;
            }

            public void AddKnownAbsent(ulong key)
            {
                if (!TryAdd(key))
                {
                    throw new InvalidOperationException(
                        "Validated operation set capacity was exhausted.");
                }
            }

            public void Reset()
            {
                // Bumping the generation empties the table in O(1). When the counter wraps to 0,
                // the generations array is cleared and the counter restarts at 1, so a slot
                // stamped in a much older cycle cannot look occupied again.
                _generation++;
                if (_generation == 0)
                {
                    Array.Clear(_generations, 0, _generations.Length);
                    _generation = 1;
                }
            }

            private static uint Mix(ulong value)
            {
                // Shift-xor and multiply steps spread the input bits so that sequential ids land
                // on scattered slots. The final fold mixes the high half into the 32-bit result
                // before masking.
                value ^= value >> 33;
                value *= 0xff51afd7ed558ccd;
                value ^= value >> 33;
                value *= 0xc4ceb9fe1a85ec53;
                value ^= value >> 33;
                return unchecked((uint)(value ^ (value >> 32)));
            }
        }
    }
}
