// Stand-in of the game's utilities (Vintage Story API).
using Vintagestory.API.Common;

namespace Vintagestory.API.Util;

public static class ObjectCacheUtil
{
    public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> create) =>
        api.ObjectCache.TryGetValue(key, out var value) ? (T)value : (T)(api.ObjectCache[key] = create());
}
