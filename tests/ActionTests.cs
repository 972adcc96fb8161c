/*
 * Drives the host example through card plays and checks the mod's action sequences by the lines
 * each run prints: spine clips set or queued on a node, effect scenes with their parent container
 * and position, and node moves. Each HostRun is a separate process fed the listed events in order,
 * so later plays in one test follow the earlier ones in the same combat, and After slices out what
 * one event printed. InOrder checks a sequence while allowing other lines between its steps, and
 * Seconds checks how soon the game was let go. The last test instead calls the hooks inside the
 * test process, so it can stack one play on another.
 */
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using ObraTra.Mechanics;
using ObraTra.Mechanics.Animation;
using Xunit;
using static XCskin.Tests.HostRun;

namespace XCskin.Tests;

/// <summary>Cast, defend and attack sequences.</summary>
public class ActionTests
{
    /// <summary>
    /// Body prefixes every line printed when the local Necrobinder's Visuals node sets or queues a
    /// clip; Fx is the folder every effect scene path starts with.
    /// </summary>
    private const string Body = "spine Necrobinder/Visuals";
    private const string Fx = "res://ArtWorks/modspine/tscn_point/effect_scenes/";

    [Fact]
    public void Skills_play_their_cast_group_and_let_the_game_go_at_the_signal()
    {
        // Without the leading "combat" event there is no room node, which is the case the next
        // test checks, so every play here follows it.
        var run = new HostRun(new[] { "combat", "play SOUL_SKILL skill", "play REANIMATE skill", "play CURSE skill enemy", "play END_OF_DAYS skill" });

        var buff = run.After("play SOUL_SKILL skill");
        // The front effect for the ready clip must come between the ready clip and the play clip,
        // and the idle loop is only queued, behind the one-shot play clip.
        InOrder(buff, $"{Body} set u1_buff_ready loop=false", "spine XCskinFrontShakeVfxContainer/orlea_1024_u1_buff_ready set animation",
            $"{Body} set u1_buff_play loop=false", $"{Body} queue idle_loop loop=true");
        // The _b half goes to the back container and the _f half to the front one, both at (-300,
        // 0), which is where the placement test leaves the Necrobinder.
        Assert.Contains($"{Fx}orlea/orlea_1024_u1_buff_play_b.tscn parent=BackCombatVfxContainer pos=(-300, 0)", buff);
        Assert.Contains($"{Fx}orlea/orlea_1024_u1_buff_play_f.tscn parent=XCskinFrontShakeVfxContainer pos=(-300, 0)", buff);
        // Released at the signal after the ready clip, not at the 3.5 s timeout.
        Assert.True(run.Seconds("play SOUL_SKILL skill") < 2.0);

        var u2 = run.After("play REANIMATE skill");
        InOrder(u2, $"{Body} set u2_cure_ready", $"{Body} set u2_cure_play");
        // These two effects sit 57 px below and 3 px above the body's position, with scale 1.2,
        // and unlike the plain effects their line also carries z and scale.
        Assert.Contains("orlea_unique_buff_ready_f.tscn parent=XCskinFrontShakeVfxContainer pos=(-300, 57) z=0 scale=1.2", u2);
        Assert.Contains("orlea_unique_buff_play.tscn parent=XCskinFrontShakeVfxContainer pos=(-300, -3) z=0 scale=1.2", u2);

        var debuff = run.After("play CURSE skill enemy");
        InOrder(debuff, $"{Body} set debuff_ready", $"{Body} set debuff_play");
        // (400, -150) is 150 px above the target at (400, 0), the same offset as VfxSpawnPosition;
        // the _d half stays on the ground at (400, 0).
        Assert.Contains("orlea_debuff_play_target_b.tscn parent=BackCombatVfxContainer pos=(400, -150)", debuff);
        Assert.Contains("orlea_debuff_play_target_f.tscn parent=XCskinFrontShakeVfxContainer pos=(400, -150)", debuff);
        Assert.Contains("orlea_debuff_play_target_d.tscn parent=BackCombatVfxContainer pos=(400, 0)", debuff);

        var excluded = run.After("play END_OF_DAYS skill");
        // This card gets the game's own Cast clip, and "scene + " is the prefix of an added scene,
        // so no effect scene is added for it.
        InOrder(excluded, $"{Body} set Cast loop=false", $"{Body} queue idle_loop loop=true");
        Assert.DoesNotContain("scene + ", excluded);
    }

    [Fact]
    public void A_cast_without_a_room_node_lets_the_game_go_at_once()
    {
        // No "combat" event, so the skill is played with no room node at all.
        var run = new HostRun(new[] { "play SOUL_SKILL skill" });
        Assert.DoesNotContain("spine", run.After("play SOUL_SKILL skill"));
        // Under 1.5 s means the play was let go at once rather than after a timeout.
        Assert.True(run.Seconds("play SOUL_SKILL skill") < 1.5);
    }

    [Fact]
    public void Defend_plays_defend_instead_of_cast_and_on_block_and_regent_defend_after_the_play()
    {
        var run = new HostRun(new[] { "combat", "play DEFEND_NECROBINDER skill", "play DEFEND_REGENT skill" });
        var defend = run.After("play DEFEND_NECROBINDER skill");
        // The pair appears exactly twice: once in place of the cast and once more when block is
        // gained.
        Assert.Equal(2, Count(defend, $"{Body} set defend loop=false\n{Body} queue idle_loop loop=true"));
        Assert.DoesNotContain("Cast", defend);
        // After defend and its queued idle comes u1_buff_ready, so this card also plays its cast
        // group after the defend.
        InOrder(run.After("play DEFEND_REGENT skill"), $"{Body} set defend loop=false", $"{Body} queue idle_loop", $"{Body} set u1_buff_ready");
    }

    [Fact]
    public void Attacks_play_ready_the_variants_in_turn_the_target_hit_and_end()
    {
        // The same strike three times: the second picks the next attack variant, and the third,
        // marked ally, is another player's card.
        var run = new HostRun(new[] { "combat", "play STRIKE_NECROBINDER attack enemy", "play STRIKE_NECROBINDER attack enemy",
            "play STRIKE_NECROBINDER attack enemy ally" });
        var first = run.After("play STRIKE_NECROBINDER attack enemy");
        InOrder(first, $"{Body} set attack_ready loop=false", $"{Body} set attack_play1 loop=false",
            $"{Body} set attack_end loop=false", $"{Body} queue idle_loop loop=true");
        Assert.Contains("orlea_attack_ready.tscn parent=XCskinFrontShakeVfxContainer pos=(-300, 0)", first);
        Assert.Contains("orlea_attack_play1_b.tscn parent=BackCombatVfxContainer pos=(-300, 0)", first);
        Assert.Contains("orlea_attack_play_target_b.tscn parent=BackCombatVfxContainer pos=(400, -150)", first);
        Assert.Contains("orlea_attack_play_target_f.tscn parent=XCskinFrontShakeVfxContainer pos=(400, -150)", first);
        Assert.Contains("orlea_attack_end.tscn parent=XCskinFrontShakeVfxContainer", first);
        // The game's own Attack clip must not play once the mod's sequence replaces it.
        Assert.DoesNotContain("set Attack", first);
        // nth 1 is the second strike, which plays attack_play2 where the first played
        // attack_play1.
        Assert.Contains($"{Body} set attack_play2", run.After("play STRIKE_NECROBINDER attack enemy", 1));
        // The ally's card is another player's: the game's own trigger.
        Assert.Equal("spine Ally/Visuals set Attack loop=false\nspine Ally/Visuals queue idle_loop loop=true",
            run.After("play STRIKE_NECROBINDER attack enemy ally"));
    }

    [Fact]
    public void Blight_strike_teleports_to_the_target_and_back()
    {
        var run = new HostRun(new[] { "combat", "play BLIGHT_STRIKE attack enemy" });
        // The body moves from (-300, 0) to (150, 0) for the hit and back to (-300, 0) before the
        // arrive effects; each move is framed by a leaving effect at the old place and an arriving
        // one at the new place.
        InOrder(run.After("play BLIGHT_STRIKE attack enemy"),
            $"{Body} set attack_ready",
            "node SceneContainer/Necrobinder moved to (150, 0)",
            $"{Fx}step_player_move_b.tscn parent=BackCombatVfxContainer pos=(-300, 0)",
            $"{Fx}step_target_arrive_f.tscn parent=XCskinFrontShakeVfxContainer pos=(150, 0)",
            $"{Body} set attack_end",
            "node SceneContainer/Necrobinder moved to (-300, 0)",
            $"{Fx}step_target_move.tscn parent=XCskinFrontShakeVfxContainer pos=(150, 0)",
            $"{Fx}step_player_arrive_b.tscn parent=BackCombatVfxContainer pos=(-300, 0)");
        // These clips are played by the effect scenes' own spine nodes, so they are searched for
        // in the whole output.
        Assert.Contains("spine BackCombatVfxContainer/step_player_move_b set eff_b", run.All);
        Assert.Contains("spine XCskinFrontShakeVfxContainer/step_player_arrive_f set eff_f", run.All);
    }

    [Fact]
    public void Osty_attack_cards_play_ostys_attack_with_its_effects()
    {
        // The trailing "osty" makes Osty the one who plays the card, so the body must not animate.
        var run = new HostRun(new[] { "combat", "play BONE_HIT attack enemy osty" });
        var osty = run.After("play BONE_HIT attack enemy osty");
        InOrder(osty, "spine Osty/Visuals set Attack loop=false", "spine Osty/Visuals queue idle_loop");
        // (-250, 0) is Osty's place after placement, as the placement test shows.
        Assert.Contains("orlea_osty_attack_b.tscn parent=BackCombatVfxContainer pos=(-250, 0)", osty);
        Assert.Contains("orlea_osty_attack_f.tscn parent=XCskinFrontShakeVfxContainer pos=(-250, 0)", osty);
        Assert.Contains("orlea_attack_play_target_b.tscn parent=BackCombatVfxContainer pos=(400, -150)", osty);
        Assert.DoesNotContain(Body, osty);
    }

    [Fact]
    public void The_fallback_runs_the_sequences_when_the_transpiler_found_no_call()
    {
        // The extra argument makes the transpiler report unhealthy, yet the attack and Osty
        // sequences must still play.
        var run = new HostRun(new[] { "combat", "play STRIKE_NECROBINDER attack enemy", "play BONE_HIT attack enemy osty" }, "--other-attack-mod");
        Assert.Contains("Attack step transpiler healthy=False", run.All);
        var attack = run.After("play STRIKE_NECROBINDER attack enemy");
        InOrder(attack, $"{Body} set attack_ready", $"{Body} set attack_play1", $"{Body} set attack_end");
        Assert.DoesNotContain("set Attack", attack);
        Assert.Contains("orlea_osty_attack_f.tscn", run.After("play BONE_HIT attack enemy osty"));
    }

    /// <summary>
    /// 4.5 s is longer than the 3.5 s timeout the first test refers to, so by then both plays must
    /// have expired, not just the nested one.
    /// </summary>
    [Fact]
    public async Task A_play_within_the_last_ones_lifetime_leaves_neither_play_current_after_it()
    {
        // In process: a nested play stacks on the same flow's plays, which the host's events never do.
        XCskinMod.Initialize();
        var owner = new Player(1, new Necrobinder(), "Necrobinder");
        // The first hook argument is not used by this path, so null! is passed.
        await Hook.BeforeCardPlayed(null!, new CardPlay(new CardModel("SOUL_SKILL", CardType.Skill, owner), null));
        var nested = new CardPlay(new CardModel("STRIKE_NECROBINDER", CardType.Attack, owner), null);
        await Hook.BeforeCardPlayed(null!, nested);
        // While both plays are live, the most recent one is current.
        Assert.True(XCskinCardPlayContext.TryGetCurrent(out var current) && current == nested);
        await Task.Delay(4500);
        Assert.False(XCskinCardPlayContext.TryGetCurrent(out _));
    }
}
