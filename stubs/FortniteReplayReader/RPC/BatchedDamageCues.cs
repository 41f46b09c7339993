// Stand-in du paquet FortniteReplayReader : le RPC des coups portés par un pion.
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models.Enums;

namespace FortniteReplayReader.Models.NetFieldExports.RPC;

[NetFieldExportGroup("/Script/FortniteGame.FortPawn:NetMulticast_Athena_BatchedDamageCues")]
public class BatchedDamageCues : INetFieldExportGroup
{
    [NetFieldExport("HitActor", RepLayoutCmdType.PropertyObject)]
    public uint? HitActor { get; set; }

    [NetFieldExport("NonPlayerHitActor", RepLayoutCmdType.PropertyObject)]
    public uint? NonPlayerHitActor { get; set; }

    [NetFieldExport("bIsFatal", RepLayoutCmdType.PropertyBool)]
    public bool? bIsFatal { get; set; }

    [NetFieldExport("NonPlayerbIsFatal", RepLayoutCmdType.PropertyBool)]
    public bool? NonPlayerbIsFatal { get; set; }
}
