/*
 * Implements the "animation" command, which starts or stops an animation on the agent for callers
 * holding the grooming permission. The target asset is resolved first, either from the asset UUID
 * of an inventory animation item or from a UUID given directly. The action is then checked and
 * applied through the agent's animation stop and start calls. Configuration changes are tracked
 * through a PropertyChanged subscription that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using OpenMetaverse.Types;

namespace Corrade.Commands.Appearance;

public class Animation : Command
{
  private readonly Corrade _corrade;
  private CancellationToken _cancellationToken;
  private CorradeConfiguration.CorradeConfiguration _configuration;
  private Log _log;

  public Animation()
  {
  }

  public Animation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
                   CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
  {
    _corrade = corrade;
    _configuration = configuration;
    _log = log;
    _cancellationToken = cancellationToken;
    // On each change the handler replaces the cached configuration with the sender; Dispose
    // unsubscribes it so the configuration's event no longer holds a reference to this command.
    _configuration.PropertyChanged += Configuration_PropertyChanged;
  }

  public override string Name => "animation";

  public override IEnumerable<string> Permissions => ["grooming"];

  protected override void Dispose(bool disposing)
  {
    if (_configuration is not null)
    {
      _configuration.PropertyChanged -= Configuration_PropertyChanged;
    }

    base.Dispose(disposing);
  }

  protected override async IAsyncEnumerable<string> ExecuteCommand(
      Group group, ScriptInput args, int millisecondsTimeout)
  {
    args.GetAs("type", out string type);
    UUID item;
    switch (type)
    {
      case "inventory":
        // An inventory entry that resolves but is not an animation gets the same not-found error
        // as a missing item, so callers cannot tell the two cases apart.
        if (!args.GetAs<InventoryBase>(_corrade, "item", millisecondsTimeout, out InventoryBase inventoryBase,
                                       out bool _) ||
            inventoryBase is not InventoryAnimation animationItem)
        {
          throw new CommandException(Error.InventoryItemNotFound);
        }

        // The asset UUID, not the inventory item's own ID, is what gets passed to the animation
        // stop and start calls below.
        item = animationItem.AssetUUID;
        break;
      case "UUID":
        if (!args.GetAs("item", out item))
        {
          throw new CommandException(Error.NoItemSpecified);
        }

        break;
      default:
        throw new CommandException(Error.NoTypeProvided);
    }

    args.GetAs("action", out string action);
    switch (action)
    {
      // Before starting, any signaled instance of the same asset is stopped, unless it is listed
      // in the grid's built-in animation table. If the item is already playing, it gets a stop and
      // then a fresh start.
      case "start":
        // stop running animations
        foreach (UUID anim in _corrade.Self.SignaledAnimations.Keys
                     .Where(o => !Constants.Grid.LindenAnimations.ContainsKey(o))
                     .Where(animation => animation == item))
        {
          _corrade.Self.AnimationStop(anim, true);
        }

        break;
      case "stop":
        _corrade.Self.AnimationStop(item, true);
        break;
      default:
        throw new CommandException(Error.UnknownAction);
    }

    // Only "start" goes past this point, because other actions have already thrown. Neither action
    // yields any output.
    if (action.Equals("stop"))
    {
      yield break;
    }

    _corrade.Self.AnimationStart(item, true);
  }

  private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
  }
}
