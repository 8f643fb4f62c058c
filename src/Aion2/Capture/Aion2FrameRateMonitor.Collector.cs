using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace AionDPS.Aion2.Capture;

internal sealed partial class Aion2FrameRateMonitor
{
    /// <summary>
    /// Starts the PresentMon tool beside the program for the game process, with its CSV on
    /// stdout. Each attempt, failed or not, holds the next one back by RetryDelay, so a tool that
    /// keeps exiting is not relaunched on every update.
    /// </summary>
    private void StartCollector(int processId)
    {
        var now = DateTime.UtcNow;
        if (now < _nextStartAttemptUtc) return;
        _nextStartAttemptUtc = now + RetryDelay;
        var toolPath = Path.Combine(AppContext.BaseDirectory, ToolFileName);
        if (!File.Exists(toolPath)) return;

        var collector = new Process
        {
            StartInfo = new ProcessStartInfo(toolPath)
            {
                ArgumentList =
                {
                    "--process_id", processId.ToString(CultureInfo.InvariantCulture),
                    "--output_stdout", "--no_console_stats", "--terminate_on_proc_exit",
                    "--session_name", "A2OverlayFrameRate", "--stop_existing_session", "--v1_metrics",
                },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            },
            EnableRaisingEvents = true,
        };
        collector.OutputDataReceived += OnCollectorOutput;
        collector.Exited += OnCollectorExited;
        // The collector is current before it starts, so its first rows are not dropped.
        lock (_gate)
        {
            _collector = collector;
            _targetProcessId = processId;
        }
        try
        {
            collector.Start();
            collector.BeginOutputReadLine();
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            lock (_gate)
            {
                if (ReferenceEquals(collector, _collector))
                {
                    _collector = null;
                    _targetProcessId = null;
                }
            }
            collector.Dispose();
        }
    }

    /// <summary>
    /// Samples the game's processor time; the percentage is measured between two samples of the
    /// same process, so a new target starts with no value.
    /// </summary>
    private void RefreshCpuUsage(int processId, DateTime now)
    {
        TimeSpan? cpuTime;
        try
        {
            using var process = Process.GetProcessById(processId);
            cpuTime = process.TotalProcessorTime;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            cpuTime = null;
        }
        lock (_gate)
        {
            var percent = cpuTime is { } current && _cpuProcessId == processId
                ? CalculateCpuPercent(_lastCpuTime, current, now - _lastCpuSampleUtc, Environment.ProcessorCount)
                : null;
            Volatile.Write(ref _currentCpuPercent, percent ?? -1);
            _cpuProcessId = cpuTime is null ? null : processId;
            _lastCpuSampleUtc = now;
            _lastCpuTime = cpuTime ?? default;
        }
    }
}
