/*
 * Resolves avatars from the script input, asks the grid for their display names in batches of up
 * to 90 agent IDs, and streams back three strings per avatar: the UUID, the legacy first and last
 * name, and the display name. A BatchBlock feeds an ActionBlock that handles one batch at a time,
 * and each batch waits for the name callback or a timeout, whichever comes first. Results are
 * gathered by UUID and yielded only after the whole pipeline finishes, so a failed batch ends the
 * command before any output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'TaskCompletionSource<(bool, T)>' is unsupported on: 'ios', 'maccatalyst', 'tvos'

namespace Corrade.Commands.Avatars;

public class BatchGetAvatarDisplayName : Command
{
    #region Fields
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    /// <summary>
    /// Not readonly because Configuration_PropertyChanged replaces it with the event sender.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;
    #endregion

    #region IDisposable Members
    /// <summary>
    /// Unhooks the handler added in the full constructor, so the configuration's event no longer
    /// points at this instance.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }
    #endregion
    #region Constructors
    public BatchGetAvatarDisplayName()
    {
    }

    public BatchGetAvatarDisplayName(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken
    ) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Paired with the unsubscribe in Dispose.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }
    #endregion

    public override string Name => "batchgetavatardisplayname";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        async IAsyncEnumerable<string> Iterator()
        {
            var (avatarDisplays, _) = await Grid.Helpers.ResolveAvatarList(args, _corrade, millisecondsTimeout,
                _cancellationToken);
            // Keyed by agent UUID, and TryAdd keeps the first entry if the grid returns the same
            // ID twice.
            var results = new ConcurrentDictionary<UUID, IEnumerable<string>>();
            // Groups agents in 90s, so 200 avatars give batches of 90, 90 and 20, the last flushed
            // by Complete. The capacity of 90 holds back further sends until a full batch is
            // taken.
            var batchBlock = new BatchBlock<ResolvedAgent>(90, new GroupingDataflowBlockOptions
            {
                CancellationToken = _cancellationToken,
                BoundedCapacity = 90
            });
            // With capacity and parallelism of 1, only one name request is in flight. Whichever of
            // the callback or the delay calls TrySetResult first decides the outcome, and the
            // later call is ignored.
            var resultsBlock =
                new ActionBlock<ResolvedAgent[]>(async avatarDisplay =>
                    {
                        // Create a TaskCompletionSource to wait for the callback to finish or for a timeout.
                        var taskCompletionSource = new TaskCompletionSource<(bool Success, AgentDisplayName[] Names)>();

                        // Request the data and set the callback.
                        await _corrade.Avatars.GetDisplayNames(
                            new List<UUID>(avatarDisplay.Select(avatar => avatar.AgentID)),
                            (success, names, _) => taskCompletionSource.TrySetResult((success, names)),
                            _cancellationToken);

                        // Create a delay task that completes after the specified timeout.
                        var delayTask = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
                            taskCompletionSource.TrySetResult((false, null)), CancellationToken.None);

                        // Wait for either the callback or the timeout to occur.
                        var result = await taskCompletionSource.Task;
                        // False comes either from the grid or from the timeout, and the exception
                        // faults resultsBlock.
                        if (!result.Success)
                            throw new CommandException(Error.FailedToGetDisplayName);

                        // Process each AgentDisplayName in result.Names
                        foreach (var displayName in result.Names)
                            results.TryAdd(displayName.ID, new[]
                            {
                                displayName.ID.ToString(),
                                $"{displayName.LegacyFirstName} {displayName.LegacyLastName}",
                                displayName.DisplayName
                            });
                    },
                    new ExecutionDataflowBlockOptions
                    {
                        CancellationToken = _cancellationToken,
                        BoundedCapacity = 1,
                        MaxDegreeOfParallelism = 1
                    });
            // Propagating completion lets batchBlock's Complete finish resultsBlock after the last
            // batch. The returned link is disposed in the finally block.
            var batchResultsBlock = batchBlock.LinkTo(resultsBlock, new DataflowLinkOptions
            {
                PropagateCompletion = true
            });
            // A faulted resultsBlock takes no more batches, so fault batchBlock too and let pending
            // sends return instead of waiting.
            _ = resultsBlock.Completion.ContinueWith(
                completedTask => ((IDataflowBlock)batchBlock).Fault(completedTask.Exception),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            try
            {
                // All sends start together, and the bounded capacity makes most of them wait for
                // room.
                await Task.WhenAll(avatarDisplays.Select(resolvedAgent =>
                    batchBlock.SendAsync(resolvedAgent, _cancellationToken)));
                // Flushes a final partial batch; without it, resultsBlock would never complete.
                batchBlock.Complete();
                // Rethrows the fault from a failed batch, so nothing is yielded.
                await resultsBlock.Completion;
            }
            finally
            {
                batchResultsBlock.Dispose();
            }

            // Each avatar's three strings come out together, but avatars follow the dictionary's
            // enumeration order, not the input order.
            foreach (var name in results.SelectMany(kvp => kvp.Value))
                yield return name;
        }
        // None of the work runs until the caller starts enumerating.
        return Iterator();
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

#pragma warning restore CA1416
