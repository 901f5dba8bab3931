// The start: the stand-in game with the mod and the stand-in server half loaded, players a and b joined
// two blocks apart, facing each other, a sword in hand; then one action a line from standard input.
using Host;
using Vintagestory.API.Client;

// The game is built from the mod's assembly and the server system's assembly. The using
// declaration disposes it once input runs out.
using var game = new Game(typeof(Aegis.Combat.CombatProtocol).Assembly, typeof(Aegis.Combat.Server.CombatServerSystem).Assembly);
game.Join("a", .5, 0, .5, 0);
game.Join("b", .5, 0, 2.5, MathF.PI);
foreach (var name in new[] { "a", "b" }) game.Give(name, "game:sword");
game.Wait(200);
// The loop ends when standard input ends, because ReadLine then gives null.
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with '#' are skipped, so they also skip the tick at the end
    // of the loop.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    // The wait and join commands act on the whole game and skip the closing tick. For join, y is 0
    // and no facing is passed.
    if (words[0] == "wait") { game.Wait(int.Parse(words[1])); continue; }
    if (words[0] == "join") { game.Join(words[1], double.Parse(words[2]), 0, double.Parse(words[3])); continue; }
    // Any other line starts with a player's name and then an action. An unknown player or a
    // missing action echoes the line after "? ".
    var client = game.Client(words[0]);
    if (client == null || words.Length < 2) { Console.WriteLine("? " + line); continue; }
    // Holds the words after the action: "a chat hello there" gives "hello there".
    string rest = string.Join(' ', words.Skip(2));
    switch (words[1])
    {
        case "attack": client.Attack(); break;
        case "aim": client.Aim(rest); break;
        case "hotkey": client.Hotkey(rest); break;
        case "link": client.Link(rest); break;
        case "chat": client.Chat(rest); break;
        // The inventory defaults to "hotbar" and the slot to -1, so "a give aegiscombat:greatsword
        // hotbar 1" fills slot 1.
        case "give": game.Give(words[0], words[2], words.ElementAtOrDefault(3) ?? "hotbar", int.Parse(words.ElementAtOrDefault(4) ?? "-1")); break;
        case "select": client.Select(int.Parse(rest)); break;
        // The word "shift" anywhere on the line makes this a shift-click.
        case "click": client.Click(words[2], int.Parse(words[3]), words.Contains("shift")); break;
        case "hover": client.Hover(words[2], int.Parse(words[3])); break;
        // The key name is matched to GlKeys ignoring case.
        case "key": client.KeyDown(Enum.Parse<GlKeys>(rest, true)); break;
        case "scroll": client.Scroll(float.Parse(rest)); break;
        case "close": client.Close(); break;
        case "leave": game.Leave(client); break;
        default: Console.WriteLine("? " + line); break;
    }
    // Every player command is followed by one game tick.
    game.Wait(Game.TickMilliseconds);
}
