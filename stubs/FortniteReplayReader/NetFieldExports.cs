// Stand-in du paquet FortniteReplayReader : les groupes d'export que ChestReplayReader lit ; le
// stand-in du jeu (stubs/Fortnite) écrit les mêmes chemins et noms d'export.
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace FortniteReplayReader.Models.NetFieldExports;

[NetFieldExportGroup("/Game/Athena/Athena_GameState.Athena_GameState_C")]
public class GameState : INetFieldExportGroup
{
    [NetFieldExport("RecorderPlayerState", RepLayoutCmdType.Property)]
    public ActorGuid? RecorderPlayerState { get; set; }

    [NetFieldExport("GameSessionId", RepLayoutCmdType.PropertyString)]
    public string? GameSessionId { get; set; }

    [NetFieldExport("ReplicatedWorldTimeSecondsDouble", RepLayoutCmdType.PropertyDouble)]
    public double? ReplicatedWorldTimeSecondsDouble { get; set; }

    [NetFieldExport("ReplicatedWorldTimeSeconds", RepLayoutCmdType.PropertyFloat)]
    public float? ReplicatedWorldTimeSeconds { get; set; }

    [NetFieldExport("CurrentPlaylist", RepLayoutCmdType.PropertyName)]
    public string? CurrentPlaylist { get; set; }
}

[NetFieldExportGroup("/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C")]
public class PlayerPawn : INetFieldExportGroup
{
    [NetFieldExport("PlayerState", RepLayoutCmdType.PropertyObject)]
    public uint? PlayerState { get; set; }
}

[NetFieldExportGroup("/Game/Athena/Athena_PlayerState.Athena_PlayerState_C")]
public class FortPlayerState : INetFieldExportGroup
{
    [NetFieldExport("PlayerId", RepLayoutCmdType.PropertyString)]
    public string? PlayerId { get; set; }
}
