/*
 * Checks a client's group password against the configured groups. The asynchronous Authenticate
 * accepts a group name or UUID. A UUID is first resolved to a name over the grid, then the name
 * selects a configured group and the synchronous Authenticate compares passwords. The
 * configuration's Groups collection is kept current through its change event, which the full
 * constructor subscribes to and Dispose unsubscribes from. Failures are logged and reported as
 * false rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Groups;

public class Authentication : IDisposable
{
    private readonly CorradeConfiguration.CorradeConfiguration _configuration;
    private readonly Corrade _corrade;
    private readonly Log _log;

    /// <summary>
    ///     Default constructor for the Authentication class.
    /// </summary>
    public Authentication()
    {
    }

    /// <summary>
    /// Instance-wide token, linked with each call's own token when a group UUID has to be resolved.
    /// </summary>
    public CancellationToken CancellationToken { get; }

    public void Dispose()
    {
        _configuration.Groups.PropertyChanged -= Groups_PropertyChanged;
    }

    /// <summary>
    ///     Constructor for the Authentication class.
    /// </summary>
    /// <param name="corrade">the Corrade object</param>
    /// <param name="configuration">configuration information</param>
    /// <param name="log">log class</param>
    /// <param name="cancellationToken">cancellation token</param>
    public Authentication(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : this()
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        CancellationToken = cancellationToken;
        _configuration.Groups.PropertyChanged += Groups_PropertyChanged;
    }

    private void Groups_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The sender is the changed Groups collection, so storing it makes later lookups use the
        // new groups.
        _configuration.Groups = (CorradeConfiguration.Groups)sender;
    }

    /// <summary>
    ///     Authenticates the request.
    /// </summary>
    /// <param name="password">password string</param>
    /// <param name="name">client name</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>true or false depending on whether group password matches</returns>
    public async Task<bool> Authenticate(
        string password, string name, CancellationToken cancellationToken)
    {
        // A null or empty name or password fails at once, before any lookup or logging.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            return false;

        if (UUID.TryParse(name, out var groupUUID))
        {
            // Either the instance token or the caller's token cancels the resolve, and the linked
            // source is disposed when the method returns.
            using var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(
                CancellationToken, cancellationToken);
            var (success, groupNameResolved) =
                await Resolvers.GroupUUIDToName(_corrade, groupUUID, Constants.Corrade.servicesTimeout, linkedCancellationToken.Token);
            if (!success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_group_name));
                return false;
            }

            name = groupNameResolved;
        }

        // Lookup is by name, whether it was supplied directly or resolved from a UUID.
        if (!_configuration.Groups.TryGet(name, out var cfgGroup))
        {
            _log.Error(new LogMessage(Strings.Supplied_group_for_command_not_configured));
            return false;
        }

        return Authenticate(password, cfgGroup);
    }

    /// <summary>
    /// Accepts the configured password either as the plain text sent or as the SHA-1 hash of it. A
    /// null configured password matches neither.
    /// </summary>
    public bool Authenticate(string password, Group cfgGroup)
    {
        if (string.IsNullOrEmpty(password) || cfgGroup is null)
            return false;

        var configuredPassword = cfgGroup.Password;
        var hashedPassword = Utils.SHA1String(password);
        var plainMatch = configuredPassword is not null &&
                         FixedTimeEquals(configuredPassword, password);
        // Upper-casing both sides lets a hex digest match whether it is stored in upper or lower
        // case.
        var hashMatch = configuredPassword is not null && hashedPassword is not null &&
                        FixedTimeEquals(configuredPassword.ToUpperInvariant(), hashedPassword.ToUpperInvariant());

        if (!plainMatch && !hashMatch)
        {
            _log.Error(new LogMessage(Strings.Group_password_mismatch));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares the UTF-16 bytes of both strings in time that does not depend on where they differ.
    /// Strings of different length compare unequal.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        return CryptographicOperations.FixedTimeEquals(
            MemoryMarshal.AsBytes(left.AsSpan()),
            MemoryMarshal.AsBytes(right.AsSpan()));
    }
}
