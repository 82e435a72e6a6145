/*
 * Handles a command that locates a primitive from a required item argument and streams its
 * Properties object as CSV strings. Optional data and range inputs are read first with defaults,
 * then Services.FindPrimitive is awaited and ObjectToCSV produces the results one by one. A
 * configuration change subscription is taken in the constructor and dropped in Dispose.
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
    public class GetPrimitivePropertiesData : Command
    {
	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private Log _log;

	public GetPrimitivePropertiesData() { }

	public GetPrimitivePropertiesData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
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
	    // The parameterless constructor leaves the configuration null, so this check lets such an
	    // instance be disposed without unsubscribing.
	    if (_configuration is not null)
		_configuration.PropertyChanged -= Configuration_PropertyChanged;
	    base.Dispose(disposing);
	}

	public override string Name => "getprimitivepropertiesdata";

	public override IEnumerable<string> Permissions =>
	    new[] {"interact"};

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
	    ScriptInput args, int millisecondsTimeout)
	{
	    if (!args.GetAs("data", out CSV data))
		data = new CSV();
	    // Without a range argument the search radius defaults to the camera's far distance.
	    if (!args.GetAs("range", out float range))
		range = _corrade.Self.Movement.Camera.Far;
	    if (!args.GetAs("item", out string item))
		throw new CommandException(Error.NoItemSpecified);

	    // Find the primitive.
	    var (success, primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
	    // A failed lookup throws before anything is yielded, so callers get no partial output.
	    if (!success) throw new CommandException(Error.PrimitiveNotFound);
	    // Yield the result.
	    foreach (var result in ScriptSerializer.ObjectToCSV(primitive.Properties, data))
		yield return result;
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
	    _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
	}
    }
}
