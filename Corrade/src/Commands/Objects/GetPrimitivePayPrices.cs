/*
 * Answers the getprimitivepayprices command by finding a primitive by item within a range,
 * refusing it if it is not for sale, and asking its simulator for pay prices. The reply comes back
 * as an event. A handler that only accepts replies for this primitive's ID and region collects the
 * prices and completes a task source with true. A delay started before the request completes the
 * same source with false, which signals a timeout. The handler is subscribed before the request is
 * sent and removed on both the success and timeout paths, and the prices are yielded as en-US
 * strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

/// <summary>
/// Corrade command class.
/// </summary>
public class GetPrimitivePayPrices : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetPrimitivePayPrices()
    {
    }

    public GetPrimitivePayPrices(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(
        corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The constructor subscribes here, so Dispose must run to remove the handler again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "getprimitivepayprices";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // If no range is given, the camera's far distance becomes the search radius.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;
        if (!args.GetAs("item", out string item))
            throw new CommandException(Error.NoItemSpecified);
        // Get our primitive.
        var (successful, primitive) =
            await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken).ConfigureAwait(false);
        if (!successful)
            throw new CommandException(Error.PrimitiveNotFound);
        // Check that the primitive is for sale
        if (primitive.Properties.SaleType is SaleType.Not)
            throw new CommandException(Error.PrimitiveNotForSale);
        // get the primitive's simulator.
        var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));

        var result = new List<string>();
        var taskCompletionSource = new TaskCompletionSource<bool>();
        // The continuation has no options, so it runs when the delay elapses or is cancelled; both
        // cases resolve false and are reported as a timeout, and TrySetResult lets whichever of
        // reply or delay arrives first win.
        Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(a => taskCompletionSource.TrySetResult(false),
            CancellationToken.None);
        EventHandler<PayPriceReplyEventArgs> PayPriceHandler = (s, e) =>
        {
            // Replies for other objects or regions are ignored, so unrelated pay price traffic
            // neither fills the result nor completes the wait.
            if (!e.ObjectID.Equals(primitive.ID)
                || !e.Simulator.Handle.Equals(primitive.RegionHandle))
                return;
            // The default price goes first and the button prices follow in order, e.g. default 10
            // with buttons 5, 10 and 20 yields "10", "5", "10", "20".
            result.Add(e.DefaultPrice.ToString(Utils.EnUsCulture));
            result.AddRange(e.ButtonPrices.Select(o => o.ToString(Utils.EnUsCulture)));
            taskCompletionSource.TrySetResult(true);
        };
        // Subscribing before RequestPayPrice ensures a fast reply cannot arrive unobserved.
        _corrade.Objects.PayPriceReply += PayPriceHandler;
        _corrade.Objects.RequestPayPrice(simulator, primitive.ID);
        if (!await taskCompletionSource.Task.ConfigureAwait(false))
        {
            _corrade.Objects.PayPriceReply -= PayPriceHandler;
            throw new CommandException(Error.TimeoutRequestingPrice);
        }

        _corrade.Objects.PayPriceReply -= PayPriceHandler;
        foreach (var entry in result)
        {
            yield return entry;
        }
    }

    /// <summary>
    /// Replaces the stored configuration with the object that raised the change.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
