// Stand-in of the game's own content code (Vintage Story, Vintagestory.GameContent): the native melee
// behaviour, the entity renderer's held-item pass and position interpolation, as plain working code.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

public class CollectibleBehaviorAnimationAuthoritative(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    public event Action<EntityAgent, Entity> OnBeginHitEntity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        StartAttack(slot, byEntity);
        handHandling = EnumHandHandling.PreventDefault;
        handling = EnumHandling.PreventSubsequent;
    }

    /// <summary>Plays the item's hit animation and hits at its damage frame.</summary>
    public void StartAttack(ItemSlot slot, EntityAgent byEntity)
    {
        string animation = collObj.GetHeldTpHitAnimation(slot, byEntity);
        byEntity.AnimManager.RegisterFrameCallback(new() { Animation = animation, Frame = getHitDamageAtFrame(byEntity, animation), Callback = () => hitEntity(byEntity) });
        byEntity.AnimManager.StartAnimation(animation);
    }

    public static float getHitDamageAtFrame(EntityAgent byEntity, string animation) =>
        byEntity.Properties.Client.AnimationsByMetaCode.TryGetValue(animation, out var meta) ? meta.DamageAtFrame : -1;

    /// <summary>Native contact: the entity the player aims at is attacked on the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void hitEntity(EntityAgent byEntity)
    {
        if (byEntity is not EntityPlayer { Player: IClientPlayer player } || player.CurrentEntitySelection?.Entity is not { } target) return;
        OnBeginHitEntity?.Invoke(byEntity, target);
        ((Host.ClientApi)byEntity.Api).Attack(target);
    }
}

/// <summary>Draws an entity's held items; only the held-item pass is kept, computing where each item sits.</summary>
public class EntityShapeRenderer(Entity entity, ICoreClientAPI capi)
{
    public ICoreClientAPI capi = capi;
    public Entity entity = entity;
    public float[] pMatrixHandFov, pMatrixNormalFov;
    protected Matrixf ItemModelMat = new();

    public void RenderHeldItems(float dt)
    {
        if (entity is not EntityAgent agent) return;
        foreach (var (slot, point, left) in new[] { (agent.RightHandItemSlot, "RightHand", false), (agent.LeftHandItemSlot, "LeftHand", true) })
            if (slot?.Itemstack?.Item is { } item && entity.AnimManager.Animator.GetAttachmentPointPose(point) is { } pose)
                RenderItem(dt, false, slot.Itemstack, pose, (left ? item.TpOffHandTransform : null) ?? item.TpHandTransform ?? new());
    }

    /// <summary>Sets the camera-relative matrix of the item held at the attachment point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderItem(float dt, bool isShadowPass, ItemStack stack, AttachmentPointAndPose pose, ModelTransform transform)
    {
        var camera = capi.World.Player.Entity.CameraPos;
        var point = pose.AttachPoint;
        ItemModelMat.Identity().Translate(entity.Pos.X - camera.X, entity.Pos.InternalY - camera.Y, entity.Pos.Z - camera.Z)
            .RotateY(entity.Pos.Yaw + MathF.PI / 2).Scale(entity.Properties.Client.Size, entity.Properties.Client.Size, entity.Properties.Client.Size)
            .Translate(-.5f, 0, -.5f).Mul(pose.AnimModelMatrix)
            .Translate(point.PosX / 16 + transform.Translation.X, point.PosY / 16 + transform.Translation.Y, point.PosZ / 16 + transform.Translation.Z)
            .Rotate((float)point.RotationX * GameMath.DEG2RAD, (float)point.RotationY * GameMath.DEG2RAD, (float)point.RotationZ * GameMath.DEG2RAD)
            .Scale(transform.ScaleXYZ.X, transform.ScaleXYZ.Y, transform.ScaleXYZ.Z);
    }
}

/// <summary>
/// Moves a client's copy of an entity through the positions the server sent, one interval per
/// position at target speed 1.
/// </summary>
public class EntityBehaviorInterpolatePosition(Entity entity) : EntityBehavior(entity)
{
    public const float IntervalSeconds = .2f;
    readonly Queue<(double X, double Y, double Z)> queue = new();
    int queueCount;
    float targetSpeed = 1, progress;
    (double X, double Y, double Z) from;

    public void Enqueue(double x, double y, double z)
    {
        if (queueCount == 0) from = (entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
        queue.Enqueue((x, y, z)); queueCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        if (queueCount == 0) { targetSpeed = 1; return; }
        progress += dt * targetSpeed / IntervalSeconds;
        while (progress >= 1 && queueCount > 0) { from = queue.Dequeue(); queueCount--; progress--; }
        if (queueCount == 0) { progress = 0; entity.Pos.SetPos(from.X, from.Y, from.Z); return; }
        var to = queue.Peek();
        entity.Pos.SetPos(from.X + (to.X - from.X) * progress, from.Y + (to.Y - from.Y) * progress, from.Z + (to.Z - from.Z) * progress);
    }

    public override string PropertyName() => "interpolateposition";
}
