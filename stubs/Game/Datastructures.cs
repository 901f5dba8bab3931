// Stand-in of the game's JSON and attribute types (Vintage Story API), over Newtonsoft.Json.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

public class JsonObject(JToken token)
{
    public JToken Token => token;
    public JsonObject this[string key] => new(token is JObject o ? o.GetValue(key, StringComparison.OrdinalIgnoreCase) : null);
    public bool Exists => token != null && token.Type != JTokenType.Null;
    public bool AsBool(bool defaultValue = false) => Exists ? token.Value<bool>() : defaultValue;
    public int AsInt(int defaultValue = 0) => Exists ? token.Value<int>() : defaultValue;
    public float AsFloat(float defaultValue = 0) => Exists ? token.Value<float>() : defaultValue;
    /// <summary>
    /// This stub ignores defaultDomain; the game applies it to asset locations in the array that
    /// name no domain.
    /// </summary>
    public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null) => token is JArray array ? array.ToObject<T[]>() : defaultValue;
}

public class TreeAttribute
{
    readonly Dictionary<string, object> values = [];
    public void SetInt(string key, int value) => values[key] = value;
}

/// <summary>Insertion-ordered map whose keys are also reached by position.</summary>
public class OrderedDictionary<TKey, TValue> : System.Collections.Generic.OrderedDictionary<TKey, TValue> where TKey : notnull
{
    public TKey GetKeyAtIndex(int index) => GetAt(index).Key;
}
