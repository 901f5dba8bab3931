/*
 * Enumerations that name swing phases, combat outcomes, hit-check reasons and debug blockers for
 * the combat protocol.
 */
namespace Aegis.Combat;

public enum SwingPhase { Start, Contact, Cancel }
public enum CombatOutcome { Miss, Contact, Damaged, Immune, Denied, Invalid, Cancelled, Expired, Busy, Unavailable, Hit, Daze }
public enum CombatHitReason { Accepted, Session, Weapon, Window, Matrix, Size, Anchor, Reach, History, Target, Cover, Protection, Capacity, Rate }
public enum CombatDebugBlocker { None, Terrain, Body, Unloaded }
