/*
 * Sets the rotations of several objects in one command: each item and rotation pair from the
 * "item" CSV is looked up within a range and parsed, the found primitives are gathered with their
 * rotations, and then one rotation update is sent per primitive to the simulator holding it. Item
 * strings whose lookup and parse both succeeded are yielded as the result. The configuration
 * reference follows PropertyChanged events until disposal unsubscribes the handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

public class BatchSetObjectRotations : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public BatchSetObjectRotations()
    {
    }

    public BatchSetObjectRotations(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Dispose detaches this handler again, so it stops running once the command is disposed.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "batchsetobjectrotations";

    public override IEnumerable<string> Permissions
    {
        get { return new[] {"interact"}; }
    }

    /// <summary>
    ///     Sets the rotation for many objects at once.
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("item", out CSV items))
        {
            items = new CSV();
        }

        // Without a "range" argument, the search distance falls back to the camera's far distance.
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        HashSet<string> simulators = [];
        Dictionary<Primitive, Quaternion> primitives = [];

        foreach (var (item, head) in items.ToKeyValue())
        {
            var rotationCandidate = head;
            Quaternion rotation = default;

            var (success, primitive) = await Grid.Services.FindObject(_corrade, item, range, millisecondsTimeout,
                _cancellationToken);
            // A pair is skipped silently when the object is not found or its rotation text does
            // not parse, so it is neither rotated nor listed in the output.
            if (!success || !Quaternion.TryParse(rotationCandidate, ref rotation))
            {
                continue;
            }

            // If the same primitive is found twice, the later rotation is kept.
            primitives[primitive] = rotation;
            // Each item string is recorded at most once, even when it appears in several pairs.
            if (!simulators.Contains(item))
            {
                simulators.Add(item);
            }
        }

        foreach (var (primitive, rotation) in primitives)
        {
            // The primitive's region handle picks which connected simulator receives the update.
            var simulator = _corrade.Network.Simulators.FirstOrDefault(region =>
                region.Handle.Equals(primitive.RegionHandle));
            _corrade.Objects.SetRotation(simulator, primitive.LocalID, rotation);
        }

        foreach (var identifier in simulators)
        {
            yield return identifier;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender replaces the stored configuration so later reads see the changed instance.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
