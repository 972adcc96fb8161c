using ObraTra.Mechanics.Visual;
using Godot;
using MegaCrit.Sts2.Core.Entities.Players;

namespace ObraTra.Mechanics.CardHoldOverlay;

/// <summary>
/// On the player's death the dead scene plays once in place of the body, and stays.
/// </summary>
public static class XCskinBattleDeadOverlay
{
    public static void Preload()
    {
        ResourceLoader.Load<PackedScene>(XCskinProfile.BattleDeadScenePath, null, ResourceLoader.CacheMode.Reuse);
    }

    public static void PlayFor(Player? player)
    {
        XCskinBattleReadyOverlay.StandInForBody(player, XCskinProfile.BattleDeadScenePath, false, out _);
    }
}
