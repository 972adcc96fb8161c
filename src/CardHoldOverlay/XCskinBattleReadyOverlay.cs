using System.Collections.Generic;
using ObraTra.Mechanics.Visual;
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Rooms;

namespace ObraTra.Mechanics.CardHoldOverlay;

/// <summary>
/// While one of the local player's cards is hovered or UI-focused, the ready scene stands in place of
/// the player's body. It goes, and the body shows again, when no card is hovered or focused any more,
/// on cancel, when the card is played and at combat end.
/// </summary>
public static class XCskinBattleReadyOverlay
{
    private const string OverlayAnim = "animation";
    private static readonly HashSet<CardModel> Hovered = new();
    private static readonly HashSet<CardModel> Focused = new();
    private static Node2D? _overlay;
    private static Node2D? _body;

    public static void Preload()
    {
        ResourceLoader.Load<PackedScene>(XCskinProfile.BattleReadyScenePath, null, ResourceLoader.CacheMode.Reuse);
    }

    public static void NotifyHovered(CardModel card, bool hovered) => Track(Hovered, card, hovered);

    public static void NotifyUiFocused(CardModel card, bool focused) => Track(Focused, card, focused);

    public static void NotifyBeforeCardPlayed(CardPlay cardPlay) => End();

    public static void NotifyCanceled(CardModel card) => End();

    public static void NotifyCombatEnded() => End();

    private static void Track(HashSet<CardModel> cards, CardModel card, bool on)
    {
        if (on)
            cards.Add(card);
        else
            cards.Remove(card);

        if (Hovered.Count + Focused.Count == 0)
            Hide();
        else if (_overlay == null || !GodotObject.IsInstanceValid(_overlay))
            _overlay = StandInForBody(card.Owner, XCskinProfile.BattleReadyScenePath, true, out _body);
    }

    private static void End()
    {
        Hovered.Clear();
        Focused.Clear();
        Hide();
    }

    private static void Hide()
    {
        _overlay?.QueueFreeSafely();
        _overlay = null;
        if (_body != null && GodotObject.IsInstanceValid(_body))
            _body.Visible = true;
        _body = null;
    }

    /// <summary>
    /// Hides the player's body and puts the scene at its place and scale, playing its clip.
    /// </summary>
    internal static Node2D? StandInForBody(Player? player, string scenePath, bool loop, out Node2D? body)
    {
        body = null;
        var node = player == null ? null : NCombatRoom.Instance?.GetCreatureNode(player.Creature);
        if (node == null || !GodotObject.IsInstanceValid(node) || !GodotObject.IsInstanceValid(node.Visuals))
            return null;

        var overlay = ResourceLoader.Load<PackedScene>(scenePath, null, ResourceLoader.CacheMode.Reuse)?.Instantiate<Node2D>();
        if (overlay == null)
            return null;

        body = node.Visuals;
        node.AddChildSafely(overlay);
        overlay.GlobalPosition = body.GlobalPosition;
        overlay.Scale = body.Scale;
        new MegaSprite(overlay).GetAnimationState().SetAnimation(OverlayAnim, loop, 0);
        body.Visible = false;
        return overlay;
    }
}
