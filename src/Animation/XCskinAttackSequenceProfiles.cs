using System.Collections.Generic;

namespace ObraTra.Mechanics.Animation;

public static class XCskinAttackSequenceProfiles
{
    public const string OneShotAnimName = "animation";
    public const string AttackDefaultId = "attack_default";
    public const string AttackTeleportId = "attack_teleport";

    /// <summary>
    /// Has two play variants and a null Teleport, so enumerating it yields 8 paths: ready, end,
    /// four variant scenes and two target-hit scenes.
    /// </summary>
    public static readonly XCskinAttackSequenceProfile AttackDefault = new(
        Id: AttackDefaultId,
        ReadyAnim: "attack_ready",
        ReadyVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_ready.tscn",
        Variants: new[]
        {
            new XCskinAttackPlayVariant(
                PlayerPlayAnim: "attack_play1",
                PlayVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_play1_b.tscn",
                PlayVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_play1_f.tscn"),
            new XCskinAttackPlayVariant(
                PlayerPlayAnim: "attack_play2",
                PlayVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_play2_b.tscn",
                PlayVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_play2_f.tscn")
        },
        TargetHitVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_play_target_b.tscn",
        TargetHitVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_play_target_f.tscn",
        EndAnim: "attack_end",
        EndVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_attack_end.tscn",
        Teleport: null);

    /// <summary>
    /// The with expression copies every field of AttackDefault and replaces only Id and Teleport,
    /// so both profiles share the same Variants array and the same ready, play, hit and end assets.
    /// The last two positional arguments, "eff_b" and "eff_f", fill StepAnimB and StepAnimF.
    /// </summary>
    public static readonly XCskinAttackSequenceProfile AttackTeleport = AttackDefault with
    {
        Id = AttackTeleportId,
        Teleport = new XCskinAttackTeleportProfile(
            EnableTeleport: true,
            TeleportDistance: 250f,
            Vfx: new XCskinTeleportVfxSet(
                StepPlayerMoveB: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_player_move_b.tscn",
                StepPlayerMoveF: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_player_move_f.tscn",
                StepTargetArriveB: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_target_arrive_b.tscn",
                StepTargetArriveF: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_target_arrive_f.tscn",
                StepPlayerArriveB: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_player_arrive_b.tscn",
                StepPlayerArriveF: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_player_arrive_f.tscn",
                StepTargetMove: "res://ArtWorks/modspine/tscn_point/effect_scenes/step_target_move.tscn",
                "eff_b",
                "eff_f"))
    };

    /// <summary>
    /// Duplicates are not removed. AttackTeleport repeats AttackDefault's 8 paths and adds 7
    /// teleport step scenes, so this yields 8 + 15 = 23 strings with only 15 distinct. A caller
    /// that needs unique paths must de-duplicate them itself.
    /// </summary>
    public static IEnumerable<string> EnumerateAllScenePaths()
    {
        foreach (var path in EnumerateAllScenePaths(AttackDefault))
            yield return path;

        foreach (var path in EnumerateAllScenePaths(AttackTeleport))
            yield return path;
    }

    /// <summary>
    /// Runs lazily as an iterator and yields paths in a fixed order: ready, end, play variants,
    /// target hit, then teleport steps. Animation names and StepAnimB/StepAnimF are never yielded
    /// because they are clip names, not scene paths.
    /// </summary>
    public static IEnumerable<string> EnumerateAllScenePaths(XCskinAttackSequenceProfile profile)
    {
        // Ready
        if (!string.IsNullOrWhiteSpace(profile.ReadyVfxF))
            yield return profile.ReadyVfxF;

        // End
        if (!string.IsNullOrWhiteSpace(profile.EndVfxF))
            yield return profile.EndVfxF;

        // Play variants (all variants are collected so each can be preloaded)
        var variants = profile.Variants ?? System.Array.Empty<XCskinAttackPlayVariant>();
        // A default(XCskinAttackSequenceProfile) has null Variants, and the fallback to an empty
        // array makes this loop run zero times instead of throwing.
        for (var i = 0; i < variants.Count; i++)
        {
            var v = variants[i];
            if (!string.IsNullOrWhiteSpace(v.PlayVfxB)) yield return v.PlayVfxB;
            if (!string.IsNullOrWhiteSpace(v.PlayVfxF)) yield return v.PlayVfxF;
        }

        // Target hit
        if (!string.IsNullOrWhiteSpace(profile.TargetHitVfxB)) yield return profile.TargetHitVfxB;
        if (!string.IsNullOrWhiteSpace(profile.TargetHitVfxF)) yield return profile.TargetHitVfxF;

        // Teleport (optional)
        if (profile.Teleport is { EnableTeleport: true } tp)
        {
            // Reached only when Teleport has a value and EnableTeleport is true, so a profile with
            // teleport disabled yields none of these scenes.
            var vfx = tp.Vfx;
            if (!string.IsNullOrWhiteSpace(vfx.StepPlayerMoveB))   yield return vfx.StepPlayerMoveB;
            if (!string.IsNullOrWhiteSpace(vfx.StepPlayerMoveF))   yield return vfx.StepPlayerMoveF;
            if (!string.IsNullOrWhiteSpace(vfx.StepTargetArriveB)) yield return vfx.StepTargetArriveB;
            if (!string.IsNullOrWhiteSpace(vfx.StepTargetArriveF)) yield return vfx.StepTargetArriveF;
            if (!string.IsNullOrWhiteSpace(vfx.StepPlayerArriveB)) yield return vfx.StepPlayerArriveB;
            if (!string.IsNullOrWhiteSpace(vfx.StepPlayerArriveF)) yield return vfx.StepPlayerArriveF;
            if (!string.IsNullOrWhiteSpace(vfx.StepTargetMove))    yield return vfx.StepTargetMove;
        }
    }
}

/// <summary>
/// Each variant pairs a player animation name with its back (B) and front (F) play scenes. All
/// variants are enumerated regardless of which one gets played.
/// </summary>
public readonly record struct XCskinAttackPlayVariant(
    string PlayerPlayAnim,
    string PlayVfxB,
    string PlayVfxF);

/// <summary>
/// TeleportDistance is not read by the enumeration and matters only to code that performs the move.
/// </summary>
public readonly record struct XCskinAttackTeleportProfile(
    bool EnableTeleport,
    float TeleportDistance,
    XCskinTeleportVfxSet Vfx);

/// <summary>
/// A null Teleport means the sequence has no teleport step.
/// </summary>
public readonly record struct XCskinAttackSequenceProfile(
    string Id,
    string ReadyAnim,
    string ReadyVfxF,
    IReadOnlyList<XCskinAttackPlayVariant> Variants,
    string TargetHitVfxB,
    string TargetHitVfxF,
    string EndAnim,
    string EndVfxF,
    XCskinAttackTeleportProfile? Teleport);

/// <summary>
/// The seven teleport step scenes, then the clip names that the B and F step scenes play.
/// </summary>
public readonly record struct XCskinTeleportVfxSet(
    string StepPlayerMoveB,
    string StepPlayerMoveF,
    string StepTargetArriveB,
    string StepTargetArriveF,
    string StepPlayerArriveB,
    string StepPlayerArriveF,
    string StepTargetMove,
    string StepAnimB,
    string StepAnimF);
