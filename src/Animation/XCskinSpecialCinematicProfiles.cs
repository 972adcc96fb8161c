using System.Collections.Generic;

namespace ObraTra.Mechanics.Animation;

/// <summary>
/// The special card's cinematic scene, listed so that it is preloaded and warmed up.
/// </summary>
public static class XCskinSpecialCinematicProfiles
{
    public const string SpecialCardScenePath = "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_special_cinematic.tscn";

    public static IEnumerable<string> EnumerateAllScenePaths()
    {
        yield return SpecialCardScenePath;
    }
}
