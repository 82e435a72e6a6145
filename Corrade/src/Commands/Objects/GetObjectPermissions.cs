/*
 * Finds an in-world object named by the "item" argument within a search range and yields its
 * permissions as a single string built by PermissionsSerializer. If no range is given, the agent's
 * camera far distance is used. A missing item or an object that cannot be found ends the command
 * with an error. A handler subscribed in the constructor and removed in Dispose replaces the
 * stored configuration whenever it reports a change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;

namespace Corrade.Commands.Objects;

public class GetObjectPermissions : Command
{
	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private global::Corrade.Logging.Log _log;

	public GetObjectPermissions()
	{
	}

	public GetObjectPermissions(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
		global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
	{
		_corrade = corrade;
		_configuration = configuration;
		_log = log;
		_cancellationToken = cancellationToken;
		// Only subscribe when created, not when used
		_configuration.PropertyChanged += Configuration_PropertyChanged;
	}

	protected override void Dispose(bool disposing)
	{
		// Removing the handler here stops the configuration from keeping a disposed command alive.
		if (_configuration is not null)
		{
			_configuration.PropertyChanged -= Configuration_PropertyChanged;
		}

		base.Dispose(disposing);
	}

	public override string Name => "getobjectpermissions";

	public override IEnumerable<string> Permissions => ["interact"];

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
		int millisecondsTimeout)
	{
		if (!args.GetAs("range", out float range))
		{
			range = _corrade.Self.Movement.Camera.Far;
		}

		// Get the item.
		if (!args.GetAs("item", out string item))
		{
			throw new CommandException(Error.NoItemSpecified);
		}

		// Find the object.
		(bool success, OpenMetaverse.Primitives.Primitive primitive) =
			await Services.FindObject(_corrade, item, range, millisecondsTimeout, _cancellationToken);
		if (!success)
		{
			throw new CommandException(Error.ObjectNotFound);
		}

		// Exactly one value is produced, taken from the permissions in the object's properties as
		// returned by the lookup.
		yield return PermissionsSerializer.PermissionsToString(primitive.Properties.Permissions);
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// The sender is cast back so later executions read the updated configuration.
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
	}
}
