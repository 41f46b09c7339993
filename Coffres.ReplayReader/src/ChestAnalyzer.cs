/*
 * Builds a chest tally for the recording player from one replay file. Analyze runs a
 * ChestReplayReader over the file and keeps only the container tracks that ChestTypes.Classify
 * names as a chest. It ties searches and fatal hits to the recorder through the reader's
 * pawn-to-player-state map. Each counted chest goes into the MatchSummary totals and a per-type
 * TypeCount, and unrecognised chests are also bucketed by their short class name.
 */
using System.Security.Cryptography;
using System.Text;
using FortniteReplayReader.Models;

namespace Coffres.ReplayReader;

public sealed class TypeCount
{
    public int Opened { get; set; }
    public int Destroyed { get; set; }
}

public sealed class MatchSummary
{
    /// <summary>Stable per-match key (sha256(sessionId|ownerid|timestamp)[0..32)).</summary>
    public string MatchKey { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public int DurationSec { get; set; }
    public string? Playlist { get; set; }
    public string? Map { get; set; }

    public int Opened { get; set; }
    public int Destroyed { get; set; }
    public int ChestsSeen { get; set; }
    public Dictionary<string, TypeCount> ByType { get; set; } = new();
    public Dictionary<string, TypeCount> OtherClasses { get; set; } = new();
}

public static class ChestAnalyzer
{
    /// <summary>
    /// Full pass: read header/events, extract merged container tracks, classify, attribute
    /// searches to a player via PlayerPawn/PlayerState.
    /// </summary>
    public static MatchSummary Analyze(string replayPath)
    {
        // The share flags let the file open while another handle still holds it for writing or
        // deletion.
        using var src = new FileStream(replayPath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var reader = new ChestReplayReader();
        var replay = reader.ReadReplay(src);

        var containers = reader.Containers.Values
            .Select(c => (Track: c, Kind: ChestTypes.Classify(c.ClassPath)))
            .Where(x => x.Kind != null)
            .ToList();
        // If no track classifies as a chest, no summary is built and null is returned.
        if (containers.Count == 0) return null!;

        // When the recorder's player state is unknown, the lifted comparison below never matches,
        // so no pawn is owned and nothing gets counted.
        var ownerPs = reader.RecorderPlayerState;

        // Client-seen fatal-hit targets per local-player hitter (BatchedDamageCues).
        var ownedPawns = reader.PawnToPlayerState
            .Where(kv => kv.Value == ownerPs)
            .Select(kv => kv.Key)
            .ToHashSet();
        var destroyedAt = new Dictionary<uint, double>();
        // Only the first fatal hit per target is kept: fatal hits on actor 12 at 300s and then
        // 305s leave destroyedAt[12] at 300.
        foreach (var h in reader.Hits)
            if (h.Fatal && ownedPawns.Contains(h.HitterActor) && !destroyedAt.ContainsKey(h.TargetActor))
                destroyedAt[h.TargetActor] = h.Time;

        // The replay timestamp is read as local time and converted to UTC, and a default timestamp
        // falls back to the file's creation time. Duration truncates, so 754321 ms gives 754 s.
        var summary = new MatchSummary
        {
            StartedAt = replay.Info.Timestamp != default
                ? new DateTimeOffset(DateTime.SpecifyKind(replay.Info.Timestamp, DateTimeKind.Local)).ToUniversalTime()
                : File.GetCreationTimeUtc(replayPath),
            DurationSec = (int)(replay.Info.LengthInMs / 1000),
            Playlist = replay.GameData?.CurrentPlaylist,
            Map = replay.Header.LevelNamesAndTimes?.Select(l => l.Item1).FirstOrDefault()?.Split('/').LastOrDefault(),
            ChestsSeen = containers.Count,
        };

        foreach (var (track, kind) in containers)
        {
            // Opened requires that the searcher recorded at the open-flip is one of our pawns;
            // chests opened by others or with no known searcher are not opened.
            var opened = track.Searched && track.SearcherAtOpen is { } pawn && ownedPawns.Contains(pawn);

            // Destroyed requires one of our fatal hits and a chest that was either never searched
            // or searched after the hit: a hit at 300s with SearchedAt 310s counts, SearchedAt
            // 290s does not.
            var destroyedByUs = !opened && destroyedAt.TryGetValue(track.ActorId, out var td)
                         && (!track.Searched || track.SearchedAt > td);

            if (!opened && !destroyedByUs) continue;

            var type = Bucket(summary.ByType, kind!);
            if (opened) { type.Opened++; summary.Opened++; }
            else { type.Destroyed++; summary.Destroyed++; }

            if (kind == ChestTypes.Other)
            {
                var cls = Bucket(summary.OtherClasses, ChestTypes.ShortClassName(track.ClassPath));
                if (opened) cls.Opened++; else cls.Destroyed++;
            }
        }

        var me = replay.PlayerData?.FirstOrDefault(pd => pd.IsReplayOwner);
        // The hex SHA-256 digest has 64 characters, of which the first 32 are kept and
        // lower-cased. The player part falls back to the recorder's player-state id and is empty
        // when neither is known.
        summary.MatchKey = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(
                    $"{reader.GameSessionId}|{me?.PlayerId ?? ownerPs?.ToString()}|{summary.StartedAt:O}")))
            [..32].ToLowerInvariant();
        return summary;
    }

    /// <summary>
    /// Inserts a zeroed TypeCount on first use, so callers can increment the result directly.
    /// </summary>
    private static TypeCount Bucket(Dictionary<string, TypeCount> d, string key)
    {
        if (!d.TryGetValue(key, out var v)) d[key] = v = new TypeCount();
        return v;
    }
}
