// Stand-in of the server half of the mod's search channel (aegiscombatsearch): loaded by the stand-in server
// beside the mod, it answers each search message a client sends, computed from what it was sent and the world.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Aegis.Combat.Server;

public sealed class SearchServerSystem : ModSystem
{
    const double reach = 3;
    const long expiryMilliseconds = 10000;
    /// <summary>A request until the target allows it, then an open search.</summary>
    sealed class Search
    {
        public IServerPlayer Searcher, Target;
        public long Since;
        public bool Open;
    }
    readonly List<Search> searches = [];
    ICoreServerAPI api;
    IServerNetworkChannel channel;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        channel = api.Network.RegisterChannel(SearchProtocol.Channel);
        SearchProtocol.Register(channel);
        channel.SetMessageHandler<SearchRequest>(onRequest).SetMessageHandler<SearchAnswer>(onAnswer).SetMessageHandler<SearchClick>(onClick)
            .SetMessageHandler<SearchClose>((searcher, _) => searches.RemoveAll(search => search.Open && search.Searcher == searcher));
        api.Event.RegisterGameTickListener(onTick, 100);
        api.Event.PlayerLeave += player => searches.FindAll(search => search.Searcher == player || search.Target == player).ForEach(end);
    }

    void onRequest(IServerPlayer searcher, SearchRequest request)
    {
        var target = (api.World.GetEntityById(request.Target) as EntityPlayer)?.Player as IServerPlayer;
        var notice = target == null || target == searcher ? SearchNotice.Unavailable
            : searches.Exists(search => search.Searcher == searcher || search.Target == searcher || search.Searcher == target || search.Target == target) ? SearchNotice.Busy
            : apart(searcher, target) ? SearchNotice.TooFar : SearchNotice.Sent;
        if (notice == SearchNotice.Sent)
        {
            searches.Add(new() { Searcher = searcher, Target = target, Since = api.World.ElapsedMilliseconds });
            channel.SendPacket(new SearchPrompt { Searcher = searcher.Entity.EntityId, Name = searcher.PlayerName }, target);
        }
        notify(notice, target?.PlayerName ?? "", searcher);
    }

    void onAnswer(IServerPlayer target, SearchAnswer answer)
    {
        var search = searches.Find(search => !search.Open && search.Target == target && search.Searcher.Entity.EntityId == answer.Searcher);
        if (search == null) return;
        if (!answer.Allow)
        {
            searches.Remove(search);
            notify(SearchNotice.Refused, target.PlayerName, search.Searcher);
            return;
        }
        search.Open = true;
        channel.SendPacket(new SearchOpen { Player = target.PlayerUID }, search.Searcher);
        notify(SearchNotice.Searching, search.Searcher.PlayerName, target);
    }

    /// <summary>A plain click swaps the target's slot with the searcher's mouse slot; shift moves it to the searcher's first free hotbar or backpack slot.</summary>
    void onClick(IServerPlayer searcher, SearchClick click)
    {
        var search = searches.Find(search => search.Open && search.Searcher == searcher);
        if (search == null || click.Inventory < 0 || click.Inventory >= SearchProtocol.Inventories.Length) return;
        var inventory = search.Target.InventoryManager.GetOwnInventory(SearchProtocol.Inventories[click.Inventory]);
        if (click.Slot < 0 || click.Slot >= inventory.Count) return;
        var own = searcher.InventoryManager;
        InventoryBase hotbar = own.GetOwnInventory("hotbar"), backpack = own.GetOwnInventory("backpack");
        ItemSlot slot = inventory[click.Slot], into = ((EnumModifierKey)click.Modifiers).HasFlag(EnumModifierKey.SHIFT)
            ? Enumerable.Range(0, 10).Select(i => hotbar[i]).Concat(Enumerable.Range(4, backpack.Count - 4).Select(i => backpack[i])).FirstOrDefault(free => free.Empty)
            : own.MouseItemSlot;
        if (into == null) return;
        (slot.Itemstack, into.Itemstack) = (into.Itemstack, slot.Itemstack);
        slot.MarkDirty();
        into.MarkDirty();
    }

    /// <summary>Requests expire unanswered; open searches end when the two move apart or either dies.</summary>
    void onTick(float dt)
    {
        foreach (var search in searches.ToArray())
        {
            if (!search.Open && api.World.ElapsedMilliseconds - search.Since > expiryMilliseconds)
            {
                searches.Remove(search);
                notify(SearchNotice.Expired, search.Target.PlayerName, search.Searcher);
            }
            else if (search.Open && (apart(search.Searcher, search.Target) || !search.Searcher.Entity.Alive || !search.Target.Entity.Alive)) end(search);
        }
    }

    /// <summary>Drops a search; an open one is closed on the searcher's side and both are told.</summary>
    void end(Search search)
    {
        searches.Remove(search);
        if (!search.Open) return;
        channel.SendPacket(new SearchClose(), search.Searcher);
        notify(SearchNotice.Interrupted, search.Target.PlayerName, search.Searcher, search.Target);
    }

    static bool apart(IServerPlayer one, IServerPlayer other) => one.Entity.Pos.XYZ.SquareDistanceTo(other.Entity.Pos.XYZ) > reach * reach;

    void notify(SearchNotice notice, string name, params IServerPlayer[] players) => channel.SendPacket(new SearchNotify { Notice = notice, Name = name }, players);
}
