using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Structures;
using OpenMetaverse;

namespace Corrade.RLV.Inventory
{
    /// <summary>
    /// @detach[:point]=force: takes off what the agent wears on the named attachment point, or
    /// every attachment without a point; @remattach hands on to it.
    /// </summary>
    public class Detach : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        public Detach()
        {
        }

        public Detach(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _cancellationToken = cancellationToken;
        }

        public override string Name => "detach";
        public override BehaviourCategory Category => BehaviourCategory.Inventory;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            if (!rule.Param.Equals("force")) return;
            AttachmentPoint? point = null;
            if (!string.IsNullOrEmpty(rule.Option))
            {
                if (!Constants.RLV.RLVAttachmentsByName.TryGetValue(rule.Option, out var attachment)) return;
                point = attachment.AttachmentPoint;
            }

            foreach (var (_, item, _) in Grid.Inventory.GetAttachments(_corrade, Constants.Corrade.servicesTimeout)
                         .Where(attached => point is null || attached.point == point).ToList())
                await Grid.Inventory.Detach(_corrade, item, Constants.Corrade.servicesTimeout, _cancellationToken);
        }
    }
}
