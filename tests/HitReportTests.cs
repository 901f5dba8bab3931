using Aegis.Combat;
using Host;
using Vintagestory.API.Client;

namespace Tests;

public class HitReportTests
{
    static List<CombatHitReport> reports(Game game) => [.. game.Server.Channels[CombatProtocol.Channel].Received.OfType<CombatHitReport>()];

    static ClientApi swingGreatsword(Game game, int wait)
    {
        game.Give("a", "aegiscombat:greatsword");
        return Play.Attack(game, wait);
    }

    [Fact]
    public void WeaponSweptAlongTheAnimationReportsTheHitOnceAccepted()
    {
        using var game = Play.Start();
        var a = swingGreatsword(game, 1000);
        var report = Assert.Single(reports(game));
        Assert.Equal(game.Server.World.PlayerByUid("b").Entity.EntityId, report.Target);
        Assert.Equal(16, report.Matrix.Length);
        // Sound, shake and particles once at the predicted contact; the server's impact adds no second sound.
        Assert.Single(a.Shown, "sound game:sounds/player/slap");
        Assert.Contains("camera shake 0.08", a.Shown);
        Assert.Contains(a.Shown, line => line.StartsWith("particles 5 at"));
    }

    [Fact]
    public void UnacceptedTargetIsReportedAgainAfterItsRetryTime()
    {
        using var game = Play.Start();
        // A server that never answers leaves every report unaccepted.
        game.Server.Channels[CombatProtocol.Channel].SetMessageHandler<CombatHitReport>((_, _) => { });
        swingGreatsword(game, 1000);
        var sent = reports(game);
        // The contact lasts under 8 frames (267 ms): resent every 75 ms, not every tick.
        Assert.InRange(sent.Count, 2, 4);
    }

    [Theory]
    [InlineData(500, 1, 80 / Game.TickMilliseconds)]
    // A zero pause from the server turns the pause off.
    [InlineData(0, 0, 0)]
    public void HitPausesTheSwingAtMostEightyMilliseconds(int pause, int least, int most)
    {
        using var game = Play.Start(server => server.HitPauseMilliseconds = pause);
        var a = swingGreatsword(game, 0);
        var state = a.Player.Entity.AnimManager.GetAnimationState("swordhit");
        var frames = new List<float>();
        for (int i = 0; i < 40; i++) { game.Tick(); frames.Add(state.CurrentFrame); }
        int held = frames.Zip(frames.Skip(1)).Count(pair => pair.First == pair.Second && pair.First < 29);
        Assert.InRange(held, least, most);
    }

    [Fact]
    public void HitTakenDrawsAFadingMarkerTowardTheAttacker()
    {
        using var game = Play.Start();
        swingGreatsword(game, 600);
        var b = game.Client("b");
        var markers = b.Shown.Where(line => line.StartsWith("texture")).ToList();
        // b faces a, so the marker sits straight ahead: above the screen centre, on the ring.
        Assert.StartsWith("texture 1 at 625,255 size 30 alpha 1.00", markers[0]);
        Assert.True(markers.Count > 5 && !markers[^1].EndsWith("alpha 1.00"));
        game.Wait(1200);
        b.Shown.Clear();
        game.Tick();
        Assert.DoesNotContain(b.Shown, line => line.StartsWith("texture"));
    }

    [Fact]
    public void DebugViewsAreDrawnForTheirSecondsWithTheResultLine()
    {
        using var game = Play.Start();
        game.Give("a", "aegiscombat:greatsword");
        var a = game.Client("a");
        a.Chat("/aegisdebug 2");
        game.Wait(100);
        // The preview draws the held weapon's contact box before any swing.
        a.Render.Drawn.Clear();
        game.Tick();
        Assert.Single(a.Render.Drawn.OfType<MeshData>());
        swingGreatsword(game, 1000);
        Assert.Contains("chat Swing 1: Damaged, rewind 0 ms, radius 0, sweep contact, 1 hit, blocked by None", a.Shown);
        a.Render.Drawn.Clear();
        game.Tick();
        Assert.Equal(2, a.Render.Drawn.OfType<MeshData>().Count());
        game.Wait(2000);
        a.Render.Drawn.Clear();
        game.Tick();
        Assert.Single(a.Render.Drawn.OfType<MeshData>());
    }
}
