// Stand-in of the server half of the mod's combat channel (aegiscombat): loaded by the stand-in server
// beside the mod, it answers each message a client sends with the messages the client handles, computed
// from what it was sent and the server's world.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Aegis.Combat.Server;

public sealed class CombatServerSystem : ModSystem
{
    /// <summary>Server settings sent in every hello's answer; a test may change them before a player joins.</summary>
    public int IntervalMilliseconds = 500, HitPauseMilliseconds = 35;
    public bool Required, HitReports = true;
    const double sweepDegrees = 90, sweepHalfHeight = .75;
    sealed class Session
    {
        public long Id, Sequence, DebugUntil;
        public bool Open;
    }
    readonly Dictionary<string, Session> sessions = [];
    ICoreServerAPI api;
    IServerNetworkChannel channel;
    long lastSession;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        channel = api.Network.RegisterChannel(CombatProtocol.Channel);
        CombatProtocol.Register(channel);
        channel.SetMessageHandler<CombatHello>(onHello).SetMessageHandler<SwingRequest>(onSwing).SetMessageHandler<CombatHitReport>(onReport);
        api.Event.PlayerLeave += player => sessions.Remove(player.PlayerUID);
        api.ChatCommands.Create("aegisdebug").WithDescription("Shows combat debug views for N seconds").RequiresPrivilege(Privilege.controlserver).HandleWith(onDebug);
    }

    void onHello(IServerPlayer player, CombatHello hello)
    {
        bool enabled = hello.Protocol == CombatProtocol.Version && hello.HooksReady;
        var session = sessions[player.PlayerUID] = new() { Id = ++lastSession };
        channel.SendPacket(new CombatSettings
        {
            Protocol = CombatProtocol.Version, Session = session.Id, Enabled = enabled, MinimumIntervalMilliseconds = IntervalMilliseconds,
            Required = Required, HitReports = HitReports, HitPauseMilliseconds = HitPauseMilliseconds,
            Status = enabled ? "server-timed swings" : "client protocol or hooks do not match",
        }, player);
    }

    void onSwing(IServerPlayer player, SwingRequest request)
    {
        if (!sessions.TryGetValue(player.PlayerUID, out var session) || request.Session != session.Id) return;
        var entity = player.Entity;
        if (request.Phase == SwingPhase.Start)
        {
            // Sequences only grow within a session.
            if (request.Sequence <= session.Sequence || !CombatWeapons.TryGetTiming(entity.RightHandItemSlot, entity, IntervalMilliseconds, out var timing, request.Hand)) return;
            (session.Sequence, session.Open) = (request.Sequence, true);
            var animation = new SwingAnimation { Session = session.Id, Sequence = request.Sequence, Entity = entity.EntityId, Animation = timing.Animation, Hand = request.Hand };
            channel.SendPacket(animation, [.. api.Players.Where(other => other.PlayerUID != player.PlayerUID)]);
            return;
        }
        if (request.Sequence != session.Sequence || !session.Open) return;
        session.Open = false;
        if (request.Phase == SwingPhase.Cancel)
            channel.SendPacket(new SwingResult { Session = session.Id, Sequence = request.Sequence, Outcome = CombatOutcome.Cancelled, NextHand = request.Hand }, player);
        else resolve(player, session, request);
    }

    /// <summary>
    /// Casts the weapon's reach from the attacker's eyes along the request's aim; a greatsword sweeps a
    /// wedge and may hit several targets, any other weapon hits the nearest one.
    /// </summary>
    void resolve(IServerPlayer player, Session session, SwingRequest request)
    {
        var entity = player.Entity;
        var stack = CombatWeapons.GetAttackSlot(entity, request.Hand).Itemstack;
        float range = stack?.Collectible.GetAttackRange(stack) ?? 0, power = stack?.Collectible.AttackPower ?? 0;
        bool sweep = CombatWeapons.IsGreatsword(stack?.Collectible);
        var view = EntityPos.GetViewVector(request.Pitch, request.Yaw);
        CombatPoint origin = new(entity.Pos.X, entity.Pos.InternalY + entity.Properties.EyeHeight, entity.Pos.Z), direction = new(view.X, view.Y, view.Z);
        var hits = new List<(Entity Target, CombatBox Box, CombatPoint Contact)>();
        foreach (var target in api.World.GetEntitiesAround(entity.Pos.XYZ, range + 2, range + 2, other => other != entity && other.Alive))
        {
            var selection = target.SelectionBox;
            var box = new CombatBox(selection.X1, selection.Y1, selection.Z1, selection.X2, selection.Y2, selection.Z2).Translate(new(target.Pos.X, target.Pos.InternalY, target.Pos.Z));
            if (sweep ? CombatGeometry.TrySweepContact(origin, direction, range, sweepDegrees / 2 * Math.PI / 180, sweepHalfHeight, box, out var contact)
                : CombatGeometry.TryContact(origin, direction, range, 0, box, out contact)) hits.Add((target, box, contact));
        }
        hits = [.. hits.OrderBy(hit => (hit.Contact - origin).LengthSquared).Take(sweep ? CombatProtocol.MaximumSweepTargets : 1)];
        foreach (var (target, _, _) in hits)
        {
            target.Health -= power;
            channel.SendPacket(new SwingImpact { Session = session.Id, Sequence = request.Sequence, Target = target.EntityId }, player);
            if (target is EntityPlayer { Player: IServerPlayer hitPlayer }) channel.SendPacket(new CombatHitTaken { Attacker = entity.EntityId, X = entity.Pos.X, Z = entity.Pos.Z }, hitPlayer);
        }
        var outcome = hits.Count > 0 ? CombatOutcome.Damaged : CombatOutcome.Miss;
        // Impacts already voiced each hit, so the result is marked streamed.
        var nextHand = CombatWeapons.IsDualKnife(entity) && request.Hand == EnumHand.Right ? EnumHand.Left : EnumHand.Right;
        channel.SendPacket(new SwingResult { Session = session.Id, Sequence = request.Sequence, Outcome = outcome, Target = hits.Count > 0 ? hits[0].Target.EntityId : 0, HealthLost = power * hits.Count, TargetsHit = hits.Count, NextHand = nextHand, Streamed = hits.Count > 0 }, player);
        long left = session.DebugUntil - api.World.ElapsedMilliseconds;
        if (left <= 0) return;
        double[] point(CombatPoint at) => [at.X, at.Y, at.Z];
        channel.SendPacket(new CombatDebugView
        {
            Session = session.Id, Sequence = request.Sequence, Dimension = entity.Pos.Dimension, Seconds = (int)Math.Clamp((left + 999) / 1000, 1, 30), Outcome = outcome,
            Origin = point(origin), End = point(origin + direction * range), Contact = hits.Count > 0 ? point(hits[0].Contact) : [], Complete = true,
            SweepDegrees = sweep ? sweepDegrees : 0, SweepHalfHeight = sweep ? sweepHalfHeight : 0,
            Hits = [.. hits.Select(hit => new CombatDebugBox { Bounds = [hit.Box.MinX, hit.Box.MinY, hit.Box.MinZ, hit.Box.MaxX, hit.Box.MaxY, hit.Box.MaxZ], Outcome = CombatOutcome.Hit, Contact = point(hit.Contact) })],
        }, player);
    }

    /// <summary>Accepts a reported hit on a living entity other than the attacker whose contact lies within the weapon's reach.</summary>
    void onReport(IServerPlayer player, CombatHitReport report)
    {
        var entity = player.Entity;
        var stack = CombatWeapons.GetAttackSlot(entity, report.Hand)?.Itemstack;
        var target = api.World.GetEntityById(report.Target);
        var reason = !sessions.TryGetValue(player.PlayerUID, out var session) || report.Session != session.Id ? CombatHitReason.Session
            : target is not { Alive: true } || target == entity ? CombatHitReason.Target
            : report.Contact.Length != 3 || stack == null || new CombatPoint(target.Pos.X + report.Contact[0] - entity.Pos.X, target.Pos.InternalY + report.Contact[1] - entity.Pos.InternalY - entity.Properties.EyeHeight, target.Pos.Z + report.Contact[2] - entity.Pos.Z).LengthSquared
                > Math.Pow(stack.Collectible.GetAttackRange(stack) + 1, 2) ? CombatHitReason.Reach : CombatHitReason.Accepted;
        channel.SendPacket(new CombatHitAck { Session = report.Session, Sequence = report.Sequence, Target = report.Target, Reason = reason }, player);
    }

    TextCommandResult onDebug(TextCommandCallingArgs args)
    {
        if (args.Caller is not IServerPlayer player || !sessions.TryGetValue(player.PlayerUID, out var session)) return TextCommandResult.Success("No combat session");
        int seconds = int.TryParse(args.Args.FirstOrDefault(), out var asked) ? Math.Clamp(asked, 0, 30) : 10;
        session.DebugUntil = api.World.ElapsedMilliseconds + seconds * 1000L;
        channel.SendPacket(new CombatDebugView { Session = session.Id, Seconds = seconds }, player);
        return TextCommandResult.Success($"Combat debug views for {seconds} s");
    }
}
