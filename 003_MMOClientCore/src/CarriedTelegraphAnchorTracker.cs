/*
 * Tracks whether any observation of the newest ability activation reported an anchored spatial
 * mode. Older activations are ignored, and an id of zero means no activation.
 */
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.ClientCore;

/// <summary>
/// Remembers whether the current ability activation has become anchored,
/// ignoring stale activations.
/// </summary>
public struct CarriedTelegraphAnchorTracker
{
    private uint _activationId;
    private bool _hasActivation;
    private bool _anchored;

    public bool Observe(uint activationId, AbilitySpatialMode spatialMode)
    {
        // Zero never changes state.
        if (activationId == 0u)
        {
            return false;
        }

        if (!_hasActivation)
        {
            _activationId = activationId;
            _hasActivation = true;
            _anchored = false;
        }
        else if (activationId != _activationId)
        {
            // An id that SequenceMath.IsNewer does not rank as newer returns false and leaves the
            // tracked activation untouched.
            if (!SequenceMath.IsNewer(activationId, _activationId))
            {
                return false;
            }

            _activationId = activationId;
            _anchored = false;
        }

        if (spatialMode == AbilitySpatialMode.AnchoredAtAuthoritativeOrigin)
        {
            // Anchoring is sticky: later observations of the same id in another mode keep it true
            // until a newer id arrives.
            _anchored = true;
        }

        return _anchored;
    }

    public bool ShouldAnchor(uint activationId)
    {
        // Only the tracked id can answer true, so both stale ids and ids not yet observed read
        // false.
        return activationId != 0u && _hasActivation && activationId == _activationId && _anchored;
    }
}
