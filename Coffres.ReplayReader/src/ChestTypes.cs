/*
 * Sorts container class paths into chest type keys using ordered substring tests on the
 * lower-cased path. It also reduces a path to its short class name, which the analyzer uses as a
 * bucket key.
 */
namespace Coffres.ReplayReader;

/// <summary>
/// Chest classification.
/// </summary>
public static class ChestTypes
{
    public const string Normal = "normal";
    public const string Rare = "rare";
    public const string Sprite = "sprite";
    public const string SpriteJewel = "sprite_jewel";
    public const string Buried = "buried";
    public const string Wanted = "wanted";
    public const string Relic = "relic";
    public const string Other = "other";

    public static readonly string[] All =
        { Normal, Rare, Sprite, SpriteJewel, Buried, Wanted, Relic, Other };

    /// <summary>
    /// Map a container class path to a chest type. Returns null for anything that isn't a chest
    /// (ammo crates, etc).
    /// </summary>
    public static string? Classify(string classPath)
    {
        var name = ShortClassName(classPath);
        var u = classPath.ToLowerInvariant();

        // Any path that mentions ammo, or does not contain chest, is not a chest.
        if (u.Contains("ammo") || !u.Contains("chest")) return null;

        if (u.Contains("buriedchest")) return Buried;
        // This test must come before the plain sprite test, so that sprite poster paths become
        // Wanted.
        if (u.Contains("spriteposters") || u.Contains("booty")) return Wanted;
        if (u.Contains("sprite") && (u.Contains("jewel") || u.Contains("gem"))) return SpriteJewel;
        if (u.Contains("sprite")) return Sprite;
        if (u.Contains("relic")) return Relic;
        // The Rare name test is case-sensitive on the short name, unlike the lower-cased path
        // tests.
        if (u.Contains("rarechest") || name.Contains("Rare", StringComparison.Ordinal)) return Rare;
        // The Tiered_Chest_Athena path fails every earlier test and lands on Normal here.
        if (name.StartsWith("Tiered_Chest_Athena", StringComparison.Ordinal)
            || name.StartsWith("AlwaysSpawn_NormalChest", StringComparison.Ordinal)
            || name.StartsWith("Creative_Tiered_Chest", StringComparison.Ordinal)) return Normal;

        // A chest matching no known pattern is kept as Other rather than dropped.
        return Other;
    }

    /// <summary>"/Game/.../Carbide/Athena/Tiered_Chest_Athena.Tiered_Chest_Athena_C" -> "Tiered_Chest_Athena"</summary>
    public static string ShortClassName(string classPath)
    {
        // Takes the text after the last dot and drops a trailing _C.
        var last = classPath.Split('.').Last();
        return last.EndsWith("_C", StringComparison.Ordinal) ? last[..^2] : last;
    }
}
