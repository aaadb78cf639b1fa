/*
 * Maps client loop phases to static Unity profiler markers and keeps at most one of them open at a
 * time. Begin closes any open phase before opening the new one, so a caller can call Begin for
 * each phase in turn and End once when the last phase is done. The active phase and its flag
 * belong to each instance, while the markers are static and shared by all instances.
 */
using MMO.ClientCore;
using Unity.Profiling;

namespace MMO.Client
{
    public sealed class DevelopmentUnityPhaseProfiler
    {
        private static readonly ProfilerMarker InputMarker = new ProfilerMarker("MMO.Client.Input");
        private static readonly ProfilerMarker NetworkReceiveMarker = new ProfilerMarker("MMO.Client.NetworkReceive");
        private static readonly ProfilerMarker SimulationAndSendMarker = new ProfilerMarker("MMO.Client.SimulationAndSend");
        private static readonly ProfilerMarker ReplicationMarker = new ProfilerMarker("MMO.Client.Replication");
        private static readonly ProfilerMarker LocalPredictionMarker = new ProfilerMarker("MMO.Client.LocalPrediction");
        private static readonly ProfilerMarker PresentationMarker = new ProfilerMarker("MMO.Client.Presentation");
        private static readonly ProfilerMarker CombatAndInteractionMarker = new ProfilerMarker("MMO.Client.CombatAndInteraction");
        private static readonly ProfilerMarker ConnectionHealthMarker = new ProfilerMarker("MMO.Client.ConnectionHealth");

        private ClientProfilerPhase _activePhase;
        private bool _hasActivePhase;

        public void Begin(ClientProfilerPhase phase)
        {
            // Closing first keeps marker Begin and End calls paired even when phases run back to
            // back without an explicit End.
            End();
            MarkerFor(phase).Begin();
            _activePhase = phase;
            _hasActivePhase = true;
        }

        public void End()
        {
            // Calling End with no open phase does nothing, so repeated calls are harmless.
            if (!_hasActivePhase)
            {
                return;
            }

            MarkerFor(_activePhase).End();
            _hasActivePhase = false;
        }

        private static ProfilerMarker MarkerFor(ClientProfilerPhase phase) => phase switch
        {
            ClientProfilerPhase.Input => InputMarker,
            ClientProfilerPhase.NetworkReceive => NetworkReceiveMarker,
            ClientProfilerPhase.SimulationAndSend => SimulationAndSendMarker,
            ClientProfilerPhase.Replication => ReplicationMarker,
            ClientProfilerPhase.LocalPrediction => LocalPredictionMarker,
            ClientProfilerPhase.Presentation => PresentationMarker,
            ClientProfilerPhase.CombatAndInteraction => CombatAndInteractionMarker,
            ClientProfilerPhase.ConnectionHealth => ConnectionHealthMarker,
            _ => default
        };
    }
}
