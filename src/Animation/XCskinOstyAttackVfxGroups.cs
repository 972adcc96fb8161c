using System.Collections.Generic;

namespace ObraTra.Mechanics.Animation;

/// <summary>
/// Effects that play at Osty when an OstyAttack card makes it attack.
/// </summary>
public static class XCskinOstyAttackVfxGroups
{
    public const string AttackVfxB = "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_osty_attack_b.tscn";
    public const string AttackVfxF = "res://ArtWorks/modspine/tscn_point/effect_scenes/orlea/orlea_osty_attack_f.tscn";

    public static IEnumerable<string> EnumerateAllScenePaths()
    {
        foreach (var path in new[] { AttackVfxB, AttackVfxF })
        {
            if (!string.IsNullOrWhiteSpace(path))
                yield return path;
        }
    }
}
