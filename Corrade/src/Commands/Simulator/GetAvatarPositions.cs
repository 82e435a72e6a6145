/*
 * Answers the getavatarpositions command by streaming three strings for each avatar the chosen
 * simulator reports a position for: its resolved name, its UUID and its position text.
 * ExecuteCommand picks the simulator and a reference position, then uses the entity argument to
 * choose a region-wide or a parcel-limited enumerator. Both enumerators skip avatars whose name
 * cannot be resolved. The parcel enumerator looks up the parcel at the reference position and
 * keeps only avatars whose own parcel has the same LocalID. The configuration field is replaced on
 * every PropertyChanged, and the handler is removed on Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
// ReSharper disable InconsistentNaming

namespace Corrade.Commands.SimulatorCommands;

public class GetAvatarPositions : Command
{
    /// <summary>
    /// Passed to every name and parcel lookup and to WithCancellation, so cancelling stops the
    /// stream partway through.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetAvatarPositions()
    {
    }

    public GetAvatarPositions(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves this field null, so the unsubscribe is guarded.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "getavatarpositions";
    public override IEnumerable<string> Permissions => ["interact"];

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender is cast directly, so the event must come from a CorradeConfiguration instance
        // or an InvalidCastException is thrown.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // The default to the agent's own position only affects the parcel entity, because the
        // region enumerator ignores it.
        if (!args.GetAs("position", out Vector3 position))
            position = _corrade.Self.SimPosition;
        var sim = _corrade.Network.CurrentSim;
        // A region name that matches no simulator leaves sim null and raises RegionNotFound, with
        // no fallback to the current simulator.
        if (args.GetAs("region", out string region))
            sim = _corrade.Network.Simulators.FirstOrDefault(o =>
                string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
        if (sim == null)
            throw new CommandException(Error.RegionNotFound);

        args.GetAs("entity", out string entity);
        // A missing entity stays null and reaches the default case, and the labels match
        // case-sensitively, so "Parcel" is rejected as UnknownEntity.
        switch (entity)
        {
            case "parcel":
                await foreach (var current in GetAvatarParcelPositions(sim, position, millisecondsTimeout)
                                   .WithCancellation(_cancellationToken))
                    yield return current;

                break;
            case "region":
                await foreach (var current in GetAvatarRegionPositions(sim, millisecondsTimeout)
                                   .WithCancellation(_cancellationToken))
                    yield return current;

                break;
            default:
                throw new CommandException(Error.UnknownEntity);
        }
    }

    private async IAsyncEnumerable<string> GetAvatarRegionPositions(OpenMetaverse.Simulator simulator,
        int millisecondsTimeout)
    {
        // Each resolved avatar yields a name, key and position triple, so two resolved avatars
        // give six strings.
        foreach (var item in simulator.AvatarPositions)
        {
            var (key, value) = item;
            var (success, name) = await Resolvers.AgentUUIDToName(_corrade, key, millisecondsTimeout,
                _cancellationToken);
            // A failed name lookup skips all three strings, which keeps the triples aligned.
            if (!success)
                continue;
            yield return name;
            yield return (string)key;
            yield return value.ToString();
        }
    }

    private async IAsyncEnumerable<string> GetAvatarParcelPositions(OpenMetaverse.Simulator simulator,
        Vector3 position, int millisecondsTimeout)
    {
        // Get the parcel of the agent to know the boundaries.
        var (success, parcel) = await Services.GetParcelAtPosition(_corrade, simulator,
            position, millisecondsTimeout, _cancellationToken);
        if (!success)
            throw new CommandException(Error.CouldNotFindParcel);

        foreach (var item in simulator.AvatarPositions)
        {
            var (key, value) = item;
            var (success2, parcel1) = await Services.GetParcelAtPosition(_corrade, simulator,
                value, millisecondsTimeout, _cancellationToken);
            // One failed per-avatar lookup ends the whole stream with an exception, even after
            // earlier triples were already yielded.
            if (!success2)
                throw new CommandException(Error.CouldNotFindParcel);

            // Skip avatar if it is not in the same parcel.
            if (parcel1.LocalID != parcel.LocalID) continue;
            var (success3, name) = await Resolvers.AgentUUIDToName(_corrade, key, millisecondsTimeout,
                _cancellationToken);
            if (!success3)
                continue;
            yield return name;
            yield return (string)key;
            yield return value.ToString();
        }
    }
}
