/*
 * A prefix on CreatureCmd.GainBlock that returns void, so the block gain itself always runs. It
 * reacts only when action VFX are on and the play's card matches a fixed id that passes
 * XCskinTarget.IsMineTargetCard. It then starts the creature's spine clip on track 0 and queues
 * idle_loop after it. Every exception is swallowed.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.ValueProps;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using ObraTra.Mechanics.Voice;
using ObraTra.Mechanics.Visual;
using Godot;

namespace ObraTra.Mechanics.Animation;

/// <summary>Plays <c>defend</c> when Defend gains block.</summary>
[HarmonyPatch(typeof(CreatureCmd), nameof(CreatureCmd.GainBlock), new[]
{
    typeof(Creature), typeof(decimal), typeof(ValueProp), typeof(CardPlay), typeof(bool),
})]
public static class XCskinDefendAnimPatch
{
    [HarmonyPrefix]
    public static void Prefix(Creature? creature, CardPlay? cardPlay)
    {
        try
        {
            if (!XCskinVoicePlayer.ActionVfxEnabled) return;
            if (creature == null || cardPlay?.Card == null) return;
            // This is an exact ordinal match; any other card, or a null Id, gets no animation.
            if (!string.Equals(cardPlay.Card.Id?.Entry, "DEFEND_NECROBINDER", System.StringComparison.Ordinal)) return;
            if (!XCskinTarget.IsMineTargetCard(cardPlay.Card)) return;

            var room = NCombatRoom.Instance;
            if (room == null) return;
            var n = room.GetCreatureNode(creature);
            // The node must exist, still be a valid Godot instance and have spine animation, or
            // nothing is played.
            if (n == null || !GodotObject.IsInstanceValid(n) || !n.HasSpineAnimation) return;

            var track = n.SpineAnimation.SetAnimation("defend", false, 0);
            if (track == null) return;
            // The clip is queued on the same track 0, looping with zero delay, so idle_loop
            // follows once defend has played.
            n.SpineAnimation.AddAnimation("idle_loop", 0f, true, 0);
        }
        catch
        {
            // Best-effort.
        }
    }
}
