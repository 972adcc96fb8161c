/*
 * Tracks which card play is in progress so that other patches can find the card behind an
 * animation or command. A Harmony prefix on Hook.BeforeCardPlayed pushes each play onto a stack
 * held per async flow, and TryGetCurrent peeks at its top. Nothing here pops a play when it
 * finishes. Instead, each push schedules a delayed clear, and a shared counter lets only the
 * newest play's timer empty the stack.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.ValueProps;

namespace ObraTra.Mechanics.Animation;

public static class XCskinCardPlayContext
{
    /// <summary>
    /// Push creates this stack lazily on first use; code in the same async flow, or flows started
    /// from it, reads it through TryGetCurrent.
    /// </summary>
    private static readonly AsyncLocal<Stack<CardPlay>?> StackLocal = new();

    /// <summary>
    /// Returns the most recent play without removing it; an absent or empty stack, or any
    /// exception, gives false rather than throwing.
    /// </summary>
    public static bool TryGetCurrent(out CardPlay? cardPlay)
    {
        cardPlay = null;
        try
        {
            var s = StackLocal.Value;
            if (s == null || s.Count == 0) return false;
            cardPlay = s.Peek();
            return cardPlay != null;
        }
        catch
        {
            return false;
        }
    }

    private static void Push(CardPlay cardPlay)
    {
        var s = StackLocal.Value;
        if (s == null)
        {
            s = new Stack<CardPlay>();
            StackLocal.Value = s;
        }
        s.Push(cardPlay);
    }

    /// <summary>
    /// Pops only when the given play is on top, so a caller holding an older play cannot remove a
    /// newer one.
    /// </summary>
    private static void PopIfTop(CardPlay cardPlay)
    {
        try
        {
            var s = StackLocal.Value;
            if (s == null || s.Count == 0) return;
            if (s.Peek() == cardPlay) s.Pop();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Incremented once per tracked play; a delayed clear acts only if the value still equals the
    /// token it captured.
    /// </summary>
    private static long _token;

    /// <summary>
    /// The lifetime is the owner's cast delay plus 1.5 seconds, with a minimum of 4. For example, a
    /// delay of 3 gives 4.5 and a delay of 1 gives 4; a missing owner or character gives 4.
    /// </summary>
    private static float ComputeFallbackLifetimeSeconds(CardPlay cardPlay)
    {
        try
        {
            var cast = cardPlay.Card?.Owner?.Character?.CastAnimDelay ?? 0f;
            return MathF.Max(4f, cast + 1.5f);
        }
        catch
        {
            return 4f;
        }
    }

    [HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCardPlayed))]
    private static class HookBeforeCardPlayedPatch
    {
        [HarmonyPrefix]
        public static void Prefix(object combatState, CardPlay cardPlay)
        {
            // Plays without a card are neither pushed nor timed.
            if (cardPlay?.Card == null) return;

            // The token is taken before the push, so the timer scheduled below belongs to this
            // play.
            var token = Interlocked.Increment(ref _token);
            Push(cardPlay);

            var seconds = ComputeFallbackLifetimeSeconds(cardPlay);
            TaskHelper.RunSafely(ClearLater(token, cardPlay, seconds));
        }

        private static async Task ClearLater(long token, CardPlay cardPlay, float seconds)
        {
            await Cmd.CustomScaledWait(seconds * 0.5f, seconds, false).ConfigureAwait(false);
            // A later play changed the token, and that play's own timer will do the clearing.
            if (Interlocked.Read(ref _token) != token) return;
            // No play has started since this one, so it is on top and the plays left under it have
            // stale timers: they are popped with it.
            while (TryGetCurrent(out var top)) PopIfTop(top!);
        }
    }
}
