/*
 * Lists the titles of a group the bot belongs to. It resolves the target group, confirms
 * membership against the current group list, then requests the titles and waits for the matching
 * reply event or a timeout. Each title whose role resolves is streamed as four strings: title,
 * title key, role name and role ID.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Grid;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups;

public class GetTitles : Command
{
	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	/// <summary>
	/// Not readonly because the change handler replaces it with the sender.
	/// </summary>
	private CorradeConfiguration.CorradeConfiguration _configuration;
	private Logging.Log _log;

	public GetTitles()
	{
	}

	public GetTitles(
		Corrade corrade,
		CorradeConfiguration.CorradeConfiguration configuration,
		Logging.Log log,
		CancellationToken cancellationToken)
		: base(
			corrade,
			configuration,
			log,
			cancellationToken)
	{
		_corrade = corrade;
		_configuration = configuration;
		_log = log;
		_cancellationToken = cancellationToken;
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

	public override string Name => "gettitles";

	public override IEnumerable<string> Permissions => ["group"];

	protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
	{
		UUID groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
		(bool result, IDictionary<UUID, string> currentGroups) = await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
		if (!result)
			throw new CommandException(Error.CouldNotGetCurrentGroups);
		if (!currentGroups.ContainsKey(groupUUID))
			throw new CommandException(Error.NotInGroup);

		Dictionary<UUID, GroupTitle> groupTitles = null;
		UUID requestUUID = UUID.Zero;
		TaskCompletionSource<bool> taskCompletionSource = new();
		// Whichever finishes first, the delay (false) or the reply (true), settles the source;
		// TrySetResult makes the later one a no-op.
		Task.Delay(millisecondsTimeout,
				_cancellationToken)
			.ContinueWith(t => taskCompletionSource.TrySetResult(false), CancellationToken.None);

		void GroupTitlesReplyEventHandler(object s, GroupTitlesReplyEventArgs e)
		{
			// Replies must match both this request ID and this group, so replies for other title
			// requests are ignored.
			if (!requestUUID.Equals(e.RequestID) || !e.GroupID.Equals(groupUUID))
				return;
			groupTitles = e.Titles;
			taskCompletionSource.TrySetResult(true);
		}

		// Subscribing before sending the request keeps a fast reply from being missed.
		_corrade.Groups.GroupTitlesReply += GroupTitlesReplyEventHandler;
		requestUUID = _corrade.Groups.RequestGroupTitles(groupUUID);
		if (!await taskCompletionSource.Task)
		{
			// The handler is removed on both the timeout and success paths.
			_corrade.Groups.GroupTitlesReply -= GroupTitlesReplyEventHandler;
			throw new CommandException(Error.TimeoutGettingGroupTitles);
		}

		_corrade.Groups.GroupTitlesReply -= GroupTitlesReplyEventHandler;

		foreach (KeyValuePair<UUID, GroupTitle> kvp in groupTitles)
		{
			(bool roleResolved, string roleName) = await Grid.Resolvers.RoleUUIDToName(_corrade, kvp.Value.RoleID, groupUUID, millisecondsTimeout, _cancellationToken);
			// Titles whose role name cannot be resolved are dropped from the output entirely.
			if (!roleResolved)
				continue;
			yield return kvp.Value.Title;
			yield return kvp.Key.ToString();
			yield return roleName;
			yield return kvp.Value.RoleID.ToString();
		}
	}

	/// <summary>
	/// Every property change makes the field point at the object that raised it.
	/// </summary>
	private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
		_configuration = (CorradeConfiguration.CorradeConfiguration)sender;
}
