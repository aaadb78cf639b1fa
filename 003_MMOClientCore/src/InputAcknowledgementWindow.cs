/*
 * Tracks the highest input sequence the server has acknowledged. It refuses acknowledgements that
 * are not newer than that value, or that claim inputs beyond the latest one sent.
 */
using MMO.Shared.Protocol;

namespace MMO.ClientCore;

internal struct InputAcknowledgementWindow
{
    private uint _lastAcknowledgedSequence;

    internal InputAcknowledgementWindow(uint lastAcknowledgedSequence)
    {
        _lastAcknowledgedSequence = lastAcknowledgedSequence;
    }

    public uint LastAcknowledgedSequence => _lastAcknowledgedSequence;

    /// <summary>Atomically advances the window after checking both stale and future acknowledgements.</summary>
    public InputAcknowledgementAdvanceResult TryAdvance(uint acknowledgedSequence, uint latestSentSequence)
    {
        // The stale check runs first, so an acknowledgement that is both old and beyond the latest
        // sent reports DuplicateOrStale. The stored value changes only when both checks pass.
        if (!SequenceMath.IsNewer(acknowledgedSequence, _lastAcknowledgedSequence))
        {
            return InputAcknowledgementAdvanceResult.DuplicateOrStale;
        }
        if (SequenceMath.IsNewer(acknowledgedSequence, latestSentSequence))
        {
            return InputAcknowledgementAdvanceResult.InvalidFuture;
        }

        _lastAcknowledgedSequence = acknowledgedSequence;
        return InputAcknowledgementAdvanceResult.Advanced;
    }
}
