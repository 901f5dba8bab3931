// Stand-in of the game's server API (Vintage Story): what the server half of the mod's channels calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public static class Privilege
{
    public const string chat = "chat", controlserver = "controlserver";
}

public interface IServerPlayer : IPlayer;

public interface IServerNetworkChannel : INetworkChannel
{
    IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
    void SendPacket<T>(T message, params IServerPlayer[] players);
}

public interface ICoreServerAPI : ICoreAPI
{
    Host.NetworkApi Network { get; }
    IServerPlayer[] Players { get; }
    void SendMessage(IServerPlayer player, string message);
}
