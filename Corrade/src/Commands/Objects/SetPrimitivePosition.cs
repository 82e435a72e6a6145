/*
 * Handles the setprimitiveposition command. It reads a target position, an optional search range
 * and an item, and finds the matching primitive through Grid.Services.FindPrimitive. It then picks
 * the connected simulator that hosts the primitive and asks it to move the primitive. Each failure
 * stops the command with a CommandException, and success yields no output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Grid;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

public class SetPrimitivePosition : Command
{
	private readonly Corrade _corrade;
	private readonly CancellationToken _cancellationToken;
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private Log _log;
	public SetPrimitivePosition() { }

	public SetPrimitivePosition(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,configuration,log, cancellationToken)
	{
		_cancellationToken = cancellationToken;
		_configuration = configuration;
		_log = log;
		_corrade = corrade;
		// Whenever a configuration property changes, the handler stores the sender as the current
		// configuration; Dispose detaches it again.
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

	public override string Name => "setprimitiveposition";
	public override IEnumerable<string> Permissions => ["interact"];

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
		ScriptInput args, int millisecondsTimeout)
	{
		// Arguments are checked in this order, so a request missing both position and item fails
		// with InvalidPosition.
		if (!args.GetAs("position", out Vector3 position))
		{
			throw new CommandException(Error.InvalidPosition);
		}

		if (!args.GetAs("range", out float range))
		{
			// With no range given, the search reaches as far as the camera's far distance.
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

		// The primitive's region handle selects the simulator among those the client is connected
		// to; a region not in that list gives RegionNotFound.
		var simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle);
		if (simulator == null)
		{
			throw new CommandException(Error.RegionNotFound);
		}

		_corrade.Objects.SetPosition(simulator, primitive.LocalID, position);

		yield break;
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
	}
}
