/*
 * Serves the download command: it fetches an asset by item and type and converts texture data from
 * JPEG2000 to the requested image format. It then either returns the result as one Base64 string
 * or writes it to a file. The constructor subscribes to configuration changes so that the held
 * configuration reference follows the latest sender. Dispose removes that subscription before
 * passing on to the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Corrade.Commands;
using Corrade.Helpers.Imaging;
using Corrade.Serialization;
using CorradeConfiguration;
using Logging = Corrade.Logging;
using OpenMetaverse.Types;

namespace Corrade.Commands.Other
{
    public class Download : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        public Download() {}

        public Download(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing here stops the configuration object from keeping a reference to this
        /// command after disposal. The null check covers instances made through the parameterless
        /// constructor, which never set the field.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => nameof (Download).ToLowerInvariant();

        /// <summary>
        /// Fetching an asset needs the interact permission, as getassetdata does; writing to a
        /// file also requires the system permission.
        /// </summary>
        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Check if an item was passed and attempt to download the item.
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);

            // Check if the asset type was specified.
            if (!args.GetAs("type", out AssetType type))
                throw new CommandException(Error.UnknownAssetType);

            // The asset bytes are fetched first, whatever the type; the switch below then decides
            // whether they can be returned.
            byte[] data = await Grid.Helpers.GetAssetData(_corrade,
                group, type, item,
                millisecondsTimeout, _cancellationToken);

            // Check if the format has been set.
            if (!args.GetAs("format",
                    out ImageFormat format))
                format = ImageFormat.Jp2;

            // Only textures are handled: their JPEG2000 bytes go through Jpeg2000ToImage with the
            // chosen format, which is Jp2 when no format argument is given. Every other asset type
            // ends the command with UnknownAssetType.
            switch (type)
            {
                case AssetType.Texture:
                    // Convert the asset if it is a texture.
                    data = await data.Jpeg2000ToImage(format, _log);
                    break;

                default:
                    // Unknown type of asset.
                    throw new CommandException(Error.UnknownAssetType);
            }

            // A null result means the conversion produced no data. It is reported as a conversion
            // failure rather than returned as empty output.
            if (data is null)
                throw new CommandException(Error.UnableToConvertToRequestedFormat);

            if (!args.GetAs("path",
                    out string path))
            {
                // Without a path, the whole payload is yielded as a single Base64 string and the
                // command ends. This route needs no permission beyond interact.
                yield return Convert.ToBase64String(data);
                yield break;
            }

            // Writing to disk requires the group's system permission. The check runs only after
            // the asset has been fetched and converted.
            if (!group.Permissions.Contains("system"))
                throw new CommandException(Error.NoCorradePermissions);
            // FileMode.Create truncates any existing file at the path. Nothing is yielded on this
            // route, so success shows only as the absence of an exception.
            await using (FileStream fileStream = new(path, FileMode.Create, FileAccess.Write,
                             FileShare.ReadWrite))
                await fileStream.WriteAsync(data.AsMemory(0, data.Length), _cancellationToken);
        }

        /// <summary>
        /// The sender is taken as the current configuration object, so the field tracks whichever
        /// instance last raised a change.
        /// </summary>
        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
