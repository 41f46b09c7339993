/*
 * Reads a replay with the base reader in full mode and collects chest state, damage hits, pawn
 * ownership and observed stats along the way. Channel open and close events keep a
 * channel-to-actor map, and every other hook uses it to attribute data to an actor. Data on
 * unmapped channels is therefore ignored. GameState exports keep WorldTime current, and each
 * timestamp taken here is the last world time read before that data. Container groups are
 * recognised by their field names and parsed by hand into ContainerTrack entries, while all other
 * groups go through the base parser.
 */
using System.Diagnostics.CodeAnalysis;
using FortniteReplayReader;
using FortniteReplayReader.Models.NetFieldExports;
using FortniteReplayReader.Models.NetFieldExports.RPC;
using Microsoft.Extensions.Logging;
using Unreal.Core;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace Coffres.ReplayReader;

/// <summary>
/// One actor channel, possibly updated by multiple export groups (the container is
/// /Game/Athena/Environments/Containers/Carbide/Athena/Tiered_Chest_Athena.Tiered_Chest_Athena_C,
/// but searched chests replicate on Buried/Sprites/Booty-type subclasses of it).
/// </summary>
public sealed class ContainerTrack
{
    public uint ActorId { get; init; }
    public string ClassPath { get; init; } = "";
    public double FirstSeen { get; init; }

    /// <summary>
    /// Set on the first true bAlreadySearched and never cleared; SearchedAt holds the world time of
    /// that flip.
    /// </summary>
    public bool Searched { get; set; }
    public double? SearchedAt { get; set; }
    /// <summary>
    /// Counts false bAlreadySearched values received after the chest was already searched.
    /// </summary>
    public int Unsearched { get; set; }
    /// <summary>Most recent authority SearchingPawn in this channel's bunches (even if the flip came in a later bunch).</summary>
    public uint? LastSearchingPawn { get; set; }
    /// <summary>Value of LastSearchingPawn at the moment of the open-flip.</summary>
    public uint? SearcherAtOpen { get; set; }
    /// <summary>
    /// Every nonzero searching pawn seen on this channel, without duplicates.
    /// </summary>
    public HashSet<uint> SearchingPawns { get; } = new();
    public bool Destroyed { get; set; }
    public double? DestroyedAt { get; set; }
    /// <summary>
    /// World time of the first close of this actor's channel; later closes keep it.
    /// </summary>
    public double? ChannelClosedAt { get; set; }
    /// <summary>
    /// Filled only from a 32-bit ReplicatedLootTier value.
    /// </summary>
    public int? LootTier { get; set; }
    public int? LastHealth { get; set; }
}

/// <summary>
/// A hit recorded from BatchedDamageCues, with whether it was fatal for the target.
/// </summary>
public readonly record struct DamageHit(uint HitterActor, uint TargetActor, bool Fatal, double Time);

/// <summary>
/// FortClientObservedStat — server-authored HUD/progress stats. Only events that parse are
/// collected (empty list, not an error).
/// </summary>
[NetFieldExportGroup("/Script/FortniteGame.FortClientObservedStat", ParseMode.Minimal)]
public class ObservedStat : INetFieldExportGroup
{
    [NetFieldExport("StatName", RepLayoutCmdType.PropertyName)]
    public string? StatName { get; set; }

    [NetFieldExport("StatValue", RepLayoutCmdType.PropertyInt)]
    public int? StatValue { get; set; }
}

public sealed class ChestReplayReader : FortniteReplayReader.ReplayReader
{
    /// <summary>Channel-actor NetGUID → ContainerTrack, only populated for container groups.</summary>
    public Dictionary<uint, ContainerTrack> Containers { get; } = new();

    /// <summary>
    /// A group exporting any of these names is treated as a container group.
    /// </summary>
    private static readonly HashSet<string> ContainerFields = new(StringComparer.Ordinal)
        { "bAlreadySearched", "SearchingPawn", "SearchedMesh", "SearchAnimationCount" };

    public uint? RecorderPlayerState { get; private set; }
    public string? GameSessionId { get; private set; }
    /// <summary>Server ReplicatedWorldTimeSeconds.</summary>
    public double WorldTime { get; private set; }
    public List<DamageHit> Hits { get; } = new();
    public IReadOnlyDictionary<uint, uint> PawnToPlayerState => _pawnToPlayerState;
    /// <summary>(StatName, StatValue, ownerActorId, worldTime) for every ObservedStat delta that parsed.</summary>
    public List<(string Name, int Value, uint OwnerActor, double Time)> ObservedStats { get; } = new();
    /// <summary>
    /// Only positive results are cached, so groups without container fields are rescanned each
    /// time.
    /// </summary>
    private readonly Dictionary<string, bool> _containerGroupCache = new();
    /// <summary>
    /// Entries are set on open and removed on close, so a reused channel index does not keep a
    /// stale actor.
    /// </summary>
    private readonly Dictionary<uint, uint> _channelToActor = new();
    private readonly Dictionary<uint, uint> _pawnToPlayerState = new();

    public ChestReplayReader() : base(parseMode: ParseMode.Full) { }

    public string? PathOf(uint netGuid) =>
        _netGuidCache.TryGetPathName(netGuid, out var p) ? p : null;

    protected override void OnChannelOpened(uint channelIndex, NetworkGUID? actor)
    {
        base.OnChannelOpened(channelIndex, actor);
        // Channels opened without an actor get no entry, so their exports are ignored by the hooks
        // below.
        if (actor != null) _channelToActor[channelIndex] = actor.Value;
    }

    protected override void OnChannelClosed(uint channelIndex, NetworkGUID? actor)
    {
        // Records the first time a container's channel closes.
        if (_channelToActor.TryGetValue(channelIndex, out var actorId)
            && Containers.TryGetValue(actorId, out var track))
        {
            track.ChannelClosedAt ??= WorldTime;
        }

        // The lookup runs before the mapping is removed, and the base close runs last.
        _channelToActor.Remove(channelIndex);
        base.OnChannelClosed(channelIndex, actor);
    }

    protected override void OnExportRead(uint channelIndex, INetFieldExportGroup exportGroup)
    {
        switch (exportGroup)
        {
            case GameState gs:
            {
                // The first nonzero recorder player state and the first nonempty session id are
                // kept, and later values are ignored.
                if (gs.RecorderPlayerState?.Value is { } ps and not 0 && RecorderPlayerState == null)
                    RecorderPlayerState = ps;
                if (!string.IsNullOrEmpty(gs.GameSessionId) && GameSessionId == null)
                    GameSessionId = gs.GameSessionId!;
                // The double world time is preferred. The float one is used only when the double
                // is missing or not positive, and if neither is positive WorldTime is left
                // unchanged.
                if (gs.ReplicatedWorldTimeSecondsDouble is > 0) WorldTime = gs.ReplicatedWorldTimeSecondsDouble.Value;
                else if (gs.ReplicatedWorldTimeSeconds is > 0f) WorldTime = gs.ReplicatedWorldTimeSeconds.Value;
                break;
            }
            case PlayerPawn pawn:
            {
                // The pawn's own actor comes from its channel; this link is what the analyzer uses
                // to find the recorder's pawns, and a later value overwrites an earlier one.
                if (pawn.PlayerState is { } ps and not 0 && _channelToActor.TryGetValue(channelIndex, out var pawnActor))
                    _pawnToPlayerState[pawnActor] = ps;
                break;
            }
            case BatchedDamageCues cues:
                // The hitter is the actor of the channel carrying the cues. A missing fatal flag
                // counts as not fatal, and zero targets are skipped.
                if (_channelToActor.TryGetValue(channelIndex, out var hitter))
                {
                    // Both hit types can ride in one message; record each independently.
                    if (cues.NonPlayerHitActor is { } npTarget and not 0)
                        Hits.Add(new DamageHit(hitter, npTarget, cues.NonPlayerbIsFatal ?? false, WorldTime));
                    if (cues.HitActor is { } pTarget and not 0)
                        Hits.Add(new DamageHit(hitter, pTarget, cues.bIsFatal ?? false, WorldTime));
                }
                break;
        }
        base.OnExportRead(channelIndex, exportGroup);
    }

    protected override void OnNetDeltaRead(uint channelIndex, NetDeltaUpdate update)
    {
        // Only named ObservedStat deltas on mapped channels are kept, and a missing value is
        // stored as 0.
        if (update.Export is ObservedStat os && os.StatName != null
            && _channelToActor.TryGetValue(channelIndex, out var owner))
            ObservedStats.Add((os.StatName, os.StatValue ?? 0, owner, WorldTime));
        base.OnNetDeltaRead(channelIndex, update);
    }

    /// <summary>
    /// Export groups we've seen container properties on. Cache by group path name.
    /// </summary>
    private bool IsContainerGroup(Unreal.Core.Models.NetFieldExportGroup group)
    {
        // A cached true short-circuits; a missing or false entry triggers a fresh scan of the
        // exports.
        if (_containerGroupCache.TryGetValue(group.PathName, out var cached) && cached)
            return true;

        var isContainer = false;
        foreach (var export in group.NetFieldExports)
        {
            if (export != null && ContainerFields.Contains(export.Name))
            {
                isContainer = true;
                break;
            }
        }

        if (isContainer)
            _containerGroupCache[group.PathName] = true;

        return isContainer;
    }

    /// <summary>Parses container groups itself; all other channels take the base parse path.</summary>
    public override bool ReceiveProperties(
        FBitArchive archive,
        Unreal.Core.Models.NetFieldExportGroup group,
        uint channelIndex,
        [NotNullWhen(true)] out INetFieldExportGroup? exportGroup,
        bool enablePropertyChecksum = true,
        bool netDeltaUpdate = false)
    {
        // Delta updates and non-container groups go to the base parser unchanged.
        if (netDeltaUpdate || !IsContainerGroup(group))
            return base.ReceiveProperties(archive, group, channelIndex, out exportGroup, enablePropertyChecksum, netDeltaUpdate);

        exportGroup = null;
        // Without a live channel or a mapped actor, the group is not parsed and false is returned.
        if (Channels[channelIndex] == null || !_channelToActor.TryGetValue(channelIndex, out var actor))
            return false;

        // The checksum bit is consumed and discarded so that reading starts at the first handle.
        if (enablePropertyChecksum)
            archive.ReadBit();

        // A track is created on the first container data for an actor and keeps the group path
        // seen then as its ClassPath.
        if (!Containers.TryGetValue(actor, out var track))
        {
            track = new ContainerTrack { ActorId = actor, ClassPath = group.PathName, FirstSeen = WorldTime };
            Containers[actor] = track;
        }

        while (true)
        {
            // Handles are packed and offset by one: 0 ends the list, and a handle of 3 addresses
            // export index 2.
            var handle = archive.ReadIntPacked();
            if (handle == 0) break;
            handle--;

            // An out-of-range index stops parsing with false and leaves the rest of the bunch
            // unread.
            if (!group.IsValidIndex(handle)) return false;
            var export = group.NetFieldExports[(int)handle];

            var numBits = (int)archive.ReadIntPacked();
            if (numBits == 0) continue;

            // An unknown export, or a length larger than the bits left, is skipped whole so the
            // next handle still lines up.
            if (export == null || archive.GetBitsLeft() < numBits)
            {
                archive.SkipBits(numBits);
                continue;
            }

            switch (export.Name)
            {
                case "bAlreadySearched":
                {
                    // Unsearched counts re-closes after an open.
                    var value = archive.ReadBit();
                    // Only the first bit carries the flag, and any extra bits are skipped to keep
                    // alignment.
                    if (numBits > 1) archive.SkipBits(numBits - 1);

                    // Only the first false-to-true flip records SearchedAt and the searcher;
                    // repeated true values are ignored.
                    if (value && !track.Searched)
                    {
                        track.Searched = true;
                        track.SearchedAt = WorldTime;
                        // LastSearchingPawn is bunch-durable authority state — may have arrived in an earlier bunch.
                        track.SearcherAtOpen = track.LastSearchingPawn;
                    }
                    else if (!value && track.Searched)
                    {
                        track.Unsearched++;
                    }
                    break;
                }

                case "bDestroyed":
                {
                    var value = archive.ReadBit();
                    if (numBits > 1) archive.SkipBits(numBits - 1);
                    // Destroyed latches on the first true value, together with its world time.
                    if (value && !track.Destroyed)
                    {
                        track.Destroyed = true;
                        track.DestroyedAt = WorldTime;
                    }
                    break;
                }

                case "SearchingPawn":
                {
                    // The field's bits are decoded as an object reference, giving the pawn's
                    // NetGUID; 0 means no pawn.
                    var pawn = new NetBitReader(archive.ReadBits(numBits), numBits).SerializePropertyObject();
                    if (pawn == 0) break;
                    track.LastSearchingPawn = pawn;
                    track.SearchingPawns.Add(pawn);
                    // A pawn arriving after the flip fills SearcherAtOpen only if it is still
                    // empty: a flip with no earlier pawn followed by pawn 57 gives SearcherAtOpen
                    // 57.
                    if (track.Searched) track.SearcherAtOpen ??= pawn;
                    break;
                }

                case "ReplicatedLootTier":
                    // Sizes other than exactly 32 bits are skipped.
                    if (numBits == 32) track.LootTier = archive.ReadBitsToInt(32);
                    else archive.SkipBits(numBits);
                    break;

                case "Health":
                    // Health is read at whatever width it arrives in, up to 32 bits.
                    if (numBits <= 32) track.LastHealth = archive.ReadBitsToInt(numBits);
                    else archive.SkipBits(numBits);
                    break;

                default:
                    archive.SkipBits(numBits);
                    break;
            }
        }

        return true;
    }
}
