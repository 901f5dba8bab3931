// Stand-in of the game's entity types (Vintage Story API): only the members the mod and its server half call.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class EntityPos
{
    public double X, Y, Z;
    public float Yaw, Pitch = MathF.PI;
    public int Dimension;
    public double InternalY => Y;
    public Vec3d XYZ => new(X, Y, Z);
    public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }

    /// <summary>Unit view direction; pitch π looks level, yaw 0 looks along +Z.</summary>
    public static Vec3f GetViewVector(float pitch, float yaw) =>
        new(-MathF.Cos(pitch) * MathF.Sin(yaw), MathF.Sin(pitch), -MathF.Cos(pitch) * MathF.Cos(yaw));
}

public class EntityClientProperties
{
    public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = [];
    public float Size = 1;
    public CompositeShape Shape;
}

public class EntityProperties
{
    public double EyeHeight;
    public Cuboidf SelectionBox;
    public EntityClientProperties Client = new();
}

public class Entity
{
    public long EntityId;
    public ICoreAPI Api;
    public EntityPos Pos = new();
    public EntityProperties Properties;
    public AnimationManager AnimManager;
    public TreeAttribute Attributes = new();
    public List<EntityBehavior> Behaviors = [];
    public float Health = 20;
    /// <summary>
    /// Alive here just follows Health, a plain field of this stub; in the game health is kept by a
    /// health behaviour, and Alive is a state of its own that is set on death.
    /// </summary>
    public bool Alive => Health > 0;
    public bool IsInteractable => true;
    public bool ShouldDespawn => false;
    public Cuboidf SelectionBox => Properties.SelectionBox;
    public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
}

public class EntityBehavior(Entity entity)
{
    public Entity entity = entity;
    public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
    public virtual void OnRenderFrame(float dt, EnumRenderStage stage) { }
    public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled) => null;
    public virtual string PropertyName() => "";
}
