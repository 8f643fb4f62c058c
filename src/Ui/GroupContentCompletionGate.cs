namespace AionDPS.Ui;

/// <summary>Keeps a completed group room suppressed until the group leaves the instance, changes room or forms again.</summary>
internal sealed class GroupContentCompletionGate
{
    private int? _completedRoomId;
    private bool _leftInstance;
    private bool _retryFormationSeen;
    private bool _retryNotReadySeen;

    /// <summary>Marks the given room as completed.</summary>
    public void Complete(int? roomId)
    {
        _completedRoomId = roomId;
        _leftInstance = false;
        _retryFormationSeen = false;
        _retryNotReadySeen = false;
    }

    /// <summary>Returns whether the completed room should still be suppressed.</summary>
    public bool Blocks(int? roomId, uint? currentMapId, bool? roomIsForming, bool? allMembersReady)
    {
        // When no room has been completed, nothing is suppressed.
        if (_completedRoomId is not { } completedRoomId) return false;
        // A different room id lifts the suppression at once. A null room id does not.
        if (roomId is { } currentRoomId && currentRoomId != completedRoomId)
        {
            Reset();
            return false;
        }
        // Without a map id no progress can be judged, so suppression holds.
        if (currentMapId is { } mapId)
        {
            // A map id below 600000 counts as having left the instance. Entering one at or above
            // it afterwards clears the gate.
            if (mapId < 600000u)
            {
                _leftInstance = true;
            }
            else if (_leftInstance)
            {
                Reset();
                return false;
            }
            // Each retry flag needs a transition. Forming must be seen and then stop, or not-ready
            // must be seen and then become all-ready. A room that was already formed or ready when
            // completed stays blocked.
            if (roomIsForming == true) _retryFormationSeen = true;
            if (allMembersReady == false) _retryNotReadySeen = true;
            var formedAgain = _retryFormationSeen && roomIsForming == false;
            var readyAgain = _retryNotReadySeen && allMembersReady == true;
            if (formedAgain || readyAgain)
            {
                Reset();
                return false;
            }
        }
        return true;
    }

    /// <summary>Clears the completed room.</summary>
    public void Reset()
    {
        _completedRoomId = null;
        _leftInstance = false;
        _retryFormationSeen = false;
        _retryNotReadySeen = false;
    }
}
