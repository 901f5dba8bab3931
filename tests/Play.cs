using Aegis.Combat;
using Aegis.Combat.Server;
using Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

static class Play
{
    /// <summary>The start's world: a and b two blocks apart, facing each other, a sword in hand, settings received.</summary>
    public static Game Start(Action<CombatServerSystem> settings = null)
    {
        var game = new Game(typeof(CombatProtocol).Assembly, typeof(CombatServerSystem).Assembly);
        settings?.Invoke(game.Server.ModLoader.GetModSystem<CombatServerSystem>());
        game.Join("a", .5, 0, .5, 0);
        game.Join("b", .5, 0, 2.5, MathF.PI);
        game.Give("a", "game:sword");
        game.Give("b", "game:sword");
        game.Wait(200);
        return game;
    }

    /// <summary>a aims at b and attacks, then time goes on.</summary>
    public static ClientApi Attack(Game game, int wait)
    {
        var a = game.Client("a");
        a.Aim("b");
        a.Attack();
        game.Wait(wait);
        return a;
    }
}
