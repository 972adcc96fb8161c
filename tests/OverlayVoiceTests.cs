/*
 * Checks, through host runs, the Necrobinder overlays that replace the body, the voice lines and
 * the settings controls. Each test types events into one HostRun and compares what single events
 * printed, often requiring that an event printed nothing at all. The constants are the exact lines
 * printed when the ready overlay is added or removed, when the body is hidden or shown, and the
 * path prefix of every voice sound. The settings test shares one data directory between two runs
 * so that saved volume and effect choices can be seen in the second run.
 */
using Xunit;
using static XCskin.Tests.HostRun;

namespace XCskin.Tests;

/// <summary>Card-hold overlay, voices, victory, death, settings.</summary>
public class OverlayVoiceTests
{
    /// <summary>
    /// Added under the Necrobinder node at (-300, 0), its placed position; ReadyGone is its
    /// removal, matched by path only.
    /// </summary>
    private const string Ready = "scene + res://ArtWorks/modspine/tscn_point/necrobinder_ready_point.tscn parent=Necrobinder pos=(-300, 0)";
    private const string ReadyGone = "scene - res://ArtWorks/modspine/tscn_point/necrobinder_ready_point.tscn";
    private const string Hidden = "node Necrobinder/Visuals hidden";
    private const string Shown = "node Necrobinder/Visuals shown";
    private const string Voice = "sound res://ArtWorks/torrevik/necrobinder_v/vo_necrobinder_";

    [Fact]
    public void The_ready_overlay_stands_in_for_the_body_while_a_card_is_held()
    {
        // Each letter is a separate card, so a start and its end are paired by letter: hover and
        // unhover, focus and unfocus, press and release, drag and cancel, pad and padcancel.
        string[] events =
        {
            "combat", "hover A", "unhover A", "focus B", "unhover B", "unfocus B", "press C", "unhover C", "release", "unhover C",
            "drag D", "cancel D", "pad E", "padcancel E", "hover F ally", "hover F", "play F skill", "hover G", "win",
        };
        var run = new HostRun(events);
        foreach (var show in new[] { "hover A", "focus B", "press C", "drag D", "pad E", "hover F" })
        {
            // The body is hidden before the overlay is added, and the overlay's spine clip loops.
            InOrder(run.After(show), Hidden, Ready);
            Assert.Contains("necrobinder_ready_point set animation loop=true", run.After(show));
        }
        // Ending the hold shows the body again before the overlay is removed, and playing the card
        // or winning also ends it.
        foreach (var end in new[] { "unhover A", "unfocus B", "cancel D", "padcancel E", "play F skill", "win" })
            InOrder(run.After(end), Shown, ReadyGone);
        // Still focused, or the button still held: the overlay stays.
        Assert.Equal("", run.After("unhover B"));
        Assert.Equal("", run.After("unhover C"));
        InOrder(run.After("unhover C", 1), Shown, ReadyGone);
        // Another player's card.
        Assert.Equal("", run.After("hover F ally"));
    }

    [Fact]
    public void Victory_plays_victory_ready_then_the_loop()
    {
        var run = new HostRun(new[] { "combat", "win" });
        InOrder(run.After("win"), $"{Voice}victory_01.ogg", "spine Necrobinder/Visuals set victory_ready loop=false",
            "spine Necrobinder/Visuals queue victory_loop loop=true");
    }

    [Fact]
    public void Death_puts_the_dead_overlay_in_place_of_the_body_unless_removal_was_prevented()
    {
        // The card is hovered first so that the ready overlay is up when the death comes, and "die
        // saved" stands for a death whose removal was prevented.
        var run = new HostRun(new[] { "combat", "hover A", "die saved", "die" });
        Assert.Equal("", run.After("die saved"));
        var death = run.After("die");
        // Voice first, then the body hides and the ready overlay goes before the dead overlay
        // takes its place.
        InOrder(death, $"{Voice}defeat_01.ogg", Hidden, ReadyGone,
            "scene + res://ArtWorks/modspine/tscn_point/necrobinder_dead_point.tscn parent=Necrobinder pos=(-300, 0)");
        Assert.Contains("necrobinder_dead_point set animation loop=false", death);
        // The dead overlay stays for the rest of the run; its clip is played once, not looped.
        Assert.DoesNotContain("scene - res://ArtWorks/modspine/tscn_point/necrobinder_dead_point.tscn", run.All);
    }

    [Fact]
    public void Voices_play_for_the_skin_events_and_stay_silent_otherwise()
    {
        var run = new HostRun(new[]
        {
            "combat", "hit 3", "play DEFEND_NECROBINDER skill", "hit 3", "hit 80", "rest", "die saved", "die",
            "play S attack", "play P power", "play OBRATRA-ZAnYingst skill", "play CURSE_X curse", "win",
        });
        Assert.Contains($"{Voice}start_01.ogg", run.After("combat"));
        Assert.DoesNotContain($"{Voice}rest_01", run.After("combat"));
        // A voice line prints its volume in dB, 0.0 at the default setting.
        Assert.Equal($"{Voice}hit_01.ogg volume_db=0.0", run.After("hit 3"));
        // The second "hit 3", after the defend, prints nothing, while "hit 80" voices again.
        Assert.Equal("", run.After("hit 3", 1));
        Assert.Equal($"{Voice}hit_01.ogg volume_db=0.0", run.After("hit 80"));
        Assert.Equal($"{Voice}rest_01.ogg volume_db=0.0", run.After("rest"));
        Assert.Equal("", run.After("die saved"));
        Assert.StartsWith($"{Voice}defeat_01.ogg", run.After("die"));
        // The attack voice is one of three variants, so only the set is checked.
        Assert.Matches(@"vo_necrobinder_attack_0[123]\.ogg", run.After("play S attack"));
        Assert.Matches(@"vo_necrobinder_(debuff_0[12]|buff_02)\.ogg", run.After("play P power"));
        Assert.Contains($"{Voice}buff_01.ogg", run.After("play OBRATRA-ZAnYingst skill"));
        // A curse card plays no voice.
        Assert.DoesNotContain("sound", run.After("play CURSE_X curse"));
        Assert.Contains($"{Voice}victory_01.ogg", run.After("win"));
    }

    [Fact]
    public void Settings_add_the_controls_once_and_apply_and_keep_volume_and_vfx()
    {
        // Kept so the second run below reads what the first one saved.
        var userDir = NewUserDir();
        var run = new HostRun(new[] { "combat", "settings", "settings", "rest", "settings volume 30 vfx off", "rest",
            "play S attack enemy", "play SK skill" }, userDir: userDir);
        // The first opening adds a label, a slider and a check button; the second opening adds
        // nothing.
        InOrder(run.After("settings"), "ui + Label XCskinVoiceVolumeLabel", "ui + HSlider XCskinVoiceVolume", "ui + CheckButton XCskinActionVfx");
        Assert.Equal("", run.After("settings", 1));
        Assert.Equal($"{Voice}rest_01.ogg volume_db=0.0", run.After("rest"));
        // Volume 30 gives -10.5 dB, which matches 20·log10(0.30) ≈ -10.46 to one decimal.
        Assert.Equal($"{Voice}rest_01.ogg volume_db=-10.5", run.After("rest", 1));
        // With the action effects off, the game's own Attack and Cast clips play.
        Assert.Contains("spine Necrobinder/Visuals set Attack loop=false", run.After("play S attack enemy"));
        Assert.Contains("spine Necrobinder/Visuals set Cast loop=false", run.After("play SK skill"));

        // A new process with the same directory keeps both the volume and the effects-off choice.
        var again = new HostRun(new[] { "combat", "rest", "play S attack enemy" }, userDir: userDir);
        Assert.Equal($"{Voice}rest_01.ogg volume_db=-10.5", again.After("rest"));
        Assert.DoesNotContain("attack_ready", again.After("play S attack enemy"));
    }
}
