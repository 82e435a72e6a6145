/*
 * Creates a group on the grid for the "creategroup" command. It reads the group name from the
 * "target" argument and, on Second Life only, checks name length and money balance. It then fills
 * further group fields from the optional "data" CSV and sends the creation request. The outcome
 * arrives through the GroupCreatedReply event, raced against a timeout, and the new group's UUID
 * is yielded as the single output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups;

/// <summary>
/// A class to create a group.
/// </summary>
public class CreateGroup : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    /// <summary>
    /// Default constructor
    /// </summary>
    public CreateGroup()
    {
    }

    /// <summary>
    /// Creates a group.
    /// </summary>
    /// <param name="corrade">Corrade instance.</param>
    /// <param name="configuration">Corrade configuration instance.</param>
    /// <param name="log">Log instance.</param>
    /// <param name="cancellationToken">Cancellation token instance.</param>
    public CreateGroup(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // This subscription is paired with the unsubscribe in Dispose, so the handler lives only
        // as long as this command.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "creategroup";

    public override IEnumerable<string> Permissions => new[] {"group", "economy"};

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // On any property change, the sender becomes the current configuration, so later reads use
        // that instance.
        _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
    }

    protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("target", out string target))
            throw new CommandException(Error.NoTargetSpecified);

        // First case, targeting Second Life, do the sanity checks.
        if (Grid.Helpers.IsSecondLife(_corrade))
        {
            // Names longer than 35 characters are refused before any balance request or group
            // request is sent.
            if (target.Length > 35)
                throw new CommandException(Error.TooManyCharactersForGroupName);

            #region Stipend checks

            // The balance is refreshed first, so the comparison below uses a value fetched for
            // this call.
            if (!await Grid.Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken))
                throw new CommandException(Error.UnableToObtainMoneyBalance);
            // A balance of 99 is rejected, while 100 or more passes.
            if (100 > _corrade.Self.Balance)
                throw new CommandException(Error.InsufficientFunds);
            // The calling group's configured permissions must also list "economy", on top of the
            // permissions the command itself declares.
            if (!group.Permissions.Contains("economy"))
                throw new CommandException(Error.NoCorradePermissions);

            #endregion
        }

        // The charter starts empty rather than null, as the serializer below sets a member by the
        // type of the value it holds.
        var new_group = new OpenMetaverse.Group {Name = target, Charter = string.Empty};

        // Update with fields.
        if (!args.GetAs("data", out Serialization.CSV data))
            data = new Serialization.CSV();
        // Fields named in the CSV overwrite the values set above, so "data" can also replace the
        // name or charter.
        new_group = Serialization.ScriptSerializer.ObjectFromCSV(new_group, data);

        var taskCompletionSource =
            new TaskCompletionSource<(bool result, UUID group_uuid, string message)>();
        // Whichever of the delay or the reply calls TrySetResult first decides the outcome, and
        // the later call is ignored. The continuation also runs when the token cancels the delay,
        // so a timeout or cancellation ends as a failed result and raises CouldNotCreateGroup.
        Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
                taskCompletionSource.TrySetResult((false, UUID.Zero, string.Empty)),
            CancellationToken.None);
        EventHandler<OpenMetaverse.GroupCreatedReplyEventArgs> groupCreatedReplyHandler = (s, e) =>
        {
            taskCompletionSource.TrySetResult((e.Success, e.GroupID, e.Message));
        };
        // The handler is attached before the request is sent, so a quick reply is not missed.
        _corrade.Groups.GroupCreatedReply += groupCreatedReplyHandler;
        _corrade.Groups.RequestCreateGroup(new_group);
        var (result, group_uuid, _) = await taskCompletionSource.Task;
        if (!result)
        {
            // The handler is detached on both the failure and success paths, so handlers do not
            // build up across calls.
            _corrade.Groups.GroupCreatedReply -= groupCreatedReplyHandler;
            throw new CommandException(Error.CouldNotCreateGroup);
        }

        _corrade.Groups.GroupCreatedReply -= groupCreatedReplyHandler;
        yield return group_uuid.ToString();
    }
}
