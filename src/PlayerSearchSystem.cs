/*
 * Runs the client side of a player search that needs the searched player's consent. The hotkey
 * sends a SearchRequest for the player under the crosshair, the asked player gets chat links to
 * allow or refuse, and the server's SearchOpen and SearchClose messages open and close a
 * GuiDialogSearch. The system loads only on the client.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace Aegis.Combat;

public sealed class PlayerSearchSystem : ModSystem
{
    public const string HotkeyCode = "aegiscombat-search";
    const string linkProtocol = "aegissearch";
    ICoreClientAPI api = null!;
    IClientNetworkChannel channel = null!;
    GuiDialogSearch? dialog;
    public bool Available => channel.Connected;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        this.api = api;
        // Both sides register message types through SearchProtocol.Register so the order matches.
        channel = api.Network.RegisterChannel(SearchProtocol.Channel);
        SearchProtocol.Register(channel);
        channel.SetMessageHandler<SearchPrompt>(onPrompt).SetMessageHandler<SearchNotify>(onNotify).SetMessageHandler<SearchOpen>(onOpen).SetMessageHandler<SearchClose>(onClose);
        api.RegisterEntityBehaviorClass("aegiscombatsearch", typeof(EntityBehaviorSearchHelp));
        api.Input.RegisterHotKey(HotkeyCode, Lang.Get("aegiscombat:search-hotkey"), GlKeys.Z);
        api.Input.SetHotKeyHandler(HotkeyCode, _ => request());
        api.RegisterLinkProtocol(linkProtocol, onLink);
    }

    bool request()
    {
        // Returns false when the channel is down, when no player entity is selected, or when the
        // selection is the local player.
        if (!channel.Connected || api.World.Player.CurrentEntitySelection?.Entity is not EntityPlayer target || target == api.World.Player.Entity) return false;
        channel.SendPacket(new SearchRequest { Target = target.EntityId });
        return true;
    }

    void onPrompt(SearchPrompt prompt)
    {
        api.ShowChatMessage(Lang.Get("aegiscombat:search-request", prompt.Name, $"{linkProtocol}://allow/{prompt.Searcher}", $"{linkProtocol}://refuse/{prompt.Searcher}"));
    }

    void onLink(LinkTextComponent link)
    {
        var parts = link.Href.Split("://")[1].Split('/');
        if (parts.Length == 2 && long.TryParse(parts[1], out var searcher)) channel.SendPacket(new SearchAnswer { Searcher = searcher, Allow = parts[0] == "allow" });
    }

    void onNotify(SearchNotify notify)
    {
        var notice = Lang.Get("aegiscombat:search-" + notify.Notice.ToString().ToLowerInvariant(), notify.Name);
        // Failure notices appear as in-game errors and the rest as chat messages.
        if (notify.Notice is SearchNotice.Busy or SearchNotice.TooFar or SearchNotice.Unavailable or SearchNotice.Interrupted) api.TriggerIngameError(this, HotkeyCode, notice);
        else api.ShowChatMessage(notice);
    }

    void onOpen(SearchOpen open)
    {
        var player = api.World.PlayerByUid(open.Player);
        // When the named player has no local entity, the client sends SearchClose instead of
        // opening a dialog.
        if (player?.Entity == null)
        {
            channel.SendPacket(new SearchClose());
            return;
        }
        // Overwrites any earlier dialog reference, so onClose reaches only the newest dialog.
        dialog = new GuiDialogSearch(api, player, channel);
        dialog.TryOpen();
    }

    void onClose(SearchClose _) => dialog?.TryClose();
}
