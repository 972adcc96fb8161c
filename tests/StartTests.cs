/*
 * Checks, through host runs, what happens at load and at combat start: patch health, preloading,
 * the skin and character checks, placement, effect warmup, fault handling for BlightStrike and the
 * perf trace. Each test starts its own host process, and environment pairs turn perf on or pick a
 * skin key, since HostRun clears both first. Several tests run two combats in one process to show
 * that warmups happen once per process while the combat-start clips play every time. Counts of 32
 * tie the preloaded effect scenes to the scenes the warmup plays.
 */
using Xunit;
using static XCskin.Tests.HostRun;

namespace XCskin.Tests;

/// <summary>Load, skin choice, combat start, placement, VFX warmup, BlightStrike, perf.</summary>
public class StartTests
{
    private const string Body = "spine Necrobinder/Visuals";

    [Fact]
    public void Load_applies_the_patches_and_turns_perf_on_only_with_XCSKIN_PERF_1()
    {
        var plain = new HostRun(new[] { "combat" }, "--verbose");
        // The transpiler's health is reported before the load line, which states whether perf is
        // on.
        InOrder(plain.All, "Attack step transpiler healthy=True", "Loaded. perf=False");
        // Everything printed before "Loaded." belongs to loading.
        var loading = plain.All.Substring(0, plain.All.IndexOf("Loaded.", System.StringComparison.Ordinal));
        // 32 effect scene loads at load time, the same 32 the warmup later plays.
        Assert.Equal(32, Count(loading, "load res://ArtWorks/modspine/tscn_point/effect_scenes/"));
        // Preloaded: the warmup that plays them all loads none again.
        Assert.DoesNotContain("load res://ArtWorks/modspine/tscn_point/effect_scenes/", plain.After("combat"));
        Assert.Contains($"{Body} set battle_start", plain.After("combat"));

        // No events: the host only loads and exits, which is enough to read the perf flag.
        var perf = new HostRun(new string[0], env: ("XCSKIN_PERF", "1"));
        Assert.Contains("Loaded. perf=True", perf.All);
    }

    [Fact]
    public void Another_skin_key_turns_every_skin_job_off()
    {
        // With another skin chosen, attack, hover, settings and victory must all fall back to the
        // game's own behaviour.
        var run = new HostRun(new[] { "combat", "play STRIKE_NECROBINDER attack enemy", "hover STRIKE_NECROBINDER", "settings", "win" },
            env: ("XCSKIN_SELECTED_NECROBINDER", "some_other_skin"));
        Assert.DoesNotContain("battle_start", run.All);
        Assert.DoesNotContain("sound ", run.All);
        Assert.DoesNotContain("Vfx warmup", run.All);
        Assert.DoesNotContain("ui + ", run.All);
        // Only the game's Attack clip and queued idle remain.
        Assert.Equal($"{Body} set Attack loop=false\n{Body} queue idle_loop loop=true", run.After("play STRIKE_NECROBINDER attack enemy"));
        Assert.Equal("", run.After("hover STRIKE_NECROBINDER"));
        Assert.Equal("", run.After("win"));
    }

    [Fact]
    public void This_skin_key_in_any_case_keeps_it_on()
    {
        // The mod's own skin key keeps everything on.
        var run = new HostRun(new[] { "combat" }, env: ("XCSKIN_SELECTED_NECROBINDER", "CHAOS_XC_NECROBINDER01"));
        Assert.Contains($"{Body} set battle_start", run.All);
    }

    [Fact]
    public void Another_character_is_left_alone()
    {
        // "Regent" starts the host with another character; the mod must print no sound, no
        // battle_start and none of its placement.
        var run = new HostRun(new[] { "combat", "play STRIKE_REGENT attack enemy", "hover STRIKE_REGENT", "hit 9", "win" }, "Regent");
        Assert.DoesNotContain("spine Regent/Visuals set battle_start", run.All);
        Assert.DoesNotContain("sound ", run.All);
        Assert.DoesNotContain("moved to (-300, 0)", run.All);
        Assert.Equal("spine Regent/Visuals set Attack loop=false\nspine Regent/Visuals queue idle_loop loop=true", run.After("play STRIKE_REGENT attack enemy"));
        Assert.Equal("", run.After("hover STRIKE_REGENT"));
    }

    [Fact]
    public void Combat_start_waits_for_the_late_node_and_warms_up_on_the_first_combat_only()
    {
        var run = new HostRun(new[] { "combat", "combat" });
        var first = run.After("combat");
        Assert.Contains("sound res://ArtWorks/torrevik/necrobinder_v/vo_necrobinder_start_01.ogg", first);
        // JIT warmup finishes before placement, and battle_start plays once the Necrobinder node
        // has been moved.
        InOrder(first, "JIT warmup done. methods=", "node SceneContainer/Necrobinder moved to", $"{Body} set battle_start loop=false", $"{Body} queue idle_loop loop=true");
        var second = run.After("combat", 1);
        // The second combat skips the JIT warmup but still voices and plays battle_start.
        Assert.DoesNotContain("JIT warmup", second);
        InOrder(second, "vo_necrobinder_start_01.ogg", $"{Body} set battle_start loop=false", $"{Body} queue idle_loop loop=true");
    }

    [Fact]
    public void Placement_moves_the_local_Necrobinder_200_and_Osty_100()
    {
        var run = new HostRun(new[] { "combat" });
        // The game first places the player at -500 and Osty 150 px ahead at -350, then the mod
        // moves them to -500 + 200 = -300 and -350 + 100 = -250.
        InOrder(run.After("combat"), "node SceneContainer/Necrobinder moved to (-500, 0)", "node SceneContainer/Osty moved to (-350, 0)",
            "node SceneContainer/Necrobinder moved to (-300, 0)", "node SceneContainer/Osty moved to (-250, 0)");
        // The ally is another player: the game's place only.
        Assert.Equal(1, Count(run.All, "node SceneContainer/Ally moved to"));
    }

    [Fact]
    public void Vfx_warmup_plays_each_scene_once_nearly_invisible_then_frees_them_once_per_process()
    {
        var run = new HostRun(new[] { "combat", "combat" });
        var first = run.After("combat");
        Assert.Contains("Vfx warmup start. scenes=32", first);
        // Each of the 32 scenes is added at (200, 200) with alpha 0.001, played once without
        // looping and removed after "Vfx warmup done."
        Assert.Equal(32, Count(first, "parent=BackCombatVfxContainer pos=(200, 200) z=0 scale=1 alpha=0.001"));
        Assert.Equal(32, Count(first, "set animation loop=false"));
        Assert.Equal(32, Count(first, "scene - "));
        InOrder(first, "alpha=0.001", "Vfx warmup done.", "scene - ");
        // No warmup in the second combat of the same process.
        Assert.DoesNotContain("alpha=0.001", run.After("combat", 1));
    }

    [Fact]
    public void A_faulting_BlightStrike_does_not_break_the_combat_and_is_logged_once()
    {
        // Without "enemy" BlightStrike has no target and faults; two such plays must log the fault
        // only once.
        var run = new HostRun(new[] { "combat", "play BLIGHT_STRIKE attack", "play BLIGHT_STRIKE attack", "play STRIKE_NECROBINDER attack enemy" });
        Assert.Equal(1, Count(run.All, "BlightStrike.OnPlay faulted; suppressed to avoid softlock. ex=InvalidOperationException"));
        Assert.DoesNotContain("broke the combat", run.All);
        // A later strike still runs its full sequence, so the combat was not left stuck.
        Assert.Contains($"{Body} set attack_end", run.After("play STRIKE_NECROBINDER attack enemy"));
    }

    [Fact]
    public void Perf_trace_logs_frame_spikes_with_marks_and_the_packet_prealloc_once()
    {
        // Two END_OF_DAYS plays leave Cast marks; a 20 ms frame is not reported but a 50 ms one
        // is, with the marks.
        string[] events = { "combat", "play END_OF_DAYS skill", "play END_OF_DAYS skill", "frame 20", "frame 50" };
        var run = new HostRun(events, env: ("XCSKIN_PERF", "1"));
        // The prealloc line appears once even though the run includes several events.
        Assert.Equal(1, Count(run.All, "[ObraTra][Perf] PacketWriter prealloc=8192"));
        Assert.DoesNotContain("Frame spike", run.After("frame 20"));
        InOrder(run.After("frame 50"), "[ObraTra][Perf] Frame spike ms=50 marks=", "TriggerAnim Cast", "FrameSpike 50ms");

        // The same events without XCSKIN_PERF print no perf lines at all.
        var off = new HostRun(events);
        Assert.DoesNotContain("[ObraTra][Perf]", off.All);
    }
}
