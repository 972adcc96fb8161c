/*
 * Maps a played card to a visual effect profile. Attack cards get an attack-sequence profile.
 * Every other card gets a cast profile, buff or debuff, depending on whether the target stands on
 * the opposite side from the caster. Per-card maps keyed by the card id entry are checked first,
 * then the mutable static defaults. The two private lookups are the only place a group id becomes
 * a profile, so an id they do not recognise makes the resolve call return false.
 * EnumerateAllScenePaths lazily chains scene paths from four profile sources, and RegisterPrewarm
 * hands that sequence to the asset preloader.
 */
using System;
using System.Collections.Generic;
using ObraTra.Mechanics.Visual;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;

namespace ObraTra.Mechanics.Animation;

public static class XCskinActionVfxRegistry
{
    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive. Each value must be an id that
    /// TryGetAttackSequenceById recognises, or the mapped card resolves to no profile.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CardIdToAttackSequenceGroupId =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BLIGHT_STRIKE"] = XCskinAttackSequenceProfiles.AttackTeleportId
        };

    public static readonly IReadOnlyDictionary<string, string> CardIdToBuffCastGroupId =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["REANIMATE"] = XCskinCastVfxGroups.U2BuffId
        };

    /// <summary>
    /// This map is empty, so a debuff cast always reaches DefaultDebuffCastGroupId.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CardIdToDebuffCastGroupId =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Cards in this set get no cast profile at all. The check is skipped when the card id cannot
    /// be read.
    /// </summary>
    public static readonly ISet<string> ExcludedFromUnifiedCast =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "DEFEND_NECROBINDER",
            "FORBIDDEN_GRIMOIRE",
            "END_OF_DAYS"
        };

    /// <summary>
    /// These are mutable statics read on every resolve call. When the flag is false, attack cards
    /// missing from the map get no profile. A default set to an id the lookups do not recognise
    /// makes resolution return false.
    /// </summary>
    public static bool EnableGlobalAttackSequenceForAllAttacks = true;
    public static string DefaultAttackSequenceGroupId = XCskinAttackSequenceProfiles.AttackDefaultId;
    public static string DefaultBuffCastGroupId = XCskinCastVfxGroups.BuffId;
    public static string DefaultDebuffCastGroupId = XCskinCastVfxGroups.DebuffId;

    public static void RegisterPrewarm()
    {
        XCskinAssetPreloader.RegisterExtras(EnumerateAllScenePaths());
    }

    /// <summary>
    /// The sequence is lazy, so each enumeration queries all four sources again. Paths come in
    /// source order, and duplicates are not removed.
    /// </summary>
    public static IEnumerable<string> EnumerateAllScenePaths()
    {
        foreach (var path in XCskinAttackSequenceProfiles.EnumerateAllScenePaths())
        {
            yield return path;
        }

        foreach (var path in XCskinCastVfxGroups.EnumerateAllScenePaths())
        {
            yield return path;
        }

        foreach (var path in XCskinOstyAttackVfxGroups.EnumerateAllScenePaths())
        {
            yield return path;
        }

        foreach (var path in XCskinSpecialCinematicProfiles.EnumerateAllScenePaths())
        {
            yield return path;
        }
    }

    public static bool TryResolveAttackSequence(CardModel? card, out XCskinAttackSequenceProfile profile)
    {
        profile = default;
        // A null card or a non-attack card returns false, with profile left at default.
        if (card == null || card.Type != CardType.Attack)
        {
            return false;
        }

        string cardId;
        // If reading the id throws, the attack is treated as unresolvable rather than falling back
        // to the default.
        try
        {
            cardId = card.Id.Entry;
        }
        catch
        {
            return false;
        }

        if (CardIdToAttackSequenceGroupId.TryGetValue(cardId, out var groupId)
            && !string.IsNullOrWhiteSpace(groupId))
        {
            // An explicit mapping returns the lookup result directly. It never falls through to
            // the global default, even when that lookup fails.
            return TryGetAttackSequenceById(groupId!, out profile);
        }

        if (!EnableGlobalAttackSequenceForAllAttacks)
        {
            return false;
        }

        // Any attack other than BLIGHT_STRIKE ends here and gets AttackDefault while the flag is
        // true.
        return TryGetAttackSequenceById(DefaultAttackSequenceGroupId, out profile);
    }

    public static bool TryResolveCastSequence(CardModel? card, MegaCrit.Sts2.Core.Entities.Cards.CardPlay? cardPlay, out XCskinCastSequenceProfile profile)
    {
        profile = default;
        if (card == null)
        {
            return false;
        }

        // Unlike the attack path, an unreadable id is not fatal. The id stays empty, which skips
        // the exclusion set and both per-card maps and lands on a default.
        var cardId = "";
        try { cardId = card.Id.Entry; } catch { }

        if (!string.IsNullOrWhiteSpace(cardId)
            && ExcludedFromUnifiedCast.Contains(cardId))
        {
            return false;
        }

        // Each read is guarded separately. A null or throwing caster or target leaves isDebuff
        // false, so the play counts as a buff.
        MegaCrit.Sts2.Core.Entities.Creatures.Creature? casterCreature = null;
        try { casterCreature = card.Owner?.Creature; } catch { }

        MegaCrit.Sts2.Core.Entities.Creatures.Creature? targetCreature = null;
        try { targetCreature = cardPlay?.Target; } catch { }

        var isDebuff = false;
        try
        {
            if (casterCreature != null && targetCreature != null)
            {
                // A play counts as a debuff only when caster and target are on different sides.
                // For example, REANIMATE played with no target uses the buff map and gets U2Buff.
                // Played at an enemy, it finds nothing in the empty debuff map and gets the
                // default debuff profile.
                isDebuff = targetCreature.Side != casterCreature.Side;
            }
        }
        catch { }

        if (!string.IsNullOrWhiteSpace(cardId))
        {
            if (isDebuff
                && CardIdToDebuffCastGroupId.TryGetValue(cardId, out var debuffGroupId)
                && !string.IsNullOrWhiteSpace(debuffGroupId))
            {
                return TryGetCastById(debuffGroupId!, out profile);
            }

            if (!isDebuff
                && CardIdToBuffCastGroupId.TryGetValue(cardId, out var buffGroupId)
                && !string.IsNullOrWhiteSpace(buffGroupId))
            {
                return TryGetCastById(buffGroupId!, out profile);
            }
        }

        return TryGetCastById(isDebuff ? DefaultDebuffCastGroupId : DefaultBuffCastGroupId, out profile);
    }

    /// <summary>
    /// Only two ids are recognised here. Any other id yields false.
    /// </summary>
    private static bool TryGetAttackSequenceById(string groupId, out XCskinAttackSequenceProfile profile)
    {
        if (string.Equals(groupId, XCskinAttackSequenceProfiles.AttackDefaultId, StringComparison.Ordinal))
        {
            profile = XCskinAttackSequenceProfiles.AttackDefault;
            return true;
        }

        if (string.Equals(groupId, XCskinAttackSequenceProfiles.AttackTeleportId, StringComparison.Ordinal))
        {
            profile = XCskinAttackSequenceProfiles.AttackTeleport;
            return true;
        }

        profile = default;
        return false;
    }

    /// <summary>
    /// Three ids are recognised here. Any other id yields false.
    /// </summary>
    private static bool TryGetCastById(string groupId, out XCskinCastSequenceProfile profile)
    {
        if (string.Equals(groupId, XCskinCastVfxGroups.BuffId, StringComparison.Ordinal))
        {
            profile = XCskinCastVfxGroups.Buff;
            return true;
        }

        if (string.Equals(groupId, XCskinCastVfxGroups.U2BuffId, StringComparison.Ordinal))
        {
            profile = XCskinCastVfxGroups.U2Buff;
            return true;
        }

        if (string.Equals(groupId, XCskinCastVfxGroups.DebuffId, StringComparison.Ordinal))
        {
            profile = XCskinCastVfxGroups.Debuff;
            return true;
        }

        profile = default;
        return false;
    }
}
