/*
 * Adds or removes an agent or group on the current simulator's estate ban, manager, allowed-user
 * or allowed-group list, provided the client is an estate manager or the estate owner.
 * ExecuteCommand checks those powers, reads the "all", "type" and "action" inputs, and hands off
 * to one Modify method per list type. Each Modify method resolves the target UUID. On Second Life
 * an "add" first calls RetrieveEstateList to count the current entries against a fixed cap before
 * the estate call is sent. RetrieveEstateList subscribes to the matching reply event, requests
 * estate info and blocks until the first reply arrives or the timeout passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Estate;

/// <summary>
///     A command to modify the estate lists.
/// </summary>
public class SetEstateList : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Parameterless constructor leaves every field at its default, so _configuration is null here
    /// and Dispose must tolerate that.
    /// </summary>
    public SetEstateList()
    {
    }

    public SetEstateList(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // This subscription is the reason Dispose exists: it keeps the held configuration current,
        // and the event holds a reference to this command until it is removed.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Null when built through the parameterless constructor, in which case there is nothing to
        // unsubscribe.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    ///     Enumeration of estate lists understood by Corrade.
    /// </summary>
    public enum EstateListType
    {
        Ban,
        Group,
        Manager,
        User
    }

    public override string Name => "setestatelist";

    /// <summary>
    ///     Permissions required to run this command.
    /// </summary>
    public override IEnumerable<string> Permissions
    {
        get
        {
            // Callers must hold the "land" permission to run this command.
            return new[] {"land"};
        }
    }

    /// <summary>
    /// Produces no output values; every outcome is either completion of the awaited list change or
    /// a CommandException.
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(
        CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // Check that we are an estate manager or that we are estate owner.
        if (!_corrade.Network.CurrentSim.IsEstateManager &&
            _corrade.Network.CurrentSim.SimOwner != _corrade.Self.AgentID)
            throw new CommandException(Error.NoEstatePowersForCommand);
        // Process acccess options.
        args.GetAs("all", out bool allEstates);
        // Must parse to one of the four EstateListType values, otherwise the command fails with
        // UnknownEstateList.
        if (!args.GetAs("type", out EstateListType type))
            throw new CommandException(Error.UnknownEstateList);
        // The comparison is exact and case-sensitive, so "Add" or "REMOVE" is rejected as an
        // unknown action.
        if (!args.GetAs("action", out string action) ||
            action != "add" && action != "remove")
            throw new CommandException(Error.UnknownAction);
        // Every EstateListType value has a branch; only the Group branch needs the calling group,
        // because it resolves a group target instead of an agent.
        switch (type)
        {
            case EstateListType.Ban:
                await ModifyBanList(args, type, action, allEstates, millisecondsTimeout);
                break;
            case EstateListType.Manager:
                await ModifyManagerList(args, type, action, allEstates, millisecondsTimeout);
                break;
            case EstateListType.User:
                await ModifyUserList(args, type, action, allEstates, millisecondsTimeout);
                break;
            case EstateListType.Group:
                await ModifyGroupList(args, group, type, action, allEstates, millisecondsTimeout);
                break;
        }
        // Required so the async method is an iterator; the sequence it yields is empty.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Takes the changed configuration from the event sender rather than re-reading it
        // elsewhere.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private async Task ModifyGroupList(ScriptInput args, CorradeConfiguration.Group group, EstateListType type, string action,
        bool allEstates, int millisecondsTimeout)
    {
        // Resolves the group to act on from the inputs, using the command's group as context.
        UUID groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
        switch (action)
        {
            // Only "add" is capped; remove goes straight to the estate call with no list
            // retrieval.
            case "add":
                // The Allowed Groups' maximum for estates is 63.
                if (Grid.Helpers.IsSecondLife(_corrade))
                {
                    (bool success, ConcurrentBag<UUID> estateList)
                        = await RetrieveEstateList(_corrade, type, millisecondsTimeout);
                    if (!success)
                        throw new CommandException(Error.TimeoutRetrievingEstateList);
                    // At 63 entries the add is refused; at 62 it proceeds and brings the list to
                    // 63.
                    if (estateList.Count >= 63)
                        throw new CommandException(Error.MaximumGroupListLengthReached);
                }
                _corrade.Estate.AddAllowedGroup(groupUUID, allEstates);
                break;
            case "remove":
                // No existence check is made, so removing an absent group is sent as-is.
                _corrade.Estate.RemoveAllowedGroup(groupUUID, allEstates);
                break;
        }
    }

    private async Task ModifyUserList(ScriptInput args, EstateListType type, string action, bool allEstates,
        int millisecondsTimeout)
    {
        // Resolves the target agent from the inputs before any list check or change.
        UUID agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        switch (action)
        {
            case "add":
                // The Allowed Users' maximum for estates is 500.
                if (Grid.Helpers.IsSecondLife(_corrade))
                {
                    (bool success, ConcurrentBag<UUID> estateList) =
                        await RetrieveEstateList(_corrade, type, millisecondsTimeout);
                    if (!success)
                        throw new CommandException(Error.TimeoutRetrievingEstateList);
                    // At 500 allowed users the add is refused; 499 still allows one more.
                    if (estateList.Count >= 500)
                        throw new CommandException(Error.MaximumUserListLengthReached);
                }
                _corrade.Estate.AddAllowedUser(agentUUID, allEstates);
                break;
            case "remove":
                _corrade.Estate.RemoveAllowedUser(agentUUID, allEstates);
                break;
        }
    }

    private async Task ModifyManagerList(ScriptInput args, EstateListType type, string action, bool allEstates,
        int millisecondsTimeout)
    {
        // Same agent resolution as the user list; only the cap and the estate calls differ.
        UUID agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        switch (action)
        {
            case "add":
                // The Managers' maximum for estates is 10.
                if (Grid.Helpers.IsSecondLife(_corrade))
                {
                    (bool success, ConcurrentBag<UUID> estateList)
                        = await RetrieveEstateList(_corrade, type, millisecondsTimeout);
                    if (!success)
                        throw new CommandException(Error.TimeoutRetrievingEstateList);
                    // At 10 managers the add is refused; with 9 the new manager makes 10.
                    if (estateList.Count >= 10)
                        throw new CommandException(Error.MaximumManagerListLengthReached);
                }
                _corrade.Estate.AddEstateManager(agentUUID, allEstates);
                break;
            case "remove":
                _corrade.Estate.RemoveEstateManager(agentUUID, allEstates);
                break;
        }
    }

    private async Task ModifyBanList(ScriptInput args, EstateListType type, string action, bool allEstates,
        int millisecondsTimeout)
    {
        // Resolves the agent to ban or unban.
        UUID agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        switch (action)
        {
            case "add":
                // The Estate Bans maximum for estates is 500.
                if (Grid.Helpers.IsSecondLife(_corrade))
                {
                    (bool success, ConcurrentBag<UUID> estateList) =
                        await RetrieveEstateList(_corrade, type, millisecondsTimeout);
                    if (!success)
                        throw new CommandException(Error.TimeoutRetrievingEstateList);
                    // At 500 bans the add is refused; 499 allows one more.
                    if (estateList.Count >= 500)
                        throw new CommandException(Error.MaximumBanListLengthReached);
                }
                _corrade.Estate.BanUser(agentUUID, allEstates);
                break;
            case "remove":
                _corrade.Estate.UnbanUser(agentUUID, allEstates);
                break;
        }
    }

    /// <summary>
    /// Returns (false, null) on timeout, so callers must test success before reading the list; on
    /// success the bag holds the UUIDs from the reply for the requested list type.
    /// </summary>
    private static async Task<(bool success, ConcurrentBag<UUID> estateList)> RetrieveEstateList(GridClient client,
        EstateListType type, int millisecondsTimeout)
    {
        // Estate list.
        var estateList = new ConcurrentBag<UUID>();
        // Wait for the estate list to be completely received or timeout.
        using var estateListReceivedEvent = new ManualResetEvent(false);
        // Bind to event to retrieve estate list.
        void estateBansReplyHandler(object sender, EstateBansReplyEventArgs args)
        {
            // Every UUID in the reply is added, then the wait is released, so the first reply for
            // this list type ends the wait.
            foreach (UUID UUID in args.Banned)
                estateList.Add(UUID);
            if (!estateListReceivedEvent.SafeWaitHandle.IsClosed)
                estateListReceivedEvent.Set();
        }
        void estateGroupsReplyHandler(object sender, EstateGroupsReplyEventArgs args)
        {
            foreach (UUID UUID in args.AllowedGroups)
                estateList.Add(UUID);
            if (!estateListReceivedEvent.SafeWaitHandle.IsClosed)
                estateListReceivedEvent.Set();
        }
        void estateManagersReplyHandler(object sender, EstateManagersReplyEventArgs args)
        {
            foreach (UUID UUID in args.Managers)
                estateList.Add(UUID);
            if (!estateListReceivedEvent.SafeWaitHandle.IsClosed)
                estateListReceivedEvent.Set();
        }
        void estateUsersReplyHandler(object sender, EstateUsersReplyEventArgs args)
        {
            foreach (UUID UUID in args.AllowedUsers)
                estateList.Add(UUID);
            if (!estateListReceivedEvent.SafeWaitHandle.IsClosed)
                estateListReceivedEvent.Set();
        }
        // Keeps the four handlers reachable by list type, so the same handler instance is added on
        // bind and removed on unbind.
        void subscribeUnsubscribeEstateList(EstateListType estateListType, bool bind)
        {
            switch (estateListType)
            {
                case EstateListType.Ban:
                    if (bind)
                        client.Estate.EstateBansReply += estateBansReplyHandler;
                    else
                        client.Estate.EstateBansReply -= estateBansReplyHandler;
                    break;
                case EstateListType.Group:
                    if (bind)
                        client.Estate.EstateGroupsReply += estateGroupsReplyHandler;
                    else
                        client.Estate.EstateGroupsReply -= estateGroupsReplyHandler;
                    break;
                case EstateListType.Manager:
                    if (bind)
                        client.Estate.EstateManagersReply += estateManagersReplyHandler;
                    else
                        client.Estate.EstateManagersReply -= estateManagersReplyHandler;
                    break;
                case EstateListType.User:
                    if (bind)
                        client.Estate.EstateUsersReply += estateUsersReplyHandler;
                    else
                        client.Estate.EstateUsersReply -= estateUsersReplyHandler;
                    break;
            }
        }
        // Subscribe.
        subscribeUnsubscribeEstateList(type, true);
        // The handler is bound before this request so a fast reply cannot arrive before anyone is
        // listening.
        client.Estate.RequestInfo();
        // WaitOne blocks the calling thread for up to millisecondsTimeout rather than awaiting
        // asynchronously.
        if (!estateListReceivedEvent.WaitOne(millisecondsTimeout))
        {
            // Unbinding on the timeout path too keeps the handler from staying attached to the
            // client.
            subscribeUnsubscribeEstateList(type, false);
            return (false, null);
        }
        // Unsubscribe.
        subscribeUnsubscribeEstateList(type, false);
        // The handler was unbound just above, so the bag reflects the reply or replies received
        // before unbinding.
        return (true, estateList);
    }
}
