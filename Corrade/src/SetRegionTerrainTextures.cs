/*
 * Sets the current region's four terrain detail textures from a comma-separated "data" argument.
 * Only an estate manager or the region owner may run it. Each of the four slots is filled by its
 * index: an entry that parses as a UUID is used as it is, and any other text is looked up as an
 * inventory path. An empty, missing or unfound entry keeps the region's current texture for that
 * slot. Once all four slots are resolved, they are sent together in one terrain update.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade
{
    namespace Commands
    {
        namespace SimulatorCommands
        {
            public class SetRegionTerrainTextures : Command
            {
                private readonly CancellationToken _cancellationToken;
                private readonly Corrade _corrade;
                private readonly global::Corrade.Logging.Log _log;
                /// <summary>
                /// Not readonly because Configuration_PropertyChanged replaces it whenever the
                /// configuration raises PropertyChanged.
                /// </summary>
                private CorradeConfiguration.CorradeConfiguration _configuration;

                /// <summary>
                /// Leaves every field at its default and subscribes to nothing, so Dispose finds
                /// _configuration null and skips the unsubscribe.
                /// </summary>
                public SetRegionTerrainTextures()
                {
                }

                public SetRegionTerrainTextures(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
                    global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
                    cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _cancellationToken = cancellationToken;
                    // Paired with the unsubscribe in Dispose so the configuration does not keep
                    // this command reachable after disposal.
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                }

                protected override void Dispose(bool disposing)
                {
                    if (_configuration != null)
                        _configuration.PropertyChanged -= Configuration_PropertyChanged;
                    base.Dispose(disposing);
                }

                public override string Name => "setregionterraintextures";

                public override IEnumerable<string> Permissions => ["land"];

                protected override async IAsyncEnumerable<string> ExecuteCommand(
                    CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
                {
                    // Either role is enough; the command fails only when the bot is neither estate
                    // manager nor region owner.
                    if (!_corrade.Network.CurrentSim.IsEstateManager &&
                        !_corrade.Network.CurrentSim.SimOwner.Equals(_corrade.Self.AgentID))
                        throw new CommandException(Error.NoEstatePowersForCommand);

                    // The region's present textures in slot order 0 to 3, used as the fallback for
                    // any slot the input does not set.
                    List<UUID> simTextures =
                    [
                        _corrade.Network.CurrentSim.TerrainDetail0,
                        _corrade.Network.CurrentSim.TerrainDetail1,
                        _corrade.Network.CurrentSim.TerrainDetail2,
                        _corrade.Network.CurrentSim.TerrainDetail3
                    ];

                    // Each iteration writes only its own index, so the parallel loop bodies never
                    // write the same slot.
                    var setTextures = new UUID[4];

                    // A missing "data" argument becomes an empty CSV, so all four slots fall back
                    // to the current textures.
                    if (!args.GetAs("data", out CSV data))
                        data = new CSV();

                    var dataList = data.ToList();

                    Parallel.For(0, 4, async o =>
                    {
                        // ElementAtOrDefault gives null past the end of the list, so short input
                        // is allowed. For example, "uuidA,,Textures/Rock" sets slot 0 to uuidA,
                        // keeps slots 1 and 3, and resolves slot 2 from inventory.
                        if (!string.IsNullOrEmpty(data.ElementAtOrDefault(o)))
                        {
                            if (UUID.TryParse(dataList[o], out var textureUUID))
                            {
                                setTextures[o] = textureUUID;
                            }
                            else
                            {
                                // The path may use either '/' or '\\' as its separator.
                                InventoryBase inventoryTexture = global::Corrade.Grid.Inventory.FindInventory(_corrade,
                                    dataList[o],
                                    '/', '\\', millisecondsTimeout);
                                // A texture item supplies its asset UUID, no match keeps the
                                // region's texture, and any other item type leaves the slot as it
                                // was.
                                setTextures[o] = inventoryTexture switch
                                {
                                    InventoryTexture inventoryBaseInventoryTexture => inventoryBaseInventoryTexture
                                        .AssetUUID,
                                    null => simTextures[o],
                                    _ => setTextures[o]
                                };
                            }
                        }
                        else
                        {
                            setTextures[o] = simTextures[o];
                        }
                    });

                    // All four textures go out in a single call, so slots not set by the input
                    // must already hold the region's values.
                    _corrade.Estate.SetRegionTerrain(setTextures[0], setTextures[1], setTextures[2], setTextures[3]);

                    yield break;
                }

                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                }
            }
        }
    }
}
