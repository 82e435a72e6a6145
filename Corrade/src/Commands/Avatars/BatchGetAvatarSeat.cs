/*
 * Finds which object each requested avatar is sitting on and returns the avatar's name followed by
 * the seat primitive's ID. Requested agents are resolved first, then pushed into a buffer block
 * linked to an action block. The action block matches each agent against one snapshot of nearby
 * avatars. Results gather in a concurrent queue and are yielded only after the action block has
 * finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Avatars;

public class BatchGetAvatarSeat : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public BatchGetAvatarSeat()
    {
    }

    public BatchGetAvatarSeat(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Register for configuration state changes.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing stops the configuration's event from keeping a reference to this command
        // after disposal.
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "batchgetavatarseat";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // Without a range argument, the camera's far distance becomes the search radius for both
        // avatars and primitives.
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        // Avatars are gathered once here and shared by every action-block call.
        var avatars = Grid.Services.GetAvatars(_corrade, range, _cancellationToken);
        var (agents, unresolvedNames) = await Grid.Helpers.ResolveAvatarList(args, _corrade, millisecondsTimeout, _cancellationToken);
        var result = new ConcurrentQueue<string>();
        var bufferBlock = new BufferBlock<ResolvedAgent>(new GroupingDataflowBlockOptions { CancellationToken = _cancellationToken });
        var actionBlock = new ActionBlock<ResolvedAgent>(
        agent =>
        {
            var avatar =
                avatars.FirstOrDefault(a => a.ID == agent.AgentID);
            if (avatar == null)
            {
                return;
            }

            // Primitives are fetched again for each agent. The seat is the primitive whose LocalID
            // equals the avatar's ParentID, so an avatar with no matching primitive produces no
            // output.
            var seatPrimitive =
                Grid.Services.GetPrimitives(_corrade, range, _cancellationToken)
                    .FirstOrDefault(primitive => primitive.LocalID == avatar.ParentID);
            if (seatPrimitive == null)
            {
                return;
            }

            // Name and seat ID go in as two adjacent items. The action block's default parallelism
            // of one keeps each pair together.
            result.Enqueue(avatar.Name);
            result.Enqueue((string)seatPrimitive.ID);
        },
        new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });
        // PropagateCompletion lets bufferBlock.Complete() finish the action block once the buffer
        // drains.
        var dataflowLinkOptions = new DataflowLinkOptions { PropagateCompletion = true };
        using (var dataflowLink =
            bufferBlock.LinkTo(actionBlock, dataflowLinkOptions))
        {
            await Task.WhenAll(agents.Select(agent => bufferBlock.SendAsync(agent, _cancellationToken)));

            // Completing only after every send finishes, and awaiting the action block, guarantees
            // the queue is full before it is read.
            bufferBlock.Complete();
            await actionBlock.Completion;
        }

        while (result.TryDequeue(out var datum))
        {
            yield return datum;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the object that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
