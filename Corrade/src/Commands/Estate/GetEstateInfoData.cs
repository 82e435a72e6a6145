/*
 * Implements the "getestateinfodata" command, which checks that the bot is estate manager or
 * region owner and then resolves a target simulator. It then requests estate information and waits
 * for the first update reply or a timeout. The reply's event arguments are kept and serialised to
 * CSV through ScriptSerializer.ObjectToCSV, which uses a caller-supplied "data" CSV when one is
 * given. The results are streamed back, the reply handler is detached on both paths, and failures
 * surface as command exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;
using Corrade.Constants;
using Corrade.Serialization;
using Simulator = OpenMetaverse.Simulator;

namespace Corrade.Commands.Estate;

public class GetEstateInfoData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetEstateInfoData()
    {
    }

    public GetEstateInfoData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Subscribe to configuration changes.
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

    public override string Name => "getestateinfodata";

    public override IEnumerable<string> Permissions => new[]
    {
        "land"
    };

    /// <summary>
    ///     Returns an updated configuration.
    /// </summary>
    /// <param name="sender">A CorradeConfiguration object</param>
    /// <param name="e">A PropertyChangedEventArgs object</param>
    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // When the caller passes a "data" argument it is read as a CSV and handed to ObjectToCSV
        // below; otherwise an empty CSV is used.
        var csv = args.GetAs("data", out Serialization.CSV? _csv) ? _csv : new Serialization.CSV();

        // Proceeding needs either estate manager rights or a region owner equal to the bot's own
        // agent ID. This test reads the current simulator even when a region argument names a
        // different one.
        if (!_corrade.Network.CurrentSim.IsEstateManager && _corrade.Network.CurrentSim.SimOwner != _corrade.Self.AgentID)
        {
            throw new CommandException(Error.NoEstatePowersForCommand);
        }

        OpenMetaverse.Simulator? sim = _corrade.Network.CurrentSim;
        if (args.GetAs("region", out string? region))
        {
            // Matches connected simulators by name, ignoring case. An unknown name leaves null,
            // which leads to the RegionNotFound error below.
            sim = _corrade.Network.Simulators
                .FirstOrDefault(o => string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
        }

        if (sim == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // Create a data wait handle.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        // Captured by the handler's closure so the reply's data is still available for
        // serialisation after the wait resolves.
        EstateUpdateInfoReplyEventArgs? estateInfo = null;

        // Resolves the wait to false after millisecondsTimeout. Because the continuation has no
        // filter and no token, a cancelled delay also resolves it to false and reads as a timeout.
        _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false),
            CancellationToken.None);

        // Subscribe to the estate info.
        EventHandler<EstateUpdateInfoReplyEventArgs> estateInfoHandler = (s, e) =>
        {
            estateInfo = e;
            // The first of reply or timeout to call TrySetResult decides the awaited value; any
            // later call has no effect on it.
            taskCompletionSource.TrySetResult(true);
        };
        _corrade.Estate.EstateUpdateInfoReply += estateInfoHandler;

        // Request the information.
        _corrade.Estate.RequestInfo();

        // A false result means the timeout won the race, so the handler is detached before the
        // error is thrown.
        if (!await taskCompletionSource.Task)
        {
            _corrade.Estate.EstateUpdateInfoReply -= estateInfoHandler;
            throw new CommandException(Error.TimeoutRetrievingEstateInfo);
        }

        _corrade.Estate.EstateUpdateInfoReply -= estateInfoHandler;

        // Each value produced from the stored reply is yielded as it is produced rather than
        // collected first.
        foreach (var data in Serialization.ScriptSerializer.ObjectToCSV(estateInfo, csv))
        {
            yield return data;
        }
    }
}
