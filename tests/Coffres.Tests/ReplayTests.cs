/*
 * Exercises the replay-reading layer on generated scenario files. ChestAnalyzer.Analyze produces
 * the whole-match summary, and ReplayHeader.IsLive reads the in-progress flag, here checked
 * against hand-built binary headers. ChestTypes.Classify maps container class paths to categories,
 * and ChestReplayReader exposes per-container state and observed stats. Lire prepends a fixed
 * prelude to the events under test: the match start, the player with pawn 101 marked as the
 * recorder, and a second player with pawn 201.
 */
using System.Security.Cryptography;
using System.Text;
using Coffres.ReplayReader;

namespace Coffres.Tests;

public class ReplayTests
{
    private const string Rare = "/Game/Athena/Environments/Containers/Rare/RareChest_Athena.RareChest_Athena_C";
    private const string Inconnu = "/Game/Athena/Environments/Containers/Mystery_Chest.Mystery_Chest_C";
    private const string Munitions = "/Game/Athena/Environments/Containers/Ammo/Tiered_Ammo_Athena.Tiered_Ammo_Athena_C";

    private static ChestReplayReader Lire(params string[] evenements)
    {
        var reader = new ChestReplayReader();
        // The player line with the trailing marker is the one whose actions count, so events here
        // name pawn 101 or 201.
        using var f = File.OpenRead(Replays.Ecrire(new[] { Replays.Debut, "joueur 100 101 moi moi", "joueur 200 201 autre" }.Concat(evenements)));
        reader.ReadReplay(f);
        return reader;
    }

    [Fact]
    public void AnalyseUnePartieTerminee()
    {
        // Trace of the expected counts. Opened is 3 because pawn 101 searches 300 (normal), 301
        // (rare) and 305 (other), while 306 is ammo and unclassified, and searches by 201 do not
        // count. Destroyed is 1 because only 101's fatal hit on 302 counts; 304 had already been
        // searched by 201 before 101 destroyed it. ChestsSeen is 6, covering 300 to 305 without
        // the ammo box.
        var chemin = Replays.Ecrire(new[]
        {
            Replays.Debut, "joueur 100 101 idmoi moi", "joueur 200 201 idautre",
            $"coffre 300 {Replays.Coffre}", $"coffre 301 {Rare}", $"coffre 302 {Replays.Coffre}",
            $"coffre 303 {Replays.Coffre}", $"coffre 304 {Replays.Coffre}", $"coffre 305 {Inconnu}", $"coffre 306 {Munitions}",
            "temps 100", "fouille 101 300", "fouille 101 301", "coup 101 302 fatal",
            "temps 110", "fouille 201 303", "fouille 201 304",
            "temps 120", "coup 101 304 fatal", "fouille 101 305", "fouille 101 306",
            "temps 130", "fouille 201 302",
        });

        var s = ChestAnalyzer.Analyze(chemin);

        // The header's start time is read as local time and converted to UTC, so the expected
        // value depends on the machine's time zone.
        var debut = new DateTimeOffset(DateTime.SpecifyKind(new DateTime(2026, 12, 18, 20, 15, 0), DateTimeKind.Local)).ToUniversalTime();
        // MatchKey is expected to be the first 32 lowercase hex digits (16 bytes) of SHA-256 over
        // "session|player id|UTC start in round-trip format".
        var cle = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes($"sess123|idmoi|{debut:O}")))
            .Replace("-", "").Substring(0, 32).ToLowerInvariant();
        Assert.Equal(cle, s.MatchKey);
        Assert.Equal(debut, s.StartedAt);
        Assert.Equal(1320, s.DurationSec);
        Assert.Equal("Playlist_DefaultSolo", s.Playlist);
        Assert.Equal("Athena_Terrain", s.Map);
        Assert.Equal(3, s.Opened);
        Assert.Equal(1, s.Destroyed);
        Assert.Equal(6, s.ChestsSeen);
        Assert.Equal(new[] { "normal:1/1", "other:1/0", "rare:1/0" }, s.ByType.OrderBy(t => t.Key).Select(t => $"{t.Key}:{t.Value.Opened}/{t.Value.Destroyed}"));
        Assert.Equal("Mystery_Chest:1/0", Assert.Single(s.OtherClasses.Select(t => $"{t.Key}:{t.Value.Opened}/{t.Value.Destroyed}")));

        // A match whose only container is an ammo box has no classified chest, and Analyze returns
        // null instead of an empty summary.
        Assert.Null(ChestAnalyzer.Analyze(Replays.Ecrire(new[] { Replays.Debut, "joueur 100 101 idmoi moi", $"coffre 306 {Munitions}" })));
    }

    [Fact]
    public void ReconnaitUnReplayEnCoursDEnregistrement()
    {
        // Rewriting the same path without the flag shows the flag is read from the file on each
        // call.
        var chemin = Replays.Ecrire(Replays.Exemple, enCours: true);
        Assert.True(ReplayHeader.IsLive(chemin));
        Replays.Ecrire(Replays.Exemple, chemin);
        Assert.False(ReplayHeader.IsLive(chemin));
    }

    /// <summary>
    /// Each row builds a header of magic, version, optional version entries, three 32-bit fields, a
    /// name length, name bytes and the flag, then truncates it to garde bytes. A wrong magic, an
    /// oversized entry count or name length, or a cut-off flag gives null. Flag values 1 and 2 both
    /// read as live, and 0 as not live.
    /// </summary>
    [Theory]
    [InlineData(0x1CA2E27Fu, 6u, 0, 5, 1u, 100, true)]
    [InlineData(0x1CA2E27Fu, 6u, 0, 5, 0u, 100, false)]
    [InlineData(0x1CA2E27Eu, 6u, 0, 5, 1u, 100, null)]
    [InlineData(0x1CA2E27Fu, 7u, 2, 5, 1u, 100, true)]
    [InlineData(0x1CA2E27Fu, 7u, 1001, 5, 1u, 100, null)]
    [InlineData(0x1CA2E27Fu, 6u, 0, -5, 2u, 100, true)]
    [InlineData(0x1CA2E27Fu, 6u, 0, 10001, 1u, 100, null)]
    [InlineData(0x1CA2E27Fu, 6u, 0, 5, 1u, 30, null)]
    public void LitLeDrapeauEnCoursDeLEnTete(uint magic, uint version, int versions, int longueurNom, uint drapeau, int garde, bool? attendu)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(magic); w.Write(version);
        // Version 7 and later add a count followed by 20 bytes per entry; at most 10 entries of
        // padding are written.
        if (version >= 7) { w.Write(versions); w.Write(new byte[Math.Min(versions, 10) * 20]); }
        w.Write(1000u); w.Write(2u); w.Write(3u);
        // A negative length means two bytes per character, so -5 writes 10 bytes. Positive lengths
        // write one byte each, capped at 10.
        w.Write(longueurNom); w.Write(new byte[longueurNom < 0 ? -longueurNom * 2 : Math.Min(longueurNom, 10)]);
        w.Write(drapeau);
        var chemin = Path.GetTempFileName();
        // For the version-6 row with a 5-byte name, the flag occupies bytes 29 to 32. Cutting at
        // 30 leaves it incomplete, so null is expected.
        File.WriteAllBytes(chemin, m.ToArray().Take(garde).ToArray());
        Assert.Equal(attendu, ReplayHeader.IsLive(chemin));
    }

    /// <summary>
    /// Matching is case-sensitive, so "rare_chest_lower" falls to other. A path under an Ammo
    /// folder is excluded even when its class is a normal chest.
    /// </summary>
    [Theory]
    [InlineData("/Game/A/Carbide/Athena/Tiered_Chest_Athena.Tiered_Chest_Athena_C", "normal")]
    [InlineData("/Game/A/AlwaysSpawn_NormalChest.AlwaysSpawn_NormalChest_C", "normal")]
    [InlineData("/Game/A/Creative_Tiered_Chest.Creative_Tiered_Chest_C", "normal")]
    [InlineData("/Game/A/Rare/RareChest_Athena.RareChest_Athena_C", "rare")]
    [InlineData("/Game/A/Tiered_Chest_Athena_Rare.Tiered_Chest_Athena_Rare_C", "rare")]
    [InlineData("/Game/A/BuriedChest_Sprite.BuriedChest_Sprite_C", "buried")]
    [InlineData("/Game/A/SpritePosters_Chest.SpritePosters_Chest_C", "wanted")]
    [InlineData("/Game/A/Booty_Chest_Rare.Booty_Chest_Rare_C", "wanted")]
    [InlineData("/Game/A/Sprite_Chest_Jewel.Sprite_Chest_Jewel_C", "sprite_jewel")]
    [InlineData("/Game/A/Sprite_Gem_Chest.Sprite_Gem_Chest_C", "sprite_jewel")]
    [InlineData("/Game/A/Sprite_Chest.Sprite_Chest_C", "sprite")]
    [InlineData("/Game/A/Relic_Chest_Rare.Relic_Chest_Rare_C", "relic")]
    [InlineData("/Game/A/rare_chest_lower.rare_chest_lower_C", "other")]
    [InlineData("/Game/Ammo/Tiered_Chest_Athena.Tiered_Chest_Athena_C", null)]
    [InlineData("/Game/A/Tiered_Ammo_Athena.Tiered_Ammo_Athena_C", null)]
    [InlineData("/Game/A/Barrel.Barrel_C", null)]
    public void ClasseLesConteneurs(string chemin, string? attendu) => Assert.Equal(attendu, ChestTypes.Classify(chemin));

    [Fact]
    public void GardeLaPremiereFermetureDuCanal()
    {
        // The first channel close (at time 10) is kept despite the second at 20. Health updates
        // after the close are still applied.
        var c = Lire($"coffre 300 {Replays.Coffre}", "temps 10", "ferme 300", "temps 20", "sante 300 50", "ferme 300").Containers[300];
        Assert.Equal(10, c.ChannelClosedAt);
        Assert.Equal(50, c.LastHealth);
    }

    [Fact]
    public void CompteLesRefermeturesApresOuverture()
    {
        // The reclose before any search is not counted, so three reclose events give Unsearched 2.
        // SearchedAt and SearcherAtOpen keep the first searcher (101 at time 5), while
        // SearchingPawns collects every pawn.
        var c = Lire($"coffre 300 {Replays.Coffre}", "referme 300", "temps 5", "fouille 101 300", "referme 300", "temps 9", "fouille 201 300", "referme 300").Containers[300];
        Assert.True(c.Searched);
        Assert.Equal(5, c.SearchedAt);
        Assert.Equal(2, c.Unsearched);
        Assert.Equal(101u, c.SearcherAtOpen);
        Assert.Equal(new uint[] { 101, 201 }, c.SearchingPawns.OrderBy(p => p));
    }

    [Fact]
    public void LitLePalierSeulementSur32Bits()
    {
        // A tier line with a trailing 16 leaves LootTier null, while the same trailing value on a
        // health line still sets health to 40.
        var r = Lire($"coffre 300 {Replays.Coffre}", $"coffre 301 {Replays.Coffre}", "palier 300 3", "palier 301 5 16", "sante 301 40 16");
        Assert.Equal(3, r.Containers[300].LootTier);
        Assert.Null(r.Containers[301].LootTier);
        Assert.Equal(40, r.Containers[301].LastHealth);
    }

    [Fact]
    public void RelevesLesStatsObservees()
    {
        var r = Lire("temps 50", "stat 101 Kills 2", "temps 60", "stat 201 Coffres 1");
        // Each stat records its name, value, pawn and the replay time in effect when it was seen,
        // kept in file order.
        Assert.Equal(new[] { ("Kills", 2, 101u, 50.0), ("Coffres", 1, 201u, 60.0) }, r.ObservedStats);
    }
}
