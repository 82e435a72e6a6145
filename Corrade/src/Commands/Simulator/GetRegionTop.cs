/*
 * Answers a command that reports a region's top scripts or top colliders as a flat stream of
 * strings. ExecuteCommand checks estate powers, reads the report type and picks the simulator,
 * then RetrieveRegionTop sends the request to GetScripts or GetColliders. Those fetch the grid's
 * report through Grid.Services and wrap each entry with the simulator's name and whether its key
 * is a known avatar. Each returns a success flag, the tasks and an exception, and ExecuteCommand
 * throws that exception on failure. Otherwise it sorts by score, keeps the requested amount and
 * yields seven strings for each task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.SimulatorCommands;

public class GetRegionTop : Command
{
    /// <summary>
    /// Parsed from the "type" argument; the value picks which grid report is fetched.
    /// </summary>
    public enum RegionTopType
    {
        Scripts,
        Colliders
    }

    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    /// <summary>
    /// Declared with new, so it hides the base class member of the same name.
    /// </summary>
    private new Log _log;

    /// <summary>
    /// Leaves every field at its default and subscribes to nothing; only the other constructor
    /// wires up configuration changes.
    /// </summary>
    public GetRegionTop()
    {
    }

    public GetRegionTop(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Keeps _configuration current; Dispose removes this handler again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => nameof(GetRegionTop).ToLowerInvariant();

    public override IEnumerable<string> Permissions => new[]
    {
        "land"
    };

    protected override void Dispose(bool disposing)
    {
        // The field is null when the parameterless constructor was used, so there is no handler to
        // remove.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Being estate manager or owner of the current simulator is enough, and this is checked
        // before any region argument is read.
        if (!_corrade.Network.CurrentSim.IsEstateManager && !_corrade.Network.CurrentSim.SimOwner.Equals(_corrade.Self.AgentID))
        {
            throw new CommandException(Error.NoEstatePowersForCommand);
        }

        if (!args.GetAs<RegionTopType>("type", out RegionTopType type))
        {
            throw new CommandException(Error.UnknownTopType);
        }

        var simulator = _corrade.Network.CurrentSim;
        // Optional; the name is matched case-insensitively against the connected simulators, and
        // the first match wins.
        if (args.GetAs("region", out string region))
        {
            simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
        }

        // Reached when no connected simulator has the requested name.
        if(simulator == null)
        {
           throw new CommandException(Error.RegionNotFound); 
        }
        (bool success, ConcurrentDictionary<UUID, CorradeEstateTask> tasks, CommandException exception) = await RetrieveRegionTop(_corrade, simulator, type, millisecondsTimeout);

        if (!success)
        {
            throw exception;
        }

        // Without an amount every task is returned.
        if (!args.GetAs("amount", out int amount))
        {
            amount = tasks.Count;
        }

        // The highest scores first, as the grid sends them; a negative amount yields nothing.
        var items = tasks
            .OrderByDescending(task => task.Value.Score)
            .Take(amount)
            .Select(task => new[]
            {
                task.Value.Score.ToString(Utils.EnUsCulture),
                task.Value.TaskName,
                task.Key.ToString(),
                task.Value.OwnerName,
                task.Value.Position.ToString(),
                task.Value.Region,
                task.Value.Type.ToString()
            })
            .SelectMany(task => task);

        // The sort and projection run only as this loop enumerates them, so nothing is sorted
        // until the first item is requested.
        foreach (var item in items)
        {
            yield return item;
        }
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the object that raised the event.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }

    /// <summary>
    ///     Retrieves the list of top scripts or top colliders
    /// </summary>
    private async Task<(bool, ConcurrentDictionary<UUID, CorradeEstateTask>, CommandException)> RetrieveRegionTop(
        Corrade corrade, OpenMetaverse.Simulator simulator, RegionTopType type,
        int millisecondsTimeout)
    {
        switch (type)
        {
            case RegionTopType.Scripts:
                return await GetScripts(corrade, simulator, millisecondsTimeout);
            case RegionTopType.Colliders:
                return await GetColliders(corrade, simulator, millisecondsTimeout);
            default:
                // Taken only for a value outside the two named members, such as a cast integer.
                return (false, null, new CommandException(Error.UnknownTopType));
        }
    }

    private async Task<(bool, ConcurrentDictionary<UUID, CorradeEstateTask>, CommandException)> GetColliders(
        Corrade corrade, OpenMetaverse.Simulator simulator, int millisecondsTimeout)
    {
        (bool success, IDictionary<UUID, EstateTask> tasks) =
            await Grid.Services.GetTopColliders(corrade, millisecondsTimeout, _cancellationToken);

        if (!success)
        {
            // A failed grid request is reported as a timeout.
            return (false, null, new CommandException(Error.TimeoutGettingTopColliders));
        }

        ConcurrentDictionary<UUID, CorradeEstateTask> result = new ConcurrentDictionary<UUID, CorradeEstateTask>();
        foreach (var task in tasks)
        {
            // A key found among the simulator's avatar positions marks the entry as an avatar; any
            // other key marks it as an object.
            CorradeEstateTask.TaskType location = simulator.AvatarPositions.ContainsKey(task.Key) ? CorradeEstateTask.TaskType.Avatar : CorradeEstateTask.TaskType.Object;
            // The source is a dictionary, so its keys are unique and each add into this new
            // dictionary succeeds.
            result.TryAdd(task.Key, new CorradeEstateTask(task)
            {
                Region = simulator.Name,
                Type = location
            });
        }

        return (true, result, null);
    }

    private async Task<(bool, ConcurrentDictionary<UUID, CorradeEstateTask>, CommandException)> GetScripts(
        Corrade corrade, OpenMetaverse.Simulator simulator, int millisecondsTimeout)
    {
        (bool success, IDictionary<UUID, EstateTask> tasks) =
            await Grid.Services.GetTopScripts(corrade, millisecondsTimeout, _cancellationToken);

        if (!success)
        {
            // A failed grid request is reported as a timeout for top scripts.
            return (false, null, new CommandException(Error.TimeoutGettingTopScripts));
        }

        ConcurrentDictionary<UUID, CorradeEstateTask> result = new ConcurrentDictionary<UUID, CorradeEstateTask>();
        foreach (var task in tasks)
        {
            // Same tagging as for colliders: a key present in AvatarPositions is typed Avatar,
            // otherwise Object.
            CorradeEstateTask.TaskType location = simulator.AvatarPositions.ContainsKey(task.Key) ? CorradeEstateTask.TaskType.Avatar : CorradeEstateTask.TaskType.Object;
            result.TryAdd(task.Key, new CorradeEstateTask(task)
            {
                Region = simulator.Name,
                Type = location
            });
        }

        // The null third element tells the caller there is no exception to throw.
        return (true, result, null);
    }
}
