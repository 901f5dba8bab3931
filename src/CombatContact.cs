/*
 * Captures and blends player poses, decides which held items count as supported melee weapons, and
 * turns their hit animations into swing timing and a frame window for contact. TryGetTiming gates
 * on Supports and reads the animation speed and damage frame to build a WeaponTiming, which
 * TryGetContactWindow takes to bound the frames in which contact is checked. CombatWeaponVolume
 * places a local box in the world through a matrix and finds where it meets an axis-aligned box,
 * keeping the contact nearest its own position.
 */
using System;
using System.Linq;

namespace Aegis.Combat;

public readonly record struct CombatWeaponMotion(CombatPoint Position, float Yaw, float Roll,
    float WalkPitch, float Pitch = MathF.PI)
{
/// <summary>
/// Reads the vertical coordinate from InternalY and leaves Roll and WalkPitch at zero.
/// </summary>
public static CombatWeaponMotion Capture(Vintagestory.API.Common.EntityPlayer entity) =>
        new(new(entity.Pos.X, entity.Pos.InternalY, entity.Pos.Z), entity.Pos.Yaw, 0f, 0f, entity.Pos.Pitch);

    /// <summary>
    /// Blends two poses without clamping amount, so values outside 0 to 1 extrapolate. Yaw steps
    /// along the angular distance from a to b rather than the raw difference, so a turn across the
    /// wrap point takes the short way, but the blended yaw is not wrapped back into range; the
    /// other components blend linearly.
    /// </summary>
    public static CombatWeaponMotion Interpolate(CombatWeaponMotion a, CombatWeaponMotion b, float amount) => new(
        a.Position + (b.Position - a.Position) * amount,
        a.Yaw + Vintagestory.API.MathTools.GameMath.AngleRadDistance(a.Yaw, b.Yaw) * amount,
        a.Roll + (b.Roll - a.Roll) * amount,
        a.WalkPitch + (b.WalkPitch - a.WalkPitch) * amount,
        a.Pitch + (b.Pitch - a.Pitch) * amount);
}

/// <summary>
/// Holds the hit animation code, the frame where damage lands, and the derived windup and swing
/// interval in milliseconds.
/// </summary>
public readonly record struct WeaponTiming(string Animation, float Frame,
    int WindupMilliseconds, int IntervalMilliseconds);

public static class CombatTiming
{
    /// <summary>The swing interval used until the server's settings name one.</summary>
    public const int DefaultIntervalMilliseconds = 500;
}

public static class CombatWeapons
{
    /// <summary>
    /// Largest attack range TryGetTiming accepts; any longer reach rejects the weapon.
    /// </summary>
    public const int MaximumReach = 8;
    /// <summary>
    /// Frame rate used to turn the hit frame into milliseconds.
    /// </summary>
    private const float framesPerSecond = 30f;

    /// <summary>
    /// A stack qualifies only if it comes from the base game domain or is one of the three mod
    /// weapons, and its weapon type is sword, shield or club, except that bowie knives skip the
    /// type test. It must also carry the animation-authoritative behavior of exactly that type, not
    /// a subclass, with no OnBeginHitEntity listener set; if the reflected field was not found,
    /// nothing qualifies.
    /// </summary>
    public static bool Supports(Vintagestory.API.Common.ItemSlot? slot)
    {
        var collectible = slot?.Itemstack?.Collectible;
        bool unknown = collectible is null
            || collectible.Code.Domain != "game"
            && !IsWarFork(collectible) && !IsGreatsword(collectible) && !IsBowieKnife(collectible);
        // When unknown is true the type test is skipped, so GetWeaponType never sees a null
        // collectible; a null collectible also fails the bowie knife test and returns false.
        if ((unknown || GetWeaponType(collectible!) is not (
            Vintagestory.API.Common.EnumTool.Sword or Vintagestory.API.Common.EnumTool.Shield
            or Vintagestory.API.Common.EnumTool.Club)) && !IsBowieKnife(collectible)) return false;
        var behavior = collectible!.GetBehavior<Vintagestory.GameContent.CollectibleBehaviorAnimationAuthoritative>();
        return behavior?.GetType() == typeof(Vintagestory.GameContent.CollectibleBehaviorAnimationAuthoritative)
            && hitListeners is not null && hitListeners.GetValue(behavior) is null;
    }

    public static bool IsWarFork(Vintagestory.API.Common.CollectibleObject? collectible) =>
        collectible?.Code.Domain == "aegiscombat" && collectible.Code.FirstCodePart() == "warfork";

    public static bool IsGreatsword(Vintagestory.API.Common.CollectibleObject? collectible) =>
        collectible?.Code.Domain == "aegiscombat" && collectible.Code.FirstCodePart() == "greatsword";

    public static bool IsBowieKnife(Vintagestory.API.Common.CollectibleObject? collectible) =>
        collectible?.Code.Domain == "aegiscombat" && collectible.Code.FirstCodePart() == "bowieknife";

    /// <summary>
    /// Both hands must hold bowie knives, and the left one must also pass Supports.
    /// </summary>
    public static bool IsDualKnife(Vintagestory.API.Common.EntityAgent entity) =>
        IsBowieKnife(entity.RightHandItemSlot?.Itemstack?.Collectible)
        && IsBowieKnife(entity.LeftHandItemSlot?.Itemstack?.Collectible) && Supports(entity.LeftHandItemSlot);

    public static Vintagestory.API.Common.ItemSlot GetAttackSlot(Vintagestory.API.Common.EntityAgent entity,
        Vintagestory.API.Common.EnumHand hand) =>
        hand == Vintagestory.API.Common.EnumHand.Left ? entity.LeftHandItemSlot : entity.RightHandItemSlot;

    /// <summary>
    /// When no tool type is set, a base game item whose code starts with club reports Shield, which
    /// Supports accepts; other untyped items give null.
    /// </summary>
    public static Vintagestory.API.Common.EnumTool? GetWeaponType(Vintagestory.API.Common.CollectibleObject collectible)
    {
        var tool = collectible.Tool;
        return tool ?? (collectible.Code.Domain == "game" && collectible.Code.FirstCodePart() == "club"
            ? Vintagestory.API.Common.EnumTool.Shield : null);
    }

    /// <summary>
    /// Looked up once by reflection; stays null if the private field is absent.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? hitListeners = typeof(Vintagestory.GameContent.CollectibleBehaviorAnimationAuthoritative)
        .GetField("OnBeginHitEntity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Camera variants of the hit animation whose speed also counts.
    /// </summary>
    private static readonly string[] cameraSuffixes = ["-fp", "-ifp"];

    /// <summary>
    /// Bounds come first from the animation's obbStartFrame and obbEndFrame, then the item's
    /// startFrame and endFrame, then four frames either side of the hit frame with the start
    /// clamped at zero: hit frame 10 gives 6 to 14, hit frame 2 gives 0 to 6. Fails without the
    /// item's aegiscombatContact attribute or a known animation.
    /// </summary>
    public static bool TryGetContactWindow(Vintagestory.API.Common.Item item,
        Vintagestory.API.Common.EntityAgent entity, WeaponTiming timing, out float start, out float end)
    {
        start = end = 0f;
        var attributes = item.Attributes?["aegiscombatContact"];
        if (attributes?.Exists != true || !entity.Properties.Client.AnimationsByMetaCode
            .TryGetValue(timing.Animation, out var animation)) return false;
        start = animation.Attributes?["obbStartFrame"].AsFloat(attributes["startFrame"].AsFloat(Math.Max(
            0f, timing.Frame - 4f))) ?? attributes["startFrame"].AsFloat(Math.Max(0f, timing.Frame - 4f));
        end = animation.Attributes?["obbEndFrame"].AsFloat(attributes["endFrame"].AsFloat(timing.Frame + 4f))
            ?? attributes["endFrame"].AsFloat(timing.Frame + 4f);
        // Caps the end at the last frame of the running animation, trying the -fp variant before
        // the plain code; an end of 14 on a 12-frame animation becomes 11.
        var running = entity.AnimManager.Animator?.GetAnimationState(timing.Animation + "-fp")
            ?? entity.AnimManager.Animator?.GetAnimationState(timing.Animation);
        if (running is not null) end = Math.Min(end, running.Animation.QuantityFrames - 1);
        // Rejects non-finite bounds, an empty or reversed window, and ends past frame 150.
        return float.IsFinite(start) && float.IsFinite(end) && start >= 0f && end > start && end <= 150f;
    }

    /// <summary>
    /// Only the left and right hands are accepted, the left only with dual bowie knives, in which
    /// case the left slot replaces the slot passed in; Supports is still checked on the passed
    /// slot.
    /// </summary>
    public static bool TryGetTiming(Vintagestory.API.Common.ItemSlot slot, Vintagestory.API.Common.EntityAgent entity,
        int minimumInterval, out WeaponTiming timing, Vintagestory.API.Common.EnumHand hand =
        Vintagestory.API.Common.EnumHand.Right)
    {
        timing = default;
        if (hand != Vintagestory.API.Common.EnumHand.Left && hand != Vintagestory.API.Common.EnumHand.Right
            || !Supports(slot) || hand == Vintagestory.API.Common.EnumHand.Left && !IsDualKnife(entity)) return false;
        if (hand == Vintagestory.API.Common.EnumHand.Left) slot = entity.LeftHandItemSlot;
        if (slot.Itemstack is not { } stack) return false;
        float reach = stack.Collectible.GetAttackRange(stack);
        // Reach must be finite, positive and at most MaximumReach.
        if (!float.IsFinite(reach) || reach <= 0f || reach > MaximumReach) return false;
        string? animation = stack.Collectible.GetHeldTpHitAnimation(slot, entity);
        if (string.IsNullOrEmpty(animation)) return false;
        var animations = entity.Properties.Client.AnimationsByMetaCode;
        // Refuses animations missing from the entity's meta codes or scaled by walk speed.
        if (!animations.TryGetValue(animation, out var state) || state.MulWithWalkSpeed) return false;
        float speed = state.GetCurrentAnimationSpeed(1f);
        // Takes the fastest of the base animation and its non-walk-scaled camera variants; the
        // result must lie above 0 and at most 5.
        foreach (string suffix in cameraSuffixes)
            if (animations.TryGetValue(animation + suffix, out var cameraState) && !cameraState.MulWithWalkSpeed)
                speed = Math.Max(speed, cameraState.GetCurrentAnimationSpeed(1f));
        if (!float.IsFinite(speed) || speed <= 0f || speed > 5f) return false;
        float frame = Vintagestory.GameContent.CollectibleBehaviorAnimationAuthoritative
            .getHitDamageAtFrame(entity, animation);
        if (!float.IsFinite(frame) || frame is < 0f or > 150f) return false;
        // Windup is the hit frame's time at 30 frames per second divided by speed, rounded up to
        // whole milliseconds: frame 12 at speed 1.2 gives 12 / 36 × 1000 ≈ 333.3, so 334.
        int windup = (int)Math.Ceiling(frame / (framesPerSecond * speed) * 1000f);
        // A greatsword can only raise the interval; a missing attribute reads as 0 and changes
        // nothing.
        if (IsGreatsword(stack.Collectible))
            minimumInterval = Math.Max(minimumInterval,
                stack.Collectible.Attributes["aegiscombatAttackInterval"].AsInt(0));
        // Bowie knives then scale the interval, using the dual multiplier when both hands hold
        // knives; a missing multiplier reads as 1.
        if (IsBowieKnife(stack.Collectible))
        {
            string key = IsDualKnife(entity) ? "aegiscombatDualIntervalMultiplier" : "aegiscombatIntervalMultiplier";
            minimumInterval = (int)Math.Round(minimumInterval * stack.Collectible.Attributes[key].AsFloat(1f));
        }
        // The interval leaves at least 100 ms after the windup: windup 334 with a minimum of 300
        // gives 434.
        timing = new(animation, frame, windup, Math.Max(minimumInterval, windup + 100));
        return true;
    }
}

/// <summary>
/// Oriented weapon box: a local box carried into world space by the matrix plus an offset position.
/// Corners are indexed by bits, bit 1 picking max X, bit 2 max Y and bit 4 max Z, and worldBounds
/// is their axis-aligned hull, used to reject distant boxes early.
/// </summary>
public sealed class CombatWeaponVolume
{
    public CombatPoint[] Corners { get; }
    public Vintagestory.API.Client.Matrixf Matrix => matrix;
    public float Frame { get; }
    public long Time { get; set; }
    public CombatWeaponVolume(Vintagestory.API.Client.Matrixf matrix, CombatBox local, CombatPoint position, float frame = 0f)
    {
        Frame = frame;     this.matrix = matrix; inverse = matrix.Clone().Invert();
        this.local = local; this.position = position;
        // The matrix acts only on local coordinates and position is added afterward in double
        // precision, so large world coordinates never pass through the float transform.
        Corners = Enumerable.Range(0, 8).Select(i => transform(matrix, corner(local, i))
            + position).ToArray();
        worldBounds = new(Corners.Min(p => p.X), Corners.Min(p => p.Y), Corners.Min(p => p.Z),
            Corners.Max(p => p.X), Corners.Max(p => p.Y), Corners.Max(p => p.Z));
    }

    /// <summary>
    /// After the hull test, the 12 edges of each box are clipped against the other: the volume's
    /// world edges against box, and box's edges, shifted by position and carried into local space
    /// by the inverse, against the local box, with hits mapped back to world. The hit closest to
    /// position wins and is clamped into box.
    /// </summary>
    public bool TryContact(CombatBox box, out CombatPoint contact)
    {
        contact = default;
        if (!box.IsValid || box.MinX > worldBounds.MaxX || box.MaxX < worldBounds.MinX
            || box.MinY > worldBounds.MaxY || box.MaxY < worldBounds.MinY
            || box.MinZ > worldBounds.MaxZ || box.MaxZ < worldBounds.MinZ) return false;
        double nearest = double.PositiveInfinity; CombatPoint best = default;
        void accept(CombatPoint point) {
            double at = (point - position).LengthSquared;
            // Distance is measured on the unclamped point; only the stored result is clamped.
            if (at < nearest) { nearest = at; best = box.Clamp(point); }
        }
        Span<CombatPoint> localCorners = stackalloc CombatPoint[8];
        for (int i = 0; i < 8; i++) localCorners[i] = transform(inverse, corner(box, i) - position);
        // Pairs each corner with the neighbour differing in one bit, so each edge is visited once.
        for (int i = 0; i < 8; i++)
            for (int bit = 1; bit <= 4; bit <<= 1)
                if ((i & bit) == 0) {
        if (segment(Corners[i], Corners[i | bit], box, out var point)) accept(point);
                    if (segment(localCorners[i], localCorners[i | bit], local, out point))
                        accept(transform(matrix, point) + position);
                }
        contact = nearest < double.PositiveInfinity ? best : default;
        return nearest < double.PositiveInfinity;
    }

    private static bool segment(CombatPoint a, CombatPoint b, CombatBox box, out CombatPoint contact)
    {
        var delta = b - a; double length = Math.Sqrt(delta.LengthSquared);
        // A zero-length edge counts only if its point already lies inside box, tested by clamping
        // leaving it unchanged.
        if (length <= 1e-12) { contact = a; return box.Clamp(a) == a; }
        return CombatGeometry.TryContact(a, delta, length, 0d, box, out contact);
    }
    private static CombatPoint corner(CombatBox box, int i) => new((i & 1) == 0 ? box.MinX : box.MaxX,
        (i & 2) == 0 ? box.MinY : box.MaxY, (i & 4) == 0 ? box.MinZ : box.MaxZ);
    /// <summary>
    /// Applies the matrix as an affine transform with w = 1 and drops the fourth component.
    /// </summary>
    private static CombatPoint transform(Vintagestory.API.Client.Matrixf matrix, CombatPoint point) {
        Span<float> values = stackalloc float[4];
        Vintagestory.API.MathTools.Mat4f.MulWithVec4(matrix.Values, values, (float)point.X, (float)point.Y, (float)point.Z, 1f);
        return new(values[0], values[1], values[2]);
    }

    private readonly Vintagestory.API.Client.Matrixf matrix, inverse;
    private readonly CombatBox local, worldBounds;
    private readonly CombatPoint position;
}
