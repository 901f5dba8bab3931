// Stand-in of the game's client API (Vintage Story): only the members the mod calls, each doing the plain
// real thing; what a player would see is handed to the host (Host.cs), which prints it.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, Ortho, Done }
public enum EnumDrawMode { Triangles, Lines }
public enum EnumShaderProgram { Standard, Wireframe }
[Flags] public enum EnumModifierKey { None = 0, CTRL = 1, SHIFT = 2, ALT = 4 }
public enum GlKeys { Unknown, ShiftLeft, ShiftRight, ControlLeft, ControlRight, AltLeft, AltRight, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

/// <summary>4×4 column-major float matrix; each operation multiplies on the right, as OpenGL does.</summary>
public class Matrixf
{
    public float[] Values;
    public Matrixf() => Identity();
    public Matrixf(float[] values) => Values = (float[])values.Clone();
    public Matrixf Identity() { Values = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]; return this; }
    public Matrixf Clone() => new(Values);
    public Matrixf Set(float[] values) { Values = (float[])values.Clone(); return this; }
    public Matrixf Set(double[] values) { Values = [.. values.Select(value => (float)value)]; return this; }
    public Matrixf Mul(Matrixf other) => Mul(other.Values);

    public Matrixf Mul(float[] other)
    {
        var result = new float[16];
        for (int column = 0; column < 4; column++)
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++) result[column * 4 + row] += Values[k * 4 + row] * other[column * 4 + k];
        Values = result;
        return this;
    }

    public Matrixf Translate(float x, float y, float z) => Mul([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1]);
    public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
    public Matrixf Scale(float x, float y, float z) => Mul([x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1]);
    public Matrixf RotateX(float angle) => Mul([1, 0, 0, 0, 0, MathF.Cos(angle), MathF.Sin(angle), 0, 0, -MathF.Sin(angle), MathF.Cos(angle), 0, 0, 0, 0, 1]);
    public Matrixf RotateY(float angle) => Mul([MathF.Cos(angle), 0, -MathF.Sin(angle), 0, 0, 1, 0, 0, MathF.Sin(angle), 0, MathF.Cos(angle), 0, 0, 0, 0, 1]);
    public Matrixf RotateZ(float angle) => Mul([MathF.Cos(angle), MathF.Sin(angle), 0, 0, -MathF.Sin(angle), MathF.Cos(angle), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
    public Matrixf RotateXDeg(float degrees) => RotateX(degrees * GameMath.DEG2RAD);
    public Matrixf Rotate(float x, float y, float z) => RotateX(x).RotateY(y).RotateZ(z);

    public Vec4f TransformVector(Vec4f vector)
    {
        Span<float> output = stackalloc float[4];
        Mat4f.MulWithVec4(Values, output, vector.X, vector.Y, vector.Z, vector.W);
        return new(output[0], output[1], output[2], output[3]);
    }

    /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
    public Matrixf Invert()
    {
        var grid = new double[4, 8];
        for (int row = 0; row < 4; row++) { for (int column = 0; column < 4; column++) grid[row, column] = Values[column * 4 + row]; grid[row, 4 + row] = 1; }
        for (int column = 0; column < 4; column++)
        {
            int pivot = Enumerable.Range(column, 4 - column).MaxBy(row => Math.Abs(grid[row, column]));
            for (int k = 0; k < 8; k++) (grid[column, k], grid[pivot, k]) = (grid[pivot, k], grid[column, k]);
            double scale = grid[column, column];
            for (int k = 0; k < 8; k++) grid[column, k] /= scale;
            for (int row = 0; row < 4; row++)
            {
                double factor = grid[row, column];
                if (row != column) for (int k = 0; k < 8; k++) grid[row, k] -= factor * grid[column, k];
            }
        }
        Values = new float[16];
        for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++) Values[column * 4 + row] = (float)grid[row, 4 + column];
        return this;
    }
}

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public interface IClientPlayer : IPlayer
{
    EntitySelection CurrentEntitySelection { get; }
}

public interface IClientWorldAccessor : IWorldAccessor
{
    IClientPlayer Player { get; }
}

public interface IClientNetworkChannel : INetworkChannel
{
    bool Connected { get; }
    IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
    void SendPacket<T>(T message);
}

public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    Host.NetworkApi Network { get; }
    ClientRender Render { get; }
    ClientGui Gui { get; }
    ClientInput Input { get; }
    ShaderManager Shader { get; }
    bool IsGamePaused { get; }
    void ShowChatMessage(string message);
    void TriggerIngameError(object sender, string errorCode, string text);
    void RegisterLinkProtocol(string protocol, Action<LinkTextComponent> handler);
}

public class LinkTextComponent(string href)
{
    public string Href = href;
}

public class WorldInteraction
{
    public string ActionLangCode, HotKeyCode;
    public EnumMouseButton MouseButton;
}

public class KeyEvent
{
    public int KeyCode;
    public bool Handled;
}

public class MouseEvent(int x, int y, EnumMouseButton button)
{
    public int X = x, Y = y;
    public EnumMouseButton Button = button;
    public bool Handled;
}

public class KeyCombination
{
    public int KeyCode;
}

public class HotKey
{
    public string Code, Name;
    public KeyCombination CurrentMapping;
    public Func<KeyCombination, bool> Handler;
}

public class ClientInput
{
    public readonly bool[] KeyboardKeyState = new bool[256];
    public readonly Dictionary<string, HotKey> HotKeys = [];
    public void RegisterHotKey(string code, string name, GlKeys key) => HotKeys[code] = new() { Code = code, Name = name, CurrentMapping = new() { KeyCode = (int)key } };
    public void SetHotKeyHandler(string code, Func<KeyCombination, bool> handler) => HotKeys[code].Handler = handler;
    public HotKey GetHotKeyByCode(string code) => HotKeys.GetValueOrDefault(code);
}

public class MeshData(int capacityVertices, int capacityIndices, bool withNormals, bool withUv, bool withRgba, bool withFlags)
{
    public EnumDrawMode Mode;
    public readonly List<float> Xyz = new(capacityVertices * 3);
    public readonly List<int> Rgba = new(capacityVertices), Indices = new(capacityIndices);
    public int VerticesCount => Rgba.Count;
    public void SetMode(EnumDrawMode mode) => Mode = mode;
    public void AddVertexSkipTex(float x, float y, float z, int color) { Xyz.AddRange([x, y, z]); Rgba.Add(color); }
    public void AddIndex(int index) => Indices.Add(index);
}

public class MeshRef(MeshData mesh) : IDisposable
{
    public MeshData Mesh = mesh;
    public bool Disposed;
    /// <summary>
    /// Dispose only sets a flag, while the game's mesh reference frees its GPU buffers when
    /// disposed.
    /// </summary>
    public void Dispose() => Disposed = true;
}

public class LoadedTexture(ICoreClientAPI capi)
{
    public int TextureId, Width, Height;
    /// <summary>The drawn image, BGRA rows as Cairo paints them.</summary>
    public byte[] Pixels;
    /// <summary>
    /// Only the id is cleared here; the game's texture also deletes its OpenGL texture on dispose.
    /// </summary>
    public void Dispose() => TextureId = 0;
}

public class ShaderProgram
{
    public readonly Dictionary<string, object> Uniforms = [];
    /// <summary>
    /// Use and Stop have empty bodies, so no program is ever bound, whereas the game binds and
    /// unbinds the OpenGL shader program. The Uniform calls below only keep each value by name for
    /// reading back; the game sends it to the GPU.
    /// </summary>
    public void Use() { }
    public void Stop() { }
    public void Uniform(string name, float x, float y, float z) => Uniforms[name] = new[] { x, y, z };
    public void Uniform(string name, float value) => Uniforms[name] = value;
    public void Uniform(string name, Vec4f value) => Uniforms[name] = value;
    public void UniformMatrix(string name, float[] matrix) => Uniforms[name] = matrix;
}

public class ShaderManager
{
    readonly Dictionary<int, ShaderProgram> programs = [];
    public ShaderProgram GetProgram(int id) => programs.TryGetValue(id, out var program) ? program : programs[id] = new();
}

/// <summary>
/// The client's drawing calls. Nothing reaches a screen: 2D textures drawn are shown as a line each,
/// meshes and models drawn are kept in Drawn for tests to read.
/// </summary>
public class ClientRender(Action<string> show)
{
    public int FrameWidth = 1280, FrameHeight = 720;
    public double[] CameraMatrixOrigin = new double[16];
    public float[] CameraMatrixOriginf => [.. CameraMatrixOrigin.Select(value => (float)value)];
    public float[] CurrentProjectionMatrix = new Matrixf().Values;
    public float LineWidth = 1.6f;
    public ShaderProgram CurrentActiveShader = new();
    public readonly List<object> Drawn = [];
    /// <summary>
    /// These GL state calls have empty bodies, so depth testing, depth writes, blending and the
    /// matrix stack never change here, unlike the game, where each one sets the matching OpenGL
    /// state.
    /// </summary>
    public void GLDisableDepthTest() { }
    public void GLEnableDepthTest() { }
    public void GLDepthMask(bool on) { }
    public void GlToggleBlend(bool on) { }
    public void GlPushMatrix() { }
    public void GlPopMatrix() { }
    public void GlTranslate(double x, double y, double z) { }
    public void GlRotate(float angle, float x, float y, float z) { }
    /// <summary>
    /// UploadMesh and UpdateMesh only hold the MeshData in the reference, and RenderMesh records it
    /// in Drawn. The game copies the data into GPU buffers and draws from those.
    /// </summary>
    public MeshRef UploadMesh(MeshData mesh) => new(mesh);
    public void UpdateMesh(MeshRef meshRef, MeshData mesh) => meshRef.Mesh = mesh;
    public void RenderMesh(MeshRef meshRef) => Drawn.Add(meshRef.Mesh);
    public void RenderEntityToGui(float dt, Entity entity, double x, double y, double z, float yawDelta, float size, int color) => Drawn.Add(entity);
    public void Render2DTexture(int textureId, float x, float y, float width, float height, float z, Vec4f color) =>
        show($"texture {textureId} at {x:0},{y:0} size {width:0} alpha {color.W:0.00}");
}

public class ClientGui(ICoreClientAPI capi, Action<string> show)
{
    public readonly List<GuiDialog> OpenedGuis = [];
    int lastTexture;

    public void LoadOrUpdateCairoTexture(Cairo.ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture)
    {
        // The surface's bytes are kept on the texture object instead of being uploaded to the GPU
        // as the game does. A texture whose id is 0 gets the next number from lastTexture,
        // starting at 1.
        surface.Flush();
        intoTexture ??= new(capi);
        if (intoTexture.TextureId == 0) intoTexture.TextureId = ++lastTexture;
        (intoTexture.Width, intoTexture.Height, intoTexture.Pixels) = (surface.Width, surface.Height, surface.Data.ToArray());
    }

    public GuiComposer CreateCompo(string name, ElementBounds bounds) => new(bounds);
    public void Opened(GuiDialog dialog) { OpenedGuis.Add(dialog); show("dialog opened: " + dialog.DialogTitle); }
    public void Closed(GuiDialog dialog) { OpenedGuis.Remove(dialog); show("dialog closed: " + dialog.DialogTitle); }
}
