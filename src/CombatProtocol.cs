/*
 * Declares the channel name, a protocol number and the message contracts sent over that channel,
 * serialised with protobuf-net. Register adds every contract to a channel in one chain. Most
 * messages carry a Session and Sequence pair, and targets, entities and attackers travel as long
 * values.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using System.ComponentModel;

namespace Aegis.Combat;

public static class CombatProtocol
{
    public const string Channel = "aegiscombat";
    public const int Version = 13;
    public const int MaximumSweepTargets = 8;

    public static void Register(INetworkChannel channel)
    {
        // Only the types listed here are registered on the channel, so a new message contract must
        // be added to this chain as well.
        channel.RegisterMessageType<CombatHello>()
            .RegisterMessageType<CombatSettings>()
            .RegisterMessageType<SwingRequest>()
            .RegisterMessageType<SwingResult>()
            .RegisterMessageType<CombatDebugView>()
            .RegisterMessageType<SwingAnimation>()
            .RegisterMessageType<SwingImpact>()
            .RegisterMessageType<CombatHitReport>()
            .RegisterMessageType<CombatHitAck>()
            .RegisterMessageType<CombatHitTaken>();
    }
}

/// <summary>
/// ProtoMember numbers are each field's identity on the wire. Renumbering a field breaks exchange
/// with peers that use the other numbering.
/// </summary>
[ProtoContract]
public sealed class CombatHello
{
    [ProtoMember(1)] public int Protocol { get; set; }
    [ProtoMember(2)] public bool HooksReady { get; set; }
}

[ProtoContract]
public sealed class CombatSettings
{
    [ProtoMember(1)] public int Protocol { get; set; }
    [ProtoMember(2)] public long Session { get; set; }
    [ProtoMember(3)] public bool Enabled { get; set; }
    [ProtoMember(4)] public int MinimumIntervalMilliseconds { get; set; }
    [ProtoMember(5)] public bool Required { get; set; }
    /// <summary>
    /// Initialised to an empty string, so a new instance never has a null status.
    /// </summary>
    [ProtoMember(6)] public string Status { get; set; } = "";
    // Messages without the hit pause field mean a 35 millisecond pause.
    [ProtoMember(7)] public bool HitReports { get; set; }
    /// <summary>
    /// DefaultValue tells protobuf-net that 35 is the default, so a value of 35 is left out when
    /// writing. The initialiser then makes an absent field read back as 35 instead of 0, so the two
    /// must change together.
    /// </summary>
    [ProtoMember(8)] [DefaultValue(35)] public int HitPauseMilliseconds { get; set; } = 35;
}

[ProtoContract]
public sealed class SwingRequest
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public SwingPhase Phase { get; set; }
    [ProtoMember(4)] public int Slot { get; set; }
    [ProtoMember(5)] public float Yaw { get; set; }
    [ProtoMember(6)] public float Pitch { get; set; }
    /// <summary>
    /// The same pairing applies here: Right is omitted on the wire and restored by the initialiser,
    /// so a message without this field means the right hand.
    /// </summary>
    [ProtoMember(7)] [DefaultValue(EnumHand.Right)] public EnumHand Hand { get; set; } = EnumHand.Right;
    [ProtoMember(8)] public bool Reports { get; set; }
}

[ProtoContract]
public sealed class SwingResult
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public CombatOutcome Outcome { get; set; }
    [ProtoMember(4)] public long Target { get; set; }
    [ProtoMember(5)] public float HealthLost { get; set; }
    [ProtoMember(6)] public int TargetsHit { get; set; }
    /// <summary>
    /// An absent NextHand reads back as Right by the same default rule.
    /// </summary>
    [ProtoMember(7)] [DefaultValue(EnumHand.Right)] public EnumHand NextHand { get; set; } = EnumHand.Right;
    [ProtoMember(8)] public bool Streamed { get; set; }
}

[ProtoContract]
public sealed class SwingAnimation
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public long Entity { get; set; }
    [ProtoMember(4)] public string Animation { get; set; } = "";
    [ProtoMember(5)] [DefaultValue(EnumHand.Right)] public EnumHand Hand { get; set; } = EnumHand.Right;
}

[ProtoContract]
public sealed class SwingImpact
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public long Target { get; set; }
}

/// <summary>
/// Server-resolved swing geometry for diagnostic display. Coordinates are
/// <c>x,y,z</c> triples in world coordinates.
/// </summary>
[ProtoContract]
public sealed class CombatDebugView
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public int Dimension { get; set; }
    [ProtoMember(4)] public int Seconds { get; set; }
    [ProtoMember(5)] public CombatOutcome Outcome { get; set; }
    [ProtoMember(6)] public int RewindMilliseconds { get; set; }
    [ProtoMember(7)] public double Radius { get; set; }
    [ProtoMember(8)] public bool UsedTolerance { get; set; }
    /// <summary>
    /// Arrays and lists start empty, and protobuf-net writes nothing for an empty one. A value that
    /// was never set therefore reads back as an empty array rather than null.
    /// </summary>
    [ProtoMember(9)] public double[] Origin { get; set; } = [];
    [ProtoMember(10)] public double[] End { get; set; } = [];
    [ProtoMember(11)] public double[] Contact { get; set; } = [];
    [ProtoMember(12)] public double[] CurrentContact { get; set; } = [];
    [ProtoMember(13)] public double[] EvaluatedBox { get; set; } = [];
    [ProtoMember(14)] public double[] CurrentBox { get; set; } = [];
    [ProtoMember(15)] public double[] Obstruction { get; set; } = [];
    [ProtoMember(16)] public CombatDebugBlocker Blocker { get; set; }
    [ProtoMember(17)] public List<CombatDebugBox> Candidates { get; set; } = [];
    [ProtoMember(18)] public double SweepDegrees { get; set; }
    [ProtoMember(19)] public double SweepHalfHeight { get; set; }
    [ProtoMember(20)] public List<CombatDebugBox> Hits { get; set; } = [];
    [ProtoMember(21)] public List<CombatDebugVolume> Volumes { get; set; } = [];
    [ProtoMember(22)] public bool Live { get; set; }
    [ProtoMember(23)] public bool Complete { get; set; }
    [ProtoMember(24)] public CombatHitReason ReportReason { get; set; }
    [ProtoMember(25)] public List<CombatDebugVolume> ReportedVolumes { get; set; } = [];
    [ProtoMember(26)] public bool ReportDiagnostic { get; set; }
}

/// <summary>A volume given by its corner points as <c>x,y,z</c> triples.</summary>
[ProtoContract]
public sealed class CombatDebugVolume
{
    [ProtoMember(1)] public double[] Corners { get; set; } = [];
}

[ProtoContract]
public sealed class CombatDebugBox
{
    [ProtoMember(1)] public double[] Bounds { get; set; } = [];
    [ProtoMember(2)] public CombatOutcome Outcome { get; set; }
    [ProtoMember(3)] public double[] Contact { get; set; } = [];
}

[ProtoContract]
public sealed class CombatHitReport
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public long Target { get; set; }
    [ProtoMember(4)] public float Frame { get; set; }
    [ProtoMember(5)] public float[] Matrix { get; set; } = [];
    [ProtoMember(6)] public double[] Origin { get; set; } = [];
    [ProtoMember(7)] public int Slot { get; set; }
    /// <summary>
    /// Unlike SwingRequest.Hand, no default is declared here, so an absent field reads as the
    /// enum's zero value.
    /// </summary>
    [ProtoMember(8)] public EnumHand Hand { get; set; }
    [ProtoMember(9)] public float Yaw { get; set; }
    [ProtoMember(10)] public float Pitch { get; set; }
    [ProtoMember(11)] public double[] Contact { get; set; } = [];
}

/// <summary>A hit taken from an attacker, with the horizontal position to mark.</summary>
[ProtoContract]
public sealed class CombatHitTaken
{
    [ProtoMember(1)] public long Attacker { get; set; }
    [ProtoMember(2)] public double X { get; set; }
    [ProtoMember(3)] public double Z { get; set; }
}

[ProtoContract]
public sealed class CombatHitAck
{
    [ProtoMember(1)] public long Session { get; set; }
    [ProtoMember(2)] public long Sequence { get; set; }
    [ProtoMember(3)] public long Target { get; set; }
    [ProtoMember(4)] public CombatHitReason Reason { get; set; }
}
