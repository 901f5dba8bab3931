// Stand-in of the game's language table and runtime settings (Vintage Story API).
namespace Vintagestory.API.Config;

public static class Lang
{
    /// <summary>Every loaded lang entry by its domain-qualified key.</summary>
    public static readonly Dictionary<string, string> Entries = [];

    public static string Get(string key, params object[] args)
    {
        if (!key.Contains(':')) key = "game:" + key;
        return Entries.TryGetValue(key, out var text) ? string.Format(text, args) : key;
    }
}

public static class RuntimeEnv
{
    public static float GUIScale = 1;
}
