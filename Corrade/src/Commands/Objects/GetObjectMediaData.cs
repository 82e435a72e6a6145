/*
 * Finds an in-world object named by the "item" argument within a search range, asks the simulator
 * for that object's region for its per-face media entries, and yields them as CSV strings.
 * Services.FindObject does the lookup. The object's region handle then picks one of the connected
 * simulators. The media reply arrives through a callback that fills a shared list and completes a
 * TaskCompletionSource, while a delay task started afterwards can complete it with false once the
 * timeout passes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

public class GetObjectMediaData : Command
{
	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private global::Corrade.Logging.Log _log;

	public GetObjectMediaData()
	{
	}

	public GetObjectMediaData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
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
		// Unsubscribes the handler added in the constructor so the configuration stops referencing
		// this command after disposal.
		if (_configuration is not null)
		{
			_configuration.PropertyChanged -= Configuration_PropertyChanged;
		}

		base.Dispose(disposing);
	}

	public override string Name => "getobjectmediadata";

	public override IEnumerable<string> Permissions => ["interact"];

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
		int millisecondsTimeout)
	{
		// The data selector is handed unchanged to ScriptSerializer.ObjectToCSV, so it decides
		// which media fields end up in the output.
		if (!args.GetAs("data", out CSV data))
		{
			data = new CSV();
		}

		// Without a range argument the search reaches as far as the agent's camera far distance.
		if (!args.GetAs("range", out float range))
		{
			range = _corrade.Self.Movement.Camera.Far;
		}

		// Get the item.
		if (!args.GetAs("item", out string item))
		{
			throw new CommandException(Error.NoItemSpecified);
		}

		(bool success, Primitive primitive) =
			await Services.FindObject(_corrade, item, range, millisecondsTimeout, _cancellationToken);
		if (!success)
		{
			throw new CommandException(Error.ObjectNotFound);
		}

		// The object must be in a region the client is connected to, otherwise no simulator handle
		// matches and the command fails.
		Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(
			o => o.Handle.Equals(primitive.RegionHandle));

		if (simulator is null)
		{
			throw new CommandException(Error.RegionNotFound);
		}

		// The callback fills this list before it completes the task, so reading it after the await
		// sees every serialized entry.
		List<string> result = [];
		TaskCompletionSource<bool> taskCompletionSource = new();
		_corrade.Objects.RequestObjectMedia(primitive.ID, simulator, (bool succeeded, string version,
			MediaEntry[] faceMedia) =>
		{
			if (faceMedia is not null)
			{
				result.AddRange(ScriptSerializer.ObjectToCSV(faceMedia, data));
			}

			// TrySetResult lets whichever comes first, the reply or the timeout, decide the
			// result, and the later call has no effect.
			taskCompletionSource.TrySetResult(succeeded);
		});

		// Wait for object media to have been retrieved.
		_ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
		// False means the timeout passed or the cancellation token fired, because the continuation
		// also runs when the delay is cancelled, or the reply reported failure.
		if (!await taskCompletionSource.Task)
		{
			throw new CommandException(Error.CouldNotRetrieveObjectMedia);
		}

		foreach (string o in result)
		{
			yield return o;
		}
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Keeps the most recently changed configuration object as the one this command uses.
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
	}
}
