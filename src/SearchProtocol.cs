/*
 * Defines the search channel name, the index of each searched inventory, and the protobuf messages
 * the client and server exchange. Register fixes the order in which message types are registered,
 * and both sides call it. The Hotbar, Backpack and Character constants index Inventories and
 * travel as SearchClick.Inventory.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Aegis.Combat;

public static class SearchProtocol
{
    public const string Channel = "aegiscombatsearch";
    public const int Hotbar = 0;
    public const int Backpack = 1;
    public const int Character = 2;
    /// <summary>
    /// Positions must match the Hotbar, Backpack and Character constants above.
    /// </summary>
    public static readonly string[] Inventories = ["hotbar", "backpack", "character"];

    public static void Register(INetworkChannel channel) => channel
        .RegisterMessageType<SearchRequest>().RegisterMessageType<SearchAnswer>().RegisterMessageType<SearchPrompt>()
        .RegisterMessageType<SearchNotify>().RegisterMessageType<SearchOpen>().RegisterMessageType<SearchClick>().RegisterMessageType<SearchClose>();
}

/// <summary>
/// The client lowercases each value into a lang key, so TooFar reads aegiscombat:search-toofar.
/// </summary>
public enum SearchNotice { Sent, Busy, Refused, Expired, TooFar, Unavailable, Interrupted, Searching }

[ProtoContract]
public sealed class SearchRequest { [ProtoMember(1)] public long Target { get; set; } }
[ProtoContract]
public sealed class SearchAnswer { [ProtoMember(1)] public long Searcher { get; set; } [ProtoMember(2)] public bool Allow { get; set; } }
[ProtoContract]
public sealed class SearchPrompt { [ProtoMember(1)] public long Searcher { get; set; } [ProtoMember(2)] public string Name { get; set; } = ""; }
[ProtoContract]
public sealed class SearchNotify { [ProtoMember(1)] public SearchNotice Notice { get; set; } [ProtoMember(2)] public string Name { get; set; } = ""; }
[ProtoContract]
public sealed class SearchOpen { [ProtoMember(1)] public string Player { get; set; } = ""; }
[ProtoContract]
public sealed class SearchClick
{
    [ProtoMember(1)] public int Inventory { get; set; }
    /// <summary>
    /// The real slot number in the inventory, not the cell's position in the grid.
    /// </summary>
    [ProtoMember(2)] public int Slot { get; set; }
    [ProtoMember(3)] public EnumMouseButton Button { get; set; }
    /// <summary>
    /// EnumModifierKey flags combined and sent as an int.
    /// </summary>
    [ProtoMember(4)] public int Modifiers { get; set; }
}
[ProtoContract]
public sealed class SearchClose;
