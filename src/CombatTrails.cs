/*
 * Draws short-lived particle trails along a held blade while its hit animation plays. A Harmony
 * postfix on EntityShapeRenderer.RenderItem runs after each item render. It reads a blade segment
 * from the item's "aegiscombatTrail" attribute and moves both ends into world space. It then fills
 * the gap between last frame's tip and this frame's tip with edge particles, plus haze particles
 * between hilt and tip. Positions are kept per entity id and dropped when the animation leaves the
 * blade's frame window; Clear empties both caches.
 */
namespace Aegis.Combat;

using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

#nullable disable

public static class CombatTrails
{
  /// <summary>
  /// Target distance in blocks between consecutive edge particles along the tip's path.
  /// </summary>
  private const double spacing = 0.06;
  /// <summary>
  /// maximumSteps caps edge particles per rendered frame; every hazeInterval-th edge particle also
  /// spawns one haze particle.
  /// </summary>
  private const int maximumSteps = 24, hazeInterval = 3, edgeOpacity = 150, hazeOpacity = 50;
  /// <summary>
  /// From and To are in item model space, already divided by 16, with w of 1 so the matrix's
  /// translation applies to them.
  /// </summary>
  private sealed record Blade(Vec4f From, Vec4f To, float StartFrame, float EndFrame);
  private static readonly AccessTools.FieldRef<EntityShapeRenderer, Matrixf> itemMatrix = AccessTools.FieldRefAccess<EntityShapeRenderer, Matrixf>("ItemModelMat");
  /// <summary>
  /// A cached null marks an item without a usable attribute, so it is not parsed again.
  /// </summary>
  private static readonly Dictionary<CollectibleObject, Blade> blades = new();
  /// <summary>
  /// Last frame, hilt and tip in world coordinates for each entity id.
  /// </summary>
  private static readonly Dictionary<long, (float Frame, Vec3d From, Vec3d To)> previous = new();
  /// <summary>
  /// Invoked for every non-shadow, unpaused agent item render, before the right-hand check.
  /// </summary>
  public static Action<EntityShapeRenderer, ItemStack> Rendered = null;
  private static readonly SimpleParticleProperties edge = create(0.4f, edgeOpacity);
  private static readonly SimpleParticleProperties haze = create(0.3f, hazeOpacity);
  public static void Patch(Harmony harmony)
  {
    harmony.Patch(AccessTools.Method(typeof(EntityShapeRenderer), nameof(EntityShapeRenderer.RenderItem)), postfix: new HarmonyMethod(typeof(CombatTrails), nameof(afterRenderItem)));
  }

  public static void Clear()
  {
    blades.Clear(); previous.Clear();
  }

  /// <summary>
  /// Particles live 0.18 seconds, fade linearly from the given opacity and shrink by half their
  /// size.
  /// </summary>
  private static SimpleParticleProperties create(float size, int opacity) => new()
  {
    MinQuantity = 1, MinPos = new Vec3d(), ParticleModel = EnumParticleModel.Quad,
    MinSize = size, MaxSize = size, LifeLength = 0.18f,
    WithTerrainCollision = false, VertexFlags = 40,
    OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -opacity), SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -size / 2)
  };

  private static void afterRenderItem(EntityShapeRenderer __instance, bool isShadowPass, ItemStack stack)
  {
    ICoreClientAPI capi = __instance.capi;
    if (isShadowPass || capi.IsGamePaused || __instance.entity is not EntityAgent agent) return;
    Rendered?.Invoke(__instance, stack);
    // Only the stack in the right hand gets a trail, compared by reference.
    if (agent.RightHandItemSlot?.Itemstack != stack) return;
    Blade blade = getBlade(stack.Collectible, capi.Logger);
    if (blade is null) return;
    RunningAnimation pose = agent.AnimManager.GetAnimationState(stack.Collectible.GetHeldTpHitAnimation(agent.RightHandItemSlot, agent));
    // Outside the blade window, or after the first loop of the animation, the stored position is
    // dropped so the next swing does not connect to a stale tip.
    if (pose?.Running != true || pose.Iterations != 0 || pose.CurrentFrame < blade.StartFrame || pose.CurrentFrame > blade.EndFrame)
    {
      previous.Remove(agent.EntityId);
      return;
    }
    Matrixf world = WorldItemMatrix(__instance);
    Vec3d camera = capi.World.Player.Entity.CameraPos;
    // The item matrix is relative to the camera, so adding CameraPos gives world coordinates.
    Vec3d currentFrom = world.TransformVector(blade.From).XYZ.ToVec3d().Add(camera), currentTo = world.TransformVector(blade.To).XYZ.ToVec3d().Add(camera);
    // A lower frame than last time means the animation restarted, so nothing is bridged.
    if (previous.TryGetValue(agent.EntityId, out (float Frame, Vec3d From, Vec3d To) old) && old.Frame <= pose.CurrentFrame)
    {
      // Fades in over 2 frames and out over 3; with frames 10 to 20 at frame 11, weight is min(1,
      // 0.5, 3) = 0.5.
      float weight = Math.Min(1, Math.Min((pose.CurrentFrame - blade.StartFrame) / 2, (blade.EndFrame - pose.CurrentFrame) / 3));
      edge.Color = ColorUtil.ToRgba((int)(edgeOpacity * weight), 232, 236, 245);
      haze.Color = ColorUtil.ToRgba((int)(hazeOpacity * weight), 232, 236, 245);
      // A 0.3 block move gives ceil(0.3 / 0.06) = 5 particles; no movement gives 0 and the loop is
      // skipped.
      int pieces = Math.Min(maximumSteps, (int)Math.Ceiling(old.To.DistanceTo(currentTo) / spacing));
      for (int i = 1; i <= pieces; i++)
      {
        // Starts at i = 1 because the old tip was already drawn; i = pieces lands exactly on the
        // current tip.
        double along = (double)i / pieces;
        edge.MinPos.Set(old.To.X + (currentTo.X - old.To.X) * along, old.To.Y + (currentTo.Y - old.To.Y) * along, old.To.Z + (currentTo.Z - old.To.Z) * along);
        capi.World.SpawnParticles(edge, null);
        if (i % hazeInterval == 0)
        {
          double blend = capi.World.Rand.NextDouble();
          double hiltX = old.From.X + (currentFrom.X - old.From.X) * along, hiltY = old.From.Y + (currentFrom.Y - old.From.Y) * along, hiltZ = old.From.Z + (currentFrom.Z - old.From.Z) * along;
          // Haze sits at a random point between the interpolated hilt and this edge particle.
          haze.MinPos.Set(hiltX + (edge.MinPos.X - hiltX) * blend, hiltY + (edge.MinPos.Y - hiltY) * blend, hiltZ + (edge.MinPos.Z - hiltZ) * blend);
          capi.World.SpawnParticles(haze, null);
        }
      }
    }
    previous[agent.EntityId] = (pose.CurrentFrame, currentFrom, currentTo);
  }

  /// <summary>
  /// In first person the item is drawn with the hand FOV projection; undoing the normal FOV
  /// projection puts the result where the item appears on screen.
  /// </summary>
  public static Matrixf WorldItemMatrix(EntityShapeRenderer renderer)
  {
    Matrixf world = itemMatrix(renderer);
    if (renderer.pMatrixHandFov != null)
    {
      float[] cameraMatrix = renderer.capi.Render.CameraMatrixOriginf;
      world = new Matrixf(cameraMatrix).Invert().Mul(new Matrixf(renderer.pMatrixNormalFov).Invert())
        .Mul(renderer.pMatrixHandFov).Mul(cameraMatrix).Mul(world);
    }
    return world;
  }

  /// <summary>
  /// Coordinates are divided by 16 to turn model units into blocks; an invalid attribute logs one
  /// error and is cached as null.
  /// </summary>
  private static Blade getBlade(CollectibleObject collectible, ILogger logger)
  {
    if (blades.TryGetValue(collectible, out Blade existing)) return existing;
    JsonObject attribute = collectible.Attributes?["aegiscombatTrail"];
    if (attribute?.Exists == true)
    {
      float[] from = attribute["from"].AsArray<float>(null, "game"), to = attribute["to"].AsArray<float>(null, "game"),
        frames = attribute["frames"].AsArray<float>(null, "game");
      if (from is not { Length: 3 } || to is not { Length: 3 } || frames is not { Length: 2 }) logger.Error("Aegis Combat: {0} has an invalid aegiscombatTrail attribute.", collectible.Code);
      else existing = new Blade(new Vec4f(from[0] / 16, from[1] / 16, from[2] / 16, 1), new Vec4f(to[0] / 16, to[1] / 16, to[2] / 16, 1), frames[0], frames[1]);
    }
    return blades[collectible] = existing;
  }
}
