/*
 * Integration tests that start a game with players a and b and drive the client half of the combat
 * channel against the server's CombatServerSystem. They check the hello and settings exchange,
 * swing requests by phase, health on the server, sounds and the status line. The helpers read
 * either everything the server's channel received during the game or the newest message of one
 * type that a client got. The status helper runs the chat command and takes the newest shown line.
 */
using Aegis.Combat;
using Host;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Tests;

public class CombatTests
{
    /// <summary>
    /// Health and entity ids are read from the server's entity, where the server applies damage.
    /// </summary>
    static Vintagestory.API.Common.Entities.Entity onServer(Game game, string name) => game.Server.World.PlayerByUid(name).Entity;
    /// <summary>
    /// Messages build up over the whole game, so the counts below include those sent while the
    /// players joined.
    /// </summary>
    static List<object> serverGot(Game game) => game.Server.Channels[CombatProtocol.Channel].Received;
    static IEnumerable<SwingRequest> requests(Game game, SwingPhase phase) => serverGot(game).OfType<SwingRequest>().Where(request => request.Phase == phase);
    /// <summary>
    /// Matches on the runtime type name and returns the newest such message as dynamic, so fields
    /// can be read without a cast; Last throws if the client never got that type.
    /// </summary>
    static dynamic clientGot(ClientApi client, string type) => client.Channels[CombatProtocol.Channel].Received.Last(message => message.GetType().Name == type);

    static string status(ClientApi client)
    {
        client.Chat("/aegiscombat");
        // The command's reply must be the newest line shown, since only the last entry is
        // returned.
        return client.Shown[^1];
    }

    [Fact]
    public void HelloRepeatsUntilSettingsArriveThenStops()
    {
        using var game = Play.Start();
        // One hello each from a and b: settings stopped them.
        game.Wait(4000);
        Assert.Equal(2, serverGot(game).OfType<CombatHello>().Count());
        // Swapping in a handler that does nothing stops the server from sending settings, so a
        // client joining now never gets any.
        game.Server.Channels[CombatProtocol.Channel].SetMessageHandler<CombatHello>((_, _) => { });
        game.Join("c", 3, 0, 3);
        game.Wait(4100);
        // Five is the two earlier hellos plus three from c within 4.1 s, so c keeps resending
        // while it gets no answer.
        Assert.Equal(5, serverGot(game).OfType<CombatHello>().Count());
        Assert.Contains("settings False", status(game.Client("c")));
    }

    /// <summary>
    /// Both cases mark the mod as required and differ only in the minimum interval the server
    /// sends: 50 ms must show the incompatible error and 500 ms must not.
    /// </summary>
    [Theory]
    [InlineData(50, true)]
    [InlineData(500, false)]
    public void RequiredServerShowsErrorOnlyWhenIncompatible(int interval, bool error)
    {
        using var game = Play.Start(server => (server.Required, server.IntervalMilliseconds) = (true, interval));
        Assert.Equal(error, game.Client("a").Shown.Contains("error " + Vintagestory.API.Config.Lang.Get("aegiscombat:incompatible")));
    }

    [Fact]
    public void StatusLineShowsTheClientState()
    {
        using var game = Play.Start();
        var line = status(game.Client("a"));
        // The default player holds a sword, which the client reports as supported and timed once
        // the server's settings enable it.
        Assert.Contains("enabled True, server: server-timed swings. Held game:sword: supported True, timed True", line);
        // Both sides report the same protocol version, which is also what onHello compares before
        // it enables timing.
        Assert.Contains("Protocol server 13, client 13", line);
    }

    [Fact]
    public void SwingIsTimedByTheServerAndHitsOnce()
    {
        using var game = Play.Start();
        var a = Play.Attack(game, 100);
        // Only the Start request has gone out so far; Contact waits for the swing's timing.
        Assert.Single(requests(game, SwingPhase.Start));
        Assert.Empty(requests(game, SwingPhase.Contact));
        game.Wait(700);
        Assert.Single(requests(game, SwingPhase.Contact));
        // The native contact was counted but skipped: only the server's hit took health.
        Assert.Equal(16, onServer(game, "b").Health);
        Assert.Single(a.Shown, "sound game:sounds/player/slap");
        Assert.Contains("native contacts 1, pending 0, last result Damaged", status(a));
    }

    [Fact]
    public void AttackDuringCooldownIsSwallowed()
    {
        using var game = Play.Start();
        var a = Play.Attack(game, 440);
        // The second attack comes while the first swing's interval is still running.
        a.Attack();
        game.Wait(400);
        Assert.Single(requests(game, SwingPhase.Start));
        // Both attacks reached the client as native starts, but only one became a swing.
        Assert.Contains("Native starts 2, swings 1", status(a));
        // By now the interval has passed, so this attack sends a second Start.
        a.Attack();
        game.Wait(100);
        Assert.Equal(2, requests(game, SwingPhase.Start).Count());
    }

    [Fact]
    public void SwitchingItemMidSwingCancels()
    {
        using var game = Play.Start();
        var a = Play.Attack(game, 100);
        // Changing the selected slot before contact ends the swing; the server answers a Cancel
        // with a Cancelled result and deals no damage.
        a.Select(1);
        game.Wait(700);
        Assert.Single(requests(game, SwingPhase.Cancel));
        Assert.Empty(requests(game, SwingPhase.Contact));
        Assert.Equal(20, onServer(game, "b").Health);
        Assert.Contains("last result Cancelled", status(a));
    }

    [Fact]
    public void UnsupportedItemKeepsTheNativeAttack()
    {
        using var game = Play.Start();
        // An axe has the native melee behaviour, but a tool type Supports refuses.
        game.Give("a", "game:axe");
        var a = Play.Attack(game, 800);
        // No request of any phase reaches the server, and the native attack alone took 2 health,
        // from 20 to 18.
        Assert.Empty(serverGot(game).OfType<SwingRequest>());
        Assert.Equal(18, onServer(game, "b").Health);
        Assert.Contains("Native starts 1, swings 0, native contacts 1", status(a));
    }

    [Fact]
    public void DualKnivesSwingRightThenLeft()
    {
        using var game = Play.Start();
        game.Give("a", "aegiscombat:bowieknife");
        // Hotbar slot 11 is the slot these tests use for the left hand.
        game.Give("a", "aegiscombat:bowieknife", "hotbar", 11);
        var a = Play.Attack(game, 500);
        // When both hands hold knives, the server names the left hand as the next one after a
        // right-hand swing.
        Assert.Equal(EnumHand.Left, (EnumHand)clientGot(a, "SwingResult").NextHand);
        a.Attack();
        // The left-hand animation starts as soon as the client attacks, before the server answers.
        Assert.True(a.Player.Entity.AnimManager.IsAnimationActive("knifehit-left"));
        game.Wait(500);
        Assert.Equal([EnumHand.Right, EnumHand.Left], requests(game, SwingPhase.Start).Select(request => request.Hand));
        // Two server hits took 6 in total from b's 20.
        Assert.Equal(14, onServer(game, "b").Health);
    }

    [Fact]
    public void OtherClientsReplayASwingOncePerSequence()
    {
        using var game = Play.Start();
        Play.Attack(game, 100);
        var b = game.Client("b");
        var seen = b.World.GetEntityById(onServer(game, "a").EntityId).AnimManager;
        // Client b plays a's swing from the SwingAnimation that the server forwards to every
        // player except the attacker.
        Assert.True(seen.IsAnimationActive("swordhit"));
        game.Wait(1000);
        dynamic replay = clientGot(b, "SwingAnimation");
        var again = new SwingAnimation { Session = replay.Session, Sequence = replay.Sequence, Entity = replay.Entity, Animation = replay.Animation };
        // Resending the same session and sequence after the animation has ended must not play it
        // again.
        game.Server.Channels[CombatProtocol.Channel].SendPacket(again, game.Server.World.PlayerByUid("b") as Vintagestory.API.Server.IServerPlayer);
        game.Wait(40);
        Assert.False(seen.IsAnimationActive("swordhit"));
        // A higher sequence counts as a new swing and plays the animation.
        again.Sequence++;
        game.Server.Channels[CombatProtocol.Channel].SendPacket(again, game.Server.World.PlayerByUid("b") as Vintagestory.API.Server.IServerPlayer);
        game.Wait(40);
        Assert.True(seen.IsAnimationActive("swordhit"));
    }

    [Fact]
    public void ImpactSoundsOncePerTargetAndAtMostEight()
    {
        using var game = Play.Start();
        var a = Play.Attack(game, 100);
        long session = clientGot(a, "CombatSettings").Session;
        var player = game.Server.World.PlayerByUid("a") as Vintagestory.API.Server.IServerPlayer;
        // Nine distinct targets for sequence 1, with target 50 sent twice.
        foreach (long target in new long[] { 50, 50, 51, 52, 53, 54, 55, 56, 57, 58 })
            game.Server.Channels[CombatProtocol.Channel].SendPacket(new SwingImpact { Session = session, Sequence = 1, Target = target }, player);
        // An impact sent under a different session must be ignored.
        game.Server.Channels[CombatProtocol.Channel].SendPacket(new SwingImpact { Session = session + 1, Sequence = 1, Target = 60 }, player);
        game.Wait(40);
        // The repeated target and the other session add no sound, and the nine distinct targets
        // are capped at eight.
        Assert.Equal(8, a.Shown.Count(line => line == "sound game:sounds/player/slap"));
    }

    [Fact]
    public void LeavingResetsAndRejoinSaysHelloAtOnce()
    {
        using var game = Play.Start();
        var a = Play.Attack(game, 800);
        // The client stays loaded, so only its leave-world handler resets it.
        a.Event.OnLeaveWorld();
        // Leaving drops the settings and disables timing until a new hello is answered.
        Assert.Contains("settings False, enabled False", status(a));
        Assert.Contains("Native starts 0, swings 1, native contacts 0, pending 0, last result none", status(a));
        game.Tick();
        // One tick after leaving, the client has sent its third hello without waiting to resend.
        Assert.Equal(3, serverGot(game).OfType<CombatHello>().Count());
    }
}
