/*
 * Handles the "getassetdata" command. It reads an item and an asset type from the script input,
 * fetches the asset's raw bytes through Grid.Helpers.GetAssetData, and wraps them in the
 * OpenMetaverse asset class that matches the type. It then decodes the asset and streams it back
 * as CSV strings. ExecuteCommand drives this flow and hands the bytes to DecodeAsset, which either
 * returns a decoded asset or throws a CommandException. A PropertyChanged handler keeps
 * _configuration pointing at the object that raised the event, and Dispose detaches that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse.Assets;

namespace Corrade.Commands.Inventory
{
    public class GetAssetData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAssetData()
        {
        }

        public GetAssetData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Only this constructor subscribes, so instances built with the parameterless
            // constructor leave _configuration null and never subscribe.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // _configuration is null when the parameterless constructor was used, so there is
            // nothing to detach. Otherwise the handler only ever stores the sender of its own
            // event, so detaching from the current value removes the original subscription.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getassetdata";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Both item and type are required and are checked before any grid request. A missing
            // or unparsable value ends the command with a CommandException.
            if (!args.GetAs("item", out string item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            if (!args.GetAs("type", out OpenMetaverse.Types.AssetType type))
            {
                throw new CommandException(Error.UnknownAssetType);
            }

            // When no data argument is given, an empty CSV is passed to the serializer.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            // The bytes are fetched before DecodeAsset matches the type. A type that parses but
            // has no case there still costs a grid request before it fails with UnknownAssetType.
            var assetData =
                await Grid.Helpers.GetAssetData(_corrade, group, type, item, millisecondsTimeout, _cancellationToken);
            Asset asset = DecodeAsset(type, assetData);
            foreach (var csvData in ScriptSerializer.ObjectToCSV(asset, data))
            {
                yield return csvData;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Decodes an asset from byte array based on Type.
        /// </summary>
        private static Asset DecodeAsset(OpenMetaverse.Types.AssetType assetType, byte[] data)
        {
            Asset asset;
            // Each supported type maps to its OpenMetaverse asset class with the raw bytes
            // attached. Texture uses AssetTexture from the base Assets namespace, and the rest
            // come from AssetTypes.
            switch (assetType)
            {
                case OpenMetaverse.Types.AssetType.CallingCard:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetCallingCard { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Mesh:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetMesh { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.LSLText:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetScriptText { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.LSLBytecode:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetScriptBinary { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Notecard:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetNotecard { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Texture:
                    asset = new OpenMetaverse.Assets.AssetTexture { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Landmark:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetLandmark { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Gesture:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetGesture { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Animation:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetAnimation { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Sound:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetSound { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Clothing:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetClothing { AssetData = data };
                    break;
                case OpenMetaverse.Types.AssetType.Bodypart:
                    asset = new OpenMetaverse.Assets.AssetTypes.AssetBodypart { AssetData = data };
                    break;
                // Any other value, such as a type accepted by the parser but not listed above, is
                // rejected here.
                default:
                    throw new CommandException(Error.UnknownAssetType);
            }

            // Decode parses AssetData into the fields of the chosen class. A false result means
            // the bytes could not be read as that type, and it is reported as InvalidAssetData
            // instead of returning a half-filled asset.
            if (!asset.Decode())
            {
                throw new CommandException(Error.InvalidAssetData);
            }

            return asset;
        }
    }
}
