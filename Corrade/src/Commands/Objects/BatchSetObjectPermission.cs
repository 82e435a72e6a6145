/*
 * Applies one permission set, read from the "permissions" argument, to the objects returned by the
 * object lookup, then streams back the names the lookup reported as unknown. Found objects are
 * grouped by region handle, so each is sent against the simulator the client holds for its region.
 * Each object still gets its own request carrying a single local ID. The configuration field is
 * replaced whenever the configuration raises a change event, and that handler is detached on
 * dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

public class BatchSetObjectPermission : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public BatchSetObjectPermission()
    {
    }

    public BatchSetObjectPermission(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "batchsetobjectpermission";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // A missing or unparseable permissions argument aborts before any lookup, so no object is
        // changed.
        if (!args.GetAs("permissions", out OpenMetaverse.Permissions permissions))
            throw new CommandException(Error.InvalidPermissions);

        var (prims, unknowns) = await Grid.Helpers.FindObjects(args, _corrade, millisecondsTimeout,
            _cancellationToken);

        // GroupBy yields distinct keys, so ToDictionary cannot fail on a duplicate region handle.
        foreach (var (regionHandle, regionPrims) in prims
                     .GroupBy(o => o.RegionHandle)
                     .ToDictionary(o => o.Key, o => o.ToList()))
        {
            // When no connected simulator has this handle, region is null and is passed on as is.
            var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == regionHandle);
            foreach (var primitive in regionPrims)
                Grid.Helpers.SetPrimitivePermissions(_corrade, region,
                    new List<uint> { primitive.LocalID }, permissions);
        }

        // Unknown names are yielded only after every permission request has been issued.
        foreach (var unknown in unknowns)
        {
            yield return unknown;
        }
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
