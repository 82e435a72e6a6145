/*
 * Handles a group notice by working out the group from the binary bucket, fetching and caching it,
 * resolving the sender to an agent ID, and reading any attachment details and the subject and
 * body. It then records the notice in the tracked assemblies and raises a "notice" notification.
 * Any failed lookup, including a missing default folder for an attached asset type, logs an error
 * and ends the method before tracking.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Dialogs
{
    public class GroupNotice : Dialog
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupNotice(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }
        
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override InstantMessageDialog Type => InstantMessageDialog.GroupNotice;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // A UUID is 16 bytes read from offset 2, so the bucket needs at least 18 bytes; a
            // shorter bucket falls back to the sender ID as the group ID.
            var group = e.IM.BinaryBucket.Length >= 18
                ? new UUID(e.IM.BinaryBucket, 2)
                : e.IM.FromAgentID;

            var request = await Grid.Services.RequestGroup(_corrade, group,
                Constants.Corrade.servicesTimeout,
                _cancellationToken);

            if (!request.success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_group));
                return;
            }

            await _corrade.GroupCache.Add(request.group);

            (string firstname, string lastname) fullName;
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.IM.FromAgentName));
                return;
            }

            var getAgentUUID = await Grid.Resolvers.AgentNameToUUID(_corrade,
                fullName.firstname, fullName.lastname, Constants.Corrade.servicesTimeout,
                _cancellationToken);

            bool success;
            UUID AgentUUID;
            (success, AgentUUID) = getAgentUUID;

            if (!success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_agent_ID));
                return;
            }

            await _corrade.AgentCache.Add(fullName.firstname, fullName.lastname, AgentUUID);

            var attachment = false;
            // Stays at -1 with a zero folder when there is no attachment.
            var assetType = (AssetType)(-1);
            var assetFolder = UUID.Zero;
            // Attachment data is read only when the bucket has more than 18 bytes; at exactly 18
            // the group is parsed but no attachment is recorded.
            if (e.IM.BinaryBucket.Length > 18)
            {
                // A nonzero first byte marks an attachment, and the second byte gives its asset
                // type.
                if (e.IM.BinaryBucket[0] is not 0)
                {
                    attachment = true;
                    assetType = (AssetType)e.IM.BinaryBucket[1];
                    var findFolder =
                        _corrade.Inventory.FindFolderForType((AssetType)e.IM.BinaryBucket[1]);
                    // If no default folder exists for that asset type, the notice is dropped
                    // without tracking.
                    if (findFolder.Equals(UUID.Zero))
                    {
                        _log.Error(new LogMessage(Strings.Could_not_find_default_folder, (AssetType)e.IM.BinaryBucket[1]));
                        return;
                    }

                    assetFolder = findFolder;
                }
            }

            var subject = string.Empty;
            var message = string.Empty;
            // Text before the first '|' is the subject and text between the first and second is
            // the body; for "Meeting|Tonight" the subject is "Meeting" and the body "Tonight", for
            // "A|B|C" the body is "B", and with no '|' the whole text is the subject and the body
            // stays empty.
            var messageSplit = e.IM.Message.Split('|');
            if (messageSplit.Length > 0)
            {
                if (!string.IsNullOrEmpty(messageSplit[0]))
                {
                    subject = messageSplit[0];
                }
            }

            if (messageSplit.Length > 1)
            {
                if (!string.IsNullOrEmpty(messageSplit[1]))
                {
                    message = messageSplit[1];
                }
            }

            // The agent ID is stored as the string form of the resolved UUID.
            var groupData = new Tracking.GroupNotice
            {
                FirstName = fullName.firstname,
                LastName = fullName.lastname,
                AgentID = (string)AgentUUID,
                Attachment = attachment,
                AssetType = assetType,
                Group = request.group,
                Message = message,
                Subject = subject,
                SessionID = e.IM.IMSessionID,
                FolderID = assetFolder
            };

            _corrade.TrackedAssemblies.Add(groupData);

            try
            {
                // Tracking happens first, so a notification that is cancelled, disposed or hits a
                // null reference leaves the notice recorded and the exception swallowed.
                await _corrade.NotificationAssemblies.Execute("notice", groupData);
            }
            catch (System.OperationCanceledException)
            {
                // If the operation is cancelled, then we are done.
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (System.NullReferenceException)
            {
                // Null values for the arguments to the event can occur here.
            }
        }
        
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
