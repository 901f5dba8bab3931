/*
 * Harmony postfixes make a player holding a greatsword in the right hand report an empty left hand
 * and, on the client, draw the local player's offhand hotbar slot as unavailable. Both patches are
 * applied in Start on every side and removed in Dispose; if either fails, all patches under this
 * id are removed before the exception is rethrown.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Aegis.Combat;

/// Makes the off hand unavailable while a greatsword is held in the right hand.
public sealed class GreatswordOffhandSystem : ModSystem
{
    private readonly Harmony harmony = new("aegiscombat.greatswordoffhand");
    /// <summary>
    /// Holds one zero-capacity dummy slot per player, so repeated getter calls return the same slot
    /// and the table does not keep players alive.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityPlayer, ItemSlot> emptyHands = new();
    private static ICoreClientAPI? client;
    public override void Start(ICoreAPI api)
    {
        try {
            harmony.Patch(AccessTools.PropertyGetter(typeof(EntityPlayer), "LeftHandItemSlot"), postfix:
                new(typeof(GreatswordOffhandSystem), nameof(afterHand)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(ItemSlot), "DrawUnavailable"), postfix:
                new(typeof(GreatswordOffhandSystem), nameof(afterUnavailable)));
        } catch { harmony.UnpatchAll(harmony.Id); throw; }
    }

    public override void StartClientSide(ICoreClientAPI api) =>
        client = api;

    public static bool IsDisabled(EntityAgent entity) =>
        CombatWeapons.IsGreatsword(entity.RightHandItemSlot?.Itemstack?.Collectible);

    /// <summary>
    /// Every reader of a player's LeftHandItemSlot, including CombatWeapons, sees the dummy while
    /// the greatsword is held.
    /// </summary>
    private static void afterHand(EntityPlayer __instance, ref ItemSlot __result)
    {
        if (IsDisabled(__instance))
            __result = emptyHands.GetValue(__instance, _ => new DummySlot { MaxSlotStackSize = 0,
                StorageType = default });
    }

    private static void afterUnavailable(ItemSlot __instance, ref bool __result)
    {
        // client stays null on the server, so this postfix only changes client drawing.
        var player = client?.World?.Player;
        if (player is not null && __instance == player.InventoryManager.OffhandHotbarSlot
            && IsDisabled(player.Entity)) __result = true;
    }

    public override void Dispose() { harmony.UnpatchAll(harmony.Id); client = null; }
}
