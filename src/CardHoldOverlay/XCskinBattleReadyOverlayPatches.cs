/*
 * Harmony patches that drive combat visuals for the local player whose character passes
 * XCskinTarget.IsTarget. Combat hooks preload the overlays and play Spine animations on that
 * player's creature node at combat start and at victory. The DEFEND_REGENT card gets its own
 * animation, and a completed death shows the dead overlay. Card-holder and card-play UI hooks
 * forward hover, focus, left press, play and cancel events for the player's target cards to
 * XCskinBattleReadyOverlay. Every patch body swallows exceptions, so a failure here leaves the
 * game's own call unaffected.
 */
using System;
using ObraTra.Mechanics.Animation;
using ObraTra.Mechanics.Perf;
using ObraTra.Mechanics.Visual;
using ObraTra.Mechanics.Voice;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace ObraTra.Mechanics.CardHoldOverlay;

[HarmonyPatch]
public static class XCskinBattleReadyOverlayPatches
{
    /// <summary>
    /// This is set on the first combat with a target player. Voice and JIT warmup therefore run
    /// once per process, while the overlay preloads below still run every combat.
    /// </summary>
    private static bool _prewarmed;
    /// <summary>
    /// Each animation request takes a new value. A deferred retry carrying an older value gives up,
    /// so a victory request supersedes a combat-start request that is still waiting for its node.
    /// </summary>
    private static int _combatAnimToken;

    [HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCombatStart))]
    [HarmonyPostfix]
    public static void AfterBeforeCombatStart(
        IRunState runState,
        object combatState)
    {
        try
        {
            var player = LocalContext.GetMe(runState);
            if (!XCskinTarget.IsTarget(player))
            {
                return;
            }

            if (!_prewarmed)
            {
                _prewarmed = true;
                XCskinVoicePlayer.Prewarm(XCskinProfile.VoicePrewarmCandidates);
                XCskinJitWarmup.Warmup();
            }

            XCskinBattleReadyOverlay.Preload();
            XCskinBattleDeadOverlay.Preload();
            // This runs after the preloads, and it may only schedule retries if the creature node
            // is not ready yet.
            TryPlayCombatStartAnimation(player);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(Hook), nameof(Hook.AfterCombatVictory))]
    [HarmonyPostfix]
    public static void AfterCombatVictory(
        IRunState runState,
        object combatState,
        CombatRoom room)
    {
        try
        {
            var player = LocalContext.GetMe(runState);
            if (!XCskinTarget.IsTarget(player))
            {
                return;
            }

            // The ready overlay is told combat ended before the victory animation is requested.
            XCskinBattleReadyOverlay.NotifyCombatEnded();
            TryPlayVictoryAnimation(player);
        }
        catch
        {
        }
    }

    private static void TryPlayCombatStartAnimation(Player? player)
    {
        if (player == null)
        {
            return;
        }

        var token = ++_combatAnimToken;
        // With retries set to 8, the request gets at most nine attempts: the first call plus eight
        // deferred calls, each pushed to Godot's idle time.
        TryApplyPlayerAnimation(player, "battle_start", "idle_loop", token, retries: 8);
    }

    private static void TryPlayVictoryAnimation(Player? player)
    {
        if (player == null)
        {
            return;
        }

        var token = ++_combatAnimToken;
        TryApplyPlayerAnimation(player, "victory_ready", "victory_loop", token, retries: 8);
    }

    /// <summary>
    /// Waits for the creature node and its Spine animation state to exist, then plays firstAnim
    /// once and queues loopAnim after it when one is given.
    /// </summary>
    private static void TryApplyPlayerAnimation(
        Player player,
        string firstAnim,
        string? loopAnim,
        int token,
        int retries)
    {
        try
        {
            // This stale check runs on every attempt, including deferred retries, so an older
            // request never overrides a newer one.
            if (token != _combatAnimToken)
            {
                return;
            }

            var combat = NCombatRoom.Instance;
            if (combat == null)
            {
                return;
            }

            var node = combat.GetCreatureNode(player.Creature);
            if (node == null
                || !GodotObject.IsInstanceValid(node)
                || !node.HasSpineAnimation)
            {
                if (retries > 0)
                {
                    // The closure keeps the same token and lowers retries by one. The chain
                    // therefore ends when retries reaches zero or the token goes stale.
                    Callable.From(() => TryApplyPlayerAnimation(player, firstAnim, loopAnim, token, retries - 1))
                        .CallDeferred();
                }

                return;
            }

            var state = node.SpineAnimation.GetAnimationState();
            if (state == null)
            {
                // A node can exist before its animation state does, so this case retries the same
                // way as a missing node.
                if (retries > 0)
                {
                    Callable.From(() => TryApplyPlayerAnimation(player, firstAnim, loopAnim, token, retries - 1))
                        .CallDeferred();
                }

                return;
            }

            _ = node.SpineAnimation.SetAnimation(firstAnim, loop: false);
            if (loopAnim != null)
            {
                _ = node.SpineAnimation.AddAnimation(loopAnim!);
            }
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(Hook), nameof(Hook.AfterDeath))]
    [HarmonyPostfix]
    public static void AfterDeathPostfix(
        IRunState runState,
        object combatState,
        Creature creature,
        bool wasRemovalPrevented,
        float deathAnimLength)
    {
        try
        {
            // Only the local player's creature counts, and only when its player passes the target
            // check.
            if (creature == null || !creature.IsPlayer)
            {
                return;
            }

            if (!LocalContext.IsMe(creature))
            {
                return;
            }

            if (!XCskinTarget.IsTarget(creature.Player))
            {
                return;
            }

            // Only finalize when the death is actually going to complete.
            // When removal is prevented, the character should not be
            // replaced by the whole-body dead overlay.
            if (wasRemovalPrevented)
            {
                // A death whose removal was prevented leaves the normal character in place.
                return;
            }

            XCskinBattleReadyOverlay.NotifyCombatEnded();
            XCskinBattleDeadOverlay.PlayFor(creature.Player);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NMouseCardPlay), nameof(NMouseCardPlay.Start))]
    [HarmonyPostfix]
    public static void AfterMouseCardPlayStart(NMouseCardPlay __instance)
    {
        try
        {
            var card = __instance.Holder?.CardModel;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            // Starting a mouse drag of a card counts as hovering it.
            XCskinBattleReadyOverlay.NotifyHovered(card!, true);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NHandCardHolder), nameof(NHandCardHolder.OnFocus))]
    [HarmonyPostfix]
    public static void AfterHandFocus(NHandCardHolder __instance)
    {
        try
        {
            var card = __instance.CardModel;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyUiFocused(card!, true);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NHandCardHolder), nameof(NHandCardHolder.OnUnfocus))]
    [HarmonyPostfix]
    public static void AfterHandUnfocus(NHandCardHolder __instance)
    {
        try
        {
            var card = __instance.CardModel;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyUiFocused(card!, false);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NHandCardHolder), nameof(NHandCardHolder.OnMousePressed))]
    [HarmonyPostfix]
    public static void AfterHandMousePressed(NHandCardHolder __instance, InputEvent inputEvent)
    {
        try
        {
            // Only left-button events mark the card as hovered. Other inputs and buttons are
            // ignored.
            if (inputEvent is not InputEventMouseButton btn)
            {
                return;
            }

            if (btn.ButtonIndex != MouseButton.Left)
            {
                return;
            }

            var card = __instance.CardModel;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyHovered(card!, true);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NHandCardHolder), nameof(NHandCardHolder.DoCardHoverEffects))]
    [HarmonyPostfix]
    public static void AfterHandHoverEffects(NHandCardHolder __instance, bool isHovered)
    {
        try
        {
            var card = __instance.CardModel;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            // Hovering in always reports. Hovering out is reported only when the holder has no
            // focus and the left button is up, so a keyboard focus or a held press keeps the
            // hovered state.
            if (isHovered)
            {
                XCskinBattleReadyOverlay.NotifyHovered(card!, true);
                return;
            }

            if (__instance.HasFocus())
            {
                return;
            }

            if (Input.IsMouseButtonPressed(MouseButton.Left))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyHovered(card!, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// As a prefix, this tells the overlay about the play before the game's own BeforeCardPlayed
    /// logic runs.
    /// </summary>
    [HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCardPlayed))]
    [HarmonyPrefix]
    public static void BeforeCardPlayedPrefix(object combatState, CardPlay cardPlay)
    {
        try
        {
            if (!XCskinTarget.IsMineTargetCard(cardPlay.Card))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyBeforeCardPlayed(cardPlay);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCardPlayed))]
    [HarmonyPostfix]
    public static void AfterBeforeCardPlayedPostfix(object combatState, CardPlay cardPlay)
    {
        try
        {
            var card = cardPlay.Card;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            // The card id is compared ordinally. Only DEFEND_REGENT plays the defend animation.
            if (card == null || !string.Equals(card.Id.Entry, "DEFEND_REGENT", StringComparison.Ordinal))
            {
                return;
            }

            TryPlayDefendAnimation(card.Owner);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike TryApplyPlayerAnimation, this makes one attempt with no retry and no token.
    /// </summary>
    private static void TryPlayDefendAnimation(Player? player)
    {
        if (player == null)
        {
            return;
        }

        var combat = NCombatRoom.Instance;
        if (combat == null)
        {
            return;
        }

        var node = combat.GetCreatureNode(player.Creature);
        if (node == null || !GodotObject.IsInstanceValid(node) || !node.HasSpineAnimation)
        {
            return;
        }

        try
        {
            // If SetAnimation returns null or throws, idle_loop is not queued.
            var entry = node.SpineAnimation.SetAnimation("defend", loop: false);
            if (entry == null)
            {
                return;
            }
        }
        catch
        {
            return;
        }

        try
        {
            _ = node.SpineAnimation.AddAnimation("idle_loop");
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NCardPlay), nameof(NCardPlay.CancelPlayCard))]
    [HarmonyPostfix]
    public static void AfterCancelPlayCard(NCardPlay __instance)
    {
        try
        {
            // A cancelled mouse play clears the overlay state for that card.
            var card = __instance.Holder?.CardModel;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyCanceled(card!);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NControllerCardPlay), nameof(NControllerCardPlay.Start))]
    [HarmonyPostfix]
    public static void AfterControllerPlayStart(NControllerCardPlay __instance)
    {
        try
        {
            // The controller path reads the model through Holder.CardNode, while the cancel input
            // below reads Holder.CardModel.
            var card = __instance.Holder?.CardNode?.Model;
            if (!XCskinTarget.IsMineTargetCard(card))
            {
                return;
            }

            XCskinBattleReadyOverlay.NotifyUiFocused(card!, true);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(NControllerCardPlay), nameof(NControllerCardPlay._Input))]
    [HarmonyPostfix]
    public static void AfterControllerInput(NControllerCardPlay __instance, InputEvent inputEvent)
    {
        try
        {
            // Only pressed action events are considered, and of those only the cancel action
            // notifies the overlay.
            if (inputEvent is not InputEventAction action || !action.Pressed)
            {
                return;
            }

            if (action.Action == MegaCrit.Sts2.Core.ControllerInput.MegaInput.cancel)
            {
                var card = __instance.Holder?.CardModel;
                if (!XCskinTarget.IsMineTargetCard(card))
                {
                    return;
                }

                XCskinBattleReadyOverlay.NotifyCanceled(card!);
            }
        }
        catch
        {
        }
    }
}
