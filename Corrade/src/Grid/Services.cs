using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// Requests to the grid that wait for its reply: each subscribes to the reply event, sends the
/// request and waits at most the given time.
/// </summary>
public static partial class Services
{
    /// <summary>
    /// Sends a request and waits for the first reply the filter accepts; false on timeout. Replies
    /// that arrive before the request call returns are held until it has, so the filter can
    /// compare them with what the request returned.
    /// </summary>
    internal static async Task<(bool, T)> Request<TArgs, T>(Action<EventHandler<TArgs>> subscribe,
        Action<EventHandler<TArgs>> unsubscribe, Action request, Func<TArgs, (bool, T)> accept,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var taskCompletionSource = new TaskCompletionSource<(bool, T)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var early = new List<TArgs>();
        var sent = false;

        void Accept(TArgs args)
        {
            var (accepted, value) = accept(args);
            if (accepted) taskCompletionSource.TrySetResult((true, value));
        }

        void Handler(object sender, TArgs args)
        {
            lock (early)
                if (!sent)
                {
                    early.Add(args);
                    return;
                }

            Accept(args);
        }

        subscribe(Handler);
        try
        {
            request();
            lock (early)
            {
                sent = true;
                early.ForEach(Accept);
            }

            var timeout = Task.Delay(millisecondsTimeout, cancellationToken);
            return await Task.WhenAny(taskCompletionSource.Task, timeout) == taskCompletionSource.Task
                ? taskCompletionSource.Task.Result
                : (false, default);
        }
        finally
        {
            unsubscribe(Handler);
        }
    }

    /// <summary>
    /// True once the current region's event queue runs, waiting for it at most the given time.
    /// </summary>
    public static async Task<bool> WaitForEventQueue(this Corrade corrade, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        if (corrade.Network.CurrentSim is { Caps.IsEventQueueRunning: true }) return true;
        var (running, _) = await Request<EventQueueRunningEventArgs, bool>(
            handler => corrade.Network.EventQueueRunning += handler,
            handler => corrade.Network.EventQueueRunning -= handler,
            () => { }, args => (true, true), millisecondsTimeout, cancellationToken);
        return running;
    }

    /// <summary>
    /// The groups the agent is in, by key and name.
    /// </summary>
    public static async Task<(bool, IDictionary<UUID, string>)> GetCurrentGroups(this Corrade corrade,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<CurrentGroupsEventArgs, IDictionary<UUID, string>>(
            handler => corrade.Groups.CurrentGroups += handler,
            handler => corrade.Groups.CurrentGroups -= handler,
            corrade.Groups.RequestCurrentGroups,
            args => (true, args.Groups.ToDictionary(group => group.Key, group => group.Value.Name)),
            millisecondsTimeout, cancellationToken);
    }

    public static async Task<(bool, IDictionary<UUID, GroupMember>)> GetGroupMembers(this Corrade corrade,
        UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var requestUUID = UUID.Zero;
        return await Request<GroupMembersReplyEventArgs, IDictionary<UUID, GroupMember>>(
            handler => corrade.Groups.GroupMembersReply += handler,
            handler => corrade.Groups.GroupMembersReply -= handler,
            () => requestUUID = corrade.Groups.RequestGroupMembers(groupUUID),
            args => (args.GroupID == groupUUID, args.Members),
            millisecondsTimeout, cancellationToken);
    }

    public static async Task<(bool success, Group group)> RequestGroup(this Corrade corrade, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<GroupProfileEventArgs, Group>(
            handler => corrade.Groups.GroupProfile += handler,
            handler => corrade.Groups.GroupProfile -= handler,
            () => corrade.Groups.RequestGroupProfile(groupUUID),
            args => (args.Group.ID == groupUUID, args.Group),
            millisecondsTimeout, cancellationToken);
    }
}
