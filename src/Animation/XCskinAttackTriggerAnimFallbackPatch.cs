/*
 * Intercepts the game's "Attack" animation trigger during a card play and replaces it with a
 * custom attack sequence, but only when the attack-sequence transpiler did not take effect. The
 * card comes from XCskinCardPlayContext, which tracks the play currently in progress. Cards tagged
 * OstyAttack take their own sequence. Other cards need an attack profile from
 * XCskinActionVfxRegistry. Setting __result and returning false makes Harmony skip the original
 * and hand the custom Task to the caller.
 */
using System;
using System.Threading.Tasks;
using ObraTra.Mechanics.Voice;
using ObraTra.Mechanics.Visual;
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;

// ReSharper disable InconsistentNaming
namespace ObraTra.Mechanics.Animation;

/// <summary>
/// Fallback for the attack trigger when the attack sequence transpiler did not match
/// (i.e. TranspilerHealthy == false).
///
/// If TranspilerHealthy is true this prefix is entirely a no-op.
/// </summary>
[HarmonyPatch(typeof(CreatureCmd), nameof(CreatureCmd.TriggerAnim), new[]
{
    typeof(Creature), typeof(string), typeof(float),
})]
public static class XCskinAttackTriggerAnimFallbackPatch
{
    [HarmonyPrefix]
    public static bool Prefix(Creature? creature, string? triggerName, float waitTime, ref Task __result)
    {
        // Each guard returns true, which lets the original TriggerAnim run unchanged.
        if (!XCskinVoicePlayer.ActionVfxEnabled) return true;
        if (creature == null || triggerName == null) return true;
        if (!string.Equals(triggerName, "Attack", StringComparison.Ordinal)) return true;
        if (XCskinAttackSequencePatch.TranspilerHealthy) return true;   // transpiler owns this
        // Calls made while XCskinAttackSequencePatch reports being inside its proxy are passed
        // through to the original.
        if (XCskinAttackSequencePatch.IsInProxy()) return true;

        // Without a tracked play that has a card, there is no card to choose a sequence from, so
        // the trigger is left alone.
        if (!XCskinCardPlayContext.TryGetCurrent(out var cardPlay) || cardPlay?.Card == null)
        {
            return true;
        }

        var card = cardPlay.Card;
        if (card.Type != MegaCrit.Sts2.Core.Entities.Cards.CardType.Attack) return true;
        if (!XCskinTarget.IsMineTargetCard(card)) return true;

        // This check comes before the registry lookup, so an OstyAttack-tagged card takes this
        // path even if the registry also has a profile for it.
        if (IsOstyAttackCard(card))
        {
            __result = XCskinAttackSequencePatch.RunOstyAttackWithTargetHitFromCardPlay(creature, waitTime, cardPlay);
            return false;
        }

        // Attack cards with no registered sequence keep the default animation.
        if (!XCskinActionVfxRegistry.TryResolveAttackSequence(card, out var fallbackProfile))
        {
            return true;
        }

        __result = XCskinAttackSequencePatch.TryRunAttackSequenceFromCardPlay(
            creature, waitTime, cardPlay, fallbackProfile);
        return false;
    }

    // Returns true as soon as any tag equals OstyAttack; an exception while reading Tags yields
    // false instead of propagating.
    internal static bool IsOstyAttackCard(MegaCrit.Sts2.Core.Models.CardModel card)
    {
        try
        {
            foreach (var t in card.Tags)
            {
                if (t == MegaCrit.Sts2.Core.Entities.Cards.CardTag.OstyAttack) return true;
            }
        }
        catch { /* ignore */ }
        return false;
    }
}
