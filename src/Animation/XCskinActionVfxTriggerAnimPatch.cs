/*
 * Intercepts `CreatureCmd.TriggerAnim` for the "Cast" and "summonTrigger" triggers while a
 * qualifying card is being played, and runs custom spine animations and one-shot VFX in place of
 * the original. The defend card plays a "defend" animation. Skill and power cards that have a
 * registered cast sequence play a ready animation with VFX, then a play animation with VFX, then
 * hit VFX on the target. The task handed back to the caller waits on a per-caster session signal.
 * The sequence completes that signal after the play step, or the wait completes it on timeout, and
 * only the newest request per caster can be completed. Helpers pick foot, centre and scale values
 * from the creature node and route each VFX scene to a back or front container.
 */
using System.Runtime.CompilerServices;
using static System.StringComparison;
using System.Threading;
using System.Threading.Tasks;
using ObraTra.Mechanics.Vfx;
using ObraTra.Mechanics.Visual;
using ObraTra.Mechanics.Voice;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;

namespace ObraTra.Mechanics.Animation;

/// <summary>
/// Action VFX Hook:Cast——明骨扮演者“自带特效”打出时，把 TriggerAnim("Cast") 替换为
/// 自定义的双层/多特效 + spine 动画跑完（攻击/技能独立）。
/// </summary>
[HarmonyPatch]
public static class XCskinActionVfxTriggerAnimPatch
{
    // 为 true 时放行原始 TriggerAnim（回退路径重新调用时使用，避免再次被拦截）。
    private static readonly AsyncLocal<bool> InBypass = new AsyncLocal<bool>();

    /// <summary>
    /// 每个施法者一份会话：记录当前请求号与对应的 signal tcs，
    /// 只有最新请求的 Signal 才会完成等待，且只完成一次。
    /// </summary>
    private sealed class CastSession
    {
        /// <summary>
        /// Incremented once per cast sequence and used as the id of the newest request for this
        /// caster.
        /// </summary>
        public int LastRequestId;
        /// <summary>
        /// Id of the request that owns SignalTcs; Signal ignores any other id, so an older sequence
        /// that finishes late cannot release a newer wait.
        /// </summary>
        public int SignalRequestId;
        /// <summary>
        /// Created with RunContinuationsAsynchronously, so completing it inside Signal does not run
        /// the waiter's continuation inline in the sequence.
        /// </summary>
        public TaskCompletionSource<bool> SignalTcs;
        /// <summary>
        /// Guards against a second completion when both the sequence and the timeout call Signal.
        /// </summary>
        public bool Signaled;
    }

    /// <summary>WeakTable 确保 Creature 被释放后 Session 也会跟着 GC，无需显式移除。</summary>
    private static readonly ConditionalWeakTable<Creature, CastSession> Sessions =
        new ConditionalWeakTable<Creature, CastSession>();

    // ---------- Prefix ----------

    [HarmonyPatch(typeof(CreatureCmd), nameof(CreatureCmd.TriggerAnim),
        new[] { typeof(Creature), typeof(string), typeof(float) })]
    [HarmonyPrefix]
    public static bool Prefix(Creature creature, string triggerName, float waitTime, ref Task __result)
    {
        // Each early `return true` lets the original TriggerAnim run unchanged.
        if (!XCskinVoicePlayer.ActionVfxEnabled)
            return true;
        // Set only around the fallback call in RunDefendAnim; AsyncLocal carries it into that
        // awaited call, so the re-entered Prefix passes it through.
        if (InBypass.Value)
            return true;
        if (creature == null || triggerName == null)
            return true;
        // Ordinal comparison is case-sensitive, so a trigger such as "cast" is not intercepted.
        if (!string.Equals(triggerName, "Cast", Ordinal) && !string.Equals(triggerName, "summonTrigger", Ordinal))
            return true;

        // Only acts while a card-play context is current and the card passes IsMineTargetCard.
        if (!XCskinCardPlayContext.TryGetCurrent(out var cardPlay) || cardPlay?.Card == null)
            return true;
        var card = cardPlay.Card;
        if (!XCskinTarget.IsMineTargetCard(card))
            return true;

        // 防御牌特殊处理：直接播 defend 动画
        var cardId = "";
        // If reading the Id throws, cardId stays empty and the card falls through to the type
        // check.
        try { cardId = card.Id.Entry; } catch { }
        if (string.Equals(cardId, "DEFEND_NECROBINDER", Ordinal))
        {
            // Returning false skips the original, and the caller awaits __result instead.
            __result = RunDefendAnim(creature, triggerName, waitTime);
            return false;
        }

        // 技能/能力牌：ready 动画 + 特效 → play 动画 + 特效 → 目标受击特效
        if (card.Type != CardType.Skill && card.Type != CardType.Power)
            return true;

        // Skill or power cards without a resolvable sequence keep the original animation.
        if (!XCskinActionVfxRegistry.TryResolveCastSequence(card, cardPlay, out var sequence))
            return true;

        __result = RunCastSequence(creature, waitTime, cardPlay, sequence);
        return false;
    }

    private static async Task RunDefendAnim(Creature creature, string triggerName, float waitTime)
    {
        try
        {
            if (!TryGetRoomAndNode(creature, out var room, out var node))
                return;

            node.SpineAnimation.SetAnimation("defend", false, 0);
            TryAddIdleLoop(node);

            // A negative waitTime is clamped to 0, and zero returns right after the animation
            // starts, e.g. waitTime -1 gives no wait at all.
            var wait = Mathf.Max(waitTime, 0f);
            if (wait <= 0f)
                return;

            await Cmd.CustomScaledWait(wait * 0.5f, wait).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // On any failure the original TriggerAnim is replayed with the bypass flag set;
                // finally clears the flag so later casts are intercepted again.
                InBypass.Value = true;
                await CreatureCmd.TriggerAnim(creature, triggerName, waitTime).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                InBypass.Value = false;
            }
        }
    }

    private static Task RunCastSequence(Creature caster, float waitTime, CardPlay cardPlay, XCskinCastSequenceProfile profile)
    {
        try
        {
            var sess = Sessions.GetOrCreateValue(caster);
            // An unchecked increment past int.MaxValue wraps negative, so the id restarts at 1 to
            // stay positive.
            var reqId = sess.LastRequestId + 1;
            if (reqId <= 0)
                reqId = 1;
            sess.LastRequestId = reqId;
            sess.SignalRequestId = reqId;
            sess.Signaled = false;
            // The session is fully reset before the sequence starts. The sequence can signal
            // synchronously, for example when the node lookup fails, and WaitForSignal then finds
            // an already completed source.
            sess.SignalTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Fire-and-forget: the sequence keeps running, queuing the idle loop and waiting out
            // the play animation, after the returned wait has finished.
            TaskHelper.RunSafely(RunCastSequenceInternal(caster, reqId, cardPlay, profile));

            // The timeout is waitTime floored at 0.25 plus 3, e.g. 0.1 gives 3.25 s and 1 gives 4
            // s.
            var timeout = Mathf.Max(waitTime, 0.25f) + 3f;
            return WaitForSignal(caster, reqId, timeout);
        }
        catch (System.Exception e)
        {
            // On failure, falls back to the original "Cast" trigger with the same wait.
            Log.Warn($"[XCskin_skin00] CastSequence failed: {e.GetType().Name}: {e.Message}");
            return CreatureCmd.TriggerAnim(caster, "Cast", waitTime);
        }
    }

    private static async Task RunCastSequenceInternal(Creature caster, int requestId, CardPlay cardPlay, XCskinCastSequenceProfile profile)
    {
        try
        {
            if (!TryGetRoomAndNode(caster, out var room, out var casterNode))
            {
                // Signals at once so the caller is not held until the timeout.
                Signal(caster, requestId);
                return;
            }

            // 播 ready 动画
            var vfxPos = GetFootPos(casterNode);
            var vfxScale = GetVisualScaleX(casterNode);
            var targetVfxPos = vfxPos;
            // The U2 buff profile scales by 1.2 and lifts its VFX 3 px. Its ready VFX are drawn 60
            // px lower, since Godot y grows downward. For all other profiles, ready and play VFX
            // share the foot position.
            if (string.Equals(profile.Id, XCskinCastVfxGroups.U2BuffId, Ordinal))
            {
                vfxScale *= 1.2f;
                vfxPos += new Vector2(0f, -3f);
                targetVfxPos = vfxPos + new Vector2(0f, 60f);
            }

            casterNode.SpineAnimation.SetAnimation(profile.ReadyAnim, false, 0);
            // Ready back VFX go through the suffix routing, while ready front VFX always go to the
            // shake layer.
            PlayOneShotAutoLayer(room, targetVfxPos, profile.ReadyVfxB, XCskinCastVfxGroups.OneShotAnimName, vfxScale);
            PlayOneShotFront(room, targetVfxPos, profile.ReadyVfxF, XCskinCastVfxGroups.OneShotAnimName, vfxScale);

            // 等 ready 播一会儿
            var readyLen = Mathf.Max(casterNode.GetCurrentAnimationLength(), 0.05f);
            // readyLen is read just after SetAnimation, so it is the ready animation's length,
            // floored at 0.05 s; only the U2 profile passes the full length as both arguments.
            if (string.Equals(profile.Id, XCskinCastVfxGroups.U2BuffId, Ordinal))
                await Cmd.CustomScaledWait(readyLen, readyLen);
            else
                await Cmd.CustomScaledWait(readyLen * 0.5f, readyLen);

            // 播 play 动画
            casterNode.SpineAnimation.SetAnimation(profile.PlayAnim, false, 0);

            // Play VFX are drawn at the caster's position (vfxPos), not the U2-shifted ready
            // position.
            PlayOneShotAutoLayer(room, vfxPos, profile.PlayVfxB, XCskinCastVfxGroups.OneShotAnimName, vfxScale);
            PlayOneShotAutoLayer(room, vfxPos, profile.PlayVfxF, XCskinCastVfxGroups.OneShotAnimName, vfxScale);

            Creature targetCreature = null;
            // Reading Target may throw; it is then treated as having no target.
            try { targetCreature = cardPlay.Target; } catch { }

            // 目标受击特效（各套圣眷自带，没配置时 VFX 空串跳过）
            if (targetCreature != null && targetCreature.IsAlive)
            {
                var targetNode = room.GetCreatureNode(targetCreature);
                if (targetNode != null && GodotObject.IsInstanceValid(targetNode))
                {
                    var targetFoot = GetFootPos(targetNode);
                    var targetCenter = GetTargetCenterPos(targetNode);
                    float targetVisualScaleX = GetVisualScaleX(targetNode);

                    // Target VFX use the target's own visual scale and its centre, except D, which
                    // is drawn at the feet.
                    PlayOneShotAutoLayer(room, targetCenter, profile.TargetVfxB, XCskinCastVfxGroups.OneShotAnimName, targetVisualScaleX);
                    PlayOneShotAutoLayer(room, targetCenter, profile.TargetVfxF, XCskinCastVfxGroups.OneShotAnimName, targetVisualScaleX);
                    // The D variant is always sent to the back container, whatever its file
                    // suffix.
                    if (!string.IsNullOrWhiteSpace(profile.TargetVfxD))
                    {
                        var backLayer = room.BackCombatVfxContainer;
                        if (backLayer != null)
                            XCskinOneShotVfx.PlaySpineOneShot(profile.TargetVfxD, XCskinCastVfxGroups.OneShotAnimName, backLayer, targetFoot, null, targetVisualScaleX);
                    }
                }
            }

            // 通知主流程可以开始收尾 TriggerAnim("Cast")
            Signal(caster, requestId);

            // Queued after the play animation so the caster returns to idle when play ends.
            TryAddIdleLoop(casterNode);

            // Keeps the sequence task alive for the play animation's length, floored at 0.05 s;
            // the caller has already been released by Signal.
            var rest = Mathf.Max(casterNode.GetCurrentAnimationLength(), 0.05f);
            await Cmd.CustomScaledWait(rest * 0.5f, rest);
        }
        catch
        {
            // Any exception still releases the waiter.
            Signal(caster, requestId);
        }
    }

    /// <summary>
    /// Queues a looping "idle_loop" after the current animation on track 0 and swallows errors; the
    /// defend path uses it too.
    /// </summary>
    internal static void TryAddIdleLoop(NCreature node)
    {
        try
        {
            node.SpineAnimation.AddAnimation("idle_loop", 0f, true, 0);
        }
        catch { }
    }

    private static void Signal(Creature caster, int requestId)
    {
        // 只完成当前请求对应的等待，且只完成一次
        try
        {
            // No session means no wait is pending, so there is nothing to complete.
            if (!Sessions.TryGetValue(caster, out var sess) || sess == null)
                return;
            if (sess.SignalRequestId != requestId)
                return;
            if (sess.Signaled)
                return;
            sess.Signaled = true;
            sess.SignalTcs?.TrySetResult(true);
        }
        catch { }
    }

    private static async Task WaitForSignal(Creature caster, int requestId, float timeoutSeconds)
    {
        TaskCompletionSource<bool> tcs = null;
        try
        {
            // Takes the completion source only if this request is still the newest; a superseded
            // request returns immediately.
            if (Sessions.TryGetValue(caster, out var sess) && sess != null && sess.SignalRequestId == requestId)
                tcs = sess.SignalTcs;
        }
        catch { }
        if (tcs == null)
            return;

        var delayTask = Cmd.CustomScaledWait(timeoutSeconds * 0.5f, timeoutSeconds);
        var winner = await Task.WhenAny(tcs.Task, delayTask).ConfigureAwait(false);
        // On timeout, Signal marks the request as signaled, so a late signal from the sequence
        // does nothing.
        if (winner != tcs.Task)
            Signal(caster, requestId);
    }

    // ---------- 坐标 / 层级辅助 ----------

    internal static bool TryGetRoomAndNode(Creature creature, out NCombatRoom room, out NCreature node)
    {
        // Succeeds only inside a combat room, and only for a valid creature node that has a spine
        // animation.
        room = NCombatRoom.Instance;
        node = null;
        if (room == null)
            return false;
        try
        {
            var n = room.GetCreatureNode(creature);
            if (n == null || !GodotObject.IsInstanceValid(n) || !n.HasSpineAnimation)
                return false;
            node = n;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries the ChaosEff marker, then the hitbox's bottom centre, then the node's own position.
    /// For example, a hitbox at (100,200) with size (80,120) gives (140,320).
    /// </summary>
    internal static Vector2 GetFootPos(NCreature creatureNode)
    {
        try
        {
            var chaosEff = GetChaosEffMarker(creatureNode);
            if (chaosEff != null && GodotObject.IsInstanceValid(chaosEff))
                return chaosEff.GlobalPosition;
        }
        catch { }

        try
        {
            var hb = creatureNode.Hitbox;
            if (hb != null && GodotObject.IsInstanceValid(hb))
            {
                var rect = hb.GetGlobalRect();
                var cx = rect.Position.X + rect.Size.X * 0.5f;
                var bottom = rect.Position.Y + rect.Size.Y;
                return new Vector2(cx, bottom);
            }
        }
        catch { }

        return creatureNode.GlobalPosition;
    }

    internal static Vector2 GetTargetCenterPos(NCreature creatureNode)
    {
        try
        {
            // VfxSpawnPosition is preferred; the visuals and node positions are used only if
            // reading it throws.
            return creatureNode.VfxSpawnPosition;
        }
        catch { }

        try
        {
            var visuals = creatureNode.Visuals;
            if (visuals != null && GodotObject.IsInstanceValid(visuals))
                return visuals.GlobalPosition;
        }
        catch { }

        return creatureNode.GlobalPosition;
    }

    private static Marker2D GetChaosEffMarker(NCreature node)
    {
        try
        {
            var visuals = node.Visuals;
            if (visuals == null || !GodotObject.IsInstanceValid(visuals))
                return null;

            Marker2D m = null;
            // Looks up "%ChaosEff" as a scene-unique name first, then as a direct child called
            // "ChaosEff".
            try { m = visuals.GetNodeOrNull<Marker2D>("%ChaosEff"); } catch { m = null; }
            if (m != null && GodotObject.IsInstanceValid(m))
                return m;
            try { m = visuals.GetNodeOrNull<Marker2D>("ChaosEff"); } catch { m = null; }
            if (m != null && GodotObject.IsInstanceValid(m))
                return m;
        }
        catch { }
        return null;
    }

    internal static float GetVisualScaleX(NCreature node)
    {
        try
        {
            var chaosEff = GetChaosEffMarker(node);
            if (chaosEff != null && GodotObject.IsInstanceValid(chaosEff))
                return Mathf.Max(Mathf.Abs(chaosEff.GlobalScale.X), 0.01f);
            if (node.Visuals != null && GodotObject.IsInstanceValid(node.Visuals))
                return Mathf.Max(Mathf.Abs(node.Visuals.GlobalScale.X), 0.01f);
        }
        catch { }
        // 1 is used when no marker or visuals can be read.
        return 1f;
    }

    /// <summary>
    /// 拿 SceneContainer 下的专属“震动层”容器（不存在时创建，ZIndex=1）。
    /// 把 VFX 放到这层里才能被作用在 SceneContainer 上的震动波及。
    /// SceneContainer 不可用时退回 CombatVfxContainer。
    /// </summary>
    private static Node GetFrontShakeVfxContainer(NCombatRoom room)
    {
        try
        {
            var scene = room.SceneContainer;
            if (scene == null || !GodotObject.IsInstanceValid(scene))
                return room.CombatVfxContainer;

            Node2D c = null;
            try { c = scene.GetNodeOrNull<Node2D>("XCskinFrontShakeVfxContainer"); } catch { c = null; }
            if (c != null && GodotObject.IsInstanceValid(c))
                return c;

            // Created once under SceneContainer and found by name on later calls. ZAsRelative with
            // ZIndex 1 draws it one level above its parent.
            c = new Node2D { Name = "XCskinFrontShakeVfxContainer" };
            c.ZAsRelative = true;
            c.ZIndex = 1;
            scene.AddChildSafely(c);
            return c;
        }
        catch
        {
            return room.CombatVfxContainer;
        }
    }

    /// <summary>前排 VFX——统一放到震动层容器里让震动生效。</summary>
    internal static void PlayOneShotFront(NCombatRoom room, Vector2 pos, string scenePath, string anim, float? uniformScale)
    {
        // An empty or blank path means this slot has no VFX and is skipped.
        if (string.IsNullOrWhiteSpace(scenePath))
            return;
        var parent = GetFrontShakeVfxContainer(room);
        if (parent == null)
            return;
        XCskinOneShotVfx.PlaySpineOneShot(scenePath, anim, parent, pos, 0, uniformScale);
    }

    /// <summary>按文件名后缀区分 _b/_d（背景层）vs 其余（前景层/震动层）。</summary>
    internal static void PlayOneShotAutoLayer(NCombatRoom room, Vector2 pos, string scenePath, string anim, float? uniformScale)
    {
        if (string.IsNullOrWhiteSpace(scenePath))
            return;

        // The suffix check is Ordinal, so "x_b.tscn" goes to the back layer while "x_B.tscn" goes
        // to the front shake layer.
        if (scenePath.EndsWith("_b.tscn", Ordinal) || scenePath.EndsWith("_d.tscn", Ordinal))
        {
            var parent = room.BackCombatVfxContainer;
            if (parent != null)
                XCskinOneShotVfx.PlaySpineOneShot(scenePath, anim, parent, pos, null, uniformScale);
        }
        else
        {
            var parent = GetFrontShakeVfxContainer(room);
            if (parent != null)
                XCskinOneShotVfx.PlaySpineOneShot(scenePath, anim, parent, pos, 0, uniformScale);
        }
    }
}
