/*
 * Samples the AION2 client's frame rate and GPU load from the CSV lines of an external collector
 * process, and publishes them with the CPU share through three nullable properties. Update drives
 * the cycle: it picks the client's process, restarts the collector when it has exited or the
 * target process id changed, then recomputes the metrics from the last 2.5 seconds of samples and
 * calls RefreshCpuUsage. Output and exit events arrive on other threads and share state with
 * Update under _gate. They only act while their sender is still the current collector. Stopping or
 * exiting resets the values to "no value" sentinels.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace AionDPS.Aion2.Capture;

/// <summary>
/// Reads the AION2 client's FPS and GPU load from PresentMon 2.6.0, and its CPU load from the process.
/// </summary>
internal sealed partial class Aion2FrameRateMonitor : IDisposable
{
    private const string ToolFileName = "PresentMon-2.6.0-x64.exe";
    /// <summary>
    /// Both how long a sample is kept and how old the newest sample may be before FPS and GPU load
    /// are reported as absent.
    /// </summary>
    private static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(2.5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
    private readonly object _gate = new();
    /// <summary>
    /// One arrival-ordered queue per swap chain address, matched without regard to case, so several
    /// swap chains in one process stay apart.
    /// </summary>
    private readonly Dictionary<string, Queue<FrameSample>> _samples = new(StringComparer.OrdinalIgnoreCase);
    private Process? _collector;
    private int? _targetProcessId;
    /// <summary>
    /// Column positions from the most recent header line; rows are ignored while this is null.
    /// </summary>
    private CsvLayout? _layout;
    private DateTime _latestSampleUtc;
    private DateTime _nextStartAttemptUtc;
    /// <summary>
    /// 0 means no value; CPU and GPU use -1 for that, since 0% is a real reading.
    /// </summary>
    private int _currentFps;
    private int _currentCpuPercent = -1;
    private int _currentGpuPercent = -1;
    private int? _cpuProcessId;
    private DateTime _lastCpuSampleUtc;
    private TimeSpan _lastCpuTime;
    private bool _disposed;

    public int? CurrentFps
    {
        get
        {
            // Volatile reads let callers poll from any thread without taking _gate.
            var value = Volatile.Read(ref _currentFps);
            return value > 0 ? value : null;
        }
    }

    // 0 to 100%, divided over all logical processors as Task Manager does.
    public int? CurrentCpuPercent
    {
        get
        {
            var value = Volatile.Read(ref _currentCpuPercent);
            return value >= 0 ? value : null;
        }
    }

    // 0 to 100%: PresentMon's MsGPUActive as a share of the whole GPU.
    public int? CurrentGpuPercent
    {
        get
        {
            var value = Volatile.Read(ref _currentGpuPercent);
            return value >= 0 ? value : null;
        }
    }

    public void Update(bool enabled)
    {
        if (_disposed)
            return;
        if (!enabled)
        {
            StopCollector();
            return;
        }

        var processId = FindAionProcessId();
        if (processId is null)
        {
            StopCollector();
            return;
        }

        var now = DateTime.UtcNow;
        Process? previousCollector;
        int? previousProcessId;
        // Only the references are copied under the lock; HasExited is queried outside it, so the
        // event handlers are not blocked.
        lock (_gate)
        {
            previousCollector = _collector;
            previousProcessId = _targetProcessId;
        }
        var collectorRunning = previousCollector is not null;
        if (collectorRunning)
        {
            try
            {
                // HasExited can throw InvalidOperationException, which is counted as not running.
                collectorRunning = !previousCollector!.HasExited;
            }
            catch (InvalidOperationException)
            {
                collectorRunning = false;
            }
        }
        // A new client process id also forces a restart, because the collector is tied to one
        // target id.
        if (!collectorRunning || previousProcessId != processId)
        {
            StopCollector();
            StartCollector(processId.Value);
        }
        RefreshCurrentMetrics(now);
        RefreshCpuUsage(processId.Value, now);
    }

    private void OnCollectorOutput(object? sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Data) || sender is not Process collector) return;
        var receivedAtUtc = DateTime.UtcNow;
        lock (_gate)
        {
            // Lines from a collector that has since been stopped or replaced are dropped, so they
            // never mix into the new state.
            if (!ReferenceEquals(collector, _collector)) return;
            // A line beginning with "Application," is taken as the CSV header and replaces the
            // column layout; it is not stored as a sample.
            if (e.Data.StartsWith("Application,", StringComparison.OrdinalIgnoreCase))
            {
                _layout = CsvLayout.FromHeader(e.Data);
                return;
            }
            if (_layout is null || !_layout.TryRead(e.Data, out var swapChain, out var intervalMs, out var gpuActiveMs))
                return;
            if (!_samples.TryGetValue(swapChain, out var samples))
            {
                samples = new Queue<FrameSample>();
                _samples.Add(swapChain, samples);
            }
            samples.Enqueue(new FrameSample(receivedAtUtc, intervalMs, gpuActiveMs));
            // Pruning on each arrival keeps a busy queue bounded to the sample window even when
            // Update is called rarely.
            Prune(samples, receivedAtUtc - SampleWindow);
            _latestSampleUtc = receivedAtUtc;
        }
    }

    private void OnCollectorExited(object? sender, EventArgs e)
    {
        if (sender is not Process collector) return;
        lock (_gate)
        {
            // Same staleness guard as the output handler. Unlike StopCollector, this leaves the
            // CPU fields alone, since CPU is read from the client, not the collector.
            if (!ReferenceEquals(collector, _collector)) return;
            _collector = null;
            _targetProcessId = null;
            _layout = null;
            _samples.Clear();
            _latestSampleUtc = default;
            Volatile.Write(ref _currentFps, 0);
            Volatile.Write(ref _currentGpuPercent, -1);
        }
        // Disposed outside the lock; the current collector reference was already cleared, so no
        // other path disposes it again.
        collector.Dispose();
    }

    private void RefreshCurrentMetrics(DateTime now)
    {
        var recentSamples = Array.Empty<FrameSample>();
        lock (_gate)
        {
            var cutoff = now - SampleWindow;
            // After pruning, the swap chain with the most recent samples wins; with queues of 40
            // and 3 samples, only the 40 are used.
            foreach (var samples in _samples.Values)
            {
                Prune(samples, cutoff);
                if (samples.Count > recentSamples.Length)
                    recentSamples = samples.ToArray();
            }
            // If nothing has arrived within the window, everything is discarded, so a collector
            // that has gone quiet shows no FPS.
            if (_latestSampleUtc == default || now - _latestSampleUtc > SampleWindow)
                recentSamples = Array.Empty<FrameSample>();
        }

        // A null result maps to the sentinels 0 and -1, which the properties turn back into null.
        var fps = CalculateFramesPerSecond(recentSamples.Select(static sample => sample.IntervalMs)) ?? 0;
        var gpuPercent = CalculateGpuPercent(recentSamples) ?? -1;
        Volatile.Write(ref _currentFps, fps);
        Volatile.Write(ref _currentGpuPercent, gpuPercent);
    }

    internal static int? CalculateFramesPerSecond(IEnumerable<double> intervals)
    {
        // Intervals outside 1 to 1000 ms, such as a 2000 ms stall, are dropped before the median
        // is taken.
        var valid = intervals.Where(static value => value >= 1 && value <= 1000).Order().ToArray();
        if (valid.Length < 3) return null;
        // Example: [16, 17, 18] gives a median of 17 and 1000 / 17 rounds to 59. [16, 17, 18, 19]
        // averages 17 and 18 to 17.5, which gives 57.
        var median = valid.Length % 2 == 0
            ? (valid[(valid.Length / 2) - 1] + valid[valid.Length / 2]) / 2
            : valid[valid.Length / 2];
        if (median <= 0) return null;
        return Math.Clamp((int)Math.Round(1000 / median), 1, 1000);
    }

    internal static int? CalculateGpuPercent(IEnumerable<FrameSample> samples)
    {
        var valid = samples
            .Where(static sample => sample.GpuActiveMs is >= 0 && sample.IntervalMs > 0)
            .ToArray();
        if (valid.Length < 3) return null;
        var intervalMs = valid.Sum(static sample => sample.IntervalMs);
        var gpuActiveMs = valid.Sum(static sample => sample.GpuActiveMs!.Value);
        if (intervalMs <= 0) return null;
        // Example: intervals 10, 10, 10 ms with GPU active 5, 6, 7 ms give 18 / 30 = 60%.
        return Math.Clamp((int)Math.Round(gpuActiveMs / intervalMs * 100), 0, 100);
    }

    internal static int? CalculateCpuPercent(
        TimeSpan previousCpu,
        TimeSpan currentCpu,
        TimeSpan elapsed,
        int processorCount)
    {
        var elapsedMs = elapsed.TotalMilliseconds;
        var cpuMs = (currentCpu - previousCpu).TotalMilliseconds;
        // A CPU time that went backwards, zero elapsed time or no processors gives null, not a
        // wrong figure.
        if (elapsedMs <= 0 || cpuMs < 0 || processorCount <= 0) return null;
        // Example: 600 ms of CPU over 1000 ms on 4 processors is 600 / 4000 = 15%.
        return Math.Clamp((int)Math.Round(cpuMs / (elapsedMs * processorCount) * 100), 0, 100);
    }

    internal static bool TryReadFrameInterval(
        string header,
        string row,
        out string swapChain,
        out double intervalMs)
    {
        // The out values are set first because they stay at these defaults when the header has no
        // usable layout.
        swapChain = "";
        intervalMs = 0;
        var layout = CsvLayout.FromHeader(header);
        // Builds a fresh layout from the header on each call, so both helpers parse one standalone
        // header and row pair.
        return layout is not null && layout.TryRead(row, out swapChain, out intervalMs, out _);
    }

    internal static bool TryReadFrameMetrics(
        string header,
        string row,
        out string swapChain,
        out double intervalMs,
        out double? gpuActiveMs)
    {
        swapChain = "";
        intervalMs = 0;
        gpuActiveMs = null;
        var layout = CsvLayout.FromHeader(header);
        return layout is not null && layout.TryRead(row, out swapChain, out intervalMs, out gpuActiveMs);
    }

    private static int? FindAionProcessId()
    {
        var candidates = new List<AionProcessCandidate>();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process from GetProcesses is disposed here, because only plain values are kept
            // in the candidate.
            using (process)
            {
                try
                {
                    if (!Aion2TcpConnectionLocator.IsAionProcessName(process.ProcessName)) continue;
                    // The connection flag starts false and is filled in below with one lookup for
                    // all candidates.
                    candidates.Add(new AionProcessCandidate(
                        process.Id,
                        process.MainWindowHandle != IntPtr.Zero,
                        false,
                        Math.Max(0L, process.WorkingSet64)));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // A process that exits while it is read is looked for again on the next check.
                }
            }
        }
        // No process with a matching name means no target, and Update then stops the collector.
        if (candidates.Count == 0) return null;

        var owners = Aion2TcpConnectionLocator.ReadEstablishedOwners(candidates.Select(static item => item.Id).ToHashSet());
        var ranked = candidates
            .Select(candidate => candidate with { HasEstablishedConnection = owners.Contains(candidate.Id) });
        return ChooseAionProcess(ranked);
    }

    /// <summary>
    /// Ranks by main window, then an established connection, then working set, then the higher id.
    /// An empty sequence yields null.
    /// </summary>
    internal static int? ChooseAionProcess(IEnumerable<AionProcessCandidate> candidates) =>
        candidates
            .OrderByDescending(static candidate => candidate.HasMainWindow)
            .ThenByDescending(static candidate => candidate.HasEstablishedConnection)
            .ThenByDescending(static candidate => candidate.WorkingSetBytes)
            .ThenByDescending(static candidate => candidate.Id)
            .Select(static candidate => (int?)candidate.Id)
            .FirstOrDefault();

    private void StopCollector()
    {
        Process? collector;
        // Every field is reset under the lock, but the process is killed after it is released, so
        // a slow kill does not hold up the event handlers.
        lock (_gate)
        {
            collector = _collector;
            _collector = null;
            _targetProcessId = null;
            _layout = null;
            _samples.Clear();
            _latestSampleUtc = default;
            _cpuProcessId = null;
            _lastCpuSampleUtc = default;
            _lastCpuTime = default;
            Volatile.Write(ref _currentFps, 0);
            Volatile.Write(ref _currentCpuPercent, -1);
            Volatile.Write(ref _currentGpuPercent, -1);
        }
        if (collector is not null)
            TryStop(collector);
    }

    private static void TryStop(Process process)
    {
        try
        {
            // Kills the whole process tree, then waits up to one second. Errors from a process
            // that already ended are ignored, and the process is always disposed.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.WaitForExit(1000);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    private static void Prune(Queue<FrameSample> queue, DateTime cutoff)
    {
        // Stops at the first sample that is not older than the cutoff. Samples are enqueued as
        // they are received, so the oldest ones sit at the front.
        while (queue.TryPeek(out var sample) && sample.ReceivedAtUtc < cutoff)
            queue.Dequeue();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Setting the flag before stopping makes any later Update return at once, so no collector
        // is started again.
        _disposed = true;
        StopCollector();
    }

    internal readonly record struct FrameSample(
        DateTime ReceivedAtUtc,
        double IntervalMs,
        double? GpuActiveMs);

    internal readonly record struct AionProcessCandidate(
        int Id,
        bool HasMainWindow,
        bool HasEstablishedConnection,
        long WorkingSetBytes);

    private sealed record CsvLayout(int SwapChainIndex, int PresentIntervalIndex, int DisplayIntervalIndex, int GpuActiveIndex)
    {
        public static CsvLayout? FromHeader(string header)
        {
            var columns = header.Split(',');
            var swapChain = Find(columns, "SwapChainAddress");
            var presentInterval = Find(columns, "msBetweenPresents", "MsBetweenPresents");
            var displayInterval = Find(columns, "msBetweenDisplayChange", "MsBetweenDisplayChange");
            var gpuActive = Find(columns, "msGPUActive", "MsGPUActive");
            // Only the swap chain and present-interval columns are required; display interval and
            // GPU active fall back to -1 when they are missing.
            return swapChain < 0 || presentInterval < 0 ? null : new CsvLayout(swapChain, presentInterval, displayInterval, gpuActive);
        }

        public bool TryRead(string row, out string swapChain, out double intervalMs, out double? gpuActiveMs)
        {
            swapChain = "";
            intervalMs = 0;
            gpuActiveMs = null;
            var values = row.Split(',');
            // A row must reach the highest column index in use, so a short or truncated row is
            // rejected, as is one with an empty swap chain.
            if (values.Length <= Math.Max(SwapChainIndex, Math.Max(PresentIntervalIndex, Math.Max(DisplayIntervalIndex, GpuActiveIndex)))
                || string.IsNullOrWhiteSpace(values[SwapChainIndex])) return false;
            swapChain = values[SwapChainIndex];
            // A missing, unparsable or negative GPU value leaves gpuActiveMs null, but the row can
            // still supply a frame interval.
            if (GpuActiveIndex >= 0
                && double.TryParse(values[GpuActiveIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out var gpuActiveValue)
                && gpuActiveValue >= 0)
                gpuActiveMs = gpuActiveValue;
            // As in FrameView, the interval between display changes goes before the interval between
            // presents, so the FPS the player sees is not underestimated.
            return DisplayIntervalIndex >= 0
                && double.TryParse(values[DisplayIntervalIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out intervalMs)
                && intervalMs > 0
                || double.TryParse(values[PresentIntervalIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out intervalMs)
                && intervalMs > 0;
        }

        private static int Find(string[] columns, params string[] names)
        {
            for (var index = 0; index < columns.Length; index++)
            {
                // Header cells are trimmed and matched without regard to case, and the first
                // matching column wins.
                if (names.Any(name => columns[index].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return index;
            }
            return -1;
        }
    }
}
