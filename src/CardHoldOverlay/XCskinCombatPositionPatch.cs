/*
 * After the game lays out players and pets, shifts the local target player's creature node by the
 * profile's combat offset and moves that player's pets by the same amount. If the character is an
 * instance of XCskinProfile.CharacterType, the player and its pets move a further 150 right. Pets
 * whose monster type is named Osty are then pulled 100 back. For example, with an offset of (40,
 * 0) and a matching character, the player and its pets move 190 right and Osty moves 90 right.
 */
using System.Collections.Generic;
using ObraTra.Mechanics.Visual;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;

namespace ObraTra.Mechanics.CardHoldOverlay;

[HarmonyPatch(typeof(NCombatRoom), nameof(NCombatRoom.PositionPlayersAndPets))]
public static class XCskinCombatPositionPatch
{
    private const float OstyReturnOffsetX = -100f;

    [HarmonyPostfix]
    public static void Postfix(List<NCreature> creatureNodes, float scaling, bool fullyCenterPlayers)
    {
        // The offset is read from the profile on every layout pass.
        var offset = new Vector2(XCskinProfile.CombatPlayerOffsetX, XCskinProfile.CombatPlayerOffsetY);
        if (creatureNodes == null || creatureNodes.Count == 0)
        {
            return;
        }

        NCreature? self = null;
        // Only the first node that is a player, is local and passes the target check is moved.
        foreach (var node in creatureNodes)
        {
            if (node == null)
            {
                continue;
            }

            if (!node.Entity.IsPlayer)
            {
                continue;
            }

            if (!LocalContext.IsMe(node.Entity))
            {
                continue;
            }

            if (!XCskinTarget.IsTarget(node.Entity.Player))
            {
                continue;
            }

            self = node;
            break;
        }

        if (self == null)
        {
            return;
        }

        self.Position += offset;
        var selfPlayer = self.Entity.Player;
        if (selfPlayer == null)
        {
            return;
        }

        if (selfPlayer.Character != null
            && XCskinProfile.CharacterType.IsInstanceOfType(selfPlayer.Character))
        {
            // The offset itself grows by 150 so the pet loop below applies the same extra shift.
            offset.X += 150f;
            self.Position = new Vector2(
                self.Position.X + 150f,
                self.Position.Y);
        }

        // Move player pets with the player, but keep Osty further back.
        for (var i = 0; i < creatureNodes.Count; i++)
        {
            var node = creatureNodes[i];
            // Pets are matched by PetOwner reference to this player. Other players' pets stay
            // where the game put them.
            if (node == null || node.Entity.IsPlayer || node.Entity.PetOwner != selfPlayer)
            {
                continue;
            }

            node.Position += offset;
            if (string.Equals(node.Entity.Monster?.GetType().Name, "Osty", System.StringComparison.Ordinal))
            {
                node.Position = new Vector2(node.Position.X + OstyReturnOffsetX, node.Position.Y);
            }
        }
    }
}
