/*
 * Answers or discards script permission requests held in the tracked assemblies. The "action"
 * argument selects ignore, purge of every tracked ScriptPermissionRequest, or reply. Ignore and
 * reply both locate the request by combining its "item" and "task" UUIDs. A reply then builds a
 * ScriptPermission mask from the comma-separated "permissions" names, checking each flag against
 * the calling group's permissions. It picks the target region, removes the request from tracking
 * and sends the answer through Self.ScriptQuestionReply.
 */
using System;
using CorradeConfiguration;
using Corrade.Helpers.Bits;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using OpenMetaverse;
using OpenMetaverse.Types;
using Group = CorradeConfiguration.Group;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Commands.Scripts;

public class ReplyToScriptPermissionRequest : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public ReplyToScriptPermissionRequest()
    {
    }

    public ReplyToScriptPermissionRequest(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler replaces _configuration with the sender. Dispose detaches it, with a null
        // guard for instances built by the parameterless constructor.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "replytoscriptpermissionrequest";

    /// <summary>
    /// No permission is declared for the command as a whole. Instead, the group's permissions are
    /// checked per requested flag in GetPermissionMask, so purge and ignore carry no check here.
    /// </summary>
    public override IEnumerable<string> Permissions => Array.Empty<string>();

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        args.GetAs("action", out string action);
        switch (action)
        {
            case "ignore":
                IgnoreRequest(args, millisecondsTimeout);
                break;
            case "purge":
                _corrade.TrackedAssemblies.Clear<ScriptPermissionRequest>();
                break;
            case "reply":
                await ReplyToRequest(group, args);
                break;
            default:
                throw new CommandException(Error.UnknownAction);
        }

        // No output is produced; success is signalled by not throwing.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private void IgnoreRequest(Serialization.ScriptInput args, int millisecondsTimeout)
    {
        var request = GetTrackedPermission(args);
        // Only local tracking is cleared; no reply goes to the simulator.
        _corrade.TrackedAssemblies.Remove<ScriptPermissionRequest>(request.ID);
    }

    /// <summary>
    /// Retrieves a permission request object based on the information in the args.
    /// </summary>
    /// <exception cref="CommandException">Thrown when a required parameter is not specified in the args or if the request can't be found.</exception>
    private ScriptPermissionRequest GetTrackedPermission(Serialization.ScriptInput args)
    {
        if (!args.GetAs("item", out UUID item))
            throw new CommandException(Error.NoItemSpecified);
        if (!args.GetAs("task", out UUID task))
            throw new CommandException(Error.NoTaskSpecified);

        // The lookup key merges both UUIDs, so the request is found only when this combined key
        // matches a tracked entry. Supplying the right item with the wrong task fails with
        // ScriptPermissionRequestNotFound.
        var trackingKey = UUID.Combine(item, task);
        if (!_corrade.TrackedAssemblies.TryGet(trackingKey, out ScriptPermissionRequest targetRequest))
            throw new CommandException(Error.ScriptPermissionRequestNotFound);

        return targetRequest;
    }

    private async Task ReplyToRequest(Group cmdGroup, Serialization.ScriptInput args)
    {
        var targetRequest = GetTrackedPermission(args);

        var mask = ScriptPermission.None;
        // Without a "permissions" argument the mask stays None, so the reply grants nothing.
        if (args.GetAs("permissions", out CSV perms))
            mask = GetPermissionMask(cmdGroup, perms);

        var region = _corrade.Network.CurrentSim;
        // A named region is matched case-insensitively by name among Network.Simulators. An
        // unknown name leaves region null and fails just below, as does a missing current
        // simulator when no name is given.
        if (args.GetAs("region", out string regionName))
            region = _corrade.Network.Simulators.FirstOrDefault(sim =>
                string.Equals(sim.Name, regionName, StringComparison.OrdinalIgnoreCase));
        if (region == null)
            throw new CommandException(Error.RegionNotFound);

        // All permission and region checks run before this removal, so any rejection leaves the
        // request tracked for another attempt.
        _corrade.TrackedAssemblies.Remove<ScriptPermissionRequest>(targetRequest.ID);

        _corrade.Self.ScriptQuestionReply(region, targetRequest.Item, targetRequest.Task, mask);
    }

    /// <summary>
    /// Converts a list of strings into a ScriptPermission Bitmask.
    /// </summary>
    /// <param name="cmdGroup">The group of the calling user, to check perms.</param>
    /// <param name="permissions">The list of permission strings.</param>
    /// <returns>A ScriptPermission bitmask.</returns>
    /// <exception cref="CommandException">Thrown when the group lacks a required permission or an unsupported permission is specified in the list.</exception>
    private static ScriptPermission GetPermissionMask(Group cmdGroup, CSV permissions)
    {
        // The mask is built one name at a time. For example, "Debit,Teleport" from a group holding
        // "economy" and "movement" yields Debit | Teleport. If the group lacks "movement", the
        // loop throws on Teleport and no reply is sent at all.
        var mask = ScriptPermission.None;
        foreach (var permStr in permissions)
        {
            // Names that do not parse as a ScriptPermission are skipped silently rather than
            // rejected. This overload of Enum.TryParse is case-sensitive, so "debit" is skipped
            // while "Debit" is checked.
            if (!Enum.TryParse(permStr, out ScriptPermission perm)) continue;

            switch (perm)
            {
                case ScriptPermission.None:
                    // Skip
                    continue;
                case ScriptPermission.Debit:
                    if (!cmdGroup.Permissions.Contains("economy"))
                        throw new CommandException(Error.NoCorradePermissions);
                    break;
                case ScriptPermission.Teleport:
                    if (!cmdGroup.Permissions.Contains("movement"))
                        throw new CommandException(Error.NoCorradePermissions);
                    break;
                case ScriptPermission.ChangeLinks:
                case ScriptPermission.ChangeJoints:
                    if (!cmdGroup.Permissions.Contains("interact"))
                        throw new CommandException(Error.NoCorradePermissions);
                    break;
                case ScriptPermission.TakeControls:
                case ScriptPermission.RemapControls:
                case ScriptPermission.TriggerAnimation:
                case ScriptPermission.Attach:
                case ScriptPermission.TrackCamera:
                case ScriptPermission.ControlCamera:
                    if (!cmdGroup.Permissions.Contains("grooming"))
                        throw new CommandException(Error.NoCorradePermissions);
                    break;
                case ScriptPermission.ReleaseOwnership:
                case ScriptPermission.ChangePermissions:
                    if (!cmdGroup.Permissions.Contains("inventory"))
                        throw new CommandException(Error.NoCorradePermissions);
                    break;
                default:
                    // Parsed values with no case above are rejected as InvalidPermissions. This
                    // includes a numeric string whose value is none of the listed flags.
                    throw new CommandException(Error.InvalidPermissions);
            }

            // Only flags that passed their group check reach this point.
            BitTwiddling.SetMaskFlag(ref mask, perm);
        }

        return mask;
    }
}
