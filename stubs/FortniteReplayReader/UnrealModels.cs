// Stand-in du paquet Unreal.Core : seuls les membres que Coffres.ReplayReader appelle.
using Unreal.Core.Contracts;

namespace Unreal.Core.Models;

public class NetworkGUID
{
    public uint Value { get; set; }
}

/// <summary>Référence d'acteur dans une propriété (NetGUID, 0 pour aucun).</summary>
public class ActorGuid
{
    public uint? Value { get; set; }
}

public class NetFieldExport
{
    public string Name { get; set; } = "";
}

/// <summary>La disposition d'un groupe : son chemin et ses exports, rangés par handle.</summary>
public class NetFieldExportGroup
{
    public string PathName { get; set; } = "";
    public NetFieldExport?[] NetFieldExports { get; set; } = [];

    public bool IsValidIndex(uint handle) => handle < NetFieldExports.Length;
}

public class NetDeltaUpdate
{
    public INetFieldExportGroup? Export { get; set; }
}

public class UChannel
{
    public NetworkGUID? Actor { get; set; }
}

/// <summary>NetGUID → chemin de l'objet.</summary>
public class NetGuidCache
{
    private readonly Dictionary<uint, string> _paths = new();

    public void Add(uint netGuid, string path) => _paths[netGuid] = path;

    public bool TryGetPathName(uint netGuid, out string pathName)
    {
        var found = _paths.TryGetValue(netGuid, out var path);
        pathName = path ?? "";
        return found;
    }
}
