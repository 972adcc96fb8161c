/*
 * Sets ChaosPerf.Enabled only when the XCSKIN_PERF environment variable is exactly "1". Then it
 * loads the saved voice settings, applies every Harmony patch in this assembly under
 * XCskinProfile.ModKey, and runs XCskinActionVfxRegistry.RegisterPrewarm and
 * XCskinAssetPreloader.PreloadAll, in that order.
 */
using System;
using ObraTra.Mechanics.Animation;
using ObraTra.Mechanics.Perf;
using ObraTra.Mechanics.Visual;
using ObraTra.Mechanics.Voice;
using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;

namespace ObraTra.Mechanics;

/// <summary>
/// The mod's start class: the game calls Initialize once when it loads the mod.
/// </summary>
[ModInitializer(nameof(Initialize))]
public static class XCskinMod
{
    public static void Initialize()
    {
        // Any exception is logged as an error and skips every step after the one that threw.
        try
        {
            ChaosPerf.Enabled = Environment.GetEnvironmentVariable("XCSKIN_PERF") == "1";
            XCskinVoicePlayer.LoadSettings();
            new Harmony(XCskinProfile.ModKey).PatchAll(typeof(XCskinMod).Assembly);
            XCskinActionVfxRegistry.RegisterPrewarm();
            XCskinAssetPreloader.PreloadAll();
            Log.Info("[XCskin_skin00] Loaded. perf=" + ChaosPerf.Enabled, 2);
        }
        catch (Exception e)
        {
            Log.Error("[XCskin_skin00] Load failed: " + e);
        }
    }
}
