using HarmonyLib;
using Vintagestory.API.Common;

namespace Aegis.Combat;

/// <summary>
/// Lets the client drive its own player's swing animation: while it owns the swing, the native start
/// of the attack animation does nothing and Restart starts it.
/// </summary>
public static class CombatAnimations
{
    public static Func<EntityPlayer, bool>? ClientOwns;
    /// <summary>Set while Restart starts the animation, so the owned-swing block lets it through.</summary>
    [ThreadStatic] static bool restarting;

    public static void Patch(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(AnimationManager), nameof(AnimationManager.StartAnimation), [typeof(AnimationMetaData)]), prefix: new HarmonyMethod(typeof(CombatAnimations), nameof(beforeStart)));

    /// <summary>
    /// Starts the attack animation anew from its first frame. The animation code already names the
    /// hand's variant, so the hand changes nothing here.
    /// </summary>
    public static void Restart(EntityPlayer entity, string animation, EnumHand hand)
    {
        entity.AnimManager.StopAnimation(animation);
        restarting = true;
        try { entity.AnimManager.StartAnimation(animation); }
        finally { restarting = false; }
    }

    private static bool beforeStart(AnimationManager __instance, AnimationMetaData animdata)
    {
        if (restarting || __instance.entity is not EntityPlayer entity || ClientOwns?.Invoke(entity) != true) return true;
        // Only the attack animation of either hand's weapon is held back.
        foreach (var hand in new[] { EnumHand.Right, EnumHand.Left })
            if (CombatWeapons.TryGetTiming(entity.RightHandItemSlot, entity, 0, out var timing, hand) && timing.Animation == animdata.Code) return false;
        return true;
    }
}
