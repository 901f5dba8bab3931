/*
 * Queues hit positions with their start times. Each frame it drops expired hits and draws one
 * fading marker per remaining hit on a ring around the screen centre. The marker texture is
 * painted once with Cairo in the constructor and released in Dispose.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Aegis.Combat;

/// <summary>
/// Draws short-lived markers on a ring around the screen centre, each pointing
/// toward the horizontal position of a recent hit.
/// </summary>
public sealed class CombatHitIndicator : IRenderer
{
    const int showMilliseconds = 1200, markerSize = 30, maximumMarkers = 6;
    const float ringRadius = 90;
    readonly ICoreClientAPI api;
    readonly List<(double X, double Z, long Started)> hits = [];
    LoadedTexture marker;

    public CombatHitIndicator(ICoreClientAPI api)
    {
        this.api = api;
        marker = new(api);
        using ImageSurface surface = new(Cairo.Format.Argb32, markerSize, markerSize);
        using Cairo.Context context = new(surface);
        const double center = markerSize / 2;
        using RadialGradient gradient = new(center, center, 0, center, center, center);
        gradient.AddColorStop(0, new Cairo.Color(1, .20, .15, 1));
        gradient.AddColorStop(.5, new Cairo.Color(.9, .05, .05, .85));
        gradient.AddColorStop(1, new Cairo.Color(.7, 0, 0, 0));
        context.SetSource(gradient);
        context.Paint();
        api.Gui.LoadOrUpdateCairoTexture(surface, true, ref marker);
    }

    public double RenderOrder => 1.1;
    public int RenderRange => 0;

    public void Hit(double x, double z)
    {
        // The oldest marker is dropped first, so at most maximumMarkers are kept.
        if (hits.Count >= maximumMarkers)
        {
            hits.RemoveAt(0);
        }
        hits.Add((x, z, api.World.ElapsedMilliseconds));
    }

    /// <summary>
    /// Rotates the horizontal offset by the camera matrix and measures its angle clockwise. Angle
    /// 0, where rotated x is zero and rotated z is negative, puts the marker straight above the
    /// centre; π/2 puts it to the right.
    /// </summary>
    public static double ScreenAngle(double[] view, double dx, double dz)
    {
        double screenX = view[0] * dx + view[8] * dz;
        double screenY = view[2] * dx + view[10] * dz;
        return Math.Atan2(screenX, -screenY);
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        long now = api.World.ElapsedMilliseconds;
        // Expired hits are removed before anything else, even when there is no camera.
        hits.RemoveAll(hit => now - hit.Started > showMilliseconds);
        Vec3d camera = api.World.Player?.Entity?.CameraPos;
        if (hits.Count == 0 || camera == null)
        {
            return;
        }
        float scale = RuntimeEnv.GUIScale, size = markerSize * scale;
        float centerX = api.Render.FrameWidth / 2f, centerY = api.Render.FrameHeight / 2f;
        foreach ((double x, double z, long started) in hits)
        {
            double angle = ScreenAngle(api.Render.CameraMatrixOrigin, x - camera.X, z - camera.Z);
            float markerX = centerX + (float)Math.Sin(angle) * ringRadius * scale - size / 2;
            float markerY = centerY - (float)Math.Cos(angle) * ringRadius * scale - size / 2;
            // Opacity falls linearly from 1 to 0 across showMilliseconds, so a hit 600 ms old is
            // drawn at 0.5.
            float alpha = 1 - (now - started) / (float)showMilliseconds;
            api.Render.Render2DTexture(marker.TextureId, markerX, markerY, size, size, 50, new Vec4f(1, 1, 1, alpha));
        }
    }

    public void Dispose() => marker.Dispose();
}
