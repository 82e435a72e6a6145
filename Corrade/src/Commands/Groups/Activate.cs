/*
 * Makes a group the agent's active group. It resolves the target group from the script input and
 * fetches the agent's current group list. Activation is requested only if the target is in that
 * list. Either failed check ends the command with a CommandException, and success yields nothing.
 * The full constructor subscribes to the configuration's PropertyChanged event to keep the
 * reference current, and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using Error = Corrade.Error;

namespace Corrade.Commands.Groups;

public class Activate : Command
{
	private readonly CancellationToken _cancellationToken;

	private readonly Corrade _corrade;
	private Log _log;

	private CorradeConfiguration.CorradeConfiguration _configuration;
	public override string Name => "activate";

	public override IEnumerable<string> Permissions => ["grooming"];

	protected override void Dispose(bool disposing)
	{
		// _configuration stays null when the parameterless constructor is used, so the handler is
		// detached only when one was attached.
		if (_configuration is not null)
			_configuration.PropertyChanged -= Configuration_PropertyChanged;

		base.Dispose(disposing);
	}

	public Activate()
	{
	}

	public Activate(
		Corrade corrade,
		CorradeConfiguration.CorradeConfiguration configuration,
		Log log,
		CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
	{
		_corrade = corrade;
		_configuration = configuration;
		_log = log;
		_cancellationToken = cancellationToken;
		_configuration.PropertyChanged += Configuration_PropertyChanged;
	}

	protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
		int millisecondsTimeout)
	{
		var targetGroupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
			_cancellationToken);

		(bool success, var currentGroups) = await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);

		if (!success)
			throw new CommandException(Error.CouldNotGetCurrentGroups);

		// Checking membership first means a group the agent is not in fails with NotInGroup
		// instead of sending an activation request.
		if (!currentGroups.ContainsKey(targetGroupUUID))
			throw new CommandException(Error.NotInGroup);

		_corrade.Groups.ActivateGroup(targetGroupUUID);
		// The command has no output values; yield break only completes the iterator.
		yield break;
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
	}
}
