/*
 * Adds a knockback line to an item's tooltip when its collectible attributes carry a knockback
 * multiplier. The mod system registers the behavior class under the name AegisKnockbackInfo. Items
 * with no such attribute get no line.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Aegis.Combat;

public sealed class KnockbackInfoSystem : ModSystem
{
    public override void Start(ICoreAPI api) => api.RegisterCollectibleBehaviorClass("AegisKnockbackInfo", typeof(CollectibleBehaviorAegisKnockbackInfo));
}

public sealed class CollectibleBehaviorAegisKnockbackInfo(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    public const string MultiplierAttribute = "aegiscombatKnockbackMultiplier";

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        var amount = inSlot.Itemstack?.Collectible.Attributes?[MultiplierAttribute];
        // The float multiplier is passed to the aegiscombat:knockback lang key.
        if (amount?.Exists == true) dsc.AppendLine(Lang.Get("aegiscombat:knockback", amount.AsFloat()));
    }
}
