/*
 * Rebuilds, away from rendering, where a held item's contact box sits over a span of an attack
 * animation and returns the list of oriented volumes it sweeps. Each client animator gets one
 * shadow ServerAnimator that shares its joints. Only the attack animation runs on it, stepped to
 * chosen frames. Each sample combines the hand attachment pose, the item's third-person hand
 * transform and a CombatWeaponMotion through HeldMatrix. An aim offset is cached per item,
 * animation, hand and size, so the strike point at the timing frame lines up with eye height and
 * the facing line. Samples are spaced by frame and motion, then bisected where corners jump too
 * far, within sample and depth limits.
 */
namespace Aegis.Combat;

using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

#nullable disable
public sealed class CombatWeaponPose
{
  /// <summary>
  /// Weakly keyed, so a shadow animator is released together with its source animator.
  /// </summary>
  private readonly ConditionalWeakTable<ClientAnimator, ClientAnimator> references = new();
  private readonly CombatContactShape shapes = new();
  /// <summary>
  /// The left entry falls back to the main-hand transform when the item has no off-hand transform.
  /// </summary>
  private readonly Dictionary<Item, (ModelTransform Right, ModelTransform Left)> handTransforms = [];
  private readonly Dictionary<(Item Item, string Animation, EnumHand Hand, float Size), (float Height, float Reach)> aimOffsets = [];
  /// <summary>
  /// Delegate to ClientAnimator's private calculateMatrices, used to pose joints at an arbitrary
  /// frame.
  /// </summary>
  private static readonly Action<ClientAnimator, float> calculateMatrices = AccessTools.MethodDelegate<Action<ClientAnimator, float>>(
    AccessTools.Method(typeof(ClientAnimator), "calculateMatrices", [typeof(float)]));
  private const int maximumSamples = 4096;
  /// <summary>
  /// At most 0.125 animation frames between base samples; a 2 frame span needs at least 16 steps.
  /// </summary>
  private const double maximumFrameStep = 0.125;
  public void Remember(Item item)
  {
    // Only items with an aegiscombatContact attribute and a third-person hand transform are
    // stored; the first entry for an item is kept.
    if (item.Attributes?["aegiscombatContact"].Exists != true || item.TpHandTransform is null) return;
    handTransforms.TryAdd(item, (item.TpHandTransform, item.TpOffHandTransform ?? item.TpHandTransform));
  }

  /// <summary>
  /// fromFrame defaults to frame, giving a single pose; the span must satisfy 0 ≤ start ≤ frame and
  /// be no longer than 40 frames.
  /// </summary>
  public bool TryReference(EntityPlayer entity, ItemSlot slot, EnumHand hand, WeaponTiming timing, CombatWeaponMotion motion, float frame, out List<CombatWeaponVolume> volumes, float? fromFrame = null, double radius = 0, CombatWeaponMotion? previousMotion = null)
  {
    volumes = [];
    Item item = slot.Itemstack?.Item;
    if (item?.Attributes?["aegiscombatContact"].Exists is not true || entity.AnimManager.Animator is not ClientAnimator source ||
      !entity.Properties.Client.AnimationsByMetaCode.TryGetValue(timing.Animation, out AnimationMetaData meta)) return false;
    Remember(item);
    if (!handTransforms.TryGetValue(item, out (ModelTransform Right, ModelTransform Left) transforms) || !shapes.TryGet(entity.Api, item, out Cuboidf ownBox)) return false;
    // Built once per source animator from the same animations, root elements and joints, with
    // matrix calculation enabled.
    ClientAnimator animator = references.GetValue(source, static source => new ServerAnimator(() => 1, [.. source.Animations.Select(state => state.Animation)], source.RootElements,
      source.jointsById) { CalculateMatrices = true });
    RunningAnimation attack = animator.GetAnimationState(timing.Animation);
    // Other running animations are stopped so only the attack contributes to the pose.
    foreach (RunningAnimation state in animator.Animations) if (!ReferenceEquals(state, attack) && state.Running) state.Stop();
    animator.OnFrame(new Dictionary<string, AnimationMetaData> { [timing.Animation] = meta }, 0);
    AttachmentPointAndPose hold = animator.GetAttachmentPointPose(hand == EnumHand.Right ? "RightHand" : "LeftHand");
    CombatBox box = new(ownBox.X1, ownBox.Y1, ownBox.Z1, ownBox.X2, ownBox.Y2, ownBox.Z2);
    ModelTransform transform = hand == EnumHand.Right ? transforms.Right : transforms.Left;
    float start = fromFrame ?? frame;
    if (attack is null || hold is null || !box.IsValid || !float.IsFinite(start) || !float.IsFinite(frame) || start < 0 || start > frame || frame - start > 40) return false;
    // Full easing weight, so the attack is not blended in partially.
    attack.EasingFactor = 1;
    CombatWeaponMotion first = previousMotion ?? motion;
    if (!float.IsFinite(first.Pitch) || !float.IsFinite(motion.Pitch)) return false;
    var key = (item, timing.Animation, hand, entity.Properties.Client.Size);
    if (!aimOffsets.TryGetValue(key, out (float Height, float Reach) offset))
    {
      // Fixed facing with yaw π and pitch 0; right is that facing turned 90 degrees in the
      // horizontal plane.
      Vec3f forward = EntityPos.GetViewVector(MathF.PI, 0);
      CombatPoint right = new(-forward.Z, 0, forward.X);
      CombatPoint nearPoint = StrikePoint(Sample(timing.Frame, new CombatWeaponMotion(default, 0, 0, 0, MathF.PI), (0, 0)), new CombatPoint(forward.X, forward.Y, forward.Z));
      CombatPoint forwardShift = StrikePoint(Sample(timing.Frame, new CombatWeaponMotion(default, 0, 0, 0, MathF.PI), (0, 1)), new CombatPoint(forward.X, forward.Y, forward.Z)) - nearPoint;
      double forwardNormal = forwardShift.X * right.X + forwardShift.Z * right.Z;
      // Height lifts the timing-frame strike point to eye height. Reach is the forward shift that
      // brings the point's sideways offset to zero, using the shift measured for one unit of
      // reach.
      aimOffsets[key] = offset = ((float)(entity.Properties.EyeHeight - nearPoint.Y), (float)(-(nearPoint.X * right.X + nearPoint.Z * right.Z) / forwardNormal));
    }
    // Angle changes are weighted by 8. A 0.1 rad yaw turn gives 0.8; with radius 0.2 that needs
    // ceil(0.8 / 0.1) = 8 steps.
    double motionDistance = Math.Sqrt((motion.Position - first.Position).LengthSquared) +
      (Math.Abs(GameMath.AngleRadDistance(first.Yaw, motion.Yaw)) + Math.Abs(motion.Pitch - first.Pitch)) * 8;
    int steps = Math.Max(1, Math.Max((int)Math.Ceiling((frame - start) / maximumFrameStep), (int)Math.Ceiling(motionDistance / Math.Max(.01, radius * .5))));
    if (steps > maximumSamples) return false;
    List<CombatWeaponVolume> samples = volumes;

    CombatWeaponVolume previousVolume = Sample(start, first, offset);
    samples.Add(previousVolume);
    // With no frame or motion change, the single sample is the whole result.
    if (start == frame && first == motion) return true;
    double distanceLimit = Math.Max(.005, radius * .5);
    for (int i = 1; i <= steps; i++)
    {
      float ratio = (float)i / steps;
      CombatWeaponVolume current = Sample(start + (frame - start) * ratio, CombatWeaponMotion.Interpolate(first, motion, ratio), offset);
      // One failed refinement makes the whole call return false.
      if (!Add(previousVolume, current, (float)(i - 1) / steps, ratio, 0)) return false;
      previousVolume = current;
    }
    return true;
    // Bisects the interval while any of the 8 corners moves more than half the radius between
    // neighbouring samples. Only b is appended because a is already in the list.
    bool Add(CombatWeaponVolume a, CombatWeaponVolume b, float from, float through, int depth)
    {
      if (samples.Count >= maximumSamples) return false;
      bool separated = false;
      for (int i = 0; i < 8; i++) separated |= (a.Corners[i] - b.Corners[i]).LengthSquared > distanceLimit * distanceLimit;
      if (separated)
      {
        if (depth >= 12) return false;
        float mid = (from + through) * .5f;
        CombatWeaponVolume interpolated = Sample(start + (frame - start) * mid, CombatWeaponMotion.Interpolate(first, motion, mid), offset);
        return Add(a, interpolated, from, mid, depth + 1) && Add(interpolated, b, mid, through, depth + 1);
      }
      samples.Add(b); return true;
    }
    CombatWeaponVolume Sample(float at, CombatWeaponMotion pose, (float Height, float Reach) aim)
    {
      attack.CurrentFrame = at;
      calculateMatrices(animator, 0);
      Matrixf matrix = HeldMatrix(entity, hold, transform, pose, aim);
      float size = entity.Properties.Client.Size;
      FastVec3f scale = transform.ScaleXYZ;
      // Dividing by size and the smallest scale keeps the padding near radius in world units.
      // Radius 0.1 at size 1 and minimum scale 0.5 pads 0.2 model units.
      double padding = radius / Math.Max(.01, size * Math.Min(scale.X, Math.Min(scale.Y, scale.Z)));
      CombatBox swept = new(box.MinX - padding, box.MinY - padding, box.MinZ - padding,
        box.MaxX + padding, box.MaxY + padding, box.MaxZ + padding);
      return new CombatWeaponVolume(matrix, swept, pose.Position, at);
    }
  }

  /// <summary>
  /// Averages the 4 corners lying farthest along the direction.
  /// </summary>
  public static CombatPoint StrikePoint(CombatWeaponVolume volume, CombatPoint direction)
  {
    CombatPoint[] best = [.. volume.Corners.OrderByDescending(point => point.X * direction.X + point.Y * direction.Y + point.Z * direction.Z).Take(4)];
    return new(best.Average(point => point.X), best.Average(point => point.Y), best.Average(point => point.Z));
  }

  /// <summary>
  /// Applies body roll, yaw (90° offset) and walk pitch, then pitches about eye height and shifts
  /// by the aim offset. Next come entity scale, centring, the animated hand matrix, and the item
  /// transform about its origin at the attachment point.
  /// </summary>
  public static Matrixf HeldMatrix(EntityPlayer entity, AttachmentPointAndPose attachment, ModelTransform transform, CombatWeaponMotion pose, (float Height, float Reach) aim)
  {
    CompositeShape shape = entity.Properties.Client.Shape;
    float size = entity.Properties.Client.Size;
    FastVec3f origin = transform.Origin, translation = transform.Translation, rotation = transform.Rotation, scale = transform.ScaleXYZ;
    AttachmentPoint point = attachment.AttachPoint;
    float eyeHeight = (float)entity.Properties.EyeHeight;
    return new Matrixf().RotateX(pose.Roll + (shape?.rotateX ?? 0) * GameMath.DEG2RAD)
      .RotateY(pose.Yaw + (90 + (shape?.rotateY ?? 0)) * GameMath.DEG2RAD)
      .RotateZ(pose.WalkPitch + (shape?.rotateZ ?? 0) * GameMath.DEG2RAD)
      .Translate(0, eyeHeight, 0).RotateZ(pose.Pitch - MathF.PI).Translate(0, aim.Height - eyeHeight, aim.Reach).Scale(size, size, size).Translate(-.5f, 0, -.5f)
      .Mul(attachment.AnimModelMatrix).Translate(origin.X, origin.Y, origin.Z).Scale(scale.X, scale.Y, scale.Z)
      .Translate(point.PosX / 16 + translation.X, point.PosY / 16 + translation.Y, point.PosZ / 16 + translation.Z)
      .Rotate((float)(point.RotationX + rotation.X) * GameMath.DEG2RAD, (float)(point.RotationY + rotation.Y) * GameMath.DEG2RAD,
        (float)(point.RotationZ + rotation.Z) * GameMath.DEG2RAD).Translate(-origin.X, -origin.Y, -origin.Z);
  }
}
