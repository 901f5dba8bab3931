// Stand-in of the game's math types (Vintage Story API): only the members the mod calls, computing for real.
namespace Vintagestory.API.MathTools;

public static class GameMath
{
    public const float DEG2RAD = MathF.PI / 180f;
    /// <summary>Shortest signed turn from start to end, in -π..π.</summary>
    public static float AngleRadDistance(float start, float end)
    {
        float turn = (end - start) % (2 * MathF.PI);
        return turn > MathF.PI ? turn - 2 * MathF.PI : turn < -MathF.PI ? turn + 2 * MathF.PI : turn;
    }
}

public static class ColorUtil
{
    public static int ToRgba(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;
    public static int ColorFromRgba(int r, int g, int b, int a) => a << 24 | b << 16 | g << 8 | r;
}

public static class Mat4f
{
    /// <summary>Column-major matrix times (x, y, z, w), written into output.</summary>
    public static void MulWithVec4(float[] matrix, Span<float> output, float x, float y, float z, float w)
    {
        for (int row = 0; row < 4; row++) output[row] = matrix[row] * x + matrix[4 + row] * y + matrix[8 + row] * z + matrix[12 + row] * w;
    }
}

public struct FastVec3f(float x, float y, float z)
{
    public float X = x, Y = y, Z = z;
}

public class Vec3f(float x, float y, float z)
{
    public float X = x, Y = y, Z = z;
    public Vec3d ToVec3d() => new(X, Y, Z);
}

public class Vec4f(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
    public Vec3f XYZ => new(X, Y, Z);
}

public class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    public Vec3d Add(Vec3d other) => Set(X + other.X, Y + other.Y, Z + other.Z);
    public Vec3d Mul(double scale) => Set(X * scale, Y * scale, Z * scale);
    public Vec3d AddCopy(double x, double y, double z) => new(X + x, Y + y, Z + z);
    public Vec3d SubCopy(Vec3d other) => new(X - other.X, Y - other.Y, Z - other.Z);
    public double Dot(Vec3d other) => X * other.X + Y * other.Y + Z * other.Z;
    public Vec3d Cross(Vec3d other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
    public Vec3d Normalize() { double length = Math.Sqrt(Dot(this)); return length > 0 ? Mul(1 / length) : this; }
    public double SquareDistanceTo(Vec3d other) => SubCopy(other).Dot(SubCopy(other));
    public double DistanceTo(Vec3d other) => Math.Sqrt(SquareDistanceTo(other));
    public override string ToString() => $"{X:0.##},{Y:0.##},{Z:0.##}";
}

public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;
    public Cuboidf() { }
    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    public float XSize => X2 - X1;
    public float YSize => Y2 - Y1;
    public float ZSize => Z2 - Z1;
    public Cuboidf OmniGrowBy(float size) { X1 -= size; Y1 -= size; Z1 -= size; X2 += size; Y2 += size; Z2 += size; return this; }
}

public enum EnumTransformFunction { LINEAR }

public class EvolvingNatFloat(EnumTransformFunction function, float factor)
{
    public EnumTransformFunction Transform = function;
    public float Factor = factor;
}
