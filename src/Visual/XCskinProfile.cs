/*
 * Holds the fixed settings for a skin aimed at the Necrobinder character: a key that identifies
 * the skin, voice clip resource paths, battle scene paths, win animation names and position
 * offsets. Voice clips are grouped into per-event lists, and a prewarm list gathers every clip
 * path the class defines.
 */
using System;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Models.Characters;

namespace ObraTra.Mechanics.Visual;

public static class XCskinProfile
{
    /// <summary>
    /// XCskinTarget matches this key, ignoring case, against the selection value to decide whether
    /// the skin is active.
    /// </summary>
    public const string ModKey = "chaos_xc_necrobinder01";
    /// <summary>
    /// Every voice path is built by appending a file name to this base, so it must keep its
    /// trailing slash.
    /// </summary>
    public const string VoiceBasePath = "res://ArtWorks/torrevik/necrobinder_v/";
    public const string VoiceSelect = VoiceBasePath + "vo_necrobinder_select_01.ogg";
    public const string VoiceRest = VoiceBasePath + "vo_necrobinder_rest_01.ogg";
    public const string VoiceDefeat = VoiceBasePath + "vo_necrobinder_defeat_01.ogg";
    public const string VoiceHit = VoiceBasePath + "vo_necrobinder_hit_01.ogg";
    /// <summary>
    /// Uses buff_01, while buff_02 sits in the skill and power list.
    /// </summary>
    public const string VoiceSpecialCard = VoiceBasePath + "vo_necrobinder_buff_01.ogg";
    public const string SpecialCardIdEntry = "OBRATRA-ZAnYingst";

    public const string BattleReadyScenePath = "res://ArtWorks/modspine/tscn_point/necrobinder_ready_point.tscn";
    public const string BattleDeadScenePath = "res://ArtWorks/modspine/tscn_point/necrobinder_dead_point.tscn";
    public const string BattleWinScenePath = "res://ArtWorks/modspine/tscn_point/necrobinder_win_point.tscn";
    public const string BattleWinAnimIntro = "touch";
    public const string BattleWinAnimLoop = "idle";
    public const float CombatPlayerOffsetX = 50f;
    public const float CombatPlayerOffsetY = 0f;
    public const float ChaosEffOffsetX = 0f;
    public const float ChaosEffOffsetY = 0f;

    /// <summary>目标角色 runtime 类型（本皮精准针对亡灵契约师）。</summary>
    public static readonly Type CharacterType = typeof(Necrobinder);
    /// <summary>
    /// Each voice list is typed as read-only, so callers cannot change it through that reference.
    /// </summary>
    public static readonly IReadOnlyList<string> VoiceCombatStartCandidates = new[]
    {
        VoiceBasePath + "vo_necrobinder_start_01.ogg",
    };
    public static readonly IReadOnlyList<string> VoiceVictoryCandidates = new[]
    {
        VoiceBasePath + "vo_necrobinder_victory_01.ogg",
    };
    /// <summary>
    /// Holds three clips, in contrast to the single-entry start and victory lists.
    /// </summary>
    public static readonly IReadOnlyList<string> VoiceAttackCandidates = new[]
    {
        VoiceBasePath + "vo_necrobinder_attack_01.ogg",
        VoiceBasePath + "vo_necrobinder_attack_02.ogg",
        VoiceBasePath + "vo_necrobinder_attack_03.ogg",
    };
    public static readonly IReadOnlyList<string> VoiceSkillAndPowerCandidates = new[]
    {
        VoiceBasePath + "vo_necrobinder_debuff_01.ogg",
        VoiceBasePath + "vo_necrobinder_debuff_02.ogg",
        VoiceBasePath + "vo_necrobinder_buff_02.ogg",
    };
    /// <summary>
    /// Lists all 13 voice paths the class defines, but several are repeated as literals rather than
    /// taken from the lists above, so a renamed clip must be changed in both places.
    /// </summary>
    public static readonly IReadOnlyList<string> VoicePrewarmCandidates = new[]
    {
        VoiceSelect,
        VoiceBasePath + "vo_necrobinder_start_01.ogg",
        VoiceHit,
        VoiceDefeat,
        VoiceRest,
        VoiceBasePath + "vo_necrobinder_victory_01.ogg",
        VoiceBasePath + "vo_necrobinder_attack_01.ogg",
        VoiceBasePath + "vo_necrobinder_attack_02.ogg",
        VoiceBasePath + "vo_necrobinder_attack_03.ogg",
        VoiceBasePath + "vo_necrobinder_debuff_01.ogg",
        VoiceBasePath + "vo_necrobinder_debuff_02.ogg",
        VoiceBasePath + "vo_necrobinder_buff_02.ogg",
        VoiceSpecialCard,
    };
}
