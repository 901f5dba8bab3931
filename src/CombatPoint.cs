/*
 * An immutable double-precision 3D vector with component-wise addition, subtraction and scaling,
 * plus finiteness and squared-length checks.
 */
namespace Aegis.Combat;

/// <summary>Immutable point used only for server-owned combat geometry.</summary>
public readonly record struct CombatPoint(double X, double Y, double Z) {
    public bool IsFinite { get { return double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z); } }
    /// <summary>
    /// Computed without a square root, so compare it against squared distances.
    /// </summary>
    public double LengthSquared { get { return X * X + Y * Y + Z * Z; } }
    public static CombatPoint operator +(CombatPoint a, CombatPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static CombatPoint operator -(CombatPoint a, CombatPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static CombatPoint operator *(CombatPoint a, double scale) => new(a.X * scale, a.Y * scale, a.Z * scale);
}
