/*
 * Exports an in-world object as a zip archive. It finds the named object within a range and
 * collects it as the root, plus every primitive whose parent is that root, with child positions
 * and rotations made relative to the root. It then downloads each texture they reference other
 * than the white default, and packs those textures with an LLSD XML description of the primitives
 * into an in-memory zip. The zip is returned as base64, or is written to a file if a path is given
 * and the group holds the "system" permission.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using Helpers = Corrade.Helpers;

namespace Corrade.Commands.Objects;

public class ExportXML : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    ///     Constructor.
    /// </summary>
    public ExportXML()
    {
    }

    /// <summary>
    ///     Command constructor.
    /// </summary>
    /// <param name="corrade">the current Corrade instance</param>
    /// <param name="configuration">the current configuration</param>
    /// <param name="log">the logging instance</param>
    /// <param name="cancellationToken">the cancellation token</param>
    public ExportXML(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Keeps _configuration pointing at the latest configuration object; Dispose removes this
        // handler.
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

    public override string Name => "exportxml";
    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        #region String List Invalid Chars set

        var invalidPathCharacters = new HashSet<char>(Path.GetInvalidPathChars());

        #endregion

        #region Range

        // Without a "range" argument, the search radius falls back to the camera's far distance.
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        #endregion

        #region Item

        if (!args.GetAs("item", out string item))
            throw new CommandException(Error.NoItemSpecified);
        // Item1 reports whether the object was found, and Item2 is the found primitive used as the
        // export root.
        var findObject = await Grid.Services.FindObject(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!findObject.Item1)
            throw new CommandException(Error.PrimitiveNotFound);

        #endregion

        #region Region

        // The object's region must be one of the connected simulators, matched by handle;
        // otherwise the command fails with RegionNotFound.
        var rootRegion =
            _corrade.Network.Simulators.FirstOrDefault(
                o => o.Handle.Equals(findObject.Item2.RegionHandle));

        if (rootRegion == null)
            throw new CommandException(Error.RegionNotFound);

        #endregion

        #region Generate Root

        // Primitives.
        var primitives = new HashSet<Primitive>
        {
            new Primitive(findObject.Item2) { Position = Vector3.Zero }
        };

        #endregion

        #region Root-specific Primitives

        // The set holds only the root at this point, so First is unambiguous; the root's Position
        // was zeroed so children end up expressed around the origin.
        var rootPrim = primitives.First(); // First Primitive is the root primitive
        var regionSims = Grid.Services.GetPrimitives(_corrade, range, _cancellationToken);
        foreach (var prim in regionSims)
        {
            // Only direct children of the root are exported; any primitive with a different
            // ParentID is skipped.
            if (prim.ParentID != rootPrim.LocalID) continue;

            // Each child is refreshed before use, and one child without properties aborts the
            // whole export. Its offset is rotated by the root rotation and added to the zero root
            // position; for example, a root turned 90° about Z moves a child offset of (1,0,0) to
            // about (0,1,0).
            var updatedPrim = await Grid.Services.UpdatePrimitive(_corrade, millisecondsTimeout, prim, _cancellationToken);
            if (updatedPrim.Properties == null)
                throw new CommandException(Error.CouldNotGetPrimitiveProperties);

            // calculate relative position value of prim
            updatedPrim.Position = rootPrim.Position + updatedPrim.Position * rootPrim.Rotation;
            // calculate relative rotation value of prim
            updatedPrim.Rotation = rootPrim.Rotation * updatedPrim.Rotation;

            primitives.Add(updatedPrim);
        }

        #endregion

        #region Gather And Export Textures

        // A set, so a texture shared by several faces or primitives is downloaded and zipped only
        // once.
        var assetIDs = new HashSet<UUID>();

        foreach (var prim in primitives)
        {
            // Handle default textures
            if (prim.Textures.DefaultTexture.TextureID != Primitive.TextureEntry.WHITE_TEXTURE &&
                !assetIDs.Contains(prim.Textures.DefaultTexture.TextureID))
            {
                assetIDs.Add(new UUID(prim.Textures.DefaultTexture.TextureID));
            }

            // Handle face textures
            foreach (var face in prim.Textures.FaceTextures)
            {
                // Null face entries are skipped, and faces using the white texture are not
                // exported.
                if (face == null) continue;
                if (face.TextureID == Primitive.TextureEntry.WHITE_TEXTURE) continue;
                if (assetIDs.Contains(face.TextureID)) continue;

                assetIDs.Add(new UUID(face.TextureID));
            }

            // Handle sculpt textures
            if (prim.Sculpt is not null && prim.Sculpt.SculptTexture != UUID.Zero && !assetIDs.Contains(prim.Sculpt.SculptTexture))
            {
                assetIDs.Add(new UUID(prim.Sculpt.SculptTexture));
            }
        }

        var textures = new Dictionary<string, byte[]>();

        // A failed download is not caught here, so it ends the command before any zip is built.
        foreach (var asset in assetIDs)
        {
            var assetData = await Grid.Helpers.GetAssetData(_corrade, group, AssetType.Texture, asset.ToString(), millisecondsTimeout,
                _cancellationToken);
            // Keys cannot collide because the IDs come from a set; each texture becomes
            // "<uuid>.j2c" in the archive.
            textures.Add($"{asset}.j2c", assetData);
        }

        #endregion

        #region Zip Textures and Export Data to Zip/File

        await using var ms = new MemoryStream();
        // leaveOpen is true so the memory stream survives disposing the archive, which completes
        // the zip data; ms is read only after this block.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var asset in textures)
            {
                // Characters invalid in paths are stripped from entry names.
                var entry = archive.CreateEntry(new string(asset.Key.Where(p => !invalidPathCharacters.Contains(p))
                    .ToArray()));

                await using var entryStream = entry.Open();
                await using (var entryBinaryWriter = new BinaryWriter(entryStream))
                {
                    entryBinaryWriter.Write(asset.Value);
                    entryStream.Flush();
                }
            }

            // create XML file inside ZIP archive
            var xmlfile =
                archive.CreateEntry(new string((findObject.Item2.Properties.Name + ".xml").Where(p => !invalidPathCharacters.Contains(p))
                    .ToArray()));

            // The XML entry is named after the found object's name plus ".xml", with invalid path
            // characters removed.
            await using (var xmlStream = xmlfile.Open())
            {
                await using (var xmlStreamWriter = new StreamWriter(xmlStream))
                {
                    // The root and its children are serialized together as one LLSD XML document.
                    await xmlStreamWriter.WriteAsync(OpenMetaverse.StructuredData.LLSD.OSDParser.SerializeLLSDXmlString(
                        OpenMetaverse.Helpers.PrimListToOSD(primitives.ToList())));
                    await xmlStreamWriter.FlushAsync();
                }
            }
        }

        ms.Position = 0;
        // Without a "path" argument, the whole zip is returned as a single base64 string and
        // nothing is written to disk.
        if (!args.GetAs("path", out string path))
        {
            yield return Convert.ToBase64String(ms.ToArray());
            yield break;
        }

        // Writing to disk needs "system" in addition to the command's "interact" permission.
        if (!group.Permissions.Contains("system"))
            throw new CommandException(Error.NoCorradePermissions);
        // save ZIP as file
        try
        {
            // FileMode.Create replaces any existing file at the path.
            await using (var filestream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                ms.WriteTo(filestream);
                ms.Flush();
            }
        }
        catch (Exception ex)
        {
            // Any file error is reported as UnableToWriteFile carrying the exception message.
            throw new CommandException(Error.UnableToWriteFile, ex.Message);
        }

        #endregion
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender is taken as the current configuration, replacing the reference held since
        // construction.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
