// Part of the stand-in for the OpenMetaverse library: the grid-side happenings of scripts in objects
// and of what bumps into the agent: a script shows the agent a dialog ("scriptdialog": object,
// owner, name, message, channel, buttons), asks it for permissions ("scriptpermission": object,
// name, owner, permissions), takes or releases its controls ("scriptcontrol": controls, take,
// pass), offers it a web page ("loadurl": object, name, owner, message, URL), preloads a sound
// ("preloadsound": object, sound), an object starts emitting particles ("particles": object,
// pattern, count, texture) or an avatar bumps into it ("collision": aggressor, magnitude, type). Objects are named by key or by name in the agent's region; agents by key or "First Last".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using OpenMetaverse.Primitives;

namespace OpenMetaverse
{
    public partial class ScriptDialogEventArgs(string message, string objectName, UUID imageID, UUID objectID,
        string firstName, string lastName, int channel, List<string> buttonLabels, UUID ownerID) : EventArgs
    {
        public string Message { get; } = message;
        public string ObjectName { get; } = objectName;
        public UUID ImageID { get; } = imageID;
        public UUID ObjectID { get; } = objectID;
        public string FirstName { get; } = firstName;
        public string LastName { get; } = lastName;
        public int Channel { get; } = channel;
        public List<string> ButtonLabels { get; } = buttonLabels;
        public UUID OwnerID { get; } = ownerID;
    }

    public partial class ScriptQuestionEventArgs(Simulator simulator, UUID taskID, UUID itemID, string objectName,
        string objectOwnerName, ScriptPermission questions) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID TaskID { get; } = taskID;
        public UUID ItemID { get; } = itemID;
        public string ObjectName { get; } = objectName;
        public string ObjectOwnerName { get; } = objectOwnerName;
        public ScriptPermission Questions { get; } = questions;
    }

    public partial class ScriptControlEventArgs(AgentManager.ControlFlags controls, bool pass, bool take)
        : EventArgs
    {
        public AgentManager.ControlFlags Controls { get; } = controls;
        public bool Pass { get; } = pass;
        public bool Take { get; } = take;
    }

    public partial class LoadUrlEventArgs(string objectName, UUID objectID, UUID ownerID, bool ownerIsGroup,
        string message, string url) : EventArgs
    {
        public string ObjectName { get; } = objectName;
        public UUID ObjectID { get; } = objectID;
        public UUID OwnerID { get; } = ownerID;
        public bool OwnerIsGroup { get; } = ownerIsGroup;
        public string Message { get; } = message;
        public string URL { get; } = url;
    }

    public partial class PreloadSoundEventArgs(Simulator simulator, UUID soundID, UUID ownerID, UUID objectID)
        : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID SoundID { get; } = soundID;
        public UUID OwnerID { get; } = ownerID;
        public UUID ObjectID { get; } = objectID;
    }

    public enum MeanCollisionType : byte
    {
        None,
        Bump,
        LLPushObject,
        SelectedObjectCollide,
        ScriptedObjectCollide,
        PhysicalObjectCollide
    }

    public partial class MeanCollisionEventArgs(MeanCollisionType type, UUID aggressor, UUID victim, float magnitude,
        DateTime time) : EventArgs
    {
        public MeanCollisionType Type { get; } = type;
        public UUID Aggressor { get; } = aggressor;
        public UUID Victim { get; } = victim;
        public float Magnitude { get; } = magnitude;
        public DateTime Time { get; } = time;
    }

    public partial class AgentManager
    {
        public event EventHandler<ScriptDialogEventArgs> ScriptDialog;
        public event EventHandler<ScriptQuestionEventArgs> ScriptQuestion;
        public event EventHandler<ScriptControlEventArgs> ScriptControlChange;
        public event EventHandler<LoadUrlEventArgs> LoadURL;
        public event EventHandler<MeanCollisionEventArgs> MeanCollision;

        internal void Raise(EventArgs args)
        {
            Reply(() =>
            {
                switch (args)
                {
                    case ScriptDialogEventArgs dialog: ScriptDialog?.Invoke(this, dialog); break;
                    case ScriptQuestionEventArgs question: ScriptQuestion?.Invoke(this, question); break;
                    case ScriptControlEventArgs control: ScriptControlChange?.Invoke(this, control); break;
                    case LoadUrlEventArgs url: LoadURL?.Invoke(this, url); break;
                    case MeanCollisionEventArgs collision: MeanCollision?.Invoke(this, collision); break;
                    case PreloadSoundEventArgs preload: _client.Sound.Preloaded(preload); break;
                    case PrimEventArgs update: _client.Objects.Updated(update); break;
                }
            });
        }
    }

    public partial class SoundManager
    {
        public event EventHandler<PreloadSoundEventArgs> PreloadSound;

        internal void Preloaded(PreloadSoundEventArgs args)
        {
            PreloadSound?.Invoke(this, args);
        }
    }

    public partial class ObjectManager
    {
        public event EventHandler<KillObjectEventArgs> KillObject;

        internal void Updated(PrimEventArgs args)
        {
            ObjectUpdate?.Invoke(this, args);
        }

        /// <summary>
        /// The region tells that an object, with the primitives linked to it, is gone.
        /// </summary>
        internal void Killed(Simulator simulator, uint localID)
        {
            var gone = simulator.Region.Objects.Where(o => o.LocalID == localID || o.Parent == localID)
                .Select(o => o.ToPrimitive(simulator.Region)).ToList();
            Reply(() =>
            {
                foreach (var primitive in gone)
                    KillObject?.Invoke(this, new KillObjectEventArgs(simulator, primitive));
            });
        }
    }

    public partial class KillObjectEventArgs(Simulator simulator, Primitive primitive) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Primitive Primitive { get; } = primitive;
        public uint ObjectLocalID => Primitive.LocalID;
    }
}

namespace OpenMetaverse.StandIn
{
    internal static class ScriptHappenings
    {
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["scriptdialog"] = (grid, form) => Raise(grid, form, (client, simulator, o) =>
            {
                var owner = grid.AgentOf(form, "owner");
                return new ScriptDialogEventArgs(Field(form, "message"), Field(form, "name", o.Name), UUID.Zero,
                    o.Key, owner.FirstName, owner.LastName, int.Parse(Field(form, "channel", "0")),
                    Field(form, "buttons", "OK").Split(',').Select(button => button.Trim()).ToList(), owner.Key);
            });
            StandInGrid.Happenings["scriptpermission"] = (grid, form) => Raise(grid, form, (client, simulator, o) =>
                new ScriptQuestionEventArgs(simulator, o.Key, UUID.Random(), Field(form, "name", o.Name),
                    grid.AgentOf(form, "owner").Name, Enum.Parse<ScriptPermission>(Field(form, "permissions"), true)));
            StandInGrid.Happenings["scriptcontrol"] = (grid, form) => Raise(grid, form, (_, _, _) =>
                new ScriptControlEventArgs(Enum.Parse<AgentManager.ControlFlags>(Field(form, "controls"), true),
                    bool.Parse(Field(form, "pass", "false")), bool.Parse(Field(form, "take", "true"))), false);
            StandInGrid.Happenings["loadurl"] = (grid, form) => Raise(grid, form, (_, _, o) =>
            {
                var owner = grid.AgentOf(form, "owner");
                return new LoadUrlEventArgs(Field(form, "name", o.Name), o.Key, owner.Key, false,
                    Field(form, "message"), Field(form, "URL"));
            });
            StandInGrid.Happenings["preloadsound"] = (grid, form) => Raise(grid, form, (_, simulator, o) =>
                new PreloadSoundEventArgs(simulator, UUID.Parse(Field(form, "sound")), o.OwnerKey, o.Key));
            StandInGrid.Happenings["particles"] = (grid, form) =>
            {
                var pattern = byte.Parse(Field(form, "pattern", "2"));
                var count = byte.Parse(Field(form, "count", "1"));
                var texture = UUID.Parse(Field(form, "texture", UUID.Zero.ToString()));
                return Raise(grid, form, (_, simulator, o) =>
                {
                    o.Particles = new Primitive.ParticleSystem
                        { Pattern = pattern, BurstPartCount = count, Texture = texture, PartMaxAge = 10f };
                    return new PrimEventArgs(simulator, o.ToPrimitive(simulator.Region), 0, false, false);
                });
            };
            StandInGrid.Happenings["collision"] = (grid, form) => Raise(grid, form, (client, _, _) =>
                new MeanCollisionEventArgs(Enum.Parse<MeanCollisionType>(Field(form, "type", "Bump"), true),
                    grid.AgentOf(form, "aggressor").Key, client.Self.AgentID,
                    float.Parse(Field(form, "magnitude", "1"), CultureInfo.InvariantCulture), DateTime.UtcNow), false);
        }

        private static string Field(IDictionary<string, string> form, string key, string fallback = null)
        {
            return form.TryGetValue(key, out var value) ? value
                : fallback ?? throw new ArgumentException($"No {key} given.");
        }

        /// <summary>
        /// Tells every agent logged in to the grid what an object of its region did, or, without an
        /// object, what happened to it; the reply names the agents told.
        /// </summary>
        private static string Raise(StandInGrid grid, IDictionary<string, string> form,
            Func<GridClient, Simulator, WorldObject, EventArgs> happening, bool fromObject = true)
        {
            var told = new List<string>();
            foreach (var agent in grid.World.Agents.ToList())
            {
                if (!grid.TryGetClient(agent.Key, out var client) ||
                    client.Network.CurrentSim is not { } simulator) continue;
                WorldObject worldObject = null;
                if (fromObject)
                {
                    var named = Field(form, "object");
                    worldObject = UUID.TryParse(named, out var key)
                        ? simulator.Region.FindObject(key)
                        : simulator.Region.Objects.FirstOrDefault(o => o.Name == named);
                    if (worldObject is null) continue;
                }

                client.Self.Raise(happening(client, simulator, worldObject));
                told.Add(agent.Name);
            }

            return told.Count == 0
                ? throw new ArgumentException("No agent logged in was there.")
                : string.Join(",", told);
        }
    }
}
