using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Structures;

namespace Corrade.RLV.Version
{
    /// <summary>
    /// @version=channel: says which RLV version the agent runs, as text, on the channel;
    /// @versionnew hands on to it.
    /// </summary>
    public class VersionText : RLV.Behaviour
    {
        private readonly Corrade _corrade;

        public VersionText()
        {
        }

        public VersionText(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
        }

        public override string Name => "version";
        public override BehaviourCategory Category => BehaviourCategory.Version;

        public override Task Manifest(string message, RLVRule rule, OpenMetaverse.UUID senderID)
        {
            // The same version that versionnum gives as a number, 1230100.
            if (Int32.TryParse(rule.Param, NumberStyles.Integer, OpenMetaverse.Types.Utils.EnUsCulture,
                    out var channel) && channel >= 1)
                _corrade.Self.Chat(
                    $"RestrainedLife viewer v1.23.1 ({Constants.Corrade.serviceName} {Constants.Corrade.CorradeVersion})",
                    channel, OpenMetaverse.ChatType.Normal);
            return Task.CompletedTask;
        }
    }
}
