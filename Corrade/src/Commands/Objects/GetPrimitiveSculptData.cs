/*
 * Handles a command that locates a primitive named by the item argument and yields the CSV
 * serialization of its Sculpt data. Data and range arguments are optional and defaulted, while a
 * missing item throws at once. The constructor hooks configuration change events, and Dispose
 * unhooks them before base cleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    public class GetPrimitiveSculptData : Command
    {
	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private Log _log;

	public GetPrimitiveSculptData() { }

	public GetPrimitiveSculptData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
	    Log log, CancellationToken cancellationToken)
	    : base(corrade, configuration, log, cancellationToken)
	{
	    _corrade = corrade;
	    _configuration = configuration;
	    _log = log;
	    _cancellationToken = cancellationToken;
	    _configuration.PropertyChanged += Configuration_PropertyChanged;
	}

	protected override void Dispose(bool disposing)
	{
	    // Instances built with the parameterless constructor have no configuration and never
	    // subscribed, so the guard skips unsubscribing.
	    if (_configuration is not null)
		_configuration.PropertyChanged -= Configuration_PropertyChanged;
	    base.Dispose(disposing);
	}

	public override string Name => "getprimitivesculptdata";

	public override IEnumerable<string> Permissions =>
	    new[] {"interact"};

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
	    ScriptInput args, int millisecondsTimeout)
	{
	    // A missing data argument is replaced by an empty CSV that is passed unchanged to the
	    // serializer.
	    if (!args.GetAs("data", out CSV data))
		data = new CSV();
	    if (!args.GetAs("range", out float range))
		range = _corrade.Self.Movement.Camera.Far;
	    if (!args.GetAs("item", out string item))
		throw new CommandException(Error.NoItemSpecified);

	    // Find the primitive.
	    var (success, primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
	    if (!success) throw new CommandException(Error.PrimitiveNotFound);
	    // Yield the result.
	    foreach (var result in ScriptSerializer.ObjectToCSV(primitive.Sculpt, data))
		yield return result;
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
	    // Each change notification swaps in the sender as the current configuration; the handler
	    // ignores which property changed.
	    _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
	}
    }
}
