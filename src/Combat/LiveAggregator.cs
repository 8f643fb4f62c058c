namespace AionDPS.Combat;

/// <summary>
/// The session's damage and heal events, kept in time order for the meter and the fight history.
/// </summary>
public sealed class LiveAggregator
{
    private readonly List<DamageEvent> _events = [];
    private readonly TimeSpan? _lateWindow;

    public LiveAggregator() { }

    /// <summary>An event older than the newest one held by more than <paramref name="lateWindow"/> is stale and dropped.</summary>
    public LiveAggregator(TimeSpan lateWindow) => _lateWindow = lateWindow;

    public IReadOnlyList<DamageEvent> Events => _events;

    /// <summary>Adds the events; one that arrives late is sorted into place after those of the same time.</summary>
    public void IngestEvents(IEnumerable<DamageEvent> events)
    {
        foreach (var ev in events.OrderBy(ev => ev.Timestamp))
        {
            if (_events.Count > 0 && _lateWindow is { } late && ev.Timestamp < _events[^1].Timestamp - late) continue;
            var at = _events.Count;
            while (at > 0 && _events[at - 1].Timestamp > ev.Timestamp) at--;
            _events.Insert(at, ev);
        }
    }

    /// <summary>Moves the events dealt by a summon onto its owner, learnt after they were ingested.</summary>
    public void Reattribute(int objectId, int ownerId)
    {
        for (var i = 0; i < _events.Count; i++)
            if (_events[i].SourceObjectId == objectId)
                _events[i] = _events[i] with { SourceObjectId = ownerId };
    }

    public void Clear() => _events.Clear();
}
