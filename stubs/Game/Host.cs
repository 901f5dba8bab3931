// Stand-in of the game's host program (Vintage Story's client and server in one process): loads the mods,
// keeps a server and one client per joined player, runs virtual time in ticks, delivers network messages
// through protobuf-net, takes a player's input, and prints what each client shows.
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Host;

public sealed class Game : IDisposable
{
    public const int TickMilliseconds = 20;
    public long ElapsedMilliseconds;
    public readonly AssetManager Assets = new();
    public readonly Dictionary<string, Item> Items = [];
    public readonly ServerApi Server;
    public readonly List<ClientApi> Clients = [];
    internal readonly Assembly[] Mods;
    internal readonly JObject PlayerType;
    internal readonly Shape PlayerShape;
    internal readonly EntityProperties PlayerProperties;
    readonly Dictionary<string, PlayerInventoryManager> inventories = [];
    readonly List<Action> messages = [];
    long lastEntityId;

    /// <summary>Starts the server with the game's content and the given mod assemblies.</summary>
    public Game(params Assembly[] mods)
    {
        Mods = mods;
        string root = Path.Combine(AppContext.BaseDirectory, "assets");
        foreach (var file in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories))
        {
            var parts = Path.GetRelativePath(root, file).Replace('\\', '/').Split('/', 2);
            Assets.Files[parts[0] + ":" + parts[1]] = File.ReadAllText(file);
        }
        foreach (var (key, text) in Assets.Files.Where(file => file.Key.EndsWith(":lang/en.json")))
            foreach (var entry in JObject.Parse(text).Properties()) Lang.Entries[key.Split(':')[0] + ":" + entry.Name] = (string)entry.Value;
        PlayerType = JObject.Parse(Assets.Files["game:entities/player.json"]);
        // Patches: only adding to the player's entity type, at a property or the end of an array.
        foreach (var patch in Assets.Files.Where(file => file.Key.Contains(":patches/")).SelectMany(file => JArray.Parse(file.Value)))
        {
            if ((string)patch["op"] != "add" || (string)patch["file"] != "game:entities/player.json") continue;
            var path = ((string)patch["path"]).Trim('/').Split('/');
            var target = path[..^1].Aggregate((JToken)PlayerType, (token, part) => token[part]);
            if (path[^1] == "-") ((JArray)target).Add(patch["value"]); else target[path[^1]] = patch["value"];
        }
        var client = PlayerType["client"];
        PlayerShape = Assets.Get(new AssetLocation((string)client["shape"]["base"]).CopyWithPathPrefixAndAppendixOnce("shapes/", ".json")).ToObject<Shape>();
        PlayerProperties = new() { EyeHeight = (double)PlayerType["eyeHeight"], SelectionBox = PlayerType["selectionBox"].ToObject<Cuboidf>() };
        PlayerProperties.Client.Size = (float)client["size"];
        PlayerProperties.Client.AnimationsByMetaCode = client["animations"].ToObject<AnimationMetaData[]>().ToDictionary(meta => meta.Code);
        Server = new(this);
        Server.StartMods(mods);
        foreach (var (key, text) in Assets.Files.Where(file => file.Key.Contains(":itemtypes/")))
        {
            var item = LoadItem(key.Split(':')[0], JObject.Parse(text));
            Items[item.Code.ToString()] = item;
        }
    }

    Item LoadItem(string domain, JObject json)
    {
        var item = new Item
        {
            Code = new(domain, (string)json["code"]), Attributes = new(json["attributes"]),
            Tool = json["tool"] is { } tool ? Enum.Parse<EnumTool>((string)tool, true) : null,
            AttackRange = (float?)json["attackRange"] ?? 1.5f, AttackPower = (float?)json["attackPower"] ?? .5f,
            HeldTpHitAnimation = (string)json["heldTpHitAnimation"], HeldLeftTpHitAnimation = (string)json["heldLeftTpHitAnimation"],
            Shape = json["shape"] is { } shape ? new() { Base = new((string)shape["base"]) } : null,
            TpHandTransform = json["tpHandTransform"]?.ToObject<ModelTransform>(), TpOffHandTransform = json["tpOffHandTransform"]?.ToObject<ModelTransform>(),
        };
        item.CollectibleBehaviors = [.. (json["behaviors"] ?? new JArray()).Select(behavior => (CollectibleBehavior)Activator.CreateInstance(Server.BehaviorClasses[(string)behavior["name"]], item))];
        return item;
    }

    /// <summary>Joins a player at a place, facing yaw, as a new client of its own.</summary>
    public ClientApi Join(string name, double x, double y, double z, float yaw = 0)
    {
        if (!inventories.TryGetValue(name, out var inventory)) inventories[name] = inventory = new();
        var player = Server.AddPlayer(name, inventory, ++lastEntityId);
        player.Entity.Pos.SetPos(x, y, z).Yaw = yaw;
        var client = new ClientApi(this, new GamePlayer(name, inventory));
        client.StartMods(client.LoadMods());
        foreach (var other in Clients) other.Sync();
        Clients.Add(client);
        client.Sync();
        return client;
    }

    public ClientApi Client(string name) => Clients.Find(client => client.Player.PlayerName == name);

    public void Leave(ClientApi client)
    {
        client.Event.OnLeaveWorld();
        foreach (var system in client.ModLoader.Systems) system.Dispose();
        Clients.Remove(client);
        Server.RemovePlayer(client.Player.PlayerUID);
    }

    /// <summary>Puts a new stack of the item into a player's slot: by default the active hotbar slot.</summary>
    public void Give(string name, string code, string inventory = "hotbar", int slotId = -1)
    {
        var manager = inventories[name];
        var slot = slotId < 0 ? manager.ActiveHotbarSlot : manager.GetOwnInventory(inventory)[slotId];
        slot.Itemstack = new ItemStack(Items[code]);
        slot.MarkDirty();
    }

    internal void Post(Action deliver) => messages.Add(deliver);

    /// <summary>One tick: tick listeners run, network messages are delivered, then each client renders a frame.</summary>
    public void Tick()
    {
        ElapsedMilliseconds += TickMilliseconds;
        foreach (var api in new GameApi[] { Server }.Concat(Clients).ToArray())
            foreach (var listener in api.Event.Listeners.ToArray())
                if (ElapsedMilliseconds % Math.Max(listener.Interval, TickMilliseconds) < TickMilliseconds) listener.Handler(TickMilliseconds / 1000f);
        var delivered = messages.ToArray();
        messages.Clear();
        foreach (var deliver in delivered) deliver();
        foreach (var client in Clients.ToArray()) { client.Sync(); client.RenderFrame(TickMilliseconds / 1000f); }
    }

    public void Wait(int milliseconds)
    {
        for (int elapsed = 0; elapsed < milliseconds; elapsed += TickMilliseconds) Tick();
    }

    public void Dispose()
    {
        foreach (var client in Clients.ToArray()) Leave(client);
        foreach (var system in Server.ModLoader.Systems) system.Dispose();
    }
}

public sealed class GamePlayer(string name, PlayerInventoryManager inventory) : IClientPlayer, IServerPlayer
{
    /// <summary>
    /// The UID is just the player's name here; in the game a player's UID is an identifier of its
    /// own, apart from the name.
    /// </summary>
    public string PlayerUID => name;
    public string PlayerName => name;
    public EntityPlayer Entity { get; set; }
    public PlayerInventoryManager InventoryManager => inventory;
    public EntitySelection CurrentEntitySelection { get; set; }
}

public sealed class GameWorld(Game game, GameApi api, GamePlayer player) : IClientWorldAccessor
{
    /// <summary>
    /// A server-side world shows nothing here, so sounds and particles played on the server go
    /// nowhere; the game's server sends them on to the clients near them.
    /// </summary>
    void show(string line) => (api as ClientApi)?.Show(line);
    public readonly Dictionary<long, Entity> Entities = [];
    public readonly List<GamePlayer> Players = [];
    public ICoreAPI Api => api;
    public IClientPlayer Player => player;
    public long ElapsedMilliseconds => game.ElapsedMilliseconds;
    public Random Rand { get; } = new();
    public Entity GetEntityById(long id) => Entities.GetValueOrDefault(id);
    public IPlayer PlayerByUid(string uid) => Players.Find(other => other.PlayerUID == uid);
    public Entity[] GetEntitiesAround(Vec3d position, float horizontalRange, float verticalRange, Func<Entity, bool> matches = null) =>
        [.. Entities.Values.Where(entity => Math.Abs(entity.Pos.X - position.X) <= horizontalRange && Math.Abs(entity.Pos.Z - position.Z) <= horizontalRange
            && Math.Abs(entity.Pos.Y - position.Y) <= verticalRange && matches?.Invoke(entity) != false)];
    public void PlaySoundAt(AssetLocation sound, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => show($"sound {sound}");
    public void SpawnParticles(SimpleParticleProperties properties, IPlayer dualCallByPlayer = null) => show($"particles {properties.MinQuantity + properties.AddQuantity:0} at {properties.MinPos}");
    public void AddCameraShake(float strength) => show($"camera shake {strength}");
}

public sealed class Logger(string name) : ILogger
{
    public string Name => name;
}

public sealed class NetworkApi(Func<string, Channel> register)
{
    public Channel RegisterChannel(string name) => register(name);
}

/// <summary>
/// One side of a named channel. A message goes as its registration index and its protobuf-net bytes,
/// and is read back on the other side as the type registered there at that index.
/// </summary>
public sealed class Channel(Game game, string name, ClientApi client) : IClientNetworkChannel, IServerNetworkChannel
{
    public readonly List<Type> Types = [];
    /// <summary>Every message this side received, as read back.</summary>
    public readonly List<object> Received = [];
    readonly Dictionary<Type, Action<GamePlayer, object>> handlers = [];
    public string ChannelName => name;
    public bool Connected => game.Server.Channels.ContainsKey(name) && client.Channels.ContainsKey(name);
    public INetworkChannel RegisterMessageType<T>() { Types.Add(typeof(T)); return this; }
    public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler) { handlers[typeof(T)] = (_, message) => handler((T)message); return this; }
    public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler) { handlers[typeof(T)] = (from, message) => handler(from, (T)message); return this; }

    public void SendPacket<T>(T message)
    {
        var (index, data) = pack(message);
        string uid = client.Player.PlayerUID;
        game.Post(() => { if (game.Server.World.PlayerByUid(uid) is GamePlayer from) game.Server.Channels.GetValueOrDefault(name)?.receive(index, data, from); });
    }

    public void SendPacket<T>(T message, params IServerPlayer[] players)
    {
        var (index, data) = pack(message);
        foreach (var player in players) game.Post(() => game.Clients.Find(other => other.Player.PlayerUID == player.PlayerUID)?.Channels.GetValueOrDefault(name)?.receive(index, data, null));
    }

    (int Index, byte[] Data) pack<T>(T message)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        return (Types.IndexOf(typeof(T)), stream.ToArray());
    }

    void receive(int index, byte[] data, GamePlayer from)
    {
        var message = Serializer.NonGeneric.Deserialize(Types[index], new MemoryStream(data));
        Received.Add(message);
        if (handlers.TryGetValue(Types[index], out var handler)) handler(from, message);
    }
}

/// <summary>What the server and a client share: the API object the mods get, and mod loading as the game does it.</summary>
public abstract class GameApi : ICoreAPI
{
    public readonly Game Game;
    public readonly GameWorld World;
    public readonly Dictionary<string, Channel> Channels = [];
    public readonly Dictionary<string, Type> BehaviorClasses = new()
    {
        ["AnimationAuthoritative"] = typeof(CollectibleBehaviorAnimationAuthoritative),
        ["interpolateposition"] = typeof(EntityBehaviorInterpolatePosition),
    };
    protected GameApi(Game game, GamePlayer player) { Game = game; World = new(game, this, player); }
    public abstract EnumAppSide Side { get; }
    IWorldAccessor ICoreAPI.World => World;
    public ILogger Logger { get; } = new Logger("game");
    public AssetManager Assets => Game.Assets;
    public ModLoader ModLoader { get; } = new();
    public GameEvents Event { get; } = new();
    public ChatCommands ChatCommands { get; } = new();
    public Dictionary<string, object> ObjectCache { get; } = [];
    public NetworkApi Network => new(name => Channels[name] = new(Game, name, this as ClientApi));
    public void RegisterCollectibleBehaviorClass(string name, Type type) => BehaviorClasses[name] = type;
    public void RegisterEntityBehaviorClass(string name, Type type) => BehaviorClasses[name] = type;

    /// <summary>Finds each ModSystem class, keeps those that load on this side, then runs Start and the side's start on each.</summary>
    public void StartMods(IEnumerable<Assembly> assemblies)
    {
        foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsSubclassOf(typeof(ModSystem)) && !type.IsAbstract))
            if (Activator.CreateInstance(type) is ModSystem system && system.ShouldLoad(Side)) ModLoader.Systems.Add(system);
        // Systems start in the order reflection found them, with only Start and the side's start;
        // the game sorts them by ExecuteOrder first and has further start stages.
        foreach (var system in ModLoader.Systems) system.Start(this);
        foreach (var system in ModLoader.Systems)
            if (this is ICoreClientAPI client) system.StartClientSide(client); else system.StartServerSide((ICoreServerAPI)this);
    }

    /// <summary>This side's own entity of a player, with the side's behaviours from the player's entity type.</summary>
    internal EntityPlayer Spawn(GamePlayer player, long id)
    {
        var entity = new EntityPlayer { EntityId = id, Api = this, Player = player, Properties = Game.PlayerProperties };
        entity.AnimManager = new PlayerAnimationManager { entity = entity, Animator = new ClientAnimator(() => 1, Game.PlayerShape.Animations, Game.PlayerShape.Elements, []) };
        var behaviors = Game.PlayerType[Side == EnumAppSide.Client ? "client" : "server"]?["behaviors"] ?? new JArray();
        foreach (var behavior in behaviors) entity.Behaviors.Add((EntityBehavior)Activator.CreateInstance(BehaviorClasses[(string)behavior["code"]], entity));
        foreach (var (behavior, json) in entity.Behaviors.Zip(behaviors)) behavior.Initialize(entity.Properties, new JsonObject(json));
        player.Entity = entity;
        World.Entities[id] = entity;
        World.Players.Add(player);
        return entity;
    }
}

public sealed class ServerApi(Game game) : GameApi(game, null), ICoreServerAPI
{
    public override EnumAppSide Side => EnumAppSide.Server;
    public IServerPlayer[] Players => [.. World.Players];
    public void SendMessage(IServerPlayer player, string message) => Game.Clients.Find(client => client.Player.PlayerUID == player.PlayerUID)?.ShowChatMessage(message);

    internal GamePlayer AddPlayer(string name, PlayerInventoryManager inventory, long id)
    {
        var player = new GamePlayer(name, inventory);
        Spawn(player, id);
        return player;
    }

    internal void RemovePlayer(string uid)
    {
        var player = (GamePlayer)World.PlayerByUid(uid);
        Event.OnPlayerLeave(player);
        World.Players.Remove(player);
        World.Entities.Remove(player.Entity.EntityId);
    }

    /// <summary>A native melee hit: the target loses the attacker's held item's attack power.</summary>
    internal void Hit(string uid, long target)
    {
        if (World.PlayerByUid(uid) is not { } attacker || World.GetEntityById(target) is not { Alive: true } entity) return;
        // The attack power comes straight off Health, with no damage source, armour or hit
        // cooldown as in the game's damage handling.
        entity.Health -= attacker.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.AttackPower ?? .5f;
    }

    internal void Command(string uid, string[] words)
    {
        if (World.PlayerByUid(uid) is not IServerPlayer player) return;
        var result = ChatCommands.Commands.TryGetValue(words[0], out var command) ? command.Handler(new() { Caller = player, Args = words[1..] }).StatusMessage : Lang.Get("Unknown command");
        SendMessage(player, result);
    }
}

/// <summary>A joined player's client: its own mods (loaded apart, as in their own process), world and entities.</summary>
public sealed class ClientApi : GameApi, ICoreClientAPI
{
    public readonly GamePlayer Player;
    /// <summary>Every line this client showed, without the player's name.</summary>
    public readonly List<string> Shown = [];
    public readonly Dictionary<string, Action<LinkTextComponent>> LinkProtocols = [];
    readonly Dictionary<long, EntityShapeRenderer> renderers = [];
    readonly Dictionary<long, (double X, double Y, double Z)> synced = [];
    ItemStack cursor;

    public ClientApi(Game game, GamePlayer player) : base(game, player)
    {
        Player = player; Render = new(Show); Gui = new(this, Show);
        Input.RegisterHotKey("dropitem", "Drop one item", GlKeys.Q);
        // Drop-all shares plain Q with drop-one here; in the game it is Ctrl+Q.
        Input.RegisterHotKey("dropitems", "Drop all items", GlKeys.Q);
    }

    public override EnumAppSide Side => EnumAppSide.Client;
    IClientWorldAccessor ICoreClientAPI.World => World;
    public ClientRender Render { get; }
    public ClientGui Gui { get; }
    public ClientInput Input { get; } = new();
    public ShaderManager Shader { get; } = new();
    public bool IsGamePaused => false;
    public void ShowChatMessage(string message) => Show("chat " + message);
    public void TriggerIngameError(object sender, string errorCode, string text) => Show("error " + text);
    public void RegisterLinkProtocol(string protocol, Action<LinkTextComponent> handler) => LinkProtocols[protocol] = handler;

    public void Show(string line)
    {
        Shown.Add(line);
        Console.WriteLine(Player.PlayerName + ": " + line);
    }

    static int loads;

    /// <summary>
    /// The mod assemblies again, in a load context of this client's own, so that their static state is
    /// this client's, as in a process of its own. Each copy gets a name of its own too, since Harmony
    /// finds a patch method by its assembly's name.
    /// </summary>
    internal IEnumerable<Assembly> LoadMods()
    {
        var names = Game.Mods.Select(mod => mod.GetName().Name).ToHashSet();
        var context = new ModContext();
        string suffix = "." + Player.PlayerName + ++loads;
        return [.. Game.Mods.Select(mod =>
        {
            var definition = Mono.Cecil.AssemblyDefinition.ReadAssembly(mod.Location);
            definition.MainModule.Mvid = Guid.NewGuid();
            // Its Harmony ids get the suffix too, so that one client's UnpatchAll leaves the others' patches.
            foreach (var call in definition.MainModule.GetTypes().SelectMany(type => type.Methods).Where(method => method.HasBody).SelectMany(method => method.Body.Instructions))
                if (call.Operand is Mono.Cecil.MethodReference { Name: ".ctor", DeclaringType.FullName: "HarmonyLib.Harmony" } && call.Previous?.Operand is string id) call.Previous.Operand = id + suffix;
            foreach (var name in definition.MainModule.AssemblyReferences.Append(definition.Name).Where(name => names.Contains(name.Name))) name.Name += suffix;
            using var stream = new MemoryStream();
            definition.Write(stream);
            stream.Position = 0;
            return context.Add(stream);
        })];
    }

    /// <summary>Brings this client's entities up to the server's: new and gone entities, life, and positions queued for interpolation.</summary>
    internal void Sync()
    {
        foreach (var id in World.Entities.Keys.Except(Game.Server.World.Entities.Keys).ToArray()) { World.Players.Remove((GamePlayer)((EntityPlayer)World.Entities[id]).Player); World.Entities.Remove(id); }
        foreach (var source in Game.Server.World.Entities.Values)
        {
            if (!World.Entities.TryGetValue(source.EntityId, out var entity))
            {
                var player = ((EntityPlayer)source).Player;
                entity = Spawn(player.PlayerUID == Player.PlayerUID ? Player : new GamePlayer(player.PlayerName, player.InventoryManager), source.EntityId);
                entity.Pos.SetPos(source.Pos.X, source.Pos.Y, source.Pos.Z);
                (entity.Pos.Yaw, entity.Pos.Pitch) = (source.Pos.Yaw, source.Pos.Pitch);
                renderers[entity.EntityId] = new(entity, this);
                synced[entity.EntityId] = (source.Pos.X, source.Pos.Y, source.Pos.Z);
            }
            entity.Health = source.Health;
            if (entity != Player.Entity) (entity.Pos.Yaw, entity.Pos.Pitch) = (source.Pos.Yaw, source.Pos.Pitch);
            var position = (source.Pos.X, source.Pos.Y, source.Pos.Z);
            if (synced[entity.EntityId] == position) continue;
            synced[entity.EntityId] = position;
            if (entity.GetBehavior<EntityBehaviorInterpolatePosition>() is { } interpolation) interpolation.Enqueue(position.X, position.Y, position.Z);
            else entity.Pos.SetPos(position.X, position.Y, position.Z);
        }
    }

    /// <summary>One frame: animations progress, interpolation moves, held items are rendered, then renderers by stage, open dialogs and the cursor stack.</summary>
    internal void RenderFrame(float dt)
    {
        // The camera matrix here turns by the player's yaw only; the game's camera matrix takes
        // the pitch as well.
        Render.CameraMatrixOrigin = [.. new Matrixf().RotateY(MathF.PI - Player.Entity.Pos.Yaw).Values.Select(value => (double)value)];
        foreach (var entity in World.Entities.Values.ToArray())
        {
            entity.AnimManager.OnClientFrame(dt);
            foreach (var behavior in entity.Behaviors) behavior.OnRenderFrame(dt, EnumRenderStage.Before);
            renderers[entity.EntityId].RenderHeldItems(dt);
        }
        foreach (var (renderer, stage) in Event.Renderers.OrderBy(entry => entry.Stage).ThenBy(entry => entry.Renderer.RenderOrder).ToArray()) renderer.OnRenderFrame(dt, stage);
        foreach (var dialog in Gui.OpenedGuis.ToArray()) dialog.OnRenderGUI(dt);
        // The stack on the mouse cursor is drawn each frame; a new one is shown.
        if (Player.InventoryManager.MouseItemSlot.Itemstack == cursor) return;
        cursor = Player.InventoryManager.MouseItemSlot.Itemstack;
        Show("cursor " + (cursor?.Collectible.Code.ToString() ?? "empty"));
    }

    /// <summary>Left click: the held item's attack; unhandled, it hits the aimed-at entity at once.</summary>
    public void Attack()
    {
        var slot = Player.InventoryManager.ActiveHotbarSlot;
        var handling = EnumHandHandling.NotHandled;
        slot.Itemstack?.Collectible.OnHeldAttackStart(slot, Player.Entity, ref handling);
        if (handling != EnumHandHandling.PreventDefault && Player.CurrentEntitySelection?.Entity is { } target) Attack(target);
    }

    internal void Attack(Entity target)
    {
        string uid = Player.PlayerUID;
        Game.Post(() => Game.Server.Hit(uid, target.EntityId));
    }

    public void Hotkey(string code)
    {
        var hotkey = Input.GetHotKeyByCode(code);
        hotkey?.Handler?.Invoke(hotkey.CurrentMapping);
    }

    /// <summary>A chat line: a command this client knows runs here, any other goes to the server.</summary>
    public void Chat(string line)
    {
        // Client commands here use the same '/' as server commands and are tried first; the game
        // marks client commands with '.' instead.
        var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string uid = Player.PlayerUID;
        // A plain line goes straight to every client here, with the sender's UID in front, not
        // through the server's chat handling as in the game.
        if (!line.StartsWith('/')) Game.Post(() => Game.Clients.ForEach(client => client.ShowChatMessage(uid + ": " + line)));
        else if (ChatCommands.Commands.TryGetValue(words[0], out var command)) ShowChatMessage(command.Handler(new() { Caller = Player, Args = words[1..] }).StatusMessage);
        else Game.Post(() => Game.Server.Command(uid, words));
    }

    public void Link(string href)
    {
        // Only a protocol:// link goes to the protocol's handler.
        if (href.Contains("://") && LinkProtocols.TryGetValue(href.Split("://")[0], out var handler)) handler(new(href));
    }

    /// <summary>Turns to the other player's entity, selects it, and shows its interaction help.</summary>
    public void Aim(string name)
    {
        var target = ((GamePlayer)World.Players.Find(other => other.PlayerName == name)).Entity;
        var yaw = MathF.Atan2((float)(target.Pos.X - Player.Entity.Pos.X), (float)(target.Pos.Z - Player.Entity.Pos.Z));
        Player.Entity.Pos.Yaw = ((EntityPlayer)Game.Server.World.GetEntityById(Player.Entity.EntityId)).Pos.Yaw = yaw;
        Player.CurrentEntitySelection = new() { Entity = target };
        var handled = EnumHandling.PassThrough;
        foreach (var behavior in target.Behaviors)
            foreach (var help in behavior.GetInteractionHelp(World, Player.CurrentEntitySelection, Player, ref handled) ?? [])
                Show($"help [{(GlKeys)Input.GetHotKeyByCode(help.HotKeyCode).CurrentMapping.KeyCode}] {Lang.Get(help.ActionLangCode)}");
    }

    /// <summary>Picks a hotbar slot and shows the held item's info.</summary>
    public void Select(int slot)
    {
        Player.InventoryManager.ActiveHotbarSlotNumber = slot;
        var active = Player.InventoryManager.ActiveHotbarSlot;
        if (active.Itemstack is not { } stack) return;
        Show("item " + stack.Collectible.Code);
        foreach (var line in stack.Collectible.GetHeldItemInfo(active, World).Split('\n', StringSplitOptions.RemoveEmptyEntries)) Show("info " + line.TrimEnd());
    }

    GuiDialog topDialog => Gui.OpenedGuis.LastOrDefault();

    /// <summary>Moves the mouse over a slot of the open dialog that shows it; returns the point, or null where none does.</summary>
    public (int X, int Y)? Hover(string inventory, int slotId)
    {
        foreach (var grid in topDialog?.SingleComposer?.Elements.Values.OfType<GuiElementItemSlotGridBase>() ?? [])
        {
            int index = grid.renderedSlots.IndexOf(slotId);
            if (grid.Inventory is not InventoryBase { } shown || shown.ClassName != inventory || index < 0) continue;
            var bounds = grid.SlotBounds[index];
            Player.InventoryManager.CurrentHoveredSlot = shown[slotId];
            return ((int)(bounds.renderX + bounds.OuterWidth / 2), (int)(bounds.renderY + bounds.OuterHeight / 2));
        }
        return null;
    }

    /// <summary>A mouse-down on the open dialog over a slot it shows, with shift held if asked.</summary>
    public void Click(string inventory, int slotId, bool shift = false)
    {
        if (Hover(inventory, slotId) is not { } point) return;
        Input.KeyboardKeyState[(int)GlKeys.ShiftLeft] = shift;
        topDialog.OnMouseDown(new(point.X, point.Y, EnumMouseButton.Left));
        Input.KeyboardKeyState[(int)GlKeys.ShiftLeft] = false;
    }

    /// <summary>A key-down: the dialogs' handlers first; unhandled, the drop key drops the hovered or held stack.</summary>
    public void KeyDown(GlKeys key)
    {
        var args = new KeyEvent { KeyCode = (int)key };
        Event.OnKeyDown(args);
        if (args.Handled || args.KeyCode != Input.GetHotKeyByCode("dropitem").CurrentMapping.KeyCode) return;
        var slot = Player.InventoryManager.CurrentHoveredSlot ?? Player.InventoryManager.ActiveHotbarSlot;
        if (slot.Itemstack == null) return;
        Show("dropped " + slot.Itemstack.Collectible.Code);
        // The whole stack goes, though the drop-one key is what set it off, and no item appears in
        // the world; the game drops a single item as an entity in the world.
        slot.Itemstack = null;
        slot.MarkDirty();
    }

    public void Scroll(float delta)
    {
        // The wheel moves every scrollbar of the top dialog, wherever the mouse is; the game sends
        // it to the element under the mouse.
        foreach (var scrollbar in topDialog?.SingleComposer?.Elements.Values.OfType<GuiElementScrollbar>() ?? []) scrollbar.Scroll(delta);
    }

    public void Close() => topDialog?.TryClose();
}

sealed class ModContext : AssemblyLoadContext
{
    readonly Dictionary<string, Assembly> loaded = [];
    public Assembly Add(Stream stream) { var assembly = LoadFromStream(stream); return loaded[assembly.GetName().Name] = assembly; }
    protected override Assembly Load(AssemblyName name) => loaded.GetValueOrDefault(name.Name);
}
