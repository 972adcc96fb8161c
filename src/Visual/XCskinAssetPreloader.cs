/*
 * Gathers resource paths into a set and later loads each one through Godot's ResourceLoader with
 * cache reuse. Paths must be registered before PreloadAll runs, and a load that throws is logged
 * as a warning and skipped.
 */
using System;
using System.Collections.Generic;
using Godot;
using MegaCrit.Sts2.Core.Logging;

namespace ObraTra.Mechanics.Visual;

public static class XCskinAssetPreloader
{
    private static readonly HashSet<string> _extra = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterExtra(string? resPath)
    {
        if (string.IsNullOrWhiteSpace(resPath))
            return;
        _extra.Add(resPath);
    }

    public static void RegisterExtras(IEnumerable<string> resPaths)
    {
        foreach (string? path in resPaths)
            RegisterExtra(path);
    }

    public static void PreloadAll()
    {
        foreach (string path in _extra)
        {
            try
            {
                ResourceLoader.Load<Resource>(path, null, ResourceLoader.CacheMode.Reuse);
            }
            catch (Exception ex)
            {
                Log.Warn("[XCskin_skin00] Preload failed: " + path + " ex=" + ex.Message);
            }
        }
    }
}
