using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Assets.AssetTypes;

namespace Corrade.Grid;

public static partial class Helpers
{
    /// <summary>
    /// Stops every animation the agent plays but the grid's built-in ones.
    /// </summary>
    public static Task Deanimate(ScriptInput args, Corrade corrade, CancellationToken cancellationToken)
    {
        foreach (var animation in corrade.Self.SignaledAnimations.Keys.Where(animation =>
                     !Constants.Grid.LindenAnimations.ContainsKey(animation)))
            corrade.Self.AnimationStop(animation, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The worn items on the slot named; a name that is no slot is added to the errors.
    /// </summary>
    public static IEnumerable<InventoryItem> GetInventorySlotItems(Corrade corrade, string slot,
        IDictionary<string, AttachmentPoint> slots, ILookup<AttachmentPoint, InventoryItem> worn,
        List<string> errors, int millisecondsTimeout)
    {
        if (slots.TryGetValue(slot, out var point)) return worn[point];
        errors.Add(slot);
        return [];
    }

    /// <summary>
    /// A notecard of the text with the items (the values) embedded in it.
    /// </summary>
    public static AssetNotecard CreateNotecardWithAttachments(string text, OrderedDictionary attachments)
    {
        var notecard = new AssetNotecard
            { BodyText = text, EmbeddedItems = attachments.Values.OfType<InventoryItem>().ToList() };
        notecard.Encode();
        return notecard;
    }
}
