/*
 * Turns validated combat debug views into line meshes and draws them over world geometry for the
 * local client. Add stores received views as timed frames. RenderWeapon rebuilds a short-lived
 * preview frame for each hand from the held weapon's contact box each time that weapon is
 * rendered. Both paths go through IsValid and BuildMesh, which writes vertices relative to the
 * view origin. OnRenderFrame then prunes expired frames, uploads each mesh to the GPU when it is
 * first drawn, and places it relative to the camera. Frames own their GPU meshes, so every removal
 * path disposes them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Aegis.Combat;

/// <summary>Client-only intersection of combat vectors with current world geometry.</summary>
public sealed class CombatDebugRenderer : IRenderer, IDisposable {
    /// <summary>
    /// One drawable entry. Mesh holds vertices relative to Origin, and Gpu stays null until
    /// OnRenderFrame first uploads it. Preview frames are keyed by Hand and refreshed in place
    /// rather than appended.
    /// </summary>
    private sealed class Frame {
        public bool Live, Preview;
        public EnumHand Hand;
        public required int Dimension;
        public required Vec3d Origin;
        public required long ExpiresAt;
        public required MeshData Mesh;
        public MeshRef? Gpu;
    }

    private readonly ICoreClientAPI Api;
    /// <summary>
    /// Cap on stored frames; Add evicts from index 0, the oldest entry, until there is room.
    /// </summary>
    public const int MaximumFrames = 12;
    private const int ringSegments = 16, sweepSegments = 32;
    /// <summary>
    /// Colors are packed by ColorUtil; alpha below 255 makes the tolerance and candidate layers
    /// translucent.
    /// </summary>
    private static readonly int rayColor = ColorUtil.ColorFromRgba(255, 255, 255, 255), toleranceColor = ColorUtil.ColorFromRgba(205, 115, 255, 170), evaluatedColor = ColorUtil.ColorFromRgba(60, 235, 255, 255), currentColor = ColorUtil.ColorFromRgba(255, 210, 50, 255), candidateColor = ColorUtil.ColorFromRgba(130, 145, 160, 120), blockedColor = ColorUtil.ColorFromRgba(255, 65, 65, 255);
    private readonly List<Frame> frames = [];
    private readonly CombatContactShape shapes = new();
    private readonly Matrixf matrix = new();
    private readonly Vec4f white = new(1, 1, 1, 1);
    public CombatDebugRenderer(ICoreClientAPI api) { Api = api; }
    public bool PreviewEnabled { get; set; }
    public double RenderOrder => .95;
    public int RenderRange => 64;
    public int Count => frames.Count;
    /// <summary>
    /// Returns false without storing anything when the view fails IsValid. Live frames last 150 ms,
    /// so they vanish unless refreshed. Other views persist for their Seconds value; Seconds 5, for
    /// example, expires 5000 ms after being added.
    /// </summary>
    public bool Add(CombatDebugView view) {
        if (!IsValid(view)) return false;
        // A newly authorized probe is the live state. Remove superseded probes
        // immediately so rapidly cancelling a charge cannot retain stale markers.
        if (view.Live) foreach (var old in frames.Where(f => f.Live && !f.Preview).ToArray()) { old.Gpu?.Dispose(); frames.Remove(old); }
        // Eviction does not distinguish preview frames, so a held-weapon preview can also be
        // dropped here; it is recreated on the next weapon render.
        while (frames.Count >= MaximumFrames) { frames[0].Gpu?.Dispose(); frames.RemoveAt(0); }
        frames.Add(new() { Live = view.Live, Dimension = view.Dimension, Origin = new(view.Origin[0], view.Origin[1], view.Origin[2]), ExpiresAt = Api.World.ElapsedMilliseconds + (view.Live ? 150 : view.Seconds * 1000L), Mesh = BuildMesh(view) });
        return true;
    }
    /// <summary>
    /// Also switches preview off, so RenderWeapon stops recreating frames after the list is
    /// emptied.
    /// </summary>
    public void Clear() {
        PreviewEnabled = false;
        foreach (var frame in frames) frame.Gpu?.Dispose();
        frames.Clear();
    }
    /// <summary>
    /// Returns early unless preview is on, the renderer belongs to the local player, and the item
    /// carries the aegiscombatContact attribute.
    /// </summary>
    public void RenderWeapon(EntityShapeRenderer renderer, ItemStack stack) {
        if (!PreviewEnabled || Api.World.Player?.Entity is not EntityPlayer player || renderer.entity != player || stack.Item == null || stack.Item.Attributes?["aegiscombatContact"].Exists != true) return;
        // Any stack that does not match the left slot is treated as right-handed, then confirmed
        // against the attack slot below.
        var hand = player.LeftHandItemSlot?.Itemstack == stack ? EnumHand.Left : EnumHand.Right;
        if (CombatWeapons.GetAttackSlot(player, hand)?.Itemstack != stack || !shapes.TryGet(Api, stack.Item, out var contact)) return;
        var world = CombatTrails.WorldItemMatrix(renderer); var camera = player.CameraPos; var corners = new double[24];
        // Corner index i picks X2 when bit 0 is set, Y2 for bit 1 and Z2 for bit 2, so i = 5 gives
        // (X2, Y1, Z2). The item matrix yields camera-relative positions, so adding the camera
        // position gives world coordinates. BuildMesh relies on this same bit order to join
        // corners into edges.
        for (int i = 0; i < 8; i++) { var point = world.TransformVector(new(((i & 1) == 0) ? contact.X1 : contact.X2, ((i & 2) == 0) ? contact.Y1 : contact.Y2, ((i & 4) == 0) ? contact.Z1 : contact.Z2, 1)); corners[i * 3] = point.X + camera.X; corners[i * 3 + 1] = point.Y + camera.Y; corners[i * 3 + 2] = point.Z + camera.Z; }
        var origin = player.Pos.XYZ;
        // End sits one block above Origin so the view passes the nonzero-distance check. Live
        // suppresses the ray line, and Seconds and Sequence hold the smallest values IsValid
        // accepts.
        var view = new CombatDebugView { Sequence = 1, Seconds = 1, Dimension = player.Pos.Dimension, Live = true, Origin = [origin.X, player.Pos.InternalY, origin.Z], End = [origin.X, player.Pos.InternalY + 1, origin.Z], Volumes = [new CombatDebugVolume { Corners = corners }] };
        if (!IsValid(view)) return;
        // At most one preview frame exists per hand, and it is reused rather than added, so
        // repeated renders do not fill the frame list.
        var mesh = BuildMesh(view, true); var frame = frames.FirstOrDefault(f => f.Preview && f.Hand == hand);
        if (frame == null) frames.Add(frame = new() { Preview = true, Hand = hand, Live = true, Dimension = view.Dimension, Origin = new(), ExpiresAt = 0, Mesh = mesh });
        // Each render pushes expiry 100 ms ahead, so the preview disappears shortly after the
        // weapon stops being drawn or preview is turned off.
        frame.Mesh = mesh; frame.Origin.Set(view.Origin[0], view.Origin[1], view.Origin[2]); frame.Dimension = view.Dimension; frame.ExpiresAt = Api.World.ElapsedMilliseconds + 100;
        // A frame already on the GPU is updated in place; one not yet uploaded picks up the new
        // Mesh when OnRenderFrame first draws it.
        if (frame.Gpu != null) Api.Render.UpdateMesh(frame.Gpu, mesh);
    }
    /// <summary>
    /// Expired frames are culled in reverse order so that RemoveAt does not skip entries.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) {
        long now = Api.World.ElapsedMilliseconds;
        for (int i = frames.Count - 1; i >= 0; i--) if (frames[i].ExpiresAt <= now) { frames[i].Gpu?.Dispose(); frames.RemoveAt(i); }
        if (frames.Count == 0 || Api.World.Player?.Entity is not EntityPlayer player) return;
        var shader = Api.Shader.GetProgram((int)EnumShaderProgram.Wireframe);
        var camera = player.CameraPos;
        // Depth testing and depth writes are turned off so lines stay visible through blocks and
        // entities. The finally block restores them, along with line width, even if drawing
        // throws.
        Api.Render.GLDisableDepthTest(); Api.Render.GLDepthMask(false); Api.Render.GlToggleBlend(true);
        try {
            Api.Render.LineWidth = 2;
            foreach (var frame in frames) {
                // Frames in another dimension or farther than RenderRange (64 blocks, compared as
                // squared distance 4096) are skipped but kept until they expire.
                if (frame.Dimension != player.Pos.Dimension || camera.SquareDistanceTo(frame.Origin) > RenderRange * RenderRange) continue;
                frame.Gpu ??= Api.Render.UploadMesh(frame.Mesh);
                // Mesh vertices are relative to Origin, so translating by origin minus camera
                // places them in camera space while keeping the float offsets small.
                matrix.Set(Api.Render.CameraMatrixOrigin).Translate(frame.Origin.X - camera.X, frame.Origin.Y - camera.Y, frame.Origin.Z - camera.Z);
                shader.Use();
                try { shader.Uniform("origin", 0f, 0f, 0f); shader.Uniform("extraGlow", 1f); shader.Uniform("colorIn", white); shader.UniformMatrix("projectionMatrix", Api.Render.CurrentProjectionMatrix); shader.UniformMatrix("modelViewMatrix", matrix.Values); Api.Render.RenderMesh(frame.Gpu); }
                finally { shader.Stop(); }
            }
        } finally { Api.Render.LineWidth = 1.6f; Api.Render.GLDepthMask(true); Api.Render.GLEnableDepthTest(); }
    }
    /// <summary>
    /// Rejects any view whose counts, ranges or coordinates fall outside fixed limits, so BuildMesh
    /// can index arrays without further checks. The limits are Seconds 1 to 30, Radius 0 to 0.25,
    /// and ray length above 0 and at most 8.001. Sweeps may reach 160 degrees with a half-height of
    /// 0 to 1, which must be nonzero whenever a sweep angle is given.
    /// </summary>
    public static bool IsValid(CombatDebugView view) {
        if (view.Seconds is < 1 or > 30 || view.Sequence <= 0 || !double.IsFinite(view.Radius) || view.Radius is < 0 or > .25 || view.Candidates == null || view.Candidates.Count > 8 || !point(view.Origin) || !point(view.End)) return false;
        double distance = getPoint(view.Origin).DistanceTo(getPoint(view.End));
        if (distance <= 0 || distance > 8.001) return false;
        if (view.Hits == null || view.Hits.Count > CombatProtocol.MaximumSweepTargets || !double.IsFinite(view.SweepDegrees) || !double.IsFinite(view.SweepHalfHeight) || view.SweepDegrees is < 0 or > 160 || view.SweepHalfHeight is < 0 or > 1 || (view.SweepDegrees > 0 && view.SweepHalfHeight == 0)) return false;
        // An empty Contact array means no contact point and is allowed; otherwise it must be a
        // finite point near the origin.
        foreach (var hit in view.Hits) if (hit == null || !Enum.IsDefined(hit.Outcome) || hit.Contact == null || hit.Contact.Length != 0 && (!point(hit.Contact) || !nearOrigin(hit.Contact, view.Origin))) return false;
        // Volumes are flattened 8-corner boxes of 24 numbers; at most 25 evaluated volumes and 1
        // reported volume are allowed.
        if (view.Volumes == null || view.ReportedVolumes == null || !Enum.IsDefined(view.ReportReason) || view.ReportedVolumes.Count > 1 || view.Volumes.Count > 25 || view.Volumes.Concat(view.ReportedVolumes).Any(volume => volume == null || volume.Corners is not { Length: 24 } || volume.Corners.Any(number => !double.IsFinite(number)) || !nearOrigin(volume.Corners, view.Origin))) return false;
        foreach (var value in new[] { view.Contact, view.CurrentContact, view.Obstruction }) if (value == null || value.Length != 0 && (!point(value) || !nearOrigin(value, view.Origin))) return false;
        // Boxes are the min corner followed by the max corner, strictly increasing on each axis,
        // or empty to mean absent.
        foreach (var box in new[] { view.EvaluatedBox, view.CurrentBox }.Concat(view.Candidates.Select(candidate => candidate.Bounds)).Concat(view.Hits.Select(hit => hit.Bounds)))
            if (box == null || box.Length > 0 && (box.Length != 6 || box.Any(number => !double.IsFinite(number)) || box[0] >= box[3] || box[1] >= box[4] || box[2] >= box[5] || !nearOrigin(box, view.Origin))) return false;
        return true;
    }
    private static bool point(double[] value) { return value is { Length: 3 } && value.All(double.IsFinite); }
    private static Vec3d getPoint(double[] value) { return new(value[0], value[1], value[2]); }
    /// <summary>
    /// Checks each coordinate against the matching origin axis via i % 3, so one routine serves
    /// points, 6-value boxes and 24-value corner lists. For a box, index 4 is its max Y and is
    /// compared with origin[1]. Any coordinate more than 128 blocks away fails.
    /// </summary>
    private static bool nearOrigin(double[] value, double[] origin) {
        for (int i = 0; i < value.Length; i++) if (Math.Abs(value[i] - origin[i % 3]) > 128) return false;
        return true;
    }
    /// <summary>
    /// Throws rather than returning partial output for invalid views. Every vertex is stored
    /// relative to Origin, matching the translation in OnRenderFrame; preview only changes the
    /// volume color.
    /// </summary>
    public static MeshData BuildMesh(CombatDebugView view, bool preview = false) {
        if (!IsValid(view)) throw new ArgumentException("Invalid combat debug geometry.", nameof(view));
        var mesh = new MeshData(1024, 1024, false, false, true, true); mesh.SetMode(EnumDrawMode.Lines);
        var origin = getPoint(view.Origin); var end = getPoint(view.End);
        // Draws the horizontal sweep as a slab. The radius is the full ray length and the arc is
        // centered on the ray's horizontal heading, so a ray pointing straight up or down draws
        // nothing.
        void sweep() {
            double radius = origin.DistanceTo(end); var forward = end.SubCopy(origin); double length = Math.Sqrt(forward.X * forward.X + forward.Z * forward.Z);
            if (length < 1e-8) return; forward.Set(forward.X / length, 0, forward.Z / length);
            var side = new Vec3d(-forward.Z, 0, forward.X); Vec3d? previousTop = null, previousBottom = null;
            var firstTop = origin.AddCopy(0, view.SweepHalfHeight, 0); var firstBottom = origin.AddCopy(0, -view.SweepHalfHeight, 0);
            line(firstTop, firstBottom, evaluatedColor);
            for (int i = 0; i <= sweepSegments; i++) {
                // Angles run from minus half to plus half the sweep. With SweepDegrees 90, i = 0
                // gives -45 degrees, i = 16 points straight ahead, and i = 32 gives +45.
                double angle = (i / (double)sweepSegments - .5) * view.SweepDegrees * GameMath.DEG2RAD;
                var point = origin.AddCopy((forward.X * Math.Cos(angle) + side.X * Math.Sin(angle)) * radius, 0, (forward.Z * Math.Cos(angle) + side.Z * Math.Sin(angle)) * radius);
                var top = point.AddCopy(0, view.SweepHalfHeight, 0); var bottom = point.AddCopy(0, -view.SweepHalfHeight, 0);
                if (previousTop != null && previousBottom != null) { line(previousTop, top, evaluatedColor); line(previousBottom, bottom, evaluatedColor); }
                // Every fourth step (9 of the 33 points) adds spokes back to the origin's vertical
                // and an upright edge, outlining the slab without drawing every segment.
                if (i % 4 == 0) { line(firstTop, top, evaluatedColor); line(firstBottom, bottom, evaluatedColor); line(top, bottom, evaluatedColor); }
                previousTop = top; previousBottom = bottom;
            }
        }
        // Appends a two-vertex line with both positions relative to origin, indexed as a pair for
        // Lines mode.
        void line(Vec3d a, Vec3d b, int color) { int start = mesh.VerticesCount; mesh.AddVertexSkipTex((float)(a.X - origin.X), (float)(a.Y - origin.Y), (float)(a.Z - origin.Z), color); mesh.AddVertexSkipTex((float)(b.X - origin.X), (float)(b.Y - origin.Y), (float)(b.Z - origin.Z), color); mesh.AddIndex(start); mesh.AddIndex(start + 1); }
        void cross(Vec3d center, double size, int color) { line(center.AddCopy(-size, 0, 0), center.AddCopy(size, 0, 0), color); line(center.AddCopy(0, -size, 0), center.AddCopy(0, size, 0), color); line(center.AddCopy(0, 0, -size), center.AddCopy(0, 0, size), color); }
        void box(double[] bounds, int color) {
            if (bounds.Length == 0) return; var corners = new Vec3d[8];
            for (int i = 0; i < 8; i++) corners[i] = new(bounds[(i & 1) == 0 ? 0 : 3], bounds[(i & 2) == 0 ? 1 : 4], bounds[(i & 4) == 0 ? 2 : 5]);
            // Joining each corner to the one that differs in a single bit, only when that bit is
            // clear, yields each of the 12 edges exactly once.
            for (int i = 0; i < 8; i++) foreach (int bit in new[] { 1, 2, 4 }) if ((i & bit) == 0) line(corners[i], corners[i | bit], color);
        }
        void tolerance() {
            // The helper axis switches to X when forward is nearly vertical, which keeps the cross
            // product from collapsing to zero.
            double distance = origin.DistanceTo(end); var forward = end.SubCopy(origin).Mul(1 / distance); var right = forward.Cross(Math.Abs(forward.Y) < .9 ? new(0, 1, 0) : new Vec3d(1, 0, 0)).Normalize(); var up = right.Cross(forward).Normalize(); Vec3d[]? previousRing = null;
            // The retained radius spans the segment as a shared-axis 3D capsule.
            for (int ring = 0; ring <= 10; ring++) {
                // Ring 0 sits behind the origin, and rings 1 to 10 step evenly from origin to end.
                // With Radius 0.2 and a 3-block ray, ring 0 at t = -0.2 has chord 0, ring 1 at t =
                // 0 has chord 0.2, and ring 10 at t = 3 shrinks to 0. The shape therefore closes
                // to a point at both ends.
                double t = ring == 0 ? -Math.Min(view.Radius, distance) : distance * (ring - 1) / 9, chord = t < 0 ? Math.Sqrt(Math.Max(0, view.Radius * view.Radius - t * t)) : Math.Min(view.Radius, Math.Sqrt(Math.Max(0, distance * distance - t * t)));
                var points = new Vec3d[ringSegments]; var center = origin.AddCopy(forward.X * t, forward.Y * t, forward.Z * t);
                // Four evenly spaced points per ring connect to the previous ring, giving
                // longitudinal lines along the capsule.
                for (int j = 0; j < ringSegments; j++) { double angle = j * Math.PI * 2 / ringSegments; points[j] = center.AddCopy(right.X * Math.Cos(angle) * chord + up.X * Math.Sin(angle) * chord, right.Y * Math.Cos(angle) * chord + up.Y * Math.Sin(angle) * chord, right.Z * Math.Cos(angle) * chord + up.Z * Math.Sin(angle) * chord); if (previousRing != null && j % 4 == 0) line(previousRing[j], points[j], toleranceColor); }
                for (int j = 0; j < ringSegments; j++) line(points[j], points[(j + 1) % ringSegments], toleranceColor); previousRing = points;
            }
        }
        if (!view.Live) line(origin, end, rayColor);
        // Volume edges use the same corner bit order as RenderWeapon. Reported volumes take the
        // tolerance color, live non-preview volumes the current color, and the rest the evaluated
        // color.
        foreach (var volume in view.Volumes.Concat(view.ReportedVolumes)) for (int i = 0; i < 8; i++) for (int bit = 1; bit <= 4; bit *= 2) if ((i & bit) == 0) { int j = i | bit; line(new(volume.Corners[i * 3], volume.Corners[i * 3 + 1], volume.Corners[i * 3 + 2]), new(volume.Corners[j * 3], volume.Corners[j * 3 + 1], volume.Corners[j * 3 + 2]), view.ReportedVolumes.Contains(volume) ? toleranceColor : (view.Live && !preview ? currentColor : evaluatedColor)); }
        foreach (var candidate in view.Candidates) box(candidate.Bounds, candidateColor);
        // Hits are green for Damaged, red for Denied or Unavailable, and yellow otherwise; a cross
        // marks the contact only when one was sent.
        foreach (var hit in view.Hits) { int color = hit.Outcome == CombatOutcome.Damaged ? ColorUtil.ColorFromRgba(70, 255, 100, 255) : (hit.Outcome is CombatOutcome.Denied or CombatOutcome.Unavailable ? blockedColor : currentColor); box(hit.Bounds, color); if (hit.Contact.Length == 3) cross(getPoint(hit.Contact), .075, color); }
        box(view.CurrentBox, currentColor); box(view.EvaluatedBox, evaluatedColor);
        int resultColor = view.Outcome == CombatOutcome.Damaged ? ColorUtil.ColorFromRgba(70, 255, 100, 255) : view.Outcome is CombatOutcome.Denied or CombatOutcome.Unavailable ? blockedColor : currentColor;
        // When tolerance was used, a second line runs from the contact's projection onto the ray,
        // clamped to the segment, out to the contact. For origin (0,0,0), end (2,0,0) and contact
        // (1,0.2,0), the projection is 1, so the line spans (1,0,0) to the contact.
        if (view.Contact.Length == 3) { var contact = getPoint(view.Contact); line(origin, contact, resultColor); cross(contact, .075, resultColor); if (view.UsedTolerance) { var forward = end.SubCopy(origin); double distance = origin.DistanceTo(end); forward.Mul(1.0 / distance); double linear = Math.Clamp(contact.SubCopy(origin).Dot(forward), 0, distance); line(origin.AddCopy(forward.X * linear, forward.Y * linear, forward.Z * linear), contact, toleranceColor); }
            if (view.CurrentContact.Length == 3) line(contact, getPoint(view.CurrentContact), evaluatedColor); }
        if (view.Obstruction.Length == 3) cross(getPoint(view.Obstruction), .13, blockedColor);
        // Tolerance and sweep are drawn last, and only when their parameters are nonzero.
        if (view.Radius > 0) tolerance();
        if (view.SweepDegrees > 0) sweep();
        return mesh;
    }
    /// <summary>
    /// Unregisters from the AfterOIT stage, then clears frames, which releases their GPU meshes and
    /// turns preview off.
    /// </summary>
    public void Dispose() { Api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT); Clear(); }
}
