/*
 * Builds and sends the client's per-tick input datagram, and accepts the server hello that opens a
 * session. HandleServerHello takes the first readable hello whose scenario matches, stores the
 * session values and seeds the tick estimator whose estimate SendInput stamps onto each command.
 * SendInput fills one datagram in a fixed order: the redundant input batch, then any ability
 * commands and interaction requests the latest snapshot has not reported processed, then a ping on
 * every thirtieth local tick and periodic diagnostics. It then sends the datagram and predicts
 * from the same command. The three-slot histories are indexed by id modulo three, so each holds
 * the newest three entries.
 */
using System;
using System.Diagnostics;
using MMO.Shared.Protocol;

namespace MMO.ClientCore
{
    public sealed partial class DevelopmentProtocolClient
    {
        /// <summary>A ping rides on the input datagram every 30 local ticks, the hello cadence.</summary>
        private const int PingIntervalTicks = 30;

        private void HandleServerHello(ReadOnlySpan<byte> payload)
        {
            // Hellos repeated after connection, or for another scenario, never replace the session.
            if (IsConnected || !MessageCodec.TryReadServerHello(payload, out ServerHello hello))
                return;
            // A hello for another scenario is only counted and nothing is stored, so a later
            // matching hello can still be accepted.
            if (!ScenarioIdentityMatches(in _expectedScenario, hello.Scenario))
            {
                RejectedScenarioHellos++;
                return;
            }
            ConnectionId = hello.ConnectionId;
            ActualScenario = hello.Scenario;
            BenchmarkParticipantOrdinal = hello.BenchmarkParticipantOrdinal;
            // The estimate that later commands carry as EstimatedServerTick starts from the
            // hello's tick.
            _serverTickEstimator.Seed(hello.ServerTick);
            _diagnosticsConnectedAtLocalTick = _localTick;
            _diagnosticsCadence.Start(_localTick);
        }

        private void SendInput(short moveX, short moveZ, ushort aimYaw, short aimPitch, ushort buttons)
        {
            // The command takes the current value and the counter moves on, so every command gets
            // its own sequence.
            uint sequence = _nextInputSequence++;
            InputCommand command = new(
                sequence,
                EstimatedServerTick,
                moveX,
                moveZ,
                aimYaw,
                aimPitch,
                buttons,
                _combatEventReceiveWindow.Latest,
                _combatEventReceiveWindow.HistoryBits,
                _interactionResultAcknowledgement,
                _replicationTarget,
                _replicationFocus,
                _snapshotFrameAcknowledgement);
            // The newest three inputs travel in every datagram, oldest first, so one lost datagram
            // loses no input.
            _inputHistory[(int)(sequence % 3u)] = command;
            _inputHistoryCount = Math.Min(_inputHistoryCount + 1, 3);
            Span<InputCommand> inputs = stackalloc InputCommand[3];
            // Fills the span oldest first: with sequence 10 and three stored, index 0 reads
            // sequence 8 from slot 2, then 9 from slot 0, then 10 from slot 1.
            for (int index = 0; index < _inputHistoryCount; index++)
                inputs[index] = _inputHistory[(int)((sequence - (uint)(_inputHistoryCount - 1 - index)) % 3u)];

            uint packetSequence = _nextPacketSequence++;
            // Reset clears what the previous datagram held, so the input batch is always this
            // datagram's first message.
            _datagramWriter.Reset();
            Span<byte> buffer = stackalloc byte[1 + 3 * InputCommand.WireSize];
            // A batch that does not fit throws rather than sending a datagram without input.
            if (!MessageCodec.TryWriteInputBatch(buffer, inputs[.._inputHistoryCount], out int written)
                || !_datagramWriter.TryAddMessage(MessageType.InputBatch, MessageChannel.Input, buffer[..written]))
                throw new InvalidOperationException("Input batch did not fit its datagram.");

            // Ability commands and interaction requests are resent until the local player snapshot
            // reports them processed.
            Span<AbilityCommand> abilityCommands = stackalloc AbilityCommand[3];
            int abilityCount = 0;
            // Walks from the oldest stored id to the newest: with next id 7 and two stored, index
            // 1 reads id 5 from slot 2, then index 0 reads id 6 from slot 0.
            for (int index = _abilityCommandHistoryCount - 1; index >= 0; index--)
            {
                AbilityCommand pending = _abilityCommandHistory[(int)((_nextAbilityCommandId - 1 - (uint)index) % 3u)];
                // Compared with the id the latest snapshot reports processed, so a command stops
                // being resent once the server has stepped it.
                if (SequenceMath.IsNewer(pending.CommandId, LatestSnapshot.LastProcessedAbilityCommandId))
                    abilityCommands[abilityCount++] = pending;
            }
            if (abilityCount > 0)
            {
                Span<byte> abilityBuffer = stackalloc byte[1 + 3 * AbilityCommand.WireSize];
                if (!MessageCodec.TryWriteAbilityCommandBatch(abilityBuffer, abilityCommands[..abilityCount], out written)
                    || !_datagramWriter.TryAddMessage(MessageType.AbilityCommandBatch, MessageChannel.Input,
                        abilityBuffer[..written]))
                    throw new InvalidOperationException("Ability command batch did not fit its datagram.");
            }

            Span<InteractionRequest> interactionRequests = stackalloc InteractionRequest[3];
            int interactionCount = 0;
            for (int index = _interactionRequestHistoryCount - 1; index >= 0; index--)
            {
                InteractionRequest pending = _interactionRequestHistory[(int)((_nextInteractionRequestId - 1 - (uint)index) % 3u)];
                if (SequenceMath.IsNewer(pending.RequestId, LatestSnapshot.LastProcessedInteractionRequestId))
                    interactionRequests[interactionCount++] = pending;
            }
            if (interactionCount > 0)
            {
                Span<byte> interactionBuffer = stackalloc byte[1 + 3 * InteractionRequest.WireSize];
                if (!MessageCodec.TryWriteInteractionRequestBatch(interactionBuffer,
                        interactionRequests[..interactionCount], out written)
                    || !_datagramWriter.TryAddMessage(MessageType.InteractionRequestBatch, MessageChannel.Input,
                        interactionBuffer[..written]))
                    throw new InvalidOperationException("Interaction request batch did not fit its datagram.");
            }

            // Local tick 0 also sends a ping, since 0 % 30 is 0.
            if (_localTick % PingIntervalTicks == 0)
            {
                Span<byte> pingBuffer = stackalloc byte[Ping.WireSize];
                Ping ping = new(_nextPingId, unchecked((ulong)Stopwatch.GetTimestamp()));
                _nextPingId = SequenceMath.NextNonZero(_nextPingId);
                if (!MessageCodec.TryWritePing(pingBuffer, in ping)
                    || !_datagramWriter.TryAddMessage(MessageType.Ping, MessageChannel.Control, pingBuffer))
                    throw new InvalidOperationException("Ping did not fit its datagram.");
            }

            TryAddPeriodicDiagnostics();
            CompleteAndSend(packetSequence, PacketFlags.None);
            // Prediction runs only after the datagram is sent, on the same command the server
            // receives, stamped with the current Stopwatch time.
            Predict(in command, Stopwatch.GetTimestamp());
        }
    }
}
