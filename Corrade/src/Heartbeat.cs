using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Commands;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.RLV;

namespace Corrade;

/// <summary>
/// The running program's vital signs, sampled once a second: averages of CPU, memory and threads
/// since the start, and the commands and RLV behaviours executing and processed.
/// </summary>
public class Heartbeat : IDisposable
{
    private readonly Corrade _corrade;
    private readonly Log _log;
    private readonly CancellationTokenSource _localCancellationTokenSource = new();
    private readonly Task _beatTask;
    private long _samples;
    private double _cpuSum;
    private double _ramSum;
    private double _threadsSum;
    private int _executingCommands;
    private int _manifestingRLVBehaviours;
    private long _processedCommands;
    private long _processedRLVBehaviours;

    public Heartbeat(Corrade corrade, Log log, CancellationToken cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        StartTime = DateTime.UtcNow;
        if (_corrade.CommandAssemblies is not null)
            _corrade.CommandAssemblies.OnCommandExecuting += OnCommandExecuting;
        if (_corrade.RLVParser is not null)
            _corrade.RLVParser.OnBehaviourManifesting += OnBehaviourManifesting;
        _beatTask = Beat(CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, _localCancellationTokenSource.Token).Token);
    }

    public DateTime StartTime { get; }
    public double AverageCPUUsage => Interlocked.Read(ref _samples) == 0 ? 0 : _cpuSum / _samples;
    public double AverageRAMUsage => Interlocked.Read(ref _samples) == 0 ? 0 : _ramSum / _samples;
    public double AverageThreadsUsage => Interlocked.Read(ref _samples) == 0 ? 0 : _threadsSum / _samples;
    public TimeSpan Uptime => DateTime.UtcNow - StartTime;
    public string Version => Constants.Corrade.CorradeVersion;
    public int ExecutingCommands => _executingCommands;
    public int ManifestingRLVBehaviours => _manifestingRLVBehaviours;
    public long ProcessedCommands => Interlocked.Read(ref _processedCommands);
    public long ProcessedRLVBehaviours => Interlocked.Read(ref _processedRLVBehaviours);
    public int ConnectedSimulators => _corrade.Network?.Simulators?.Count() ?? 0;

    public void Dispose()
    {
        if (_corrade.CommandAssemblies is not null)
            _corrade.CommandAssemblies.OnCommandExecuting -= OnCommandExecuting;
        if (_corrade.RLVParser is not null)
            _corrade.RLVParser.OnBehaviourManifesting -= OnBehaviourManifesting;
        _localCancellationTokenSource.Cancel();
        try
        {
            _beatTask.Wait();
        }
        catch (AggregateException)
        {
        }
    }

    private void OnCommandExecuting(object sender, CommandExecutingEventArgs e)
    {
        switch (e)
        {
            case CommandStartedExecutingEventArgs:
                Interlocked.Increment(ref _executingCommands);
                break;
            case CommandStoppedExecutingEventArgs:
                Interlocked.Decrement(ref _executingCommands);
                Interlocked.Increment(ref _processedCommands);
                break;
        }
    }

    private void OnBehaviourManifesting(object sender, BehaviourManifestingEventArgs e)
    {
        switch (e)
        {
            case BehaviourStartedManifestingEventArgs:
                Interlocked.Increment(ref _manifestingRLVBehaviours);
                break;
            case BehaviourStoppedManifestingEventArgs:
                Interlocked.Decrement(ref _manifestingRLVBehaviours);
                Interlocked.Increment(ref _processedRLVBehaviours);
                break;
        }
    }

    private async Task Beat(CancellationToken cancellationToken)
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var lastCPU = process.TotalProcessorTime;
            var lastTime = DateTime.UtcNow;
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                process.Refresh();
                var now = DateTime.UtcNow;
                var cpu = process.TotalProcessorTime;
                _cpuSum += 100d * (cpu - lastCPU).TotalMilliseconds /
                           ((now - lastTime).TotalMilliseconds * Environment.ProcessorCount);
                _ramSum += process.WorkingSet64;
                _threadsSum += process.Threads.Count;
                Interlocked.Increment(ref _samples);
                lastCPU = cpu;
                lastTime = now;
            } while (!cancellationToken.IsCancellationRequested);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Heartbeat_beat_thread_failure, ex.Message), ex);
        }
    }
}
