/*
 * Plays voice clips through one AudioStreamPlayer, which is made under the tree's root on first
 * use and made again if freed. Each Play loads the stream from the resource cache, stops whatever
 * was playing and sets the volume from Volume. The two settings live in memory; LoadSettings reads
 * them from a key=value file and SaveSettings writes both back. A missing file keeps the defaults,
 * and each failure is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;

namespace ObraTra.Mechanics.Voice;

/// <summary>
/// Plays the skin's voice lines, one at a time, at the voice volume. Also holds the two settings that
/// the settings screen changes (voice volume, action VFX), kept in one small file in the user folder.
/// </summary>
public static class XCskinVoicePlayer
{
    private const string SettingsPath = "user://xcskin_necrobinder01.cfg";
    private static readonly Random Rng = new();
    private static AudioStreamPlayer? _player;

    /// <summary>Off leaves Cast, Defend and Attack to the game's own triggers.</summary>
    public static bool ActionVfxEnabled { get; set; } = true;

    /// <summary>0 to 100; 0 is silent.</summary>
    public static int Volume { get; set; } = 100;

    /// <summary>
    /// Each path is loaded on its own, so one that fails does not stop the rest.
    /// </summary>
    public static void Prewarm(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse);
            }
            catch (Exception ex)
            {
                Log.Warn("[XCskin_skin00] Voice prewarm failed: " + path + " ex=" + ex.Message);
            }
        }
    }

    public static void PlayRandom(IReadOnlyList<string> candidates)
    {
        // A null or empty list plays nothing.
        if (candidates == null || candidates.Count == 0)
            return;
        Play(candidates[Rng.Next(candidates.Count)]);
    }

    public static void Play(string path)
    {
        try
        {
            // At a volume of 0 or less, nothing new starts, and a line already playing is not
            // stopped.
            if (Volume <= 0)
                return;
            var stream = ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse);
            if (stream == null)
                return;

            if (_player == null || !GodotObject.IsInstanceValid(_player))
            {
                _player = new AudioStreamPlayer { Name = "XCskinVoicePlayer" };
                ((SceneTree)Engine.GetMainLoop()).Root.AddChildSafely(_player);
            }

            // A new line cuts off one that is still playing.
            _player.Stop();
            _player.Stream = stream;
            // The volume is converted from linear to decibels: 100 gives 0 dB, and 50 gives a
            // factor of 0.5, about -6 dB.
            _player.VolumeDb = Mathf.LinearToDb(Volume / 100f);
            _player.Play();
        }
        catch (Exception ex)
        {
            Log.Warn("[XCskin_skin00] Voice failed: " + path + " ex=" + ex.Message);
        }
    }

    public static void LoadSettings()
    {
        try
        {
            var file = ProjectSettings.GlobalizePath(SettingsPath);
            // With no file, the current values stay.
            if (!File.Exists(file))
                return;
            foreach (var line in File.ReadAllLines(file))
            {
                // The line is split at the first '=' only, and lines with no '=' are skipped.
                var kv = line.Split('=', 2);
                if (kv.Length != 2)
                    continue;
                // The volume is clamped, so 150 becomes 100 and -5 becomes 0. Keys it does not
                // know and values it cannot parse are ignored.
                if (kv[0] == "volume" && int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var volume))
                    Volume = Math.Clamp(volume, 0, 100);
                else if (kv[0] == "action_vfx" && bool.TryParse(kv[1], out var on))
                    ActionVfxEnabled = on;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("[XCskin_skin00] Settings not read: " + ex.Message);
        }
    }

    public static void SaveSettings()
    {
        try
        {
            // The file is rewritten whole. The bool is written as "True" or "False", which
            // bool.TryParse reads back.
            File.WriteAllText(ProjectSettings.GlobalizePath(SettingsPath),
                $"volume={Volume.ToString(CultureInfo.InvariantCulture)}\naction_vfx={ActionVfxEnabled}\n");
        }
        catch (Exception ex)
        {
            Log.Warn("[XCskin_skin00] Settings not saved: " + ex.Message);
        }
    }
}
