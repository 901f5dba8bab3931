// Stand-in of the game's common API (Vintage Story): only the members the mod and its server half call,
// each doing the plain real thing. The host that runs it is in Host.cs.
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
public enum EnumHand { Left, Right }
public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction }
public enum EnumTool { Knife, Axe, Sword, Spear, Shield, Club }
public enum EnumMouseButton { Left, Middle, Right, None }
public enum EnumParticleModel { Quad, Cube }
public enum EnumItemStorageFlags { General = 1 }

public class AssetLocation
{
    public string Domain, Path;
    public AssetLocation(string code) : this(code.Contains(':') ? code.Split(':')[0] : "game", code.Contains(':') ? code.Split(':')[1] : code) { }
    public AssetLocation(string domain, string path) { Domain = domain; Path = path; }
    public string FirstCodePart() => Path.Split('-')[0];
    public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix) =>
        new(Domain, (Path.StartsWith(prefix) ? "" : prefix) + Path + (Path.EndsWith(appendix) ? "" : appendix));
    public override string ToString() => Domain + ":" + Path;
}

public interface ILogger
{
    string Name { get; }
    /// <summary>
    /// Messages go straight to standard error, prefixed with the logger's name, where the game's
    /// logger writes them to its log files and console.
    /// </summary>
    void Error(string format, params object[] args) => Console.Error.WriteLine(Name + " error: " + string.Format(format, args));
    void Notification(string format, params object[] args) => Console.Error.WriteLine(Name + ": " + string.Format(format, args));
}

public abstract class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide side) => true;
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void StartServerSide(Server.ICoreServerAPI api) { }
    public virtual void Dispose() { }
}

public class ModLoader
{
    public readonly List<ModSystem> Systems = [];
    public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();
}

/// <summary>The asset files of every mod folder and of the game, by domain-qualified path.</summary>
public class AssetManager
{
    public readonly Dictionary<string, string> Files = [];
    public Asset Get(AssetLocation location) => Files.TryGetValue(location.ToString(), out var text) ? new Asset(text) : null;
}

public class Asset(string text)
{
    public T ToObject<T>() => JToken.Parse(text).ToObject<T>();
}

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    ILogger Logger { get; }
    AssetManager Assets { get; }
    ModLoader ModLoader { get; }
    GameEvents Event { get; }
    ChatCommands ChatCommands { get; }
    Dictionary<string, object> ObjectCache { get; }
    void RegisterCollectibleBehaviorClass(string name, Type type);
    void RegisterEntityBehaviorClass(string name, Type type);
}

public interface IWorldAccessor
{
    ICoreAPI Api { get; }
    long ElapsedMilliseconds { get; }
    Random Rand { get; }
    Entity GetEntityById(long id);
    Entity[] GetEntitiesAround(Vec3d position, float horizontalRange, float verticalRange, Func<Entity, bool> matches = null);
    IPlayer PlayerByUid(string uid);
    void PlaySoundAt(AssetLocation sound, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    void SpawnParticles(SimpleParticleProperties properties, IPlayer dualCallByPlayer = null);
    void AddCameraShake(float strength);
}

public interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer Entity { get; }
    PlayerInventoryManager InventoryManager { get; }
}

public class GameEvents
{
    public readonly List<(long Id, Action<float> Handler, int Interval)> Listeners = [];
    public readonly List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers = [];
    public event Action LeaveWorld;
    public event Action<KeyEvent> KeyDown;
    public event Action<IPlayer> PlayerLeave;
    long lastId;
    /// <summary>
    /// The listener is only stored with its interval. No code in this stub calls a handler on a
    /// timer, as the game's tick loop does.
    /// </summary>
    public long RegisterGameTickListener(Action<float> handler, int interval) { Listeners.Add((++lastId, handler, interval)); return lastId; }
    public void UnregisterGameTickListener(long id) => Listeners.RemoveAll(listener => listener.Id == id);
    /// <summary>
    /// The name argument is ignored here; in the game it only labels the renderer for profiling.
    /// </summary>
    public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string name = null) => Renderers.Add((renderer, stage));
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage stage) => Renderers.Remove((renderer, stage));
    public void OnLeaveWorld() => LeaveWorld?.Invoke();
    public void OnKeyDown(KeyEvent args) => KeyDown?.Invoke(args);
    public void OnPlayerLeave(IPlayer player) => PlayerLeave?.Invoke(player);
}

public class TextCommandResult
{
    public string StatusMessage = "";
    public static TextCommandResult Success(string message = "") => new() { StatusMessage = message };
}

public class TextCommandCallingArgs
{
    public IPlayer Caller;
    public string[] Args = [];
}

public class ChatCommand
{
    public string Description, Privilege;
    public Func<TextCommandCallingArgs, TextCommandResult> Handler;
    public ChatCommand WithDescription(string description) { Description = description; return this; }
    public ChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
    public ChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { Handler = handler; return this; }
}

public class ChatCommands
{
    public readonly Dictionary<string, ChatCommand> Commands = [];
    public ChatCommand Create(string name) => Commands[name] = new();
}

public interface INetworkChannel
{
    string ChannelName { get; }
    INetworkChannel RegisterMessageType<T>();
}

public class EntitySelection
{
    public Entity Entity;
}

public class SimpleParticleProperties
{
    public float MinQuantity, AddQuantity, MinSize, MaxSize, LifeLength;
    public int Color, VertexFlags;
    public Vec3d MinPos = new(), AddPos = new();
    public EnumParticleModel ParticleModel;
    public bool WithTerrainCollision = true;
    public EvolvingNatFloat OpacityEvolve, SizeEvolve;
}

public class ModelTransform
{
    public FastVec3f Origin = new(.5f, .5f, .5f), Translation, Rotation, ScaleXYZ = new(1, 1, 1);
}

public class CompositeShape
{
    public AssetLocation Base;
    public float rotateX, rotateY, rotateZ;
}

public class AttachmentPoint
{
    public string Code;
    public double PosX, PosY, PosZ, RotationX, RotationY, RotationZ;
}

public class AttachmentPointAndPose
{
    public AttachmentPoint AttachPoint;
    /// <summary>Model-space transform of the element the point sits on, in blocks.</summary>
    public float[] AnimModelMatrix = new Matrixf().Values;
}

public class ShapeElement
{
    public string Name;
    public double[] From, To, RotationOrigin;
    public double RotationX, RotationY, RotationZ;
    public ShapeElement[] Children;
    public AttachmentPoint[] AttachmentPoints;

    /// <summary>
    /// Maps the element's own space (blocks from its From corner) into its parent's, turned about
    /// its rotation origin by its rotation plus the extra degrees an animation adds.
    /// </summary>
    public float[] GetLocalTransformMatrix(int animVersion, double addX = 0, double addY = 0, double addZ = 0)
    {
        float[] origin = [.. (RotationOrigin ?? [0, 0, 0]).Select(value => (float)value / 16)];
        return new Matrixf().Translate(origin[0], origin[1], origin[2])
            .Rotate((float)(RotationX + addX) * GameMath.DEG2RAD, (float)(RotationY + addY) * GameMath.DEG2RAD, (float)(RotationZ + addZ) * GameMath.DEG2RAD)
            .Translate((float)From[0] / 16 - origin[0], (float)From[1] / 16 - origin[1], (float)From[2] / 16 - origin[2]).Values;
    }
}

public class Shape
{
    public ShapeElement[] Elements = [];
    public Animation[] Animations = [];
    /// <summary>
    /// The body is empty, so nothing is resolved, whereas the game's version links elements to
    /// their parents and animation keyframes to the elements they move.
    /// </summary>
    public void ResolveReferences(ILogger logger, string requestedFrom) { }

    public ShapeElement GetElementByName(string name, StringComparison comparison = StringComparison.InvariantCulture)
    {
        ShapeElement find(ShapeElement[] elements) => elements?.Select(element => string.Equals(element.Name, name, comparison) ? element : find(element.Children)).FirstOrDefault(found => found != null);
        return find(Elements);
    }
}

public class AnimationKeyFrameElement
{
    public double RotationX, RotationY, RotationZ;
}

public class AnimationKeyFrame
{
    public int Frame;
    public Dictionary<string, AnimationKeyFrameElement> Elements = [];
}

public class Animation
{
    public string Code;
    public int QuantityFrames;
    public AnimationKeyFrame[] KeyFrames = [];
}

public class AnimationJoint;

public class AnimationMetaData
{
    public string Code, Animation;
    public float AnimationSpeed = 1;
    public bool MulWithWalkSpeed;
    public float DamageAtFrame = -1;
    public JsonObject Attributes;
    public float GetCurrentAnimationSpeed(float walkspeed) => AnimationSpeed * (MulWithWalkSpeed ? walkspeed : 1);
}

public class AnimFrameCallback
{
    public string Animation;
    public float Frame;
    public Action Callback;
}

public class RunningAnimation
{
    public Animation Animation;
    public AnimationMetaData Meta;
    public float CurrentFrame, EasingFactor;
    public bool Running;
    public int Iterations;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Progress(float dt, float walkSpeed)
    {
        if (!Running) return;
        CurrentFrame += dt * 30 * Meta.GetCurrentAnimationSpeed(walkSpeed);
        // Attack animations play once: reaching the last frame ends the run.
        if (CurrentFrame < Animation.QuantityFrames - 1) return;
        // Every animation stops at its last frame in this stub, whatever its settings. In the
        // game, an animation by default starts over from frame 0.
        CurrentFrame = Animation.QuantityFrames - 1; Iterations++; Running = false;
    }

    public void Start(AnimationMetaData meta) { Meta = meta; CurrentFrame = 0; Iterations = 0; Running = true; }
    public void Stop() => Running = false;

    /// <summary>The element's rotation at the current frame, linear between the keyframes that move it.</summary>
    public (double X, double Y, double Z) Rotation(string element)
    {
        var frames = Animation.KeyFrames.Where(frame => frame.Elements.ContainsKey(element)).ToArray();
        if (!Running || frames.Length == 0) return default;
        var before = frames.LastOrDefault(frame => frame.Frame <= CurrentFrame) ?? frames[0];
        var after = frames.FirstOrDefault(frame => frame.Frame > CurrentFrame) ?? before;
        float amount = after == before ? 0 : (CurrentFrame - before.Frame) / (after.Frame - before.Frame);
        AnimationKeyFrameElement a = before.Elements[element], b = after.Elements[element];
        return (a.RotationX + (b.RotationX - a.RotationX) * amount, a.RotationY + (b.RotationY - a.RotationY) * amount, a.RotationZ + (b.RotationZ - a.RotationZ) * amount);
    }
}

public class ClientAnimator
{
    public RunningAnimation[] Animations;
    public ShapeElement[] RootElements;
    public Dictionary<int, AnimationJoint> jointsById;
    public bool CalculateMatrices = true;
    readonly Func<double> walkSpeed;
    readonly Dictionary<string, AttachmentPointAndPose> points = [];

    public ClientAnimator(Func<double> walkSpeedSupplier, Animation[] animations, ShapeElement[] rootElements, Dictionary<int, AnimationJoint> jointsById)
    {
        walkSpeed = walkSpeedSupplier; RootElements = rootElements; this.jointsById = jointsById;
        Animations = [.. animations.Select(animation => new RunningAnimation { Animation = animation })];
        calculateMatrices(0);
    }

    public RunningAnimation GetAnimationState(string code) => Array.Find(Animations, state => state.Animation.Code == code);
    public AttachmentPointAndPose GetAttachmentPointPose(string code) => points.GetValueOrDefault(code);

    /// <summary>Starts the active animations that are not running, moves every running one on by dt, then poses the shape.</summary>
    public void OnFrame(Dictionary<string, AnimationMetaData> active, float dt)
    {
        foreach (var meta in active.Values) if (GetAnimationState(meta.Animation) is { Running: false } state) state.Start(meta);
        foreach (var state in Animations) state.Progress(dt, (float)walkSpeed());
        calculateMatrices(dt);
    }

    void calculateMatrices(float dt)
    {
        if (!CalculateMatrices) return;
        void pose(ShapeElement[] elements, Matrixf parent)
        {
            foreach (var element in elements ?? [])
            {
                double x = 0, y = 0, z = 0;
                // The rotations of all running animations are simply summed. The game blends them
                // by element weight and easing, and also applies keyframe translation and scale,
                // which this pose ignores.
                foreach (var state in Animations) { var turn = state.Rotation(element.Name); x += turn.X; y += turn.Y; z += turn.Z; }
                var local = parent.Clone().Mul(element.GetLocalTransformMatrix(0, x, y, z));
                foreach (var point in element.AttachmentPoints ?? [])
                {
                    if (!points.TryGetValue(point.Code, out var attached)) points[point.Code] = attached = new() { AttachPoint = point };
                    attached.AnimModelMatrix = local.Values;
                }
                pose(element.Children, local);
            }
        }
        pose(RootElements, new Matrixf());
    }
}

public class ServerAnimator(Func<double> walkSpeedSupplier, Animation[] animations, ShapeElement[] rootElements, Dictionary<int, AnimationJoint> jointsById)
    : ClientAnimator(walkSpeedSupplier, animations, rootElements, jointsById);

public class AnimationManager
{
    public Entity entity;
    public ClientAnimator Animator;
    public List<AnimFrameCallback> Triggers = [];
    public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode = [];
    public bool IsAnimationActive(string code) => ActiveAnimationsByAnimCode.ContainsKey(code);
    public RunningAnimation GetAnimationState(string code) => Animator?.GetAnimationState(code);
    public void RegisterFrameCallback(AnimFrameCallback trigger) => Triggers.Add(trigger);
    public bool StartAnimation(string code) => entity.Properties.Client.AnimationsByMetaCode.TryGetValue(code, out var meta) && StartAnimation(meta);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAnimation(AnimationMetaData animdata) { ActiveAnimationsByAnimCode[animdata.Code] = animdata; return true; }

    public void StopAnimation(string code) { ActiveAnimationsByAnimCode.Remove(code); GetAnimationState(code)?.Stop(); }

    public void OnClientFrame(float dt)
    {
        Animator.OnFrame(ActiveAnimationsByAnimCode, dt);
        // A callback fires once its active animation reaches its frame; callbacks may change the list.
        foreach (var trigger in Triggers.ToArray())
            if (IsAnimationActive(trigger.Animation) && GetAnimationState(trigger.Animation)?.CurrentFrame >= trigger.Frame && Triggers.Remove(trigger)) trigger.Callback();
        foreach (var code in ActiveAnimationsByAnimCode.Keys.ToArray()) if (GetAnimationState(code)?.Running != true) ActiveAnimationsByAnimCode.Remove(code);
    }
}

public class PlayerAnimationManager : AnimationManager;

public class EntityAgent : Entity
{
    public object MountedOn;
    public virtual ItemSlot RightHandItemSlot => null;
    public virtual ItemSlot LeftHandItemSlot => null;
}

public class EntityPlayer : EntityAgent
{
    public IPlayer Player;
    public override ItemSlot RightHandItemSlot => Player.InventoryManager.ActiveHotbarSlot;
    public override ItemSlot LeftHandItemSlot { [MethodImpl(MethodImplOptions.NoInlining)] get => Player.InventoryManager.OffhandHotbarSlot; }
    public Vec3d CameraPos => Pos.XYZ.AddCopy(0, Properties.EyeHeight, 0);
}

public interface IInventory
{
    int Count { get; }
    ItemSlot this[int slotId] { get; }
    event Action<int> SlotModified;
}

public class InventoryBase(string className) : IInventory
{
    public readonly string ClassName = className;
    readonly List<ItemSlot> slots = [];
    public int Count => slots.Count;
    public ItemSlot this[int slotId] => slots[slotId];
    public event Action<int> SlotModified;
    public InventoryBase Resize(int count)
    {
        while (slots.Count < count) slots.Add(new ItemSlot(this));
        slots.RemoveRange(count, slots.Count - count);
        return this;
    }

    public void MarkSlotDirty(int slotId)
    {
        // The first four backpack slots hold bags; each bag adds its slots after them.
        if (ClassName == "backpack" && slotId < 4) Resize(4 + slots.Take(4).Sum(slot => slot.Itemstack?.Collectible.Attributes?["backpackslots"].AsInt() ?? 0));
        SlotModified?.Invoke(slotId);
    }

    public int GetSlotId(ItemSlot slot) => slots.IndexOf(slot);
}

public class ItemSlot(InventoryBase inventory)
{
    public ItemStack Itemstack;
    public int MaxSlotStackSize = 64;
    public EnumItemStorageFlags StorageType = EnumItemStorageFlags.General;
    public InventoryBase Inventory => inventory;
    public bool Empty => Itemstack == null;
    public virtual bool DrawUnavailable { [MethodImpl(MethodImplOptions.NoInlining)] get => false; }
    public void MarkDirty() => inventory?.MarkSlotDirty(inventory.GetSlotId(this));
}

public class DummySlot() : ItemSlot(null);

public class PlayerInventoryManager
{
    /// <summary>Hotbar slots 0 to 9 are the hotbar, 11 the off hand.</summary>
    public readonly InventoryBase[] Inventories = [new InventoryBase("hotbar").Resize(12), new InventoryBase("backpack").Resize(4), new InventoryBase("character").Resize(15), new InventoryBase("mouse").Resize(1)];
    public int ActiveHotbarSlotNumber;
    public ItemSlot CurrentHoveredSlot;
    public InventoryBase GetOwnInventory(string className) => Array.Find(Inventories, inventory => inventory.ClassName == className);
    public ItemSlot ActiveHotbarSlot => GetOwnInventory("hotbar")[ActiveHotbarSlotNumber];
    public ItemSlot OffhandHotbarSlot => GetOwnInventory("hotbar")[11];
    public ItemSlot MouseItemSlot => GetOwnInventory("mouse")[0];
}

public class ItemStack(CollectibleObject collectible, int stackSize = 1)
{
    public CollectibleObject Collectible = collectible;
    public int StackSize = stackSize;
    public Item Item => Collectible as Item;
}

public class CollectibleObject
{
    public AssetLocation Code;
    public EnumTool? Tool;
    public JsonObject Attributes;
    public float AttackRange = 1.5f, AttackPower = .5f;
    public string HeldTpHitAnimation, HeldLeftTpHitAnimation;
    public CollectibleBehavior[] CollectibleBehaviors = [];
    public T GetBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();
    public float GetAttackRange(ItemStack stack) => AttackRange;
    public string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity) =>
        slot == (byEntity as EntityAgent)?.LeftHandItemSlot ? HeldLeftTpHitAnimation ?? HeldTpHitAnimation : HeldTpHitAnimation;

    public void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handHandling)
    {
        foreach (var behavior in CollectibleBehaviors)
        {
            var handling = EnumHandling.PassThrough;
            behavior.OnHeldAttackStart(slot, byEntity, ref handHandling, ref handling);
            if (handling == EnumHandling.PreventSubsequent) return;
        }
    }

    public string GetHeldItemInfo(ItemSlot slot, IWorldAccessor world)
    {
        var text = new StringBuilder();
        // Only the behaviors write here, and withDebugInfo is always false. The game's version
        // also adds the collectible's own lines, such as durability.
        foreach (var behavior in CollectibleBehaviors) behavior.GetHeldItemInfo(slot, text, world, false);
        return text.ToString();
    }
}

public class Item : CollectibleObject
{
    public CompositeShape Shape;
    public ModelTransform TpHandTransform, TpOffHandTransform;
}

public class CollectibleBehavior(CollectibleObject collObj)
{
    public CollectibleObject collObj = collObj;
    public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
}
