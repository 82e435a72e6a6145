/*
 * Collects tracked appearance data for a list of avatars and returns it as CSV fields. The tracked
 * avatar-appearance store must exist. The avatar list is resolved from the arguments, and every
 * resolved agent is pushed through a BufferBlock linked to an ActionBlock, which looks each agent
 * up and stores its CSV under the agent ID. The collected rows are flattened and yielded only
 * after the buffer completes and that completion reaches the action block, so nothing is output
 * until every agent has been processed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;

namespace Corrade.Commands.Avatars
{
    public class BatchGetAvatarAppearanceData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public BatchGetAvatarAppearanceData()
        {
        }

        public BatchGetAvatarAppearanceData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batchgetavatarappearancedata";
        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            if (!_corrade.TrackedAssemblies.TryGetAssembly<Tracking.AvatarAppearance>(
                    out Tracking.Tracked avatarAppearancesAssembly))
            {
                throw new CommandException(Error.NoAvatarsFound);
            }

            // When no data argument is given, an empty CSV is passed to ObjectToCSV as the field
            // selection.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            var (agents, warnings) = await Grid.Helpers.ResolveAvatarList(
                args, _corrade, millisecondsTimeout, _cancellationToken);
            // Results are keyed by agent ID, so if the same agent is resolved twice, TryAdd keeps
            // the first row and drops the later one.
            var result = new ConcurrentDictionary<OpenMetaverse.UUID, IEnumerable<string>>();

            var bufferBlock = new BufferBlock<ResolvedAgent>(new GroupingDataflowBlockOptions
            {
                CancellationToken = _cancellationToken
            });

            // Agents with no tracked appearance are skipped without error and are absent from the
            // output.
            void Processor(ResolvedAgent resolvedAvatar)
            {
                if (!avatarAppearancesAssembly.TryGet(
                        resolvedAvatar.AgentID,
                        out Tracking.AvatarAppearance avatarAppearance))
                {
                    return;
                }

                var csv = avatarAppearance.ToAppearanceEventArgs(avatarAppearance.Region)
                    .ObjectToCSV(data);
                result.TryAdd(resolvedAvatar.AgentID, csv);
            }

            // With default options, the action block runs Processor on one item at a time.
            var actionBlock = new ActionBlock<ResolvedAgent>(Processor, new ExecutionDataflowBlockOptions
            {
                CancellationToken = _cancellationToken
            });
            // PropagateCompletion makes the Complete call on the buffer also complete the action
            // block once the buffer drains; without it, the await on actionBlock.Completion would
            // never finish.
            using (bufferBlock.LinkTo(actionBlock, new DataflowLinkOptions
                   {
                       PropagateCompletion = true
                   }))
            {
                // All sends start together, and the buffer is unbounded, so each send is accepted
                // without waiting on Processor.
                await Task.WhenAll(agents.Select(resolvedAgent =>
                    bufferBlock.SendAsync(resolvedAgent, _cancellationToken)));
                bufferBlock.Complete();
                // If the token is cancelled, the blocks end in the cancelled state and this await
                // throws instead of returning partial results.
                await actionBlock.Completion;
            }

            // Dictionary enumeration order is not defined, so agents come out in no fixed order,
            // although each agent's fields stay together and in sequence.
            foreach (var entry in result.SelectMany(kvp => kvp.Value))
            {
                yield return entry;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast throws InvalidCastException if anything other than a configuration object
            // raises the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
