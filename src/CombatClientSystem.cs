/*
 * Runs the client half of a server-checked melee swing protocol. On load it registers a network
 * channel and renderers, then installs Harmony patches on the stock authoritative attack start,
 * its native hit, animation progress and position interpolation, and finally ticks every 20 ms. A
 * supported swing goes through begin, which takes a new sequence number and sends Start. A frame
 * callback on the driven animation then calls contact, which sends Contact, unless onTick first
 * sends Cancel because the slot, weapon, liveness or animation changed. Server replies are
 * filtered by session and sequence, so late answers cannot overwrite newer state, and optional hit
 * reports sweep the weapon each tick to send predicted hits with local feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
namespace Aegis.Combat
{
    /// <summary>
    /// Loads only on the client side and keeps all swing state for the local player. The running
    /// instance is published through a static field so the static Harmony patch methods can reach
    /// it.
    /// </summary>
    public sealed class CombatClientSystem : ModSystem
    {
        /// <summary>
        /// Instance read by every static patch method; Dispose clears it only while it still points
        /// at this instance.
        /// </summary>
        static CombatClientSystem active;
        /// <summary>
        /// One Harmony id both installs the patches and lets UnpatchAll remove exactly these, in
        /// the failure path and in Dispose.
        /// </summary>
        private readonly Harmony harmony = new("aegiscombat.client");
        /// <summary>
        /// Behaviors whose attack start this system took over; beforeNativeContact suppresses
        /// hitEntity only for these, so other behaviors keep stock hits.
        /// </summary>
        private readonly HashSet<CollectibleBehaviorAnimationAuthoritative> ownedBehaviors = new();
        /// <summary>
        /// Frame callbacks added to callbackOwner's trigger list for the current swing, kept so
        /// clearCallbacks can remove exactly them and nothing else.
        /// </summary>
        private readonly List<AnimFrameCallback> callbacks = new();
        /// <summary>
        /// Newest (session, sequence) replayed per remote entity; onAnimation ignores anything not
        /// newer within the same session.
        /// </summary>
        private readonly Dictionary<long, (long Session, long Sequence)> observedSwings = new();
        private AnimationManager callbackOwner;
        /// <summary>
        /// Trigger count before the swing starts, so afterStart can collect only the triggers added
        /// since.
        /// </summary>
        private int firstTrigger;
        private ICoreClientAPI api;
        private IClientNetworkChannel channel;
        private CombatSettings settings;
        /// <summary>
        /// pending is the in-flight swing id and is 0 when none; readyAt is the earliest time a new
        /// swing may begin; expiresAt is the deadline after which onTick cancels the pending swing.
        /// </summary>
        private long listener, nextHello, sequence, pending, readyAt, expiresAt;
        private EnumHand hand = EnumHand.Right;
        /// <summary>
        /// Hand the next dual-knife swing will use; begin resets it to Right whenever the weapon
        /// pair or slot changed.
        /// </summary>
        private EnumHand nextKnifeHand = EnumHand.Right;
        /// <summary>
        /// Weapon snapshots compared by reference against the live slots; any swap cancels the
        /// pending swing.
        /// </summary>
        private ItemStack weapon;
        private int slotNumber;
        private ItemStack offhandWeapon;
        private string animation = "";
        /// <summary>
        /// sawAnimation latches once the swing animation is seen running, so its later end without
        /// contact counts as a cancel.
        /// </summary>
        private bool hooksReady, sawAnimation;
        /// <summary>
        /// resultSequence is the highest sequence with an accepted result; impactSequence is the
        /// swing whose impacts are being counted; the native counters only feed the status command.
        /// </summary>
        private long resultSequence, impactSequence, nativeStarts, nativeContacts;
        /// <summary>
        /// Targets already sounded for impactSequence, capped at the sweep maximum.
        /// </summary>
        private readonly HashSet<long> impactTargets = new();
        private CombatDebugRenderer debug;
        private CombatHitIndicator indicator;
        private readonly CombatWeaponPose reportPoses = new();
        /// <summary>
        /// Per target of the reported swing: whether the server accepted the hit, and when an
        /// unanswered report may be sent again.
        /// </summary>
        private readonly Dictionary<long, (bool Accepted, long RetryAt)> predictedTargets = new();
        /// <summary>
        /// With 3 queued positions the catch-up speed becomes at least 1 + 2 * 0.5 = 2.
        /// </summary>
        private const float catchUpPerQueued = .5f;
        private static readonly AssetLocation contactSound = new("game:sounds/player/slap");
        /// <summary>
        /// freezeUntil ends the hit pause; reportStart is the time the reported swing began and
        /// drives the frame estimate.
        /// </summary>
        private long reportSequence, reportStart, freezeUntil;
        private bool reportActive, pausedSwing;
        private RunningAnimation frozenAnimation;
        private float reportFrame;
        private CombatWeaponMotion reportMotion;
        public SwingResult LastResult { get; private set; }
        /// <summary>
        /// The server's protocol must match the version sent in the hello.
        /// </summary>
        public bool Enabled => hooksReady && settings?.Enabled == true && settings.Protocol == CombatProtocol.Version;
        public override bool ShouldLoad(EnumAppSide side) { return side == EnumAppSide.Client; }
        /// <summary>
        /// The channel is registered before its handlers, and patching happens last in a try block,
        /// so a failed hook leaves networking and renderers in place.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            this.api = api;
            active = this;
            channel = api.Network.RegisterChannel(CombatProtocol.Channel);
            CombatProtocol.Register(channel);
            // CombatHitTaken goes straight to the on-screen hit indicator; every other message
            // passes through its own session and sequence filter.
            channel.SetMessageHandler<CombatSettings>(onSettings).SetMessageHandler<SwingResult>(onResult).SetMessageHandler<CombatDebugView>(onDebug).SetMessageHandler<SwingAnimation>(onAnimation).SetMessageHandler<SwingImpact>(onImpact).SetMessageHandler<CombatHitAck>(onHitAck).SetMessageHandler<CombatHitTaken>(hit => indicator.Hit(hit.X, hit.Z));
            debug = new CombatDebugRenderer(api);
            indicator = new CombatHitIndicator(api); api.Event.RegisterRenderer(indicator, EnumRenderStage.Ortho, "aegiscombat-hitindicator");
            CombatTrails.Rendered = renderWeapon;
            api.Event.RegisterRenderer(debug, EnumRenderStage.AfterOIT, "aegiscombat-debug");
            try
            {
                // Lets the animation patches ask whether the local player's swing animation is
                // driven here rather than natively.
                CombatAnimations.ClientOwns = entity => ownsAnimation(entity);
                CombatAnimations.Patch(harmony);
                CombatTrails.Patch(harmony);
                // Progress prefix that can zero the time step to apply the hit pause.
                harmony.Patch(AccessTools.Method(typeof(RunningAnimation), nameof(RunningAnimation.Progress)), prefix: new HarmonyMethod(typeof(CombatClientSystem), nameof(beforeProgress)));
                var behavior = typeof(CollectibleBehaviorAnimationAuthoritative);
                // Prefix and postfix pair; the prefix's __state carries the swing sequence into
                // the postfix.
                harmony.Patch(AccessTools.Method(behavior, nameof(CollectibleBehaviorAnimationAuthoritative.OnHeldAttackStart)), new HarmonyMethod(typeof(CombatClientSystem), nameof(beforeStart)), new HarmonyMethod(typeof(CombatClientSystem), nameof(afterStart)));
                // Native registration has no entity-owner key. Block only our
                // exact contact behavior instance before callbacks are stamped.
                harmony.Patch(AccessTools.Method(behavior, nameof(CollectibleBehaviorAnimationAuthoritative.hitEntity)), prefix: new HarmonyMethod(typeof(CombatClientSystem), nameof(beforeNativeContact)));
                // Looked up by name; a missing type throws so the catch block removes every patch
                // already applied.
                var interpolation = AccessTools.TypeByName("EntityBehaviorInterpolatePosition") ?? throw new MissingMemberException("Native position interpolation is unavailable.");
                harmony.Patch(AccessTools.Method(interpolation, "OnRenderFrame"), prefix: new HarmonyMethod(typeof(CombatClientSystem), nameof(catchUp)));
                // Set only after every patch succeeded; Enabled depends on it.
                hooksReady = true;
            }
            catch (Exception exception)
            {
                // Native timing remains usable if optional hooks drift.
                harmony.UnpatchAll(harmony.Id);
                CombatTrails.Rendered = null;
                api.Logger.Error("Aegis Combat: client hooks unavailable: {0}", exception);
            }
            // Registered even when the hooks failed, so the hello still reaches the server and
            // reports HooksReady false.
            listener = api.Event.RegisterGameTickListener(onTick, 20);
            api.Event.LeaveWorld += onLeave;
            api.ChatCommands.Create("aegiscombat").WithDescription(Lang.Get("aegiscombat:client-status-description")).RequiresPrivilege(Privilege.chat).HandleWith(onStatus);
        }
        /// <summary>
        /// A different session, including the very first settings when none were held, wipes all
        /// swing, report and debug state so ids from an earlier connection cannot match.
        /// </summary>
        private void onSettings(CombatSettings value)
        {
            api.Logger.Notification("Aegis Combat: client hooks {0}, server enabled {1}, protocol {2}, server status: {3}", hooksReady, value.Enabled, value.Protocol, value.Status);
            if (settings?.Session != value.Session)
            {
                clearReports(); pending = 0; clearCallbacks(); readyAt = 0; weapon = null; offhandWeapon = null; nextKnifeHand = EnumHand.Right; sequence = 0; resultSequence = 0; impactSequence = 0; impactTargets.Clear(); observedSwings.Clear(); LastResult = null; debug.Clear();
            }
            settings = value;
            // Evaluated after settings is replaced. For example, a required server with a 50 ms
            // minimum interval, or a client whose hooks failed, shows the incompatibility error.
            if (value.Required && (!Enabled || value.MinimumIntervalMilliseconds is < 100 or > 3000)) api.TriggerIngameError(this, "aegiscombat-incompatible", Lang.Get("aegiscombat:incompatible"));
        }
        private TextCommandResult onStatus(TextCommandCallingArgs args)
        {
            ItemSlot slot = api.World.Player?.InventoryManager.ActiveHotbarSlot;
            // Before settings arrive, the timing check falls back to the default interval.
            bool supported = slot != null && api.World.Player?.Entity is EntityPlayer playerEntity && CombatWeapons.TryGetTiming(slot, playerEntity, settings?.MinimumIntervalMilliseconds ?? CombatTiming.DefaultIntervalMilliseconds, out _);
            return TextCommandResult.Success(Lang.Get("aegiscombat:client-status", hooksReady, channel.Connected, settings != null, Enabled, settings?.Status ?? Lang.Get("aegiscombat:waiting-settings"), slot?.Itemstack?.Collectible.Code?.ToString() ?? "empty", CombatWeapons.Supports(slot), supported, nativeStarts, sequence, nativeContacts, pending, LastResult?.Outcome.ToString() ?? "none", settings?.Protocol ?? 0, CombatProtocol.Version, debug.Count));
        }
        /// <summary>
        /// Shows server diagnostics in the debug renderer and chat, but only for views that belong
        /// to the current session.
        /// </summary>
        private void onDebug(CombatDebugView view)
        {
            // Late, lost, or disconnected diagnostics belong to a previous
            // world; never let them replace the newly joined connection state.
            if (view.Session != settings?.Session) return;
            // Sequence 0 with 1 to 30 seconds is a preview switch rather than a swing view.
            if (view.Sequence == 0 && view.Seconds is > 0 and <= 30)
            {
                // In-session, client-owned aiming preview. Request-contact
                // reports stay hidden; server/live-contact replay turns it on.
                debug.PreviewEnabled = true; return;
            }
            // Zero seconds clears all shown views.
            if (view.Seconds == 0) { debug.Clear(); return; }
            // Chat output follows only for views the renderer accepted.
            if (!debug.Add(view)) return;
            if (view.ReportDiagnostic) { api.ShowChatMessage(Lang.Get("aegiscombat:report-result", view.ReportReason, view.Sequence)); return; }
            // Live views print nothing until they are complete.
            if (view.Live && !view.Complete) return;
            // Live views describe weapon-motion contact; sweeps count only Hit and Daze outcomes;
            // otherwise the text tells tolerance contact from direct contact.
            string contact = view.Live ? Lang.Get("aegiscombat:weapon-motion-contact") : view.SweepDegrees > 0
                ? Lang.Get("aegiscombat:sweep-contact", view.Hits.Count(hit => hit.Outcome is CombatOutcome.Hit or CombatOutcome.Daze))
                : Lang.Get(view.UsedTolerance ? "aegiscombat:tolerance-contact" : "aegiscombat:direct-contact");
            api.ShowChatMessage(Lang.Get("aegiscombat:debug-result", view.Sequence, view.Outcome, view.RewindMilliseconds, view.Radius, contact, view.Blocker));
        }
        /// <summary>
        /// True only while Enabled, for the local player, when the right-hand item has swing timing
        /// at the current interval.
        /// </summary>
        private bool ownsAnimation(EntityPlayer entity) => Enabled && entity == api.World.Player?.Entity && CombatWeapons.TryGetTiming(entity.RightHandItemSlot, entity, settings.MinimumIntervalMilliseconds, out _);
        /// <summary>
        /// Replays other players' swings so their animation matches the server's order.
        /// </summary>
        private void onAnimation(SwingAnimation value)
        {
            // Drops the message for the local player, dead players, other dimensions, weapons
            // without timing, or an animation that differs from the one timed for that hand.
            if (!Enabled || value.Session <= 0 || value.Sequence <= 0 || api.World.GetEntityById(value.Entity) is not EntityPlayer entity || entity == api.World.Player?.Entity || !entity.Alive || entity.Pos.Dimension != api.World.Player.Entity.Pos.Dimension || !CombatWeapons.TryGetTiming(entity.RightHandItemSlot, entity, settings.MinimumIntervalMilliseconds, out var timing, value.Hand) || timing.Animation != value.Animation) return;
            // For sequence 5 already seen in the same session, a duplicate or older message (5 or
            // lower) is ignored.
            if (observedSwings.TryGetValue(value.Entity, out var observed) && observed.Session == value.Session && observed.Sequence >= value.Sequence) return;
            observedSwings[value.Entity] = (value.Session, value.Sequence);
            CombatAnimations.Restart(entity, value.Animation, value.Hand);
        }
        /// <summary>
        /// Plays the contact sound once per target for the newest unresolved swing.
        /// </summary>
        private void onImpact(SwingImpact impact)
        {
            // Accepts only swings after the last result and no later than the last sent. With
            // sequence 7 and resultSequence 5, impacts for 6 and 7 pass and impacts for 5 are
            // dropped.
            if (impact.Session != settings?.Session || impact.Sequence <= resultSequence || impact.Sequence > sequence || impact.Sequence < impactSequence || impact.Target <= 0) return;
            // A newer swing restarts the per-target set.
            if (impact.Sequence != impactSequence) { impactSequence = impact.Sequence; impactTargets.Clear(); }
            if (impactTargets.Count >= CombatProtocol.MaximumSweepTargets || !impactTargets.Add(impact.Target)) return;
            // Skips the sound if a hit report already played it for this target.
            if (impact.Sequence != reportSequence || !predictedTargets.ContainsKey(impact.Target)) api.World.PlaySoundAt(contactSound, api.World.Player.Entity, null, false, 16, .35f);
        }
        /// <summary>
        /// Applies the authoritative result for a swing; results for the same or older sequences
        /// are ignored.
        /// </summary>
        private void onResult(SwingResult result)
        {
            if (result.Session != settings?.Session || result.Sequence <= resultSequence || result.Sequence > sequence) return;
            resultSequence = result.Sequence;
            LastResult = result;
            // A strict ordered answer is terminal; never overlay a stale
            // prediction that expires after this authoritative result.
            if (result.Sequence == reportSequence) { reportActive = false; frozenAnimation = null; }
            // If the newest attack already finished, its exact result is the
            // earliest safe point to retire the selected direction.
            if (result.Sequence == sequence && result.NextHand is EnumHand.Right or EnumHand.Left) nextKnifeHand = result.NextHand;
            // Ends the in-flight swing so its pending frame callback can no longer send Contact.
            if (result.Sequence == pending) { pending = 0;  clearCallbacks(); }
            // Only damaging, non-streamed results that were not already predicted by a hit report
            // play the sound here.
            if (result.Outcome == CombatOutcome.Damaged && !result.Streamed && (result.Sequence != reportSequence || !predictedTargets.ContainsKey(result.Target))) api.World.PlaySoundAt(contactSound, api.World.Player.Entity, null, false, 16, .35f);
        }
        /// <summary>
        /// Every 20 ms: sends the hello, advances hit reports, and cancels the pending swing when
        /// its preconditions break.
        /// </summary>
        private void onTick(float dt)
        {
            if (api.World.Player?.Entity == null || !channel.Connected) return;
            long now = api.World.ElapsedMilliseconds;
            // Resends the hello every 2 seconds until the first settings arrive.
            if (settings == null && now >= nextHello) { nextHello = now + 2000; channel.SendPacket(new CombatHello { Protocol = CombatProtocol.Version, HooksReady = hooksReady }); }
            // Runs before the pending check, because reports and the hit pause outlive the swing's
            // contact.
            tickReports(now);
            if (pending == 0) return;
            var player = api.World.Player;
            bool running = player.Entity.AnimManager.IsAnimationActive(animation);
            if (running) sawAnimation = true;
            // Cancels on loss of Enabled, death, a slot or weapon change, a timeout, or an
            // animation that ran and stopped without reaching contact.
            if (!Enabled || !player.Entity.Alive || player.InventoryManager.ActiveHotbarSlotNumber != slotNumber || player.InventoryManager.ActiveHotbarSlot.Itemstack != weapon || (offhandWeapon != null && player.Entity.LeftHandItemSlot?.Itemstack != offhandWeapon) || now > expiresAt || sawAnimation && !running) { send(SwingPhase.Cancel, pending); pending = 0; clearCallbacks(); }
        }
        /// <summary>
        /// Returns -1 when stock handling should proceed, 0 when the click must be swallowed
        /// (cooldown, mounted, dead or already pending), and otherwise the new sequence number.
        /// </summary>
        private long begin(ItemSlot slot, EntityAgent entity, out WeaponTiming timing)
        {
            timing = default;
            bool dualKnife = CombatWeapons.IsDualKnife(entity);
            int activeSlot = api.World.Player.InventoryManager.ActiveHotbarSlotNumber;
            // Alternation restarts on the right hand unless the same dual-knife pair in the same
            // slot is still held.
            if (!dualKnife || weapon != slot.Itemstack || offhandWeapon != entity.LeftHandItemSlot?.Itemstack || slotNumber != activeSlot) nextKnifeHand = EnumHand.Right;
            var selected = dualKnife ? nextKnifeHand : EnumHand.Right;
            if (!CombatWeapons.TryGetTiming(slot, entity, settings.MinimumIntervalMilliseconds, out timing, selected)) return -1;
            long now = api.World.ElapsedMilliseconds;
            // Cooldown and single-flight rule: at most one pending swing, and none before readyAt.
            if (!entity.Alive || entity.MountedOn != null || pending != 0 || now < readyAt) return 0;
            if (entity is not EntityPlayer || entity.AnimManager is not PlayerAnimationManager manager) return -1;
            clearCallbacks();
            callbackOwner = manager;
            // Recorded before the native start runs so its triggers can be separated out later.
            firstTrigger = manager.Triggers?.Count ?? 0;
            // The first swing of a session gets id 1; ids only grow, which the result and impact
            // filters rely on.
            pending = ++sequence;
            slotNumber = api.World.Player.InventoryManager.ActiveHotbarSlotNumber;
            weapon = slot.Itemstack;
            offhandWeapon = dualKnife ? entity.LeftHandItemSlot.Itemstack : null;
            hand = selected;
            // After a right-hand dual-knife swing the next one uses the left hand; any other swing
            // resets to the right.
            nextKnifeHand = dualKnife && hand == EnumHand.Right ? EnumHand.Left : EnumHand.Right;
            animation = timing.Animation;
            sawAnimation = false;
            // With a 600 ms interval and 400 ms windup, the next swing is allowed 600 ms later and
            // the swing expires 1900 ms later.
            readyAt = now + timing.IntervalMilliseconds;
            expiresAt = now + timing.WindupMilliseconds + 1500;
            beginReports(entity as EntityPlayer);
            send(SwingPhase.Start, pending);
            return pending;
        }
        /// <summary>
        /// Frame callback target. An id that no longer equals pending belongs to a cancelled or
        /// replaced swing and does nothing.
        /// </summary>
        private void contact(long id, EntityAgent entity)
        {
            if (!Enabled || pending != id || !entity.Alive || entity != api.World.Player.Entity) return;
            // Weapon motion has moved off the body; validate contact at frame
            // retirement, just before the native impact is allowed to happen.
            if (api.World.Player.InventoryManager.ActiveHotbarSlotNumber != slotNumber || api.World.Player.InventoryManager.ActiveHotbarSlot.Itemstack != weapon || (offhandWeapon != null && entity.LeftHandItemSlot?.Itemstack != offhandWeapon))
            {
                send(SwingPhase.Cancel, id);
                pending = 0;
                clearCallbacks();
                return;
            }
            // Contact is reported once, then the pending state and its callbacks are dropped.
            send(SwingPhase.Contact, id); pending = 0; clearCallbacks();
            entity.Attributes.SetInt("didattack", 1);
            api.World.AddCameraShake(.25f);
        }
        /// <summary>
        /// Every request carries the slot, the current yaw and pitch, and the hand. Reports tells
        /// the server whether hit reports follow for this id.
        /// </summary>
        private void send(SwingPhase phase, long id)
        {
            var player = api.World.Player.Entity;
            // Cancelling the reported swing also ends reporting and any hit pause.
            if (phase == SwingPhase.Cancel && id == reportSequence) { reportActive = false; frozenAnimation = null; }
            channel.SendPacket(new SwingRequest { Session = settings.Session, Sequence = id, Phase = phase, Slot = slotNumber, Yaw = player.Pos.Yaw, Pitch = player.Pos.Pitch, Hand = hand, Reports = reportSequence == id });
        }
        /// <summary>
        /// __state stays -1 when the stock start runs untouched, 0 when the click is swallowed, and
        /// is the sequence when this system owns the swing.
        /// </summary>
        private static bool beforeStart(CollectibleBehaviorAnimationAuthoritative __instance, ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handHandling, ref EnumHandling handling, out long __state)
        {
            __state = -1;
            var client = active;
            // Counts every native start by the local player, owned or not, for the status command.
            if (client != null && byEntity == client.api.World.Player?.Entity) client.nativeStarts++;
            // Subclasses and unsupported weapons use stock prediction and
            // stock attack packets.
            if (client?.Enabled != true || __instance.GetType() != typeof(CollectibleBehaviorAnimationAuthoritative) || byEntity != client.api.World.Player?.Entity || !CombatWeapons.Supports(slot)) return true;
            __state = client.begin(slot, byEntity, out _);
            if (__state > 0)
            {
                client.ownedBehaviors.Add(__instance);
                // A left-hand swing starts the offhand weapon's own behavior and skips the
                // right-hand original; both behaviors are marked owned so neither deals native
                // hits.
                if (client.hand == EnumHand.Left)
                {
                    var offhand = byEntity.LeftHandItemSlot;
                    var behavior = offhand.Itemstack.Collectible.GetBehavior<CollectibleBehaviorAnimationAuthoritative>();
                    client.ownedBehaviors.Add(behavior);
                    behavior.StartAttack(offhand, byEntity);
                    handling = EnumHandling.PreventSubsequent;
                    handHandling = EnumHandHandling.PreventDefault;
                    return false;
                }
            }
            if (__state == 0) { handling = EnumHandling.PreventSubsequent; handHandling = EnumHandHandling.PreventDefault; return false; }
            return true;
        }
        /// <summary>
        /// For owned swings, restarts the timed animation and registers the contact callback at the
        /// timing frame.
        /// </summary>
        private static void afterStart(ItemSlot slot, EntityAgent byEntity, long __state)
        {
            var client = active;
            if (client == null || __state <= 0 || !CombatWeapons.TryGetTiming(slot, byEntity, client.settings.MinimumIntervalMilliseconds, out var timing, client.hand)) return;
            CombatAnimations.Restart((EntityPlayer)byEntity, timing.Animation, client.hand);
            long id = __state;
            // Native authoritative work stays hidden; the driven animation
            // frame, not network round-trip time, decides physical contact.
            byEntity.AnimManager.RegisterFrameCallback(new() { Animation = timing.Animation, Frame = timing.Frame, Callback = () => client.contact(id, byEntity) });
            // Collects every trigger added since begin, including the one just registered, so
            // clearCallbacks can remove them.
            if (client.callbackOwner?.Triggers != null) client.callbacks.AddRange(client.callbackOwner.Triggers.Skip(client.firstTrigger));
        }
        /// <summary>
        /// Returns false, skipping the native hit, only for the local player on an owned behavior;
        /// everything else proceeds.
        /// </summary>
        private static bool beforeNativeContact(CollectibleBehaviorAnimationAuthoritative __instance, EntityAgent byEntity)
        {
            if (active != null && byEntity == active.api.World.Player?.Entity) active.nativeContacts++;
            return active?.ownedBehaviors == null || byEntity != active.api.World.Player?.Entity || !active.ownedBehaviors.Contains(__instance);
        }
        /// <summary>
        /// Removes only this swing's triggers from the manager that owns them, then forgets both.
        /// </summary>
        private void clearCallbacks() { if (callbackOwner?.Triggers != null) foreach (var callback in callbacks) callbackOwner.Triggers.Remove(callback); callbacks.Clear(); callbackOwner = null; }
        /// <summary>
        /// Clearing settings makes Enabled false and restarts the hello; ids are reset when the
        /// next session's settings arrive.
        /// </summary>
        private void onLeave()
        {
            clearReports(); settings = null; impactSequence = 0; impactTargets.Clear(); clearCallbacks(); ownedBehaviors.Clear(); observedSwings.Clear(); pending = 0; readyAt = 0; nextHello = 0; weapon = null; offhandWeapon = null; nextKnifeHand = EnumHand.Right; LastResult = null; nativeStarts = 0; nativeContacts = 0; debug.Clear(); CombatTrails.Clear();
        }
        /// <summary>
        /// Field-injected prefix. With 1 queued position the speed is unchanged; with 4 it becomes
        /// at least 2.5.
        /// </summary>
        private static void catchUp(EntityBehavior __instance, int ___queueCount, ref float ___targetSpeed)
        {
            // The owner's injected nominal pulse is still one interval long;
            // target speed proportionally shortens the visible animation.
            if (___queueCount >= 2 && __instance.entity is EntityPlayer && __instance.entity == active?.api.World.Player?.Entity) ___targetSpeed = Math.Max(___targetSpeed, 1 + (___queueCount - 1) * catchUpPerQueued);
        }
        /// <summary>
        /// Undoes patches, callbacks, renderers, the tick listener and the leave handler; the
        /// static hooks are cleared only if they still belong to this instance.
        /// </summary>
        public override void Dispose()
        {
            harmony.UnpatchAll(harmony.Id); CombatTrails.Rendered = null; clearCallbacks();
            debug?.Dispose(); if (api != null) { if (indicator != null) { api.Event.UnregisterRenderer(indicator, EnumRenderStage.Ortho); indicator.Dispose(); } api.Event.UnregisterGameTickListener(listener); api.Event.LeaveWorld -= onLeave; }
            if (active == this) { CombatAnimations.ClientOwns = null; active = null; }
        }
        /// <summary>
        /// Starts hit reporting only when the server enables it and the attacking item has the
        /// aegiscombatContact attribute.
        /// </summary>
        private void beginReports(EntityPlayer entity)
        {
            clearReports();
            var slot = CombatWeapons.GetAttackSlot(entity, hand);
            if (settings?.HitReports != true || slot.Itemstack?.Item?.Attributes?["aegiscombatContact"].Exists != true) return;
            reportSequence = pending; reportStart = api.World.ElapsedMilliseconds; reportMotion = CombatWeaponMotion.Capture(entity); reportActive = true;
        }
        /// <summary>
        /// Estimates the current animation frame, sweeps the weapon volumes between the last two
        /// samples, and reports new contacts.
        /// </summary>
        private void tickReports(long now)
        {
            if (now >= freezeUntil) frozenAnimation = null;
            if (!reportActive) return;
            var player = api.World.Player;
            var entity = player.Entity;
            // Any change of weapon, slot or liveness cancels the reported swing on the server.
            if (!Enabled || !entity.Alive || player.InventoryManager.ActiveHotbarSlotNumber != slotNumber || player.InventoryManager.ActiveHotbarSlot.Itemstack != weapon || offhandWeapon != null && entity.LeftHandItemSlot.Itemstack != offhandWeapon)
            { send(SwingPhase.Cancel, reportSequence); reportActive = false; return; }
            var slot = CombatWeapons.GetAttackSlot(entity, hand);
            // Past expiry, or without a contact window, reporting stops silently and no Cancel is
            // sent.
            if (now > expiresAt || slot.Itemstack?.Item is not { } item || !CombatWeapons.TryGetTiming(entity.RightHandItemSlot, entity, settings.MinimumIntervalMilliseconds, out var timing, hand) || !CombatWeapons.TryGetContactWindow(item, entity, timing, out float contactStart, out float contactEnd)) { reportActive = false; return; }
            // Animation speed times 30 frames per second. At speed 1, 500 ms in gives frame 15,
            // capped at contactEnd.
            float rate = entity.Properties.Client.AnimationsByMetaCode[timing.Animation].GetCurrentAnimationSpeed(1) * 30f;
            float frame = Math.Min(contactEnd, (now - reportStart) * rate / 1000f);
            var motion = CombatWeaponMotion.Capture(entity);
            float previous = reportFrame;
            var previousMotion = reportMotion;
            reportFrame = frame;
            reportMotion = motion;
            // The samples are stored first; testing needs forward progress inside the contact
            // window.
            if (frame < contactStart || frame <= previous) return;
            // Several ticks may land in one final sample when a higher ping
            // starts below the animation retirement rate. Test every captured
            // frame that remains inside the measured low-speed tolerance.
            float from = Math.Max(previous, contactStart);
            // Pose at the window's start. With previous frame 8, current 14 and contactStart 10,
            // the blend factor is (10 - 8) / 6 = 1/3.
            var reference = CombatWeaponMotion.Interpolate(previousMotion, motion, (from - previous) / (frame - previous));
            if (!reportPoses.TryReference(entity, slot, hand, timing, motion, frame, out var volumes, from, previousMotion: reference)) return;
            // Greatswords may report up to the sweep maximum of distinct targets; other weapons
            // report one.
            int maximumTargets = CombatWeapons.IsGreatsword(item) ? CombatProtocol.MaximumSweepTargets : 1;
            // Candidates are live, interactable, non-despawning entities within 16 blocks in the
            // same dimension.
            var targets = api.World.GetEntitiesAround(entity.Pos.XYZ, 16, 16, target => target != entity && target.Alive && target.IsInteractable && !target.ShouldDespawn && target.Pos.Dimension == entity.Pos.Dimension);
            foreach (var volume in volumes)
            {
                // Each volume gets a motion blended by its frame between the start reference and
                // the current sample.
                var targetMotion = CombatWeaponMotion.Interpolate(reference, motion, frame > from ? (volume.Frame - from) / (frame - from) : 1);
                foreach (var target in targets)
                {
                    var box = target.SelectionBox;
                    if (box == null) continue;
                    // Selection box moved to world space with InternalY to match the
                    // dimension-aware weapon volume.
                    var targetBox = new CombatBox(box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2).Translate(new(target.Pos.X, target.Pos.InternalY, target.Pos.Z));
                    if (!volume.TryContact(targetBox, out var contact)) continue;
                    bool predicted = predictedTargets.TryGetValue(target.EntityId, out var existing);
                    // Accepted targets are never resent; unanswered ones wait for their retry
                    // time.
                    if (existing.Accepted || now < existing.RetryAt) continue;
                    if (!predicted && predictedTargets.Count >= maximumTargets) continue;
                    // Marks the target as unanswered and allows a resend after 75 ms.
                    predictedTargets[target.EntityId] = (false, now + 75);
                    // The contact point is sent relative to the target position; the matrix is
                    // cloned so the packet does not share the volume's array.
                    channel.SendPacket(new CombatHitReport { Session = settings.Session, Sequence = reportSequence, Target = target.EntityId, Frame = volume.Frame, Matrix = (float[])volume.Matrix.Values.Clone(), Origin = [targetMotion.Position.X, targetMotion.Position.Y, targetMotion.Position.Z], Slot = slotNumber, Hand = hand, Yaw = targetMotion.Yaw, Pitch = targetMotion.Pitch, Contact = [contact.X - target.Pos.X, contact.Y - target.Pos.InternalY, contact.Z - target.Pos.Z] });
                    // Retransmit until the exact strict answer arrives.
                    if (!predicted)
                    {
                        // Sound, shake and particles play only on a target's first report, not on
                        // resends.
                        api.World.PlaySoundAt(contactSound, entity, null, false, 16, .35f);
                        api.World.AddCameraShake(.08f);
                        api.World.SpawnParticles(new SimpleParticleProperties { MinQuantity = 3, AddQuantity = 2, Color = ColorUtil.ToRgba(180, 190, 180, 160), MinPos = new(contact.X, contact.Y, contact.Z), AddPos = new(.04, .04, .04), ParticleModel = EnumParticleModel.Quad, MinSize = .15f, MaxSize = .3f, LifeLength = .12f });
                        // At most one hit pause per swing, clamped to 0 to 80 ms, freezing the
                        // captured animation state.
                        if (!pausedSwing && settings.HitPauseMilliseconds > 0 && entity.AnimManager.GetAnimationState(animation) is { } state) { pausedSwing = true; frozenAnimation = state; freezeUntil = now + Math.Clamp(settings.HitPauseMilliseconds, 0, 80); }
                    }
                }
            }
        }
        /// <summary>
        /// Resets report tracking; it is called at every new swing and on session change or leave.
        /// </summary>
        private void clearReports() { reportSequence = 0; reportActive = pausedSwing = false; frozenAnimation = null; reportFrame = 0; predictedTargets.Clear(); }
        /// <summary>
        /// Sets the time step to zero for the frozen animation until freezeUntil, which pauses it
        /// in place.
        /// </summary>
        private static void beforeProgress(RunningAnimation __instance, ref float dt)
        {
            var client = active;
            if (client?.frozenAnimation == __instance && client.api.World.ElapsedMilliseconds < client.freezeUntil) dt = 0;
        }
        /// <summary>
        /// Records acks only for the reported swing's known targets. A rejection keeps the retry
        /// time, so the report is sent again.
        /// </summary>
        private void onHitAck(CombatHitAck ack)
        {
            if (ack.Session != settings?.Session || ack.Sequence != reportSequence || !predictedTargets.TryGetValue(ack.Target, out var state)) return;
            predictedTargets[ack.Target] = (ack.Reason == CombatHitReason.Accepted, state.RetryAt);
        }
        /// <summary>
        /// Hands weapon rendering from the trail patch to the debug renderer.
        /// </summary>
        private void renderWeapon(EntityShapeRenderer renderer, ItemStack stack) => debug.RenderWeapon(renderer, stack);
    }
}
