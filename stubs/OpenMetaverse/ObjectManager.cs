// Part of the stand-in for the OpenMetaverse library: the object manager, which asks the stand-in
// grid about the objects of the connected regions and changes them. Changes apply only to objects
// the agent may modify (its own, or those of a group it is in), as the grid refuses the others.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class GridClient
    {
        private ObjectManager _objects;
        public ObjectManager Objects => _objects ??= new ObjectManager(this);
    }

    public partial class Simulator
    {
        /// <summary>
        /// The primitives of the region by local ID, as the region last sent them.
        /// </summary>
        public LockingDictionary<uint, Primitive> ObjectsPrimitives
        {
            get
            {
                var primitives = new LockingDictionary<uint, Primitive>();
                if (Client.Network.Grid?.World is not { } world) return primitives;
                lock (world)
                {
                    foreach (var worldObject in Region.Objects)
                        primitives[worldObject.LocalID] = worldObject.ToPrimitive(Region);
                    // what the agents in the region wear, each naming the item it came from
                    foreach (var agent in world.Agents.Where(agent =>
                                 string.Equals(agent.Region, Region.Name) && world.IsOnline(agent)))
                    foreach (var attachment in agent.Attachments)
                        primitives[attachment.LocalID] = attachment.ToPrimitive(agent, Handle);
                }

                return primitives;
            }
        }
    }

    [Flags]
    public enum PermissionWho : byte
    {
        Base = 1,
        Owner = 2,
        Group = 4,
        Everyone = 8,
        NextOwner = 16,
        All = 31
    }

    public partial class PrimEventArgs(Simulator simulator, Primitive prim, ushort timeDilation, bool isNew,
        bool isAttachment) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Primitive Prim { get; } = prim;
        public ushort TimeDilation { get; } = timeDilation;
        public bool IsNew { get; } = isNew;
        public bool IsAttachment { get; } = isAttachment;
    }

    public partial class ObjectPropertiesEventArgs(Simulator simulator, Primitive.ObjectProperties properties)
        : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Primitive.ObjectProperties Properties { get; } = properties;
    }

    public partial class PayPriceReplyEventArgs(Simulator simulator, UUID objectID, int defaultPrice, int[] buttonPrices)
        : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID ObjectID { get; } = objectID;
        public int DefaultPrice { get; } = defaultPrice;
        public int[] ButtonPrices { get; } = buttonPrices;
    }

    public partial class ObjectManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<PrimEventArgs> ObjectUpdate;
        public event EventHandler<ObjectPropertiesEventArgs> ObjectProperties;
        public event EventHandler<PayPriceReplyEventArgs> PayPriceReply;

        /// <summary>
        /// Selecting objects makes the region send their properties.
        /// </summary>
        public void SelectObjects(Simulator simulator, uint[] localIDs)
        {
            Reply(() =>
            {
                foreach (var localID in localIDs)
                    if (simulator.Region.FindObject(localID) is { } worldObject)
                        ObjectProperties?.Invoke(this,
                            new ObjectPropertiesEventArgs(simulator, worldObject.ToProperties()));
                    else if (WornProperties(simulator, localID) is { } properties)
                        ObjectProperties?.Invoke(this, new ObjectPropertiesEventArgs(simulator, properties));
            });
        }

        public void RequestPayPrice(Simulator simulator, UUID objectID)
        {
            Reply(() =>
            {
                if (simulator.Region.FindObject(objectID) is not { } worldObject) return;
                PayPriceReply?.Invoke(this, new PayPriceReplyEventArgs(simulator, objectID,
                    worldObject.PayPrices.FirstOrDefault(), worldObject.PayPrices.Skip(1).ToArray()));
            });
        }

        /// <summary>
        /// Answers with a copy of the media on each face of the object and the media's version.
        /// </summary>
        public void RequestObjectMedia(UUID primID, Simulator simulator, Action<bool, string, MediaEntry[]> callback)
        {
            Reply(() =>
            {
                var worldObject = simulator.Region.FindObject(primID);
                callback(worldObject is not null, worldObject is null ? null : $"x-mv:{worldObject.MediaVersion:D10}/{worldObject.Owner}",
                    worldObject?.FaceMedia().Select(entry => (MediaEntry)entry?.Clone()).ToArray());
            });
        }

        public void UpdateObjectMedia(UUID primID, MediaEntry[] faceMedia, Simulator simulator)
        {
            Change(simulator, simulator.Region.FindObject(primID)?.LocalID ?? 0, worldObject =>
            {
                worldObject.MediaEntries = faceMedia.Select(entry => (MediaEntry)entry?.Clone()).ToArray();
                ++worldObject.MediaVersion;
            });
        }

        public void SetPosition(Simulator simulator, uint localID, Vector3 position)
        {
            SetPosition(simulator, localID, position, false);
        }

        public void SetPosition(Simulator simulator, uint localID, Vector3 position, bool childOnly)
        {
            Change(simulator, localID, worldObject => worldObject.Position = position);
        }

        public void SetRotation(Simulator simulator, uint localID, Quaternion rotation)
        {
            Change(simulator, localID, worldObject => worldObject.Orientation = rotation);
        }

        public void SetScale(Simulator simulator, uint localID, Vector3 scale, bool childOnly, bool uniform)
        {
            Change(simulator, localID, worldObject => worldObject.Size = scale);
        }

        public void SetName(Simulator simulator, uint localID, string name)
        {
            SetNames(simulator, [localID], [name]);
        }

        public void SetNames(Simulator simulator, uint[] localIDs, string[] names)
        {
            for (var i = 0; i < localIDs.Length; ++i)
            {
                var name = names[i];
                Change(simulator, localIDs[i], worldObject => worldObject.Name = name);
            }
        }

        public void SetDescription(Simulator simulator, uint localID, string description)
        {
            SetDescriptions(simulator, [localID], [description]);
        }

        public void SetDescriptions(Simulator simulator, uint[] localIDs, string[] descriptions)
        {
            for (var i = 0; i < localIDs.Length; ++i)
            {
                var description = descriptions[i] ?? string.Empty;
                Change(simulator, localIDs[i], worldObject => worldObject.Description = description);
            }
        }

        public void SetLight(Simulator simulator, uint localID, Primitive.LightData light)
        {
            Change(simulator, localID, worldObject => worldObject.Light = (Primitive.LightData)light?.Clone());
        }

        public void SetFlexible(Simulator simulator, uint localID, Primitive.FlexibleData flexible)
        {
            Change(simulator, localID, worldObject => worldObject.Flexible = (Primitive.FlexibleData)flexible?.Clone());
        }

        public void SetSculpt(Simulator simulator, uint localID, Primitive.SculptData sculpt)
        {
            Change(simulator, localID, worldObject => worldObject.Sculpt = (Primitive.SculptData)sculpt?.Clone());
        }

        /// <summary>
        /// Sets the group of objects; the agent must be in that group.
        /// </summary>
        public void SetObjectsGroup(Simulator simulator, List<uint> localIDs, UUID groupID)
        {
            if (!Client.Network.Connected ||
                World.FindGroup(groupID)?.Member(Agent.Key) is null && groupID != UUID.Zero) return;
            foreach (var localID in localIDs)
                Change(simulator, localID, worldObject => worldObject.Group = groupID.ToString());
        }

        /// <summary>
        /// Gives an object to its group, which must be the given one.
        /// </summary>
        public void DeedObject(Simulator simulator, uint localID, UUID groupID)
        {
            Change(simulator, localID, worldObject =>
            {
                if (worldObject.Group is null || UUID.Parse(worldObject.Group) != groupID) return;
                worldObject.Owner = worldObject.Group;
                worldObject.GroupOwned = true;
            });
        }

        /// <summary>
        /// Adds or removes permissions in the masks named by who.
        /// </summary>
        public void SetPermissions(Simulator simulator, List<uint> localIDs, PermissionWho who,
            PermissionMask permissions, bool set)
        {
            PermissionMask Apply(PermissionMask mask) => set ? mask | permissions : mask & ~permissions;
            foreach (var localID in localIDs)
                Change(simulator, localID, worldObject =>
                {
                    if ((who & PermissionWho.Base) != 0) worldObject.BaseMask = Apply(worldObject.BaseMask);
                    if ((who & PermissionWho.Owner) != 0) worldObject.OwnerMask = Apply(worldObject.OwnerMask);
                    if ((who & PermissionWho.Group) != 0) worldObject.GroupMask = Apply(worldObject.GroupMask);
                    if ((who & PermissionWho.Everyone) != 0) worldObject.EveryoneMask = Apply(worldObject.EveryoneMask);
                    if ((who & PermissionWho.NextOwner) != 0)
                        worldObject.NextOwnerMask = Apply(worldObject.NextOwnerMask);
                });
        }

        public void SetFlags(Simulator simulator, uint localID, bool physical, bool temporary, bool phantom,
            bool castsShadow, PhysicsShapeType physicsType, float density, float friction, float restitution,
            float gravityMultiplier)
        {
            Change(simulator, localID, worldObject =>
            {
                var flags = worldObject.Flags & ~(PrimFlags.Physics | PrimFlags.Temporary | PrimFlags.Phantom |
                                                  PrimFlags.CastShadows);
                if (physical) flags |= PrimFlags.Physics;
                if (temporary) flags |= PrimFlags.Temporary;
                if (phantom) flags |= PrimFlags.Phantom;
                if (castsShadow) flags |= PrimFlags.CastShadows;
                worldObject.Flags = flags;
                worldObject.Physics = new Primitive.PhysicsProperties
                {
                    PhysicsShapeType = physicsType, Density = density, Friction = friction,
                    Restitution = restitution, GravityMultiplier = gravityMultiplier
                };
            });
        }

        public void SetMaterial(Simulator simulator, uint localID, Material material)
        {
            Change(simulator, localID, worldObject => worldObject.Material = material);
        }

        public void SetSaleInfo(Simulator simulator, uint localID, SaleType saleType, int price)
        {
            Change(simulator, localID, worldObject =>
            {
                worldObject.SaleType = saleType;
                worldObject.SalePrice = price;
            });
        }

        /// <summary>
        /// Buys an object for sale at the given terms: the original becomes the agent's, a copy or
        /// the contents go into the given folder of the agent's inventory; the price moves from the
        /// buyer to the seller.
        /// </summary>
        public void BuyObject(Simulator simulator, uint localID, SaleType saleType, int price, UUID groupID,
            UUID categoryID)
        {
            if (!Client.Network.Connected || simulator is null) return;
            lock (World)
            {
                if (simulator.Region.FindObject(localID) is not { } worldObject ||
                    worldObject.SaleType == SaleType.Not || worldObject.SaleType != saleType ||
                    worldObject.SalePrice != price || Agent.Balance < price) return;
                Agent.Balance -= price;
                if (World.FindAgent(worldObject.OwnerKey) is { } seller) seller.Balance += price;
                Client.Self.RequestBalance();
                switch (saleType)
                {
                    case SaleType.Original:
                        worldObject.Owner = Agent.ID;
                        worldObject.GroupOwned = false;
                        worldObject.SaleType = SaleType.Not;
                        worldObject.OwnerMask = worldObject.NextOwnerMask;
                        break;
                    case SaleType.Copy:
                        Agent.Inventory.Add(new WorldInventory
                        {
                            ID = UUID.Random().ToString(), Parent = categoryID.ToString(), Name = worldObject.Name,
                            Description = worldObject.Description, Asset = UUID.Random().ToString(),
                            Type = AssetType.Object
                        });
                        break;
                    case SaleType.Contents:
                        var folder = UUID.Random().ToString();
                        Agent.Inventory.Add(new WorldInventory
                            { ID = folder, Parent = categoryID.ToString(), Name = worldObject.Name, Folder = true });
                        foreach (var item in worldObject.Inventory)
                            Agent.Inventory.Add(item.Copy(folder));
                        break;
                }
            }
        }

        /// <summary>
        /// Makes a new primitive owned by the agent; the region tells of it with an update marked
        /// as created by the agent.
        /// </summary>
        public void AddPrim(Simulator simulator, Primitive.ConstructionData prim, UUID groupID, Vector3 position,
            Vector3 scale, Quaternion rotation, PrimFlags createFlags)
        {
            if (!Client.Network.Connected || simulator is null) return;
            WorldObject worldObject;
            lock (World)
            {
                worldObject = new WorldObject
                {
                    ID = UUID.Random().ToString(), LocalID = simulator.Region.NextLocalID(), Owner = Agent.ID,
                    Creator = Agent.ID, Group = groupID.ToString(), Position = position, Size = scale,
                    Orientation = rotation, Flags = createFlags & ~PrimFlags.CreateSelected, Shape = prim,
                    Material = prim.Material, Created = DateTime.UtcNow
                };
                simulator.Region.Objects.Add(worldObject);
            }

            Created(simulator, worldObject);
        }

        public void ClickObject(Simulator simulator, uint localID, Vector3 uvCoord, Vector3 stCoord, int faceIndex,
            Vector3 position, Vector3 normal, Vector3 binormal)
        {
            Touch(simulator, localID, "click");
        }

        /// <summary>
        /// Records a touch, click or grab on an object of the region; anyone may touch an object.
        /// </summary>
        internal void Touch(Simulator simulator, uint localID, string action)
        {
            if (World is null || simulator is null) return;
            lock (World) simulator.Region.FindObject(localID)?.Touches.Add((Agent.Key, action));
        }

        /// <summary>
        /// Applies a change to an object of the region that the agent may modify.
        /// </summary>
        internal void Change(Simulator simulator, uint localID, Action<WorldObject> change)
        {
            if (!Client.Network.Connected || simulator is null) return;
            lock (World)
                if (simulator.Region.FindObject(localID) is { } worldObject && worldObject.CanModify(World, Agent.Key))
                    change(worldObject);
        }

        /// <summary>
        /// Tells of an object that has come into the region, as made by the agent.
        /// </summary>
        internal void Created(Simulator simulator, WorldObject worldObject)
        {
            Reply(() =>
            {
                var primitive = worldObject.ToPrimitive(simulator.Region);
                primitive.Flags |= PrimFlags.CreateSelected;
                ObjectUpdate?.Invoke(this, new PrimEventArgs(simulator, primitive, 0, true, false));
            });
        }
    }

    public partial class AgentManager
    {
        public void Touch(uint objectLocalID)
        {
            _client.Objects.Touch(_client.Network.CurrentSim, objectLocalID, "touch");
        }

        public void Grab(uint objectLocalID, Vector3 grabOffset, Vector3 uvCoord, Vector3 stCoord, int faceIndex,
            Vector3 position, Vector3 normal, Vector3 binormal)
        {
            _client.Objects.Touch(_client.Network.CurrentSim, objectLocalID, "grab");
        }

        public void DeGrab(uint objectLocalID)
        {
            _client.Objects.Touch(_client.Network.CurrentSim, objectLocalID, "degrab");
        }

        public void GrabUpdate(UUID objectID, Vector3 grabPosition, Vector3 grabOffset, Vector3 uvCoord,
            Vector3 stCoord, int faceIndex, Vector3 position, Vector3 normal, Vector3 binormal)
        {
            var simulator = _client.Network.CurrentSim;
            if (simulator?.Region.FindObject(objectID) is { } worldObject)
                _client.Objects.Touch(simulator, worldObject.LocalID, "grabupdate");
        }
    }
}
