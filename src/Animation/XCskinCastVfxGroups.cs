/*
 * Defines three fixed cast-sequence profiles and lists their scene paths. Each profile names a
 * ready and a play spine animation, plus scene paths for the ready, play and target stages. An
 * empty string marks a slot with no scene. EnumerateAllScenePaths walks the profiles and yields
 * only the filled slots.
 */
using System.Collections.Generic;

namespace ObraTra.Mechanics.Animation;

public static class XCskinCastVfxGroups
{
    /// <summary>
    /// One-shot spine clip name.
    /// </summary>
    public const string OneShotAnimName = "animation";

    /// <summary>
    /// These constants double as the profiles' Id values, so code can compare an Id against a
    /// constant instead of a profile instance.
    /// </summary>
    public const string BuffId = "u1_buff";
    public const string U2BuffId = "u2_buff";
    public const string DebuffId = "debuff";

    /// <summary>
    /// ReadyVfxB and TargetVfxD are empty, so Buff yields five scene paths.
    /// </summary>
    public static readonly XCskinCastSequenceProfile Buff = new(
        Id: BuffId,
        ReadyAnim: "u1_buff_ready",
        ReadyVfxB: "",
        ReadyVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_1024_u1_buff_ready.tscn",
        PlayAnim: "u1_buff_play",
        PlayVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_1024_u1_buff_play_b.tscn",
        PlayVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_1024_u1_buff_play_f.tscn",
        TargetVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_1024_u1_buff_target_b.tscn",
        TargetVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_1024_u1_buff_target_f.tscn",
        TargetVfxD: "");

    /// <summary>
    /// Only ReadyVfxB, ReadyVfxF and PlayVfxF are set, so U2Buff yields three paths and has no
    /// target scenes.
    /// </summary>
    public static readonly XCskinCastSequenceProfile U2Buff = new(
        Id: U2BuffId,
        ReadyAnim: "u2_cure_ready",
        ReadyVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_unique_buff_ready_b.tscn",
        ReadyVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_unique_buff_ready_f.tscn",
        PlayAnim: "u2_cure_play",
        PlayVfxB: "",
        PlayVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_unique_buff_play.tscn",
        TargetVfxB: "",
        TargetVfxF: "",
        TargetVfxD: "");

    /// <summary>
    /// Every slot except ReadyVfxB is filled, so Debuff yields six paths.
    /// </summary>
    public static readonly XCskinCastSequenceProfile Debuff = new(
        Id: DebuffId,
        ReadyAnim: "debuff_ready",
        ReadyVfxB: "",
        ReadyVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_debuff_ready.tscn",
        PlayAnim: "debuff_play",
        PlayVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_debuff_play_b.tscn",
        PlayVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_debuff_play_f.tscn",
        TargetVfxB: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_debuff_play_target_b.tscn",
        TargetVfxF: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_debuff_play_target_f.tscn",
        TargetVfxD: "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_debuff_play_target_d.tscn");

    /// <summary>
    /// Yields Buff, then U2Buff, then Debuff, 14 paths in all. A new profile must be added here by
    /// hand, or its scenes are left out.
    /// </summary>
    public static IEnumerable<string> EnumerateAllScenePaths()
    {
        foreach (var p in EnumerateAllScenePaths(Buff)) yield return p;
        foreach (var p in EnumerateAllScenePaths(U2Buff)) yield return p;
        foreach (var p in EnumerateAllScenePaths(Debuff)) yield return p;
    }

    /// <summary>
    /// Yields in stage order Ready, Play, Target, with B before F before D. Null, empty and
    /// whitespace-only slots are skipped, so the count depends on the profile.
    /// </summary>
    public static IEnumerable<string> EnumerateAllScenePaths(XCskinCastSequenceProfile p)
    {
        if (!string.IsNullOrWhiteSpace(p.ReadyVfxB)) yield return p.ReadyVfxB;
        if (!string.IsNullOrWhiteSpace(p.ReadyVfxF)) yield return p.ReadyVfxF;
        if (!string.IsNullOrWhiteSpace(p.PlayVfxB)) yield return p.PlayVfxB;
        if (!string.IsNullOrWhiteSpace(p.PlayVfxF)) yield return p.PlayVfxF;
        if (!string.IsNullOrWhiteSpace(p.TargetVfxB)) yield return p.TargetVfxB;
        if (!string.IsNullOrWhiteSpace(p.TargetVfxF)) yield return p.TargetVfxF;
        if (!string.IsNullOrWhiteSpace(p.TargetVfxD)) yield return p.TargetVfxD;
    }
}

/// <summary>
/// As a record struct, two profiles compare equal when all ten strings match;
/// default(XCskinCastSequenceProfile) has every field null.
/// </summary>
public readonly record struct XCskinCastSequenceProfile(
    string Id,
    string ReadyAnim,
    string ReadyVfxB,
    string ReadyVfxF,
    string PlayAnim,
    string PlayVfxB,
    string PlayVfxF,
    string TargetVfxB,
    string TargetVfxF,
    string TargetVfxD);
