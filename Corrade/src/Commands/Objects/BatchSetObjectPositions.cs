/*
 * Moves objects to positions given as name and position pairs in the "item" argument, and streams
 * back the names that failed. Every pair is resolved first, collecting each found primitive with
 * its parsed target position. Only after all lookups are done does it send a position update for
 * each primitive, through the simulator whose handle matches the primitive's region. A name is
 * reported when its lookup fails or its position text does not parse. The configuration field is
 * replaced on each change event, and that handler is detached on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

public class BatchSetObjectPositions : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public BatchSetObjectPositions()
    {
    }

    public BatchSetObjectPositions(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "batchsetobjectpositions";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Without an "item" argument the CSV is empty, so nothing is moved and nothing is yielded.
        if (!args.GetAs("item", out CSV item))
            item = new CSV();
        // The search range defaults to the camera's far distance.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;
        // A set, so a name that fails more than once is reported only once.
        var unknowns = new HashSet<string>();
        var prims = new Dictionary<Primitive, Vector3>();
        foreach (var kv in item.ToKeyValue())
        {
            (bool success, Primitive primitive) =
                await Services.FindObject(_corrade, kv.Key, range, millisecondsTimeout,
                    _cancellationToken);
            var position = Vector3.Zero;
            // For pairs "a" found with a valid vector and "b" not found, only a is moved and "b"
            // is returned.
            if (success && Vector3.TryParse(kv.Value, ref position))
            {
                // If two names resolve to the same primitive, the later position is kept.
                prims[primitive] = position;
            }
            else
            {
                if (!unknowns.Contains(kv.Key))
                    unknowns.Add(kv.Key);
            }
        }

        // Moves start only after every lookup has completed, so a failing name never stops the
        // valid ones.
        foreach ((Primitive primitive, Vector3 position) in prims)
        {
            // region is null when no connected simulator matches the primitive's region handle.
            Simulator region =
                _corrade.Network.Simulators.FirstOrDefault(
                    o => o.Handle == primitive.RegionHandle);
            _corrade.Objects.SetPosition(region, primitive.LocalID, position);
        }

        // Failed names are yielded after all move requests have been sent.
        foreach (string unknown in unknowns)
        {
            yield return unknown;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
