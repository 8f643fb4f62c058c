namespace AionDPS.Aion2;

/// <summary>
/// Hit-point readings per entity, with the highest value seen and the times the HP went back up
/// to it (a new attempt on a boss). Safe to record on the capture thread while the UI reads.
/// </summary>
public sealed class Aion2HitPointTracker
{
    private readonly object _gate = new();
    private readonly Dictionary<int, List<HpSample>> _samples = new();
    private readonly Dictionary<int, long> _highest = new();
    private readonly Dictionary<int, List<DateTime>> _resets = new();

    public void Record(int id, DateTime at, long hp)
    {
        lock (_gate)
        {
            if (!_samples.TryGetValue(id, out var samples))
                _samples[id] = samples = new List<HpSample>();
            // A reading back at the highest HP after a lower one starts a new attempt.
            if (samples.Count > 0 && _highest.TryGetValue(id, out var highest)
                && samples[^1].Hp < highest && hp >= highest)
            {
                if (!_resets.TryGetValue(id, out var resets))
                    _resets[id] = resets = new List<DateTime>();
                resets.Add(at);
            }
            samples.Add(new HpSample(at, hp));
            _highest[id] = Math.Max(hp, _highest.GetValueOrDefault(id));
        }
    }

    public HpSample? Latest(int id)
    {
        lock (_gate)
            return _samples.TryGetValue(id, out var samples) ? samples[^1] : null;
    }

    public long? HighestSeen(int id)
    {
        lock (_gate)
            return _highest.TryGetValue(id, out var highest) ? highest : null;
    }

    /// <summary>The readings from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
    public IEnumerable<HpSample> SamplesAround(int id, DateTime from, DateTime to)
    {
        lock (_gate)
            return _samples.TryGetValue(id, out var samples)
                ? samples.Where(sample => sample.At >= from && sample.At <= to).ToList()
                : [];
    }

    public IReadOnlyList<DateTime> ResetsOf(int id)
    {
        lock (_gate)
            return _resets.TryGetValue(id, out var resets) ? resets.ToList() : [];
    }

    public void Clear()
    {
        lock (_gate)
        {
            _samples.Clear();
            _highest.Clear();
            _resets.Clear();
        }
    }
}
