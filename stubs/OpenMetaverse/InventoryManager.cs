// Part of the stand-in for the OpenMetaverse library: the agent's inventory, as the stand-in
// grid's world holds it, and the requests that read and change it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class InventoryStore(InventoryManager manager)
    {
        private World World => manager.GridWorld;
        private WorldAgent Agent => manager.GridAgent;

        /// <summary>
        /// The agent's inventory and then the shared library.
        /// </summary>
        private IEnumerable<WorldInventory> Entries => Agent.Inventory.Concat(World.Library);

        public InventoryFolder RootFolder => Root(Agent?.Inventory);
        public InventoryFolder LibraryFolder => Root(World?.Library);
        public InventoryNode RootNode => RootFolder is { } root ? GetNodeFor(root.UUID) : null;
        public InventoryNode LibraryRootNode => LibraryFolder is { } root ? GetNodeFor(root.UUID) : null;

        private InventoryFolder Root(List<WorldInventory> entries)
        {
            if (World is null) return null;
            lock (World)
                return entries.FirstOrDefault(entry => entry.Parent is null)?.ToInventory(Agent.Key) as InventoryFolder;
        }

        public InventoryBase this[UUID id] => TryGetValue(id, out var item) ? item : null;

        public bool TryGetValue(UUID id, out InventoryBase item)
        {
            item = null;
            if (World is null) return false;
            lock (World)
                item = Entries.FirstOrDefault(entry => entry.Key == id)?.ToInventory(Agent.Key);
            return item is not null;
        }

        /// <summary>
        /// The folders and items directly in a folder.
        /// </summary>
        public List<InventoryBase> GetContents(UUID folder)
        {
            if (World is null) return new List<InventoryBase>();
            lock (World)
                return Entries.Where(entry => entry.Parent is not null && UUID.Parse(entry.Parent) == folder)
                    .Select(entry => entry.ToInventory(Agent.Key)).ToList();
        }

        public List<InventoryBase> GetContents(InventoryFolder folder)
        {
            return GetContents(folder.UUID);
        }

        /// <summary>
        /// The node of an entry, with its parents up to the root and its children down to the leaves.
        /// </summary>
        public InventoryNode GetNodeFor(UUID id)
        {
            if (this[id] is not { } entry) return null;
            var parents = new Stack<InventoryBase>();
            for (var parent = entry; parent.ParentUUID != UUID.Zero && this[parent.ParentUUID] is { } next; parent = next)
                parents.Push(next);
            InventoryNode node = null;
            while (parents.TryPop(out var parent)) node = new InventoryNode(parent, node);
            return Grow(new InventoryNode(entry, node));
        }

        private InventoryNode Grow(InventoryNode node)
        {
            if (node.Data is InventoryFolder)
                foreach (var child in GetContents(node.Data.UUID))
                    node.Nodes[child.UUID] = Grow(new InventoryNode(child, node));
            return node;
        }

        /// <summary>
        /// The store reads the grid's inventory as it stands, so nothing is held to drop.
        /// </summary>
        public void RemoveNodeFor(InventoryBase item)
        {
        }

        public void RemoveNodeFor(UUID id)
        {
        }
    }

    public partial class InventoryManager : StandInManager
    {
        /// <summary>
        /// The inventory managers of the clients, so the grid can reach a logged-in agent.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentBag<WeakReference<InventoryManager>> Managers = new();

        public InventoryManager(GridClient client) : base(client)
        {
            Store = new InventoryStore(this);
            Managers.Add(new WeakReference<InventoryManager>(this));
        }

        /// <summary>
        /// The happening "inventoryoffer": the agent "from" offers an item ("name", of "type") to
        /// the logged-in agent "agent"; the reply is the offered item's key.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void TakeOffers()
        {
            StandInGrid.Happenings["inventoryoffer"] = (grid, form) =>
            {
                var to = UUID.Parse(form["agent"]);
                var manager = Managers.Select(reference => reference.TryGetTarget(out var m) ? m : null)
                                  .FirstOrDefault(m => m is { Client.Network.Connected: true } && m.Agent.Key == to) ??
                              throw new ArgumentException("no such agent online");
                var from = grid.World.FindAgent(UUID.Parse(form["from"])) ?? throw new ArgumentException("no such agent");
                var item = new WorldInventory
                {
                    ID = UUID.Random().ToString(), Name = form["name"], Description = string.Empty,
                    Type = Enum.Parse<AssetType>(form["type"]), Creator = from.ID
                };
                manager.Offer(from, item);
                return item.ID;
            };
        }

        internal World GridWorld => World;
        internal WorldAgent GridAgent => Agent;
        public InventoryStore Store { get; }

        public event EventHandler<InventoryObjectOfferedEventArgs> InventoryObjectOffered;

        private WorldInventory Find(UUID id)
        {
            return Agent.Inventory.FirstOrDefault(entry => entry.Key == id);
        }

        private IEnumerable<WorldInventory> Descendants(string folder)
        {
            foreach (var child in Agent.Inventory.Where(entry => entry.Parent == folder).ToList())
            {
                yield return child;
                foreach (var descendant in Descendants(child.ID)) yield return descendant;
            }
        }

        public UUID FindFolderForType(FolderType type)
        {
            if (World is null) return UUID.Zero;
            lock (World)
                return (Agent.Inventory.FirstOrDefault(entry => entry.Folder && entry.PreferredType == type) ??
                        Agent.Inventory.FirstOrDefault(entry => entry.Parent is null))?.Key ?? UUID.Zero;
        }

        public UUID FindFolderForType(AssetType type)
        {
            return FindFolderForType((FolderType)type);
        }

        /// <summary>
        /// The contents of a folder of the agent or of the library; null for no such folder.
        /// </summary>
        public List<InventoryBase> FolderContents(UUID folder, UUID owner, bool folders, bool items,
            InventorySortOrder order, int millisecondsTimeout)
        {
            if (Store[folder] is not InventoryFolder) return null;
            return Store.GetContents(folder).Where(entry => entry is InventoryFolder ? folders : items).ToList();
        }

        /// <summary>
        /// The store reads the grid's inventory as it stands, so there is nothing to fetch.
        /// </summary>
        public void RequestFetchInventory(UUID itemID, UUID ownerID)
        {
            Fetched(itemID);
        }

        public void Move(InventoryBase item, InventoryFolder folder)
        {
            lock (World)
                if (Find(item.UUID) is { } entry && Find(folder.UUID) is { Folder: true })
                {
                    var old = entry.ToInventory(Agent.Key);
                    entry.Parent = folder.UUID.ToString();
                    Store.Updated(old, entry);
                }
        }

        public void RemoveItem(UUID id)
        {
            lock (World)
                if (Find(id) is { Folder: false } entry && Agent.Inventory.Remove(entry))
                    Store.Removed(entry.ToInventory(Agent.Key));
        }

        public void RemoveFolder(UUID id)
        {
            lock (World)
            {
                var gone = Descendants(id.ToString()).Append(Find(id)).ToHashSet();
                Agent.Inventory.RemoveAll(gone.Contains);
            }
        }

        public void EmptyTrash()
        {
            lock (World)
                if (Agent.Inventory.FirstOrDefault(entry => entry.PreferredType == FolderType.Trash) is { } trash)
                {
                    var gone = Descendants(trash.ID).ToHashSet();
                    Agent.Inventory.RemoveAll(gone.Contains);
                }
        }

        public void RequestCreateItem(UUID parentFolder, string name, string description, AssetType type,
            UUID transactionID, InventoryType invType, PermissionMask nextOwnerMask, Action<bool, InventoryItem> callback)
        {
            RequestCreateItem(parentFolder, name, description, type, transactionID, invType, WearableType.Invalid,
                nextOwnerMask, callback);
        }

        /// <summary>
        /// Creates an item in a folder of the agent; a landmark gets an asset of where the agent stands.
        /// </summary>
        public void RequestCreateItem(UUID parentFolder, string name, string description, AssetType type,
            UUID transactionID, InventoryType invType, WearableType wearableType, PermissionMask nextOwnerMask,
            Action<bool, InventoryItem> callback)
        {
            Reply(() =>
            {
                if (Find(parentFolder) is not { Folder: true })
                {
                    callback(false, null);
                    return;
                }

                var entry = new WorldInventory
                {
                    ID = UUID.Random().ToString(), Parent = parentFolder.ToString(), Name = name,
                    Description = description ?? string.Empty, Type = type, Inventory = invType,
                    Wearable = wearableType, Creator = Agent.ID, NextOwnerMask = nextOwnerMask
                };
                if (type == AssetType.Landmark)
                {
                    var landmark = new AssetLandmark
                        { RegionID = World.FindRegion(Agent.Region)?.Key ?? UUID.Zero, Position = Agent.Position };
                    landmark.Encode();
                    entry.Asset = World.StoreAsset(AssetType.Landmark, landmark.AssetData).ToString();
                }

                Agent.Inventory.Add(entry);
                Store.Added(entry);
                callback(true, (InventoryItem)entry.ToInventory(Agent.Key));
            });
        }

        /// <summary>
        /// Makes a link to an item in a folder of the agent.
        /// </summary>
        public void CreateLink(UUID folderID, InventoryBase item, Action<bool, InventoryBase> callback)
        {
            Reply(() =>
            {
                if (Find(folderID) is not { Folder: true } || Find(item.UUID) is not { Folder: false } target)
                {
                    callback(false, null);
                    return;
                }

                var link = new WorldInventory
                {
                    ID = UUID.Random().ToString(), Parent = folderID.ToString(), Name = target.Name,
                    Description = target.Description, Type = AssetType.Link, Inventory = target.Inventory,
                    Asset = target.ID, Creator = Agent.ID
                };
                Agent.Inventory.Add(link);
                callback(true, link.ToInventory(Agent.Key));
            });
        }

        /// <summary>
        /// Writes an item's name, description, folder and permissions back to the grid.
        /// </summary>
        public void RequestUpdateItem(InventoryItem item, Action<bool> callback)
        {
            Reply(() =>
            {
                if (Find(item.UUID) is not { Folder: false } entry)
                {
                    callback(false);
                    return;
                }

                var old = entry.ToInventory(Agent.Key);
                entry.Name = item.Name;
                entry.Description = item.Description;
                if (Find(item.ParentUUID) is { Folder: true }) entry.Parent = item.ParentUUID.ToString();
                entry.OwnerMask = item.Permissions.OwnerMask;
                entry.NextOwnerMask = item.Permissions.NextOwnerMask;
                Store.Updated(old, entry);
                callback(true);
            });
        }

        public void RequestUploadNotecardAsset(byte[] data, UUID notecardID, Action<bool, string, UUID, UUID> callback)
        {
            Reply(() =>
            {
                if (Find(notecardID) is not { Type: AssetType.Notecard } entry || !new AssetNotecard { AssetData = data }.Decode())
                {
                    callback(false, "failed", notecardID, UUID.Zero);
                    return;
                }

                entry.Asset = World.StoreAsset(AssetType.Notecard, data).ToString();
                callback(true, "complete", notecardID, UUID.Parse(entry.Asset));
            });
        }

        /// <summary>
        /// Copies an item embedded in a notecard of the agent into one of the agent's folders.
        /// </summary>
        public void RequestCopyItemFromNotecard(UUID objectID, UUID notecardID, UUID folderID, UUID itemID,
            Action<InventoryBase> callback)
        {
            Reply(() =>
            {
                if (Find(notecardID) is not { Asset: not null } notecard || Find(folderID) is not { Folder: true } ||
                    World.FindAsset(UUID.Parse(notecard.Asset)) is not { } asset) return;
                var card = new AssetNotecard { AssetData = asset.Bytes };
                if (!card.Decode() || card.EmbeddedItems.FirstOrDefault(item => item.UUID == itemID) is not { } embedded)
                    return;
                var entry = new WorldInventory
                {
                    ID = UUID.Random().ToString(), Parent = folderID.ToString(), Name = embedded.Name,
                    Description = string.Empty, Type = embedded.AssetType, Inventory = embedded.InventoryType,
                    Asset = embedded.AssetUUID.ToString(), Creator = notecard.Creator
                };
                Agent.Inventory.Add(entry);
                callback(entry.ToInventory(Agent.Key));
            });
        }

        /// <summary>
        /// Gives a copy of an item to an agent: it lands in their inventory and they get an offer.
        /// </summary>
        public void GiveItem(UUID itemID, string itemName, AssetType assetType, UUID recipient, bool doEffect)
        {
            Give(itemID, itemName, recipient);
        }

        public void GiveFolder(UUID folderID, string folderName, UUID recipient, bool doEffect)
        {
            Give(folderID, folderName, recipient);
        }

        private void Give(UUID id, string name, UUID recipient)
        {
            if (World is null) return;
            lock (World)
            {
                if (World.FindAgent(recipient) is not { } other || Find(id) is not { } entry) return;
                var root = other.Inventory.FirstOrDefault(e => e.Parent is null);
                var copies = new Dictionary<string, string> { { entry.Parent ?? string.Empty, root?.ID } };
                foreach (var given in Descendants(id.ToString()).Prepend(entry).ToList())
                {
                    var copy = given.Copy(copies[given.Parent ?? string.Empty]);
                    copies[given.ID] = copy.ID;
                    other.Inventory.Add(copy);
                }

                World.Deliver(new WorldMessage
                {
                    From = Agent.Key, FromName = $"{Agent.FirstName} {Agent.LastName}", To = recipient,
                    Message = name, Session = UUID.Random(), Dialog = InstantMessageDialog.InventoryOffered,
                    Time = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// An agent offers the agent an item: the grid puts it in the default folder for its kind
        /// and tells the agent, who answers through the offer.
        /// </summary>
        internal void Offer(WorldAgent from, WorldInventory item)
        {
            var session = UUID.Random();
            lock (World)
            {
                item.Parent = FindFolderForType(item.Type).ToString();
                Agent.Inventory.Add(item);
                Store.Added(item);
            }

            var offer = new InstantMessage
            {
                FromAgentID = from.Key, FromAgentName = $"{from.FirstName} {from.LastName}", ToAgentID = Agent.Key,
                Dialog = InstantMessageDialog.InventoryOffered, IMSessionID = session, Timestamp = DateTime.UtcNow,
                Message = item.Name, BinaryBucket = Array.Empty<byte>()
            };
            // Raised outside the world's lock: the program holds the offer until it is answered.
            Task.Run(() => InventoryObjectOffered?.Invoke(this,
                new InventoryObjectOfferedEventArgs(offer, item.Key, false, Client.Network.CurrentSim)
                    { AssetType = item.Type }));
        }
    }

    /// <summary>
    /// An inventory entry found by a search.
    /// </summary>
    public record InventoryReference(UUID Id);

    /// <summary>
    /// The grid's inventory service, which removes items and folders and answers when done.
    /// </summary>
    public class InventoryAISClient(GridClient client)
    {
        public bool IsAvailable => client.Network.Connected;

        public Task RemoveItem(UUID itemID, Action<bool, UUID> callback)
        {
            return Remove(itemID, false, callback);
        }

        public Task RemoveCategory(UUID folderID, Action<bool, UUID> callback)
        {
            return Remove(folderID, true, callback);
        }

        private Task Remove(UUID id, bool folder, Action<bool, UUID> callback)
        {
            return Task.Run(() =>
            {
                var found = client.Inventory.Store[id] is { } entry && entry is InventoryFolder == folder;
                if (found && folder) client.Inventory.RemoveFolder(id);
                else if (found) client.Inventory.RemoveItem(id);
                callback(found, id);
            });
        }
    }

    /// <summary>
    /// Searching and renaming in the agent's inventory.
    /// </summary>
    public class InventoryOperations(GridClient client)
    {
        /// <summary>
        /// The entries named so (case-insensitively), in the root folder or, when recursive, anywhere.
        /// </summary>
        public Task<(bool success, List<InventoryReference> references)> SearchAsync(string name, bool recursive,
            CancellationToken cancellationToken)
        {
            var store = client.Inventory.Store;
            var found = new List<InventoryReference>();
            var folders = new Queue<UUID>();
            if (store.RootFolder is { } root) folders.Enqueue(root.UUID);
            while (folders.TryDequeue(out var folder))
                foreach (var entry in store.GetContents(folder))
                {
                    if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                        found.Add(new InventoryReference(entry.UUID));
                    if (recursive && entry is InventoryFolder) folders.Enqueue(entry.UUID);
                }

            return Task.FromResult((true, found));
        }

        public Task<bool> RenameInventoryElement(UUID[] ids, string name, CancellationToken cancellationToken)
        {
            var world = client.Network.Grid?.World;
            if (world is null) return Task.FromResult(false);
            lock (world)
            {
                var entries = client.Network.Agent.Inventory.Where(entry => ids.Contains(entry.Key)).ToList();
                foreach (var entry in entries)
                {
                    var old = entry.ToInventory(client.Network.Agent.Key);
                    entry.Name = name;
                    client.Inventory.Store.Updated(old, entry);
                }
                return Task.FromResult(entries.Count == ids.Length);
            }
        }
    }

    public partial class GridClient
    {
        private InventoryAISClient _aisClient;
        private InventoryOperations _inventoryOperations;
        public InventoryAISClient AisClient => _aisClient ??= new InventoryAISClient(this);
        public InventoryOperations InventoryOperations => _inventoryOperations ??= new InventoryOperations(this);
    }
}
