/*
 * Wears each listed inventory item and yields back entries that cannot be found as an item or are
 * not wearables. Each entry is looked up and its link resolved. The wearable is then put on using
 * the replace flag, and an outfit notification is sent. A single rebake follows the whole loop.
 * The configuration reference is refreshed through the PropertyChanged handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Extensions;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Commands.Inventory;

public class Wear : Command
{
	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	private readonly Logging.Log _log;

	public override string Name => "wear";

	public override IEnumerable<string> Permissions => ["grooming"];

	CorradeConfiguration.CorradeConfiguration _configuration;

	protected override void Dispose(bool disposing)
	{
		if (_configuration is not null)
			_configuration.PropertyChanged -= Configuration_PropertyChanged;

		base.Dispose(disposing);
	}

	public Wear()
	{
	}

	public Wear(
		Corrade corrade,
		CorradeConfiguration.CorradeConfiguration configuration,
		Logging.Log log,
		CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
	{
		_corrade = corrade;
		_configuration = configuration;
		_log = log;
		_cancellationToken = cancellationToken;
		_configuration.PropertyChanged += Configuration_PropertyChanged;
	}

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
		int millisecondsTimeout)
	{
		// wearables is required, while replace defaults to true when the argument cannot be read
		// as a bool.
		if (!args.GetAs("wearables", out CSV wearables))
			throw new CommandException(Error.EmptyWearables);
		if (!args.GetAs("replace", out bool replace))
			replace = true;
		foreach (var wearable in wearables)
		{
			var inventoryBase =
				await Grid.Inventory.GetInventoryBase(_corrade, wearable, millisecondsTimeout, _cancellationToken);
			// An entry whose lookup does not give an InventoryItem is yielded back to the caller
			// as a failure, and the loop moves on.
			if (inventoryBase is not InventoryItem inventoryItem)
			{
				yield return wearable;
				continue;
			}

			InventoryItem resolvedItem;
			// The link lookup uses the fixed services timeout rather than the command's
			// millisecondsTimeout.
			if (!Grid.Inventory.ResolveItemLink(inventoryItem, _corrade, Constants.Corrade.servicesTimeout,
				    out resolvedItem))
			{
				// An unresolvable link is only logged. Unlike the other failures, it is not
				// yielded back to the caller.
				_log.Warn(new LogMessage(Strings.Unable_to_resolve_item_link, (string)inventoryItem.UUID));
				continue;
			}

			if (resolvedItem is not InventoryWearable inventoryWearable)
			{
				yield return wearable;
				continue;
			}

			await Grid.Inventory.Wear(_corrade, inventoryWearable, replace, millisecondsTimeout, _cancellationToken);
			// These three exception types are caught so that a failed notification does not stop
			// the remaining wearables or the rebake.
			try
			{
				await _corrade.NotificationAssemblies.Execute("outfit",
					new OutfitEventArgs
					{
						Action = "wear",
						Name = inventoryWearable.Name,
						Description = inventoryWearable.Description,
						Item = inventoryWearable.UUID,
						Asset = inventoryWearable.AssetUUID,
						Entity = inventoryWearable.AssetType,
						Creator = inventoryWearable.CreatorID,
						Permissions = inventoryWearable.Permissions,
						Inventory = inventoryWearable.InventoryType,
						Slot = inventoryWearable.WearableType.ToString(),
						Replace = replace
					});
			}
			catch (OperationCanceledException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			catch (NullReferenceException)
			{
			}
		}

		// The rebake runs once after the loop, even when no item was worn, and a failure ends the
		// command with CouldNotRebake after any earlier yields.
		if (!await Grid.Services.Rebake(_corrade, millisecondsTimeout, _cancellationToken))
			throw new CommandException(Error.CouldNotRebake);
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
	}
}
