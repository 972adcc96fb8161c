/*
 * Sends the Attack trigger of the game's attack command through TriggerAnimProxy, using a Harmony
 * transpiler on the command's async state machine. Attack cards of the current card play that pass
 * the target check, while action VFX are on, are taken over: OstyAttack cards keep Osty's own
 * trigger and add effects, and cards with a sequence profile run a detached sequence. Everything
 * else goes to the game's TriggerAnim through TriggerOriginal. A per-creature request id lets a
 * newer sequence on the same attacker stop an older one at its next clip hold.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ObraTra.Mechanics.Visual;
using ObraTra.Mechanics.Voice;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using static ObraTra.Mechanics.Animation.XCskinActionVfxTriggerAnimPatch;

namespace ObraTra.Mechanics.Animation;

/// <summary>
/// Swaps the Attack trigger of the game's attack step for a proxy that plays the attack sequence
/// (ready, one play variant, target hit, end) for the local target player's attack cards. When the
/// call is not found, TranspilerHealthy stays false and XCskinAttackTriggerAnimFallbackPatch takes over.
/// </summary>
[HarmonyPatch]
public static class XCskinAttackSequencePatch
{
    /// <summary>
    /// The clip name played by every one-shot effect here, except the teleport step effects, which
    /// name their own clips.
    /// </summary>
    private const string Anim = XCskinAttackSequenceProfiles.OneShotAnimName;

    /// <summary>
    /// Only this exact overload is matched, and the proxy has the same parameter list, so a swapped
    /// call leaves the stack as it was.
    /// </summary>
    private static readonly MethodInfo TriggerAnimMethod = AccessTools.Method(typeof(CreatureCmd),
        nameof(CreatureCmd.TriggerAnim), new[] { typeof(Creature), typeof(string), typeof(float) });

    /// <summary>
    /// One counter per attacking creature. The weak table lets the entry go with the creature, and
    /// the StrongBox lets a running sequence see increments made after it started.
    /// </summary>
    private static readonly ConditionalWeakTable<Creature, StrongBox<int>> RequestIds = new();

    /// <summary>
    /// Counted per thread, so a call on another thread does not see this thread's depth.
    /// </summary>
    [ThreadStatic]
    private static int _proxyDepth;

    /// <summary>
    /// One counter is shared by all attackers and all profiles. Profiles with different variant
    /// counts still get a valid index through the modulo below.
    /// </summary>
    private static int _nextVariant;

    public static bool TranspilerHealthy { get; private set; }

    public static bool IsInProxy() => _proxyDepth > 0;

    /// <summary>
    /// When AsyncMoveNext finds no state machine, the method itself is patched.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        var attack = AccessTools.Method(typeof(DamageCmd), nameof(DamageCmd.Attack));
        return AccessTools.AsyncMoveNext(attack) ?? attack;
    }

    /// <summary>
    /// Only the operand is replaced, so the call stays a call, now to the static proxy.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var found = false;
        foreach (var ins in instructions)
        {
            if (ins.Calls(TriggerAnimMethod))
            {
                ins.operand = AccessTools.Method(typeof(XCskinAttackSequencePatch), nameof(TriggerAnimProxy));
                found = true;
            }
            yield return ins;
        }

        // This runs only after Harmony has read every instruction. No match at all, as when
        // another transpiler has already redirected the call, leaves it false.
        TranspilerHealthy = found;
        Log.Info($"[XCskin_skin00] Attack step transpiler healthy={found}", 2);
    }

    /// <summary>Same signature as CreatureCmd.TriggerAnim; anything it does not take goes to the original.</summary>
    public static Task TriggerAnimProxy(Creature creature, string triggerName, float waitTime)
    {
        try
        {
            // Every condition must hold: VFX on, a creature, the trigger named exactly "Attack"
            // (case-sensitive), a current card play whose card is an attack, and the target check.
            // If any one fails, the call goes to the original.
            if (XCskinVoicePlayer.ActionVfxEnabled
                && creature != null
                && string.Equals(triggerName, "Attack", StringComparison.Ordinal)
                && XCskinCardPlayContext.TryGetCurrent(out var cardPlay)
                && cardPlay?.Card is { Type: CardType.Attack } card
                && XCskinTarget.IsMineTargetCard(card))
            {
                // The Osty check comes first, so an OstyAttack card takes the Osty path even when
                // it also has a sequence profile.
                if (XCskinAttackTriggerAnimFallbackPatch.IsOstyAttackCard(card))
                    return RunOstyAttackWithTargetHitFromCardPlay(creature, waitTime, cardPlay);
                if (XCskinActionVfxRegistry.TryResolveAttackSequence(card, out var profile))
                    return TryRunAttackSequenceFromCardPlay(creature, waitTime, cardPlay, profile);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"[XCskin_skin00] Attack proxy failed: {e.GetType().Name}: {e.Message}");
        }

        // The original gets the same arguments, a null creature included.
        return TriggerOriginal(creature!, triggerName, waitTime);
    }

    /// <summary>Runs the game's own TriggerAnim; while it starts, IsInProxy keeps both patches out of it.</summary>
    private static Task TriggerOriginal(Creature creature, string triggerName, float waitTime)
    {
        // The finally keeps the count balanced when TriggerAnim throws. Work the returned task
        // does later runs with the depth already back down.
        _proxyDepth++;
        try
        {
            return CreatureCmd.TriggerAnim(creature, triggerName, waitTime);
        }
        finally
        {
            _proxyDepth--;
        }
    }

    /// <summary>
    /// The returned task ends at the target hit, so that the game deals the damage while the end of
    /// the sequence still plays, or after waitTime (at least 0.25 s) plus 3 s if no hit comes.
    /// </summary>
    public static Task TryRunAttackSequenceFromCardPlay(Creature creature, float waitTime, CardPlay cardPlay, XCskinAttackSequenceProfile profile)
    {
        try
        {
            // With no room or creature node, the game's own trigger plays instead.
            if (!TryGetRoomAndNode(creature, out var room, out var node))
                return TriggerOriginal(creature, "Attack", waitTime);

            var ids = RequestIds.GetOrCreateValue(creature);
            // The id goes up by one and wraps from int.MaxValue to 1. Each sequence keeps its own
            // value and compares it with the current one.
            ids.Value = ids.Value == int.MaxValue ? 1 : ids.Value + 1;
            // Continuations run asynchronously, so when the hit is set, the game's code that waits
            // on it does not run inline inside the sequence.
            var hit = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Started and not awaited. The sequence goes on after the task handed back to the game
            // has completed.
            TaskHelper.RunSafely(RunAttackSequence(room, node, ids, ids.Value, cardPlay, profile, hit));

            // For example, a waitTime of 0.1 gives max(0.1, 0.25) + 3 = 3.25, and the scaled wait
            // lasts between 1.625 and 3.25 s.
            var timeout = Mathf.Max(waitTime, 0.25f) + 3f;
            return Task.WhenAny(hit.Task, Cmd.CustomScaledWait(timeout * 0.5f, timeout));
        }
        catch (Exception e)
        {
            Log.Warn($"[XCskin_skin00] AttackSequence failed: {e.GetType().Name}: {e.Message}");
            return TriggerOriginal(creature, "Attack", waitTime);
        }
    }

    private static async Task RunAttackSequence(NCombatRoom room, NCreature node, StrongBox<int> ids, int requestId,
        CardPlay cardPlay, XCskinAttackSequenceProfile profile, TaskCompletionSource<bool> hit)
    {
        try
        {
            // The start position is kept for the way back after a teleport.
            var start = node.GlobalPosition;
            var foot = GetFootPos(node);
            var scale = GetVisualScaleX(node);
            // With no live target there is no teleport and no target-hit effect, but the rest of
            // the sequence still plays.
            var targetNode = GetTargetNode(room, cardPlay);
            // A teleport needs a target to go to.
            var teleport = targetNode != null && profile.Teleport is { EnableTeleport: true } tp ? tp : (XCskinAttackTeleportProfile?)null;

            node.SpineAnimation.SetAnimation(profile.ReadyAnim, false, 0);
            PlayOneShotFront(room, foot, profile.ReadyVfxF, Anim, scale);
            // When the hold fails, the sequence stops with no end clip, and the finally still
            // releases the game.
            if (!await HoldCurrentClip(node, ids, requestId))
                return;

            if (teleport is { } there)
            {
                PlayOneShotAutoLayer(room, foot, there.Vfx.StepPlayerMoveB, there.Vfx.StepAnimB, scale);
                PlayOneShotAutoLayer(room, foot, there.Vfx.StepPlayerMoveF, there.Vfx.StepAnimF, scale);
                var targetX = targetNode!.GlobalPosition.X;
                // The attacker lands TeleportDistance short of the target, on the side it came
                // from, at its own height. With start.X = 0, target x = 400 and distance 150,
                // Sign(400) = 1 gives x = 250.
                node.GlobalPosition = new Vector2(targetX - Mathf.Sign(targetX - start.X) * there.TeleportDistance, start.Y);
                // The foot position is read again, so the arrival effects play at the new place.
                foot = GetFootPos(node);
                PlayOneShotAutoLayer(room, foot, there.Vfx.StepTargetArriveB, there.Vfx.StepAnimB, scale);
                PlayOneShotAutoLayer(room, foot, there.Vfx.StepTargetArriveF, there.Vfx.StepAnimF, scale);
            }

            var variants = profile.Variants;
            if (variants != null && variants.Count > 0)
            {
                // The variants are taken in turn, across all attackers.
                var variant = variants[_nextVariant % variants.Count];
                // With 3 variants the order is 0, 1, 2, 0, and the next attacker carries on from
                // wherever the counter stands.
                _nextVariant = (_nextVariant + 1) % variants.Count;
                node.SpineAnimation.SetAnimation(variant.PlayerPlayAnim, false, 0);
                PlayOneShotAutoLayer(room, foot, variant.PlayVfxB, Anim, scale);
                PlayOneShotAutoLayer(room, foot, variant.PlayVfxF, Anim, scale);
            }

            PlayTargetHit(room, targetNode, profile.TargetHitVfxB, profile.TargetHitVfxF);
            // From here the game can deal the damage while the end of the sequence plays.
            hit.TrySetResult(true);
            if (!await HoldCurrentClip(node, ids, requestId))
                return;

            node.SpineAnimation.SetAnimation(profile.EndAnim, false, 0);
            PlayOneShotFront(room, foot, profile.EndVfxF, Anim, scale);
            // The way back waits one more clip hold, after the end clip has started.
            if (teleport is { } back)
            {
                if (!await HoldCurrentClip(node, ids, requestId))
                    return;
                PlayOneShotAutoLayer(room, foot, back.Vfx.StepTargetMove, Anim, scale);
                node.GlobalPosition = start;
                foot = GetFootPos(node);
                PlayOneShotAutoLayer(room, foot, back.Vfx.StepPlayerArriveB, back.Vfx.StepAnimB, scale);
                PlayOneShotAutoLayer(room, foot, back.Vfx.StepPlayerArriveF, back.Vfx.StepAnimF, scale);
            }

            TryAddIdleLoop(node);
        }
        catch (Exception e)
        {
            Log.Warn($"[XCskin_skin00] AttackSequence failed: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            // Whatever happened, the game is let go.
            hit.TrySetResult(true);
        }
    }

    /// <summary>
    /// Waits for half to all of the current clip; false when a newer sequence on the same attacker
    /// has started since, or the node is gone, so that this one stops.
    /// </summary>
    private static async Task<bool> HoldCurrentClip(NCreature node, StrongBox<int> ids, int requestId)
    {
        // The clip length is at least 0.05 s. A 0.8 s clip waits between 0.4 and 0.8 s, depending
        // on the scaled wait.
        var len = Mathf.Max(node.GetCurrentAnimationLength(), 0.05f);
        await Cmd.CustomScaledWait(len * 0.5f, len);
        // Both must hold: no newer request on this attacker, and the node not freed.
        return ids.Value == requestId && GodotObject.IsInstanceValid(node);
    }

    /// <summary>
    /// Osty's own Attack trigger plays, with the Osty group's effects at Osty and the target hit
    /// effects at the target.
    /// </summary>
    public static Task RunOstyAttackWithTargetHitFromCardPlay(Creature creature, float waitTime, CardPlay cardPlay)
    {
        // The game's trigger starts before the effects, so Osty still attacks if the effects
        // throw. Its task is the one the game waits on.
        var trigger = TriggerOriginal(creature, "Attack", waitTime);
        try
        {
            if (TryGetRoomAndNode(creature, out var room, out var ostyNode))
            {
                var foot = GetFootPos(ostyNode);
                var scale = GetVisualScaleX(ostyNode);
                PlayOneShotAutoLayer(room, foot, XCskinOstyAttackVfxGroups.AttackVfxB, Anim, scale);
                PlayOneShotAutoLayer(room, foot, XCskinOstyAttackVfxGroups.AttackVfxF, Anim, scale);
                PlayTargetHit(room, GetTargetNode(room, cardPlay),
                    XCskinAttackSequenceProfiles.AttackDefault.TargetHitVfxB, XCskinAttackSequenceProfiles.AttackDefault.TargetHitVfxF);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"[XCskin_skin00] OstyAttack effects failed: {e.GetType().Name}: {e.Message}");
        }
        return trigger;
    }

    private static NCreature? GetTargetNode(NCombatRoom room, CardPlay cardPlay)
    {
        Creature? target = null;
        // A Target getter that throws counts as no target.
        try { target = cardPlay.Target; } catch { }
        // A dead or missing target gives null, and then no hit effect plays.
        if (target == null || !target.IsAlive)
            return null;
        var node = room.GetCreatureNode(target);
        return node != null && GodotObject.IsInstanceValid(node) ? node : null;
    }

    private static void PlayTargetHit(NCombatRoom room, NCreature? targetNode, string vfxB, string vfxF)
    {
        // Without a target node, nothing plays.
        if (targetNode == null)
            return;
        var center = GetTargetCenterPos(targetNode);
        var scale = GetVisualScaleX(targetNode);
        PlayOneShotAutoLayer(room, center, vfxB, Anim, scale);
        PlayOneShotAutoLayer(room, center, vfxF, Anim, scale);
    }
}
