/*
 * Attaches Harmony postfixes to game hooks (settings submenu opening, combat start and victory,
 * damage taken, death, room entry and card play) and turns them into voice lines. Each combat or
 * room handler first confirms the event concerns the local player and that XCskinTarget accepts
 * them. It then hands a clip or candidate list from XCskinProfile to XCskinVoicePlayer. The
 * settings postfix passes the screen to the volume settings injector instead.
 */
using System;
using HarmonyLib;
using ObraTra.Mechanics.Visual;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace ObraTra.Mechanics.Voice;

[HarmonyPatch(typeof(NSettingsScreen), "OnSubmenuOpened")]
public static class XCskinVoiceVolumeSettingsUiOpenPatch
{
    [HarmonyPostfix]
    public static void Postfix(NSettingsScreen __instance)
    {
        // Passes the hook's name along with the screen, so the injector runs each time a submenu
        // opens.
        XCskinVoiceVolumeSettingsUiPatch.TryInject(__instance, "OnSubmenuOpened");
    }
}

[HarmonyPatch]
public static class XCskinCombatVoicePatch
{
    [HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCombatStart))]
    [HarmonyPostfix]
    public static void AfterBeforeCombatStart(
        IRunState runState,
        object combatState)
    {
        // Only the run's local player is checked, so another player's character never triggers
        // this line on this client.
        if (!XCskinTarget.IsTarget(LocalContext.GetMe(runState)))
            return;

        XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceCombatStartCandidates);
    }

    [HarmonyPatch(typeof(Hook), nameof(Hook.AfterCombatVictory))]
    [HarmonyPostfix]
    public static void AfterCombatVictory(
        IRunState runState,
        object combatState,
        CombatRoom room)
    {
        if (!XCskinTarget.IsTarget(LocalContext.GetMe(runState)))
            return;

        XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceVictoryCandidates);
    }
}

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterDamageReceived))]
public static class XCskinDamageVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(
        PlayerChoiceContext choiceContext,
        IRunState runState,
        object combatState,
        Creature target,
        DamageResult result,
        ValueProp props,
        Creature? dealer,
        CardModel? cardSource)
    {
        // IsPlayer is checked before target.Player is used with the null-forgiving operator, and
        // IsMe keeps the line to the local client's own character.
        if (target == null || !target.IsPlayer)
            return;
        if (!LocalContext.IsMe(target))
            return;
        if (!XCskinTarget.IsTarget(target.Player!))
            return;
        // Plays only when UnblockedDamage or OverkillDamage is positive; a result with both at
        // zero stays silent.
        if (result.UnblockedDamage <= 0 && result.OverkillDamage <= 0)
            return;

        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
    }
}

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterDeath))]
public static class XCskinDeathVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(
        IRunState runState,
        object combatState,
        Creature creature,
        bool wasRemovalPrevented,
        float deathAnimLength)
    {
        if (creature == null || !creature.IsPlayer)
            return;
        if (!LocalContext.IsMe(creature))
            return;
        if (!XCskinTarget.IsTarget(creature.Player!))
            return;
        // A death whose removal was prevented skips the defeat line.
        if (wasRemovalPrevented)
            return;

        XCskinVoicePlayer.Play(XCskinProfile.VoiceDefeat);
    }
}

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterRoomEntered))]
public static class XCskinRoomVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(IRunState runState, AbstractRoom room)
    {
        if (room == null)
            return;

        // Only rest sites are voiced; every other room type returns before the player lookup.
        if (room.RoomType != RoomType.RestSite)
            return;

        if (!XCskinTarget.IsTarget(LocalContext.GetMe(runState)))
            return;

        XCskinVoicePlayer.Play(XCskinProfile.VoiceRest);
    }
}

/// <summary>
/// Voices the local target player's card plays: the special card's own line, else an attack line for an
/// attack, else a skill/power line for a skill or power.
/// </summary>
[HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCardPlayed))]
public static class XCskinCardPlayVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(object combatState, CardPlay cardPlay)
    {
        // The empty catch discards any exception from card lookup or playback instead of letting
        // it propagate out of the BeforeCardPlayed postfix.
        try
        {
            var card = cardPlay?.Card;
            // A null cardPlay or card, or one that XCskinTarget.IsMineTargetCard rejects, returns
            // without a voice line.
            if (card == null || !XCskinTarget.IsMineTargetCard(card))
                return;

            // The special card is matched first, by an ordinal, case-sensitive Id.Entry
            // comparison, so it gets its own line whatever its type. Card types other than attack,
            // skill and power fall through every branch and play nothing.
            if (string.Equals(card.Id.Entry, XCskinProfile.SpecialCardIdEntry, StringComparison.Ordinal))
                XCskinVoicePlayer.Play(XCskinProfile.VoiceSpecialCard);
            else if (card.Type == CardType.Attack)
                XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceAttackCandidates);
            else if (card.Type == CardType.Skill || card.Type == CardType.Power)
                XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceSkillAndPowerCandidates);
        }
        catch
        {
        }
    }
}
