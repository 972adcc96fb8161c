using System;
using ObraTra.Mechanics.Visual;
using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;

namespace ObraTra.Mechanics.Voice;

/// <summary>
/// Adds a voice volume slider and an action VFX toggle to the settings screen, once per screen. A change
/// applies at once and is saved.
/// </summary>
public static class XCskinVoiceVolumeSettingsUiPatch
{
    private const string ControlsName = "XCskinVoiceSettings";

    public static void TryInject(NSettingsScreen screen, string tag)
    {
        try
        {
            if (screen == null || !GodotObject.IsInstanceValid(screen) || !XCskinTarget.IsActiveSkin())
                return;
            // Every later opening finds the controls by name and adds nothing.
            if (screen.GetNodeOrNull<Control>(ControlsName) != null)
                return;

            var box = new VBoxContainer { Name = ControlsName };
            box.AddChild(new Label { Name = "XCskinVoiceVolumeLabel", Text = "Voice volume" });

            var slider = new HSlider { Name = "XCskinVoiceVolume", MinValue = 0, MaxValue = 100, Step = 1 };
            slider.SetValueNoSignal(XCskinVoicePlayer.Volume);
            slider.ValueChanged += value =>
            {
                XCskinVoicePlayer.Volume = (int)Math.Round(value);
                XCskinVoicePlayer.SaveSettings();
            };
            box.AddChild(slider);

            var toggle = new CheckButton { Name = "XCskinActionVfx", Text = "Action VFX" };
            toggle.SetPressedNoSignal(XCskinVoicePlayer.ActionVfxEnabled);
            toggle.Toggled += on =>
            {
                XCskinVoicePlayer.ActionVfxEnabled = on;
                XCskinVoicePlayer.SaveSettings();
            };
            box.AddChild(toggle);

            screen.AddChildSafely(box);
        }
        catch (Exception ex)
        {
            Log.Warn($"[XCskin_skin00] Settings controls not added ({tag}): {ex.Message}");
        }
    }
}
