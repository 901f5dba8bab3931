/*
 * Tests a player-search feature through a simulated game with a server and clients "a" and "b".
 * Player a aims at b and presses the hotkey. Player b answers with a chat link whose href carries
 * a verb and a's entity id. Allowing it opens a window on a's client that shows b's slots and
 * model. Each test starts its own game and disposes it, and waits after each step so messages
 * between client and server are handled before the asserts.
 */
using Aegis.Combat;
using Host;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Tests;

public class SearchTests
{
    /// <summary>
    /// Builds the href that b clicks: scheme, then verb, then a's entity id. The same string must
    /// appear in b's prompt.
    /// </summary>
    static string link(ClientApi searcher, string verb) => $"aegissearch://{verb}/{searcher.Player.Entity.EntityId}";
    /// <summary>
    /// Moves b on the server only. At z 4.5 a request fails as too far, and at 6.5 an open search
    /// is interrupted.
    /// </summary>
    static void moveB(Game game, double z) => game.Server.World.PlayerByUid("b").Entity.Pos.SetPos(.5, 0, z);
    /// <summary>
    /// Reads b's or a's slot on the server, so the asserts check the authoritative inventory and
    /// not a client copy.
    /// </summary>
    static ItemSlot slot(Game game, string name, string inventory, int id) => game.Server.World.PlayerByUid(name).InventoryManager.GetOwnInventory(inventory)[id];

    static ClientApi request(Game game)
    {
        // Aiming at b must come before the hotkey, because the request targets whoever a is aiming
        // at.
        var a = game.Client("a");
        a.Aim("b");
        a.Hotkey(PlayerSearchSystem.HotkeyCode);
        game.Wait(100);
        return a;
    }

    /// <summary>a's search window open on b.</summary>
    static ClientApi open(Game game)
    {
        var a = request(game);
        // The link is built from a's entity id, so b's allow resolves back to a's pending request.
        game.Client("b").Link(link(a, "allow"));
        game.Wait(100);
        return a;
    }

    [Fact]
    public void RequestPromptsTargetWithLinksAndAllowOpensWindow()
    {
        using var game = Play.Start();
        var (a, b) = (request(game), game.Client("b"));
        Assert.Equal($"chat a wants to search you: <a href=\"{link(a, "allow")}\">Allow</a> <a href=\"{link(a, "refuse")}\">Refuse</a>", b.Shown[^1]);
        Assert.Equal("chat Search request sent to b", a.Shown[^1]);
        b.Link(link(a, "allow"));
        game.Wait(100);
        Assert.Equal("dialog opened: Searching b", a.Shown[^1]);
        Assert.Equal("chat a is searching you", b.Shown[^1]);
    }

    [Fact]
    public void WindowShowsTargetsInventoriesAndModelAndClicksMoveItemsOnServer()
    {
        using var game = Play.Start();
        game.Give("b", "game:club", "character", 11);
        var a = open(game);
        // Hovering each listed slot must make a's hovered slot the very same slot object that b's
        // server inventory holds.
        foreach (var (inventory, ids) in new[] { ("hotbar", new[] { 0, 9, 11 }), ("backpack", [0, 3]), ("character", [0, 11, 14]) })
            foreach (var id in ids)
            {
                Assert.NotNull(a.Hover(inventory, id));
                Assert.Same(slot(game, "b", inventory, id), a.Player.InventoryManager.CurrentHoveredSlot);
            }
        Assert.Contains(a.Render.Drawn, drawn => drawn is EntityPlayer { Player.PlayerName: "b" });
        // A plain click puts b's sword in a's mouse slot, and the shift-click sends the club to
        // a's hotbar slot 1, both changed on the server.
        a.Click("hotbar", 0);
        // Character slot 11 sits at position 3 of its column: the slot id must be sent, not the position.
        a.Click("character", 11, shift: true);
        game.Wait(100);
        Assert.Equal("game:sword", a.Player.InventoryManager.MouseItemSlot.Itemstack?.Collectible.Code.ToString());
        Assert.Null(slot(game, "b", "hotbar", 0).Itemstack);
        Assert.Equal("game:club", slot(game, "a", "hotbar", 1).Itemstack?.Collectible.Code.ToString());
        Assert.Null(slot(game, "b", "character", 11).Itemstack);
    }

    [Fact]
    public void HelpShownOnlyWhenAimingAtAnotherLivingPlayer()
    {
        using var game = Play.Start();
        var a = game.Client("a");
        a.Aim("b");
        Assert.Equal("help [Z] Search player", a.Shown[^1]);
        // After a looks away, b dies, and a aims at b again, the single help line shows that no
        // second hint appeared for a dead player.
        a.Aim("a");
        game.Server.World.PlayerByUid("b").Entity.Health = 0;
        game.Wait(40);
        a.Aim("b");
        Assert.Single(a.Shown, line => line.StartsWith("help"));
    }

    [Fact]
    public void MalformedLinksSendNothingAndUnknownVerbsRefuse()
    {
        using var game = Play.Start();
        var (a, b) = (request(game), game.Client("b"));
        int shown = a.Shown.Count;
        // These hrefs lack the id, have a non-numeric id, or have an extra path segment, and a's
        // shown count must stay unchanged.
        foreach (var href in new[] { "aegissearch://allow", "aegissearch://allow/x", link(a, "allow") + "/2" }) b.Link(href);
        game.Wait(100);
        Assert.Equal(shown, a.Shown.Count);
        // An unknown verb is answered like refuse.
        b.Link(link(a, "later"));
        game.Wait(100);
        Assert.Equal("chat b refused to be searched", a.Shown[^1]);
    }

    [Fact]
    public void NoticesShownAsErrorOrChat()
    {
        using var game = Play.Start();
        moveB(game, 4.5);
        var (a, b) = (request(game), game.Client("b"));
        // Distance failures appear as errors, while answers from b appear as chat.
        Assert.Equal("error b is too far away", a.Shown[^1]);
        moveB(game, 2.5);
        request(game);
        b.Link(link(a, "refuse"));
        game.Wait(100);
        Assert.Equal("chat b refused to be searched", a.Shown[^1]);
    }

    [Fact]
    public void UnresolvedPlayerIsRefusedAtOnceEndingTheSession()
    {
        using var game = Play.Start();
        var (a, b) = (request(game), game.Client("b"));
        // b's entity unloaded on a's client only.
        ((GamePlayer)a.World.PlayerByUid("b")).Entity = null;
        b.Link(link(a, "allow"));
        game.Wait(100);
        Assert.Empty(a.Gui.OpenedGuis);
        // b can request a right away, which shows that a's failed session left no pending search
        // behind.
        b.Aim("a");
        b.Hotkey(PlayerSearchSystem.HotkeyCode);
        game.Wait(100);
        Assert.Equal("chat Search request sent to a", b.Shown[^1]);
    }

    [Fact]
    public void DropKeysBlockedOnlyOverTargetsSlots()
    {
        using var game = Play.Start();
        var a = open(game);
        a.Hover("hotbar", 0);
        // Q over one of b's slots must not drop b's item.
        a.KeyDown(GlKeys.Q);
        Assert.NotNull(slot(game, "b", "hotbar", 0).Itemstack);
        // Over a's own slot the same key drops normally.
        a.Player.InventoryManager.CurrentHoveredSlot = a.Player.InventoryManager.ActiveHotbarSlot;
        a.KeyDown(GlKeys.Q);
        Assert.Equal("dropped game:sword", a.Shown[^1]);
    }

    [Fact]
    public void WindowRecomposedOnlyWhenBackpackRowCountChanges()
    {
        using var game = Play.Start();
        var a = open(game);
        var composer = a.Gui.OpenedGuis[0].SingleComposer;
        // A sword in an existing slot keeps the row count, so the same composer stays and slot 4
        // still has no widget.
        game.Give("b", "game:sword", "backpack", 1);
        Assert.Same(composer, a.Gui.OpenedGuis[0].SingleComposer);
        Assert.Null(a.Hover("backpack", 4));
        // A bag adds backpack slots, which forces a new composer in which slot 9 exists.
        game.Give("b", "game:bag", "backpack", 0);
        Assert.NotSame(composer, a.Gui.OpenedGuis[0].SingleComposer);
        Assert.NotNull(a.Hover("backpack", 9));
    }

    [Fact]
    public void BackpackContentsScrollInsideTheFourVisibleRows()
    {
        using var game = Play.Start();
        game.Give("b", "game:bag", "backpack", 0);
        game.Give("b", "game:bag", "backpack", 1);
        game.Give("b", "game:club", "backpack", 39);
        var a = open(game);
        // Slot 39 is on the sixth row, below the clip: a click there reaches no slot until scrolled into view.
        a.Click("backpack", 39);
        game.Wait(100);
        Assert.NotNull(slot(game, "b", "backpack", 39).Itemstack);
        // Scrolling by 200 brings the sixth row into the clipped area, so the same click now takes
        // the club.
        a.Scroll(200);
        a.Click("backpack", 39);
        game.Wait(100);
        Assert.Null(slot(game, "b", "backpack", 39).Itemstack);
    }

    [Fact]
    public void ClosingFromEitherSideEndsTheSearch()
    {
        using var game = Play.Start();
        var (a, b) = (open(game), game.Client("b"));
        var dialog = a.Gui.OpenedGuis[0];
        var composer = dialog.SingleComposer;
        a.Close();
        game.Wait(100);
        // A closed window no longer follows the backpack.
        game.Give("b", "game:bag", "backpack", 0);
        Assert.Same(composer, dialog.SingleComposer);
        // a still aims at b from the first session, so the hotkey alone starts a fresh request.
        a.Hotkey(PlayerSearchSystem.HotkeyCode);
        game.Wait(100);
        Assert.Equal("chat Search request sent to b", a.Shown[^1]);
        b.Link(link(a, "allow"));
        game.Wait(100);
        // Moving b out of range ends the search from b's side: the window closes and both players
        // see the interruption error.
        moveB(game, 6.5);
        game.Wait(200);
        Assert.Empty(a.Gui.OpenedGuis);
        Assert.Equal(["dialog closed: Searching b", "error The search of b was interrupted"], a.Shown[^2..]);
        Assert.Equal("error The search of b was interrupted", b.Shown[^1]);
    }
}
