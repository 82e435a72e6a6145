/*
 * Lists the bans of the current estate as a flat list of strings. The command first checks estate
 * powers, then requests the estate access list. A local callback resolves the names of the banned
 * and banning agents and flattens each ban into entries. The callback and a timeout timer both
 * race to complete the shared `_taskCompletionSource`, and whichever calls `TrySetResult` first
 * decides the outcome. `ExecuteCommand` awaits that source and then yields the entries one by one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Messages;
using OpenMetaverse.Types;
using CorradeConfiguration;

namespace Corrade.Commands.Estate;

public class GetEstateBanList : Command
{
    private readonly CancellationToken _cancellationToken;

    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;
    /// <summary>
    /// Shared between `ExecuteCommand`, the access callback and the timeout continuation; later
    /// `TrySetResult` calls after the first are ignored.
    /// </summary>
    private TaskCompletionSource<(bool success, List<string>)> _taskCompletionSource;

    public GetEstateBanList()
    {
    }

    public GetEstateBanList(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Keeps `_configuration` pointing at whatever object raises the change; `Dispose` removes
        // this handler.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "getestatebanlist";

    public override IEnumerable<string> Permissions => ["land"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(
        CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // Only an estate manager or the simulator owner may list bans; anyone else fails here,
        // before any request is sent.
        if (!_corrade.Network.CurrentSim.IsEstateManager &&
            _corrade.Network.CurrentSim.SimOwner != _corrade.Self.AgentID)
            throw new CommandException(Error.NoEstatePowersForCommand);

        // A new source is created for each run; nothing completes it except the callback or the
        // timer below.
        _taskCompletionSource = new TaskCompletionSource<(bool success, List<string>)>();

        // async void is needed because the callback awaits name resolution; the result, a failure
        // included, is reported only through _taskCompletionSource, never as a returned task.
        async void RequestEstateAccessCallback(bool success, EstateAccessMessage estateAccess)
        {
            try
            {
                if (!success)
                {
                    _taskCompletionSource.TrySetResult((false, null));
                    return;
                }

                var result = new List<string>();

                // An empty ban list succeeds with an empty result and skips both name lookups.
                if (!estateAccess.BannedAgentsBlock.Any())
                {
                    _taskCompletionSource.TrySetResult((true, result));
                    return;
                }

                var resolvedBannedAgents = new Dictionary<UUID, string>();
                // Banned and banning agents are resolved in two separate lookups, each bounded by
                // `millisecondsTimeout`.
                var bannedAgents = await Resolvers.AgentUUIDToName(
                    _corrade, millisecondsTimeout,
                    estateAccess.BannedAgentsBlock.Select(agent => agent.AgentID),
                    _cancellationToken);
                foreach (var agent in bannedAgents)
                    resolvedBannedAgents.Add(agent.Key, agent.Value);
                var resolvedBanningAgents = new Dictionary<UUID, string>();
                var banningAgents = await Resolvers.AgentUUIDToName(
                    _corrade, millisecondsTimeout,
                    estateAccess.BannedAgentsBlock.Select(agent => agent.BanningID),
                    _cancellationToken);
                foreach (var agent in banningAgents)
                    resolvedBanningAgents.Add(agent.Key, agent.Value);

                // Each ban adds six entries in fixed order: banned ID, banned name, banning ID,
                // banning name, ban date, last login date, so two bans yield twelve strings.
                foreach (var blockedAgent in estateAccess.BannedAgentsBlock)
                {
                    result.Add((string)blockedAgent.AgentID);
                    // An unresolved or unsplittable name falls back to two empty parts, so the
                    // name entry becomes a single space.
                    if (!resolvedBannedAgents.TryGetValue(blockedAgent.AgentID, out var blockedAgentName) ||
                        !Grid.Helpers.TryGetFullName(blockedAgentName, out var blockedAgentFirstLast))
                        blockedAgentFirstLast = (string.Empty, string.Empty);
                    result.Add($"{blockedAgentFirstLast.Item1} {blockedAgentFirstLast.Item2}");
                    result.Add((string)blockedAgent.BanningID);
                    if (!resolvedBanningAgents.TryGetValue(blockedAgent.BanningID, out var banningAgentName) ||
                        !Grid.Helpers.TryGetFullName(banningAgentName, out var banningAgentFirstLast))
                        banningAgentFirstLast = (string.Empty, string.Empty);
                    result.Add($"{banningAgentFirstLast.Item1} {banningAgentFirstLast.Item2}");
                    result.Add(blockedAgent.BanDate.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"));
                    result.Add(blockedAgent.LastLoginDate.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"));
                }

                _taskCompletionSource.TrySetResult((true, result));
            }
            catch (Exception)
            {
                // A cancelled or failed name lookup fails the request, as nothing awaits this
                // callback to see the exception.
                _taskCompletionSource.TrySetResult((false, null));
            }
        }

        try
        {
            // Any exception from sending the request is reported as `CapabilityNotAvailable`.
            await _corrade.Estate.RequestEstateAccess(RequestEstateAccessCallback, _cancellationToken);
        }
        catch (Exception)
        {
            throw new CommandException(Error.CapabilityNotAvailable);
        }

        // Not awaited: after `millisecondsTimeout` ms, or on cancellation, since the continuation
        // runs either way, it fails the request unless the callback already completed it.
        Task.Delay(TimeSpan.FromMilliseconds(millisecondsTimeout), _cancellationToken).ContinueWith(_ =>
            _taskCompletionSource.TrySetResult((false, null)), CancellationToken.None);
        var (success, resultString) = await _taskCompletionSource.Task;

        // A failed lookup, a denied request and a timeout all surface as the same timeout error.
        if (!success)
            throw new CommandException(Error.TimeoutRetrievingEstateList);

        foreach (var item in resultString)
            yield return item;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the instance that raised the event.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
