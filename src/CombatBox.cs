/*
 * Immutable axis-aligned box held as minimum and maximum corners. It can check that every bound is
 * finite with each minimum strictly below its maximum, shift itself by a point, and clamp a point
 * onto itself.
 */
namespace Aegis.Combat;

public readonly record struct CombatBox(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
{
    public bool IsValid => double.IsFinite(MinX) && double.IsFinite(MinY) && double.IsFinite(MinZ) && double.IsFinite(MaxX) && double.IsFinite(MaxY) && double.IsFinite(MaxZ) && MinX < MaxX && MinY < MaxY && MinZ < MaxZ;

    public CombatBox Translate(CombatPoint pos) => new(MinX + pos.X, MinY + pos.Y, MinZ + pos.Z, MaxX + pos.X, MaxY + pos.Y, MaxZ + pos.Z);

    public CombatPoint Clamp(CombatPoint point) => new(Math.Clamp(point.X, MinX, MaxX), Math.Clamp(point.Y, MinY, MaxY), Math.Clamp(point.Z, MinZ, MaxZ));
}
