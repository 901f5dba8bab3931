/*
 * Unit tests of the mod's geometry and weapon rules: ray and wedge contact against boxes, turned
 * weapon volumes, contact shapes read from item attributes and shape assets, which items are
 * supported, swing timing and contact windows from animations, and the debug view's limits and
 * mesh. The pure geometry and debug tests call the static helpers directly. Tests that need items
 * build a bare game from the two assemblies, and those that need player a's hands or animations
 * use Play.Start. Every shape test rewrites the greatsword's contact attributes, so each rewrite
 * replaces the last.
 */
using Aegis.Combat;
using Aegis.Combat.Server;
using Host;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using static Aegis.Combat.CombatDebugRenderer;
using static Aegis.Combat.CombatGeometry;
using static Aegis.Combat.CombatWeapons;

namespace Tests;

public class GeometryTests
{
    const string knife = "aegiscombat:bowieknife", greatsword = "aegiscombat:greatsword";
    /// <summary>
    /// Yields 0 to n-1, each as a one-argument row, so a theory runs once per index into a table of
    /// faults.
    /// </summary>
    public static IEnumerable<object[]> Cases(int n) => Enumerable.Range(0, n).Select(i => new object[] { i });
    /// <summary>
    /// A game built from the mod's assembly and the server combat assembly, for tests that need
    /// only items, assets and the server API.
    /// </summary>
    static Game newGame() => new(typeof(CombatProtocol).Assembly, typeof(CombatServerSystem).Assembly);
    static EntityPlayer a(Game g) => g.Server.World.PlayerByUid("a").Entity;
    /// <summary>
    /// Reads the timing for player a's right-hand slot, with interval as the server minimum and the
    /// hand chosen.
    /// </summary>
    static bool timing(Game g, int interval, out WeaponTiming t, EnumHand hand = EnumHand.Right) =>
        TryGetTiming(a(g).RightHandItemSlot, a(g), interval, out t, hand);
    /// <summary>
    /// Replaces the greatsword's whole attribute tree with one aegiscombatContact entry, which is
    /// JSON null when json is null. It returns that same item, so each call undoes the one before.
    /// </summary>
    static Item contact(Game g, string json)
    {
        g.Items[greatsword].Attributes = new(JObject.Parse("{aegiscombatContact:" + (json ?? "null") + "}"));
        return g.Items[greatsword];
    }
    /// <summary>
    /// Uses a new CombatContactShape on each call, so no result comes from an earlier cache.
    /// </summary>
    static bool shape(Game g, Item item, out Cuboidf box) => new CombatContactShape().TryGet(g.Server, item, out box);
    /// <summary>
    /// Compares X1, Y1, Z1, X2, Y2, Z2 after rounding to four places, so float error in grown
    /// values does not fail the test.
    /// </summary>
    static void assertBox(Cuboidf b, params double[] e) => Assert.Equal(e, new[] { b.X1, b.Y1, b.Z1, b.X2, b.Y2, b.Z2 }.Select(v => Math.Round(v, 4)));

    [Fact]
    public void RayHitsNearFace()
    {
        Assert.True(TryContact(default, new(0, 0, 2), 3, 0, new(-1, -1, 1, 1, 1, 2), out var hit));
        // The contact lies on the box's near face at z 1, one unit ahead.
        Assert.Equal(new CombatPoint(0, 0, 1), hit);
        // A length-2 direction must not stretch reach 3 to 6.
        Assert.False(TryContact(default, new(0, 0, 2), 3, 0, new(-1, -1, 4, 1, 1, 5), out _));
    }

    [Fact]
    public void NearMissFindsClosestApproach()
    {
        // The ray passes the (1,1) edge 0.212 away, between two slab crossings.
        Assert.True(TryContact(new(-1, 0, 3.3), new(1, 0, -1), 6, .25, new(0, -1, 0, 1, 1, 1), out var hit));
        // Points on the ray are (-1+t, 0, 3.3-t), and the nearest one to the edge is (1.15, 0,
        // 1.15), yet the reported contact is the box point (1, 0, 1), not a point on the ray.
        Assert.Equal(new CombatPoint(1, 0, 1), hit);
    }

    // Each would touch the box if its check were missing.
    [Theory]
    [InlineData(0, -3, 1, 5, 0, 0, 0, -1)] // flat box
    [InlineData(0, 0, 1, 0, 0, -1, 1, -1)] // zero reach
    [InlineData(0, -3, 1, double.PositiveInfinity, 0, -1, 1, -1)]
    [InlineData(1.5, -3, 1, 5, -1, -1, 1, -1)] // negative radius
    [InlineData(0, -3, 1e-13, 5, 0, -1, 1, -1)] // no direction
    [InlineData(0, 0, 1, 2, 1, .5, 1, 2)] // contact (0.5,0,2) lies 2.06 away
    public void RayRefuses(double x, double z, double dz, double reach, double radius, double minX, double maxX, double minZ) =>
        Assert.False(TryContact(new(x, 0, z), new(0, 0, dz), reach, radius, new(minX, -1, minZ, maxX, 1, minZ + 1), out _));

    [Fact]
    public void SweepMeasuresPartInWedge()
    {
        // (1,0) is outside the ±26.6° wedge, (1,2) inside; aim height is ignored.
        Assert.True(TrySweepContact(new(9, 0, 5), new(0, 3, 1), 2.3, Math.Atan(.5), 1, new(10, 0, 5, 11, 1, 8), out var hit));
        // The contact (10, 7) is the box point (1, 2) from the origin. It lies on the wedge's
        // edge, since atan(1/2) is the half angle, and √5 ≈ 2.236 is within reach 2.3.
        Assert.Equal((10, 7), (Math.Round(hit.X, 9), Math.Round(hit.Z, 9)));
    }

    /// <summary>
    /// Every case aims from the origin with reach 3 and half height 1 at a unit cube whose low
    /// corner is (x, y, z).
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, Math.PI / 2, 1, 0, 0)] // half angle must stay below 90°
    [InlineData(0, 0, 1, .7, -.5, 1.5, 1)] // above the half height
    [InlineData(0, 1, 0, .7, -.5, 0, 1)] // straight up has no heading
    [InlineData(0, 0, 1, .3, -2.5, 0, 0)] // left of the wedge
    [InlineData(0, 0, 1, .7, -.5, .5, 3)] // 3 ahead and 0.5 up: 9.25 > 9
    public void SweepRefuses(double dx, double dy, double dz, double halfAngle, double x, double y, double z) =>
        Assert.False(TrySweepContact(default, new(dx, dy, dz), 3, halfAngle, 1, new(x, y, z, x + 1, y + 1, z + 1), out _));

    [Fact]
    public void WeaponTurnsAndFarPositionStaysPrecise()
    {
        // Turned 90° about Z the blade points along -X.
        CombatPoint at = new(30000.37, 110.2, -30000.61);
        // The unrotated blade runs 0 to 1 along Y. A quarter turn about Z lays it along X from -1
        // to 0, so it meets the first target, which spans -2 to -.5, and misses the second, which
        // spans .5 to 2.
        var blade = new CombatWeaponVolume(new Matrixf().RotateZ(MathF.PI / 2), new(0, 0, 0, .1, 1, .1), at);
        Assert.True(blade.TryContact(new CombatBox(-2, -1, -1, -.5, 1, 1).Translate(at), out var hit));
        // At 30000 a float steps by about 0.002, while eight places on the squared distance allow
        // an error of under about 0.0001, so the volume must keep its position in doubles.
        Assert.Equal(0, (hit - new CombatPoint(at.X - .5, at.Y, at.Z)).LengthSquared, 8);
        Assert.False(blade.TryContact(new CombatBox(.5, -1, -1, 2, 1, 1).Translate(at), out _));
    }

    [Fact]
    public void TargetInsideWeaponFound()
    {
        // No weapon edge reaches a target wholly inside the weapon.
        var big = new CombatWeaponVolume(new Matrixf().Translate(1, 0, 0).RotateZ(MathF.PI / 2), new(0, 0, 0, 1, 1, 1), new(10, 0, 0));
        Assert.True(big.TryContact(new(10.3, .4, .4, 10.5, .6, .6), out var hit));
        // The expected contact is the target's low corner.
        Assert.Equal(0, (hit - new CombatPoint(10.3, .4, .4)).LengthSquared, 8);
    }

    [Fact]
    public void PointWeaponTouchesInside()
    {
        // A volume of zero size still touches a box around it, at its own position.
        Assert.True(new CombatWeaponVolume(new Matrixf(), new(0, 0, 0, 0, 0, 0), new(5, 5, 5)).TryContact(new(4, 4, 4, 6, 6, 6), out var hit));
        Assert.Equal(new CombatPoint(5, 5, 5), hit);
    }

    [Fact]
    public void WarforkReachesOnLongestSideGreatswordGrows()
    {
        using var game = newGame();
        var shapes = new CombatContactShape();
        Assert.True(shapes.TryGet(game.Server, game.Items["aegiscombat:warfork"], out var box));
        // The warfork's box is 1/8 wide around .5, and its longest side, Y, runs to 2.75.
        assertBox(box, .4375, 0, .4375, .5625, 2.75, .5625);
        // The grown box, on the first call as from the cache.
        for (int call = 0; call < 2; call++)
        {
            Assert.True(shapes.TryGet(game.Server, game.Items[greatsword], out box));
            // Each bound lies .05 beyond a box of .4375..0.5625 by 0..2, for example .4375 - .05 =
            // .3875. The second pass shows the cached box is not grown again, which would give
            // .3375.
            assertBox(box, .3875, -.05, .3875, .6125, 2.05, .6125);
        }
    }

    [Theory]
    [InlineData("{elements:[]}")]
    [InlineData("{elements:['blade','']}")]
    [InlineData("{elements:['blade'],reachExtension:2.1}")]
    [InlineData("{elements:['blade'],reachExtension:-0.1}")]
    [InlineData("{elements:['blade'],grow:0.6}")]
    public void ShapeRefusesBadAttributes(string json)
    {
        using var game = newGame();
        // Each case rewrites only the contact attribute, and TryGet must answer false rather than
        // throw.
        Assert.False(shape(game, contact(game, json), out _));
    }

    [Fact]
    public void ShapeFollowsParentsNamesAndAutoFit()
    {
        using var game = newGame();
        // Shape coordinates are in sixteenths. The blade's from and to are offset by the hilt's
        // from (8, -16, 0), giving 8..24 by 0..16 by 0..16, that is .5..1.5 by 0..1 by 0..1.
        game.Assets.Files["aegiscombat:shapes/item/t.json"] = "{elements:[{name:'hilt',from:[8,-16,0],to:[9,0,1],children:[{name:'blade',from:[0,16,0],to:[16,32,16]}]}]}";
        var item = contact(game, "{elements:['BLADE'],reachExtension:0.5}");
        item.Shape.Base = new("aegiscombat:item/t");
        // The child cube sits on its parent's offset; the tie gives the reach to X.
        Assert.True(shape(game, item, out var box));
        // The element name matched although its case differs, and the .5 extension took X from 1.5
        // to 2.
        assertBox(box, .5, 0, 0, 2, 1, 1);
        // This replaces the element list, so autoFit spans every cube: the hilt's .5..0.5625 by
        // -1..0 joins the blade, giving .5..1.5 by -1..1 by 0..1.
        contact(game, "{autoFit:true}");
        Assert.True(shape(game, item, out box));
        assertBox(box, .5, -1, 0, 1.5, 1, 1);
        // An element name the shape does not contain throws InvalidDataException instead of
        // returning false.
        Assert.Throws<InvalidDataException>(() => shape(game, contact(game, "{elements:['guard']}"), out _));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("game:sword", true)]
    [InlineData("game:club", true)] // no tool type counts as a shield
    [InlineData("game:bag", false)]
    [InlineData(knife, true)]
    public void SupportsWeaponsOnly(string code, bool supported)
    {
        using var game = newGame();
        // A null code gives an empty slot, which must count as unsupported.
        Assert.Equal(supported, Supports(new DummySlot { Itemstack = code == null ? null : new(game.Items[code]) }));
    }

    [Fact]
    public void SupportsRefuses()
    {
        using var game = newGame();
        // Each item gets one change that Supports must refuse: the greatsword an axe tool type,
        // the warfork another domain, the sword an extra OnBeginHitEntity handler and the club no
        // behaviors.
        game.Items[greatsword].Tool = EnumTool.Axe;
        game.Items["aegiscombat:warfork"].Code = new("othermod", "warfork");
        game.Items["game:sword"].GetBehavior<CollectibleBehaviorAnimationAuthoritative>().OnBeginHitEntity += (_, _) => { };
        game.Items["game:club"].CollectibleBehaviors = [];
        Assert.All(new[] { greatsword, "aegiscombat:warfork", "game:sword", "game:club" },
            code => Assert.False(Supports(new DummySlot { Itemstack = new(game.Items[code]) })));
    }

    [Fact]
    public void SwordTimingFromHitFrame()
    {
        using var game = Play.Start();
        // Frame 12 at 30 fps is 400 ms; the interval is at least 100 ms more.
        Assert.True(timing(game, 0, out var t));
        // Interval 0 is passed, so 500 is the weapon's own figure: 400 ms plus the 100 ms margin.
        Assert.Equal(new WeaponTiming("swordhit", 12, 400, 500), t);
    }

    [Theory]
    [InlineData("game:sword", EnumHand.Right, "knifehit", 450)]
    [InlineData(knife, EnumHand.Right, "knifehit", 400)]
    [InlineData(knife, EnumHand.Left, "knifehit-left", 400)]
    [InlineData("game:sword", EnumHand.Left, null, 0)] // the left hand needs two knives
    public void KnifeTimingHandsAndMultipliers(string left, EnumHand hand, string animation, int interval)
    {
        using var game = Play.Start();
        game.Give("a", knife);
        // The right hand holds a knife and slot 11 holds the left item. With a server minimum of
        // 500, the interval is 450 with a sword beside the knife and 400 with two knives.
        game.Give("a", left, "hotbar", 11);
        Assert.Equal(animation != null, timing(game, 500, out var t, hand));
        if (animation != null) Assert.Equal(new WeaponTiming(animation, 10, 223, interval), t);
    }

    [Fact]
    public void GreatswordIntervalAndWindow()
    {
        using var game = Play.Start();
        game.Give("a", greatsword);
        // The greatsword's interval rises to a server minimum of 1000 but stays at 900 when the
        // server asks for only 500.
        Assert.True(timing(game, 1000, out var t) && t.IntervalMilliseconds == 1000);
        Assert.True(timing(game, 500, out t) && t.IntervalMilliseconds == 900);
        Assert.True(TryGetContactWindow(game.Items[greatsword], a(game), t, out float start, out float end));
        Assert.Equal((8f, 16f), (start, end));
    }

    [Fact]
    public void FastestUnscaledVariantSetsWindup()
    {
        using var game = Play.Start();
        var animations = a(game).Properties.Client.AnimationsByMetaCode;
        animations["swordhit-fp"] = new() { Code = "swordhit-fp", AnimationSpeed = 2 };
        // The variant scaled by walk speed, at speed 4, is passed over; the fastest other one, at
        // speed 2, halves the 400 ms windup to 200.
        animations["swordhit-ifp"] = new() { Code = "swordhit-ifp", AnimationSpeed = 4, MulWithWalkSpeed = true };
        Assert.True(timing(game, 0, out var t));
        Assert.Equal(200, t.WindupMilliseconds);
    }

    [Theory, MemberData(nameof(Cases), 7)]
    public void TimingRefuses(int fault)
    {
        using var game = Play.Start();
        var sword = game.Items["game:sword"];
        var hit = a(game).Properties.Client.AnimationsByMetaCode["swordhit"];
        // Each index applies one fault to an otherwise valid sword: a reach of 8.5 or 0, no hit
        // animation or one named none, a hit scaled by walk speed, speed 6, or a damage frame of
        // 151.
        new Action[] { () => sword.AttackRange = 8.5f, () => sword.AttackRange = 0, () => sword.HeldTpHitAnimation = null,
            () => sword.HeldTpHitAnimation = "none", () => hit.MulWithWalkSpeed = true, () => hit.AnimationSpeed = 6, () => hit.DamageAtFrame = 151 }[fault]();
        Assert.False(timing(game, 500, out _));
    }

    /// <summary>
    /// An end of -1 marks a refused case. Without explicit frames the window runs four frames
    /// either side of the hit frame, clamped to the animation: 28 gives 24..32 cut to 29, and 2
    /// gives -2..6 raised to 0. Animation OBB frames replace the item's, and a null json leaves no
    /// contact attribute.
    /// </summary>
    [Theory]
    [InlineData("{startFrame:5,endFrame:20}", null, 12f, 5f, 20f)]
    [InlineData("{startFrame:5,endFrame:20}", "{obbStartFrame:6,obbEndFrame:18}", 12f, 6f, 18f)]
    [InlineData("{}", null, 28f, 24f, 29f)] // cut to the 30-frame animation's last frame
    [InlineData("{}", null, 2f, 0f, 6f)]
    [InlineData("{endFrame:3}", null, 12f, 0f, -1f)]
    [InlineData(null, null, 12f, 0f, -1f)]
    public void ContactWindowRules(string json, string animation, float frame, float start, float end)
    {
        using var game = Play.Start();
        if (animation != null) a(game).Properties.Client.AnimationsByMetaCode["swordhit"].Attributes = new(JObject.Parse(animation));
        // Only the timing's hit frame is set; the windup and interval are zero.
        bool found = TryGetContactWindow(contact(game, json), a(game), new("swordhit", frame, 0, 0), out float s, out float e);
        Assert.Equal(end >= 0, found);
        if (found) Assert.Equal((start, end), (s, e));
    }

    /// <summary>
    /// A finished view of a ray 4 long along +Z at height 64; each fault below breaks it in one
    /// way.
    /// </summary>
    static CombatDebugView view(double length = 4) => new() { Sequence = 1, Seconds = 5, Origin = [0, 64, 0], End = [0, 64, length] };

    [Fact]
    public void FinishedViewDrawsRay()
    {
        Assert.True(IsValid(view()));
        // Mesh positions are relative to the origin, so the ray runs from (0, 0, 0) to (0, 0, 4).
        Assert.Equal([0, 0, 0, 0, 0, 4], BuildMesh(view()).Xyz);
    }

    [Fact]
    public void DebugLimitsInclusive()
    {
        // Every value sits on its limit: a ray of 8.001, 30 seconds, radius .25, a 160° sweep with
        // half height 1 and eight candidates. Below, 8.01, 31, .26, 161 and nine are each refused.
        var v = view(8.001);
        (v.Seconds, v.Radius, v.SweepDegrees, v.SweepHalfHeight) = (30, .25, 160, 1);
        v.Candidates = [.. Enumerable.Repeat(new CombatDebugBox(), 8)];
        Assert.True(IsValid(v));
    }

    /// <summary>
    /// Among the faults are a zero sequence, an end equal to the origin, a 10° sweep, a hit contact
    /// 129 ahead of a ray 4 long, 23 corner numbers, which are not a multiple of three, an
    /// evaluated box with no width in X, and a contact with two coordinates.
    /// </summary>
    static readonly Action<CombatDebugView>[] breaks = [v => v.Seconds = 0, v => v.Seconds = 31, v => v.Sequence = 0,
        v => v.Radius = .26, v => v.Radius = double.NaN, v => v.End = [0, 64, 0], v => v.End = [0, 64, 8.01],
        v => v.SweepDegrees = 10, v => (v.SweepDegrees, v.SweepHalfHeight) = (161, 1),
        v => v.Candidates = [.. Enumerable.Repeat(new CombatDebugBox(), 9)], v => v.Hits = [new() { Contact = [0, 64, 129] }],
        v => v.Volumes = [new() { Corners = new double[23] }], v => v.EvaluatedBox = [0, 64, 0, 0, 65, 1], v => v.Contact = [0, 64]];

    [Theory, MemberData(nameof(Cases), 14)]
    public void DebugViewRefused(int fault)
    {
        var v = view();
        breaks[fault](v);
        Assert.False(IsValid(v));
        // BuildMesh checks the view itself and throws rather than drawing a bad one.
        Assert.Throws<ArgumentException>(() => BuildMesh(v));
    }

    [Fact]
    public void SweepArcLevelFullLengthNotVertical()
    {
        var v = view();
        (v.End, v.SweepDegrees, v.SweepHalfHeight) = ([0, 67, 4], 90, .5);
        var xyz = BuildMesh(v).Xyz;
        // The 3-4-5 ray's arc centre lies level, 5 ahead.
        Assert.Equal(5, Enumerable.Range(0, xyz.Count / 3).Max(i => xyz[i * 3 + 2]), 5);
        // Straight up there is no heading, so only the ray's two vertices are drawn.
        v.End = [0, 68, 0];
        Assert.Equal(2, BuildMesh(v).VerticesCount);
    }

    [Fact]
    public void ToleranceProjectionClamped()
    {
        var v = view();
        (v.Live, v.UsedTolerance, v.Contact) = (true, true, [.2, 64, 6]);
        // The contact's projection onto the ray, z 6, is clamped to the ray's end at 4, so the
        // last segment runs from (0, 0, 4) to the contact at (.2, 0, 6).
        Assert.Equal([0, 0, 4, .2f, 0, 6], BuildMesh(v).Xyz[^6..]);
    }

    [Fact]
    public void HitAngleFollowsViewTurn()
    {
        // The matrix values are floats widened to doubles.
        double[] turned = [.. new Matrixf().RotateY(MathF.PI / 2).Translate(40, 0, -70).Values.Select(v => (double)v)];
        // Turned a quarter: world +X is ahead (0) and world +Z toward view x (π/2).
        Assert.Equal(0, CombatHitIndicator.ScreenAngle(turned, 1, 0), 5);
        // Both angles match a pure quarter turn, so the translation does not shift them.
        Assert.Equal(Math.PI / 2, CombatHitIndicator.ScreenAngle(turned, 0, 1), 5);
    }
}
