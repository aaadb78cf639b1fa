namespace MMO.ClientCore;

/// <summary>
/// Decides whether a focus is kept. A focus is dropped once it is no longer selectable or leaves
/// range, and once a unit seen alive while focused has died; a unit focused while already dead is
/// kept until it has been alive again.
/// </summary>
public struct FocusRetentionState
{
    private bool _hasFocus;
    private bool _seenAlive;

    public void Begin(bool alive)
    {
        _hasFocus = true;
        _seenAlive = alive;
    }

    public void Clear()
    {
        _hasFocus = false;
        _seenAlive = false;
    }

    public bool ShouldRetain(bool selectable, bool alive, bool withinRange)
    {
        if (!_hasFocus || !selectable || !withinRange)
        {
            return false;
        }

        if (alive)
        {
            _seenAlive = true;
            return true;
        }

        return !_seenAlive;
    }
}
