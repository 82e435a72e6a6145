/*
 * Handles the setprimitiverotation command. It reads a quaternion rotation, an optional search
 * range and an item, and finds the primitive with Grid.Services.FindPrimitive. It then picks the
 * connected simulator whose handle matches the primitive's region and sends it the new rotation by
 * local ID. Any missing argument or failed lookup raises a CommandException, and success yields
 * nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Commands;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

public class SetPrimitiveRotation : Command
{
	private readonly Corrade _corrade;
	private readonly CancellationToken _cancellationToken;
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private Log _log;

	public SetPrimitiveRotation() { }

	public SetPrimitiveRotation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,configuration,log, cancellationToken)
	{
		_cancellationToken = cancellationToken;
		_configuration = configuration;
		_log = log;
		_corrade = corrade;
		// Keeps _configuration pointing at the sender of each property change until Dispose
		// unsubscribes.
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

	public override string Name => "setprimitiverotation";
	public override IEnumerable<string> Permissions => ["interact"];

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
		ScriptInput args, int millisecondsTimeout)
	{
		if (!args.GetAs("rotation", out Quaternion rotation))
		{
			throw new CommandException(Error.InvalidRotation);
		}

		if (!args.GetAs("range", out float range))
		{
			// Without a range argument, the search radius falls back to the camera's far distance.
			range = _corrade.Self.Movement.Camera.Far;
		}

		if (!args.GetAs("item", out string item))
		{
			throw new CommandException(Error.NoItemSpecified);
		}

		var (found, primitive) =
			await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
		if (!found)
		{
			throw new CommandException(Error.PrimitiveNotFound);
		}

		// Only simulators already in the client's connection list are searched, so a primitive in
		// any other region ends the command with RegionNotFound.
		var simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle);
		if (simulator == null)
		{
			throw new CommandException(Error.RegionNotFound);
		}

		// The local ID identifies the object only within that simulator, which is why the matching
		// simulator is passed with it.
		_corrade.Objects.SetRotation(simulator, primitive.LocalID, rotation);

		yield break;
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
	}
}
