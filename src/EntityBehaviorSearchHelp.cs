/*
 * Adds a search hotkey hint to an entity's interaction help, shown only while PlayerSearchSystem
 * reports Available, the entity is alive and it is not the viewing player. The system is fetched
 * once in Initialize; the one-entry hint array is cached per API under a fixed key, so all
 * entities share it.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Aegis.Combat;

/// Shows the search interaction help on living entities other than the local player.
public sealed class EntityBehaviorSearchHelp : EntityBehavior
{
    private PlayerSearchSystem system = null!;
    public EntityBehaviorSearchHelp(Entity entity) : base(entity) { }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        system = entity.Api.ModLoader.GetModSystem<PlayerSearchSystem>();
    }

    public override WorldInteraction[]? GetInteractionHelp(IClientWorldAccessor world, EntitySelection es,
        IClientPlayer player, ref EnumHandling handled) =>
        system.Available && entity != player.Entity && entity.Alive ? ObjectCacheUtil.GetOrCreate(world.Api,
            "aegiscombatSearchHelp", () => new[] { new WorldInteraction { ActionLangCode =
                "aegiscombat:search-player", HotKeyCode = PlayerSearchSystem.HotkeyCode,
                MouseButton = EnumMouseButton.None } }) : null;

    public override string PropertyName() => "aegiscombatsearch";
}
