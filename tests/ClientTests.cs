using Aegis.Combat;
using Host;
using Vintagestory.API.Common;

namespace Tests;

public class ClientTests
{
    static int trailParticles(ClientApi client) => client.Shown.Count(line => line.StartsWith("particles 1 "));

    [Fact]
    public void TrailFollowsTheBladeOnlyInsideTheFrameWindow()
    {
        using var game = Play.Start();
        game.Give("a", "aegiscombat:greatsword");
        var a = game.Client("a");
        a.Attack();
        // Frames 6 to 20 at 30 frames a second: nothing before 200 ms, all done by 700 ms.
        game.Wait(180);
        Assert.Equal(0, trailParticles(a));
        game.Wait(520);
        int drawn = trailParticles(a);
        Assert.True(drawn > 10);
        game.Wait(300);
        Assert.Equal(drawn, trailParticles(a));
        // The same swing seen on b's client draws there too.
        Assert.True(trailParticles(game.Client("b")) > 10);
    }

    [Fact]
    public void LocalPlayerCatchesUpWithTwoQueuedPositions()
    {
        using var game = Play.Start();
        var server = game.Server.World.PlayerByUid("a").Entity;
        server.Pos.Z = -.5;
        game.Tick();
        server.Pos.Z = -1.5;
        game.Tick();
        // Two positions take 400 ms at speed 1; caught up at 1.5 they take under 300, but only for the local player.
        game.Wait(280);
        Assert.Equal(-1.5, game.Client("a").Player.Entity.Pos.Z, 3);
        Assert.True(game.Client("b").World.GetEntityById(server.EntityId).Pos.Z > -1.4);
    }

    [Fact]
    public void ItemInfoShowsKnockbackWhereTheItemSetsIt()
    {
        using var game = Play.Start();
        game.Give("a", "aegiscombat:greatsword", "hotbar", 1);
        var a = game.Client("a");
        a.Select(0);
        a.Select(1);
        Assert.Equal(["item game:sword", "item aegiscombat:greatsword", "info Knockback: 1.5x"], a.Shown.TakeLast(3));
    }

    [Fact]
    public void GreatswordEmptiesTheOffHandAndDrawsItUnavailable()
    {
        using var game = Play.Start();
        game.Give("a", "aegiscombat:bowieknife", "hotbar", 11);
        var a = game.Client("a");
        var offhand = a.Player.InventoryManager.OffhandHotbarSlot;
        Assert.NotNull(a.Player.Entity.LeftHandItemSlot.Itemstack);
        Assert.False(offhand.DrawUnavailable);
        game.Give("a", "aegiscombat:greatsword");
        Assert.Null(a.Player.Entity.LeftHandItemSlot.Itemstack);
        Assert.True(offhand.DrawUnavailable);
        // b's own off hand is not drawn unavailable by a's greatsword.
        Assert.False(game.Client("b").Player.InventoryManager.OffhandHotbarSlot.DrawUnavailable);
    }
}
