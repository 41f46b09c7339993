// Stand-in du paquet FortniteReplayReader (aucun registre ne le sert ici) : seuls les membres
// que Coffres.ReplayReader appelle, écrits d'après ces appels. Il lit un format simple,
// propre à ce stand-in, que le stand-in du jeu (stubs/Fortnite) écrit. Tout est en petit-boutiste
// (BinaryReader) :
//
// En-tête, exactement ce que ReplayHeader.IsLive lit :
//   uint magic 0x1CA2E27F ; uint version de fichier ; si version >= 7 : int n puis n entrées de
//   20 octets (versions personnalisées) ; uint LengthInMS ; uint NetworkVersion ; uint Changelist ;
//   FString du nom (int longueur, nul compris ; négative = UTF-16) ; uint drapeau « en cours » ;
//   puis long : début de la partie (ticks, heure locale).
// Puis des enregistrements, dans l'ordre du flux, chacun un octet de type suivi de :
//   1 niveau          : string nom, uint temps
//   2 NetGUID         : uint guid, string chemin
//   3 groupe d'export : uint index, string chemin, int n, n × string nom d'export (handle = rang)
//   4 canal ouvert    : uint canal, uint NetGUID de l'acteur
//   5 bloc            : uint canal, uint index de groupe, bool net delta, int nombre de bits, octets
//   6 canal fermé     : uint canal
// Les bits d'un bloc sont ceux que ChestReplayReader.ReceiveProperties lit : le bit de somme de
// contrôle, puis pour chaque propriété son handle + 1 et son nombre de bits en entiers packed et
// les bits de la valeur, et un 0 packed pour finir. (Les string sont celles de BinaryWriter.)
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using FortniteReplayReader.Models;
using FortniteReplayReader.Models.NetFieldExports;
using Microsoft.Extensions.Logging;
using Unreal.Core;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace FortniteReplayReader;

public class ReplayReader
{
    private const uint FileMagic = 0x1CA2E27F;
    private const uint HistoryCustomVersions = 7;

    protected NetGuidCache _netGuidCache = new();
    /// <summary>Canaux ouverts, par indice ; null pour un canal fermé.</summary>
    protected UChannel?[] Channels = new UChannel?[32768];

    private FortniteReplay _replay = new();
    private readonly Dictionary<uint, PlayerData> _players = new();
    private uint? _recorder;
    private Dictionary<string, Type>? _exportTypes;

    /// <summary>Ce stand-in ne journalise rien et lit tout, quel que soit le mode.</summary>
    public ReplayReader(ILogger? logger = null, ParseMode parseMode = ParseMode.Minimal) { }

    public FortniteReplay ReadReplay(Stream stream)
    {
        using var br = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        _replay = new FortniteReplay();
        ReadHeader(br);

        var groups = new Dictionary<uint, NetFieldExportGroup>();
        while (stream.Position < stream.Length)
        {
            switch (br.ReadByte())
            {
                case 1:
                    _replay.Header.LevelNamesAndTimes.Add((br.ReadString(), br.ReadUInt32()));
                    break;
                case 2:
                    _netGuidCache.Add(br.ReadUInt32(), br.ReadString());
                    break;
                case 3:
                {
                    var index = br.ReadUInt32();
                    var group = new NetFieldExportGroup { PathName = br.ReadString() };
                    group.NetFieldExports = new NetFieldExport?[br.ReadInt32()];
                    for (var i = 0; i < group.NetFieldExports.Length; i++)
                        group.NetFieldExports[i] = new NetFieldExport { Name = br.ReadString() };
                    groups[index] = group;
                    break;
                }
                case 4:
                {
                    var channel = br.ReadUInt32();
                    var actor = new NetworkGUID { Value = br.ReadUInt32() };
                    Channels[channel] = new UChannel { Actor = actor };
                    OnChannelOpened(channel, actor);
                    break;
                }
                case 5:
                {
                    var channel = br.ReadUInt32();
                    var group = groups[br.ReadUInt32()];
                    var netDelta = br.ReadBoolean();
                    var bitCount = br.ReadInt32();
                    var archive = new NetBitReader(br.ReadBytes((bitCount + 7) / 8), bitCount);
                    if (!ReceiveProperties(archive, group, channel, out var export, true, netDelta)) break;
                    if (netDelta) OnNetDeltaRead(channel, new NetDeltaUpdate { Export = export });
                    else OnExportRead(channel, export);
                    break;
                }
                case 6:
                {
                    var channel = br.ReadUInt32();
                    var actor = Channels[channel]?.Actor;
                    Channels[channel] = null;
                    OnChannelClosed(channel, actor);
                    break;
                }
                default:
                    throw new InvalidDataException("Enregistrement inconnu dans le replay.");
            }
        }

        foreach (var player in _players)
            player.Value.IsReplayOwner = player.Key == _recorder;
        _replay.PlayerData = _players.Values.ToList();
        return _replay;
    }

    private void ReadHeader(BinaryReader br)
    {
        if (br.ReadUInt32() != FileMagic) throw new InvalidDataException("Ce fichier n'est pas un replay.");
        if (br.ReadUInt32() >= HistoryCustomVersions)
            br.BaseStream.Seek(br.ReadInt32() * 20L, SeekOrigin.Current);
        _replay.Info.LengthInMs = br.ReadUInt32();
        br.ReadUInt32(); br.ReadUInt32(); // NetworkVersion, Changelist
        var length = br.ReadInt32();
        br.BaseStream.Seek(length < 0 ? -length * 2L : length, SeekOrigin.Current);
        if (br.ReadUInt32() != 0)
            throw new InvalidOperationException("Replay is not yet marked as completed.");
        _replay.Info.Timestamp = new DateTime(br.ReadInt64());
    }

    protected virtual void OnChannelOpened(uint channelIndex, NetworkGUID? actor) { }

    protected virtual void OnChannelClosed(uint channelIndex, NetworkGUID? actor) { }

    /// <summary>Remplit le modèle du replay : liste de lecture, enregistreur et joueurs.</summary>
    protected virtual void OnExportRead(uint channelIndex, INetFieldExportGroup exportGroup)
    {
        switch (exportGroup)
        {
            case GameState gs:
                if (!string.IsNullOrEmpty(gs.CurrentPlaylist)) _replay.GameData.CurrentPlaylist = gs.CurrentPlaylist;
                if (gs.RecorderPlayerState?.Value is { } recorder and not 0) _recorder = recorder;
                break;
            case FortPlayerState ps when Channels[channelIndex]?.Actor is { } actor:
                if (!_players.TryGetValue(actor.Value, out var player))
                    _players[actor.Value] = player = new PlayerData();
                if (ps.PlayerId != null) player.PlayerId = ps.PlayerId;
                break;
        }
    }

    protected virtual void OnNetDeltaRead(uint channelIndex, NetDeltaUpdate update) { }

    /// <summary>
    /// Décode un bloc dans la classe dont l'attribut NetFieldExportGroup nomme le chemin du groupe,
    /// propriété par propriété selon le nom et le type de son NetFieldExport ; un groupe sans
    /// classe est sauté.
    /// </summary>
    public virtual bool ReceiveProperties(FBitArchive archive, NetFieldExportGroup group, uint channelIndex,
        [NotNullWhen(true)] out INetFieldExportGroup? exportGroup, bool enablePropertyChecksum = true, bool netDeltaUpdate = false)
    {
        exportGroup = null;
        if (!ExportTypes().TryGetValue(group.PathName, out var type)) return false;
        var result = (INetFieldExportGroup)Activator.CreateInstance(type)!;

        if (enablePropertyChecksum) archive.ReadBit();
        while (true)
        {
            var handle = archive.ReadIntPacked();
            if (handle == 0) break;
            handle--;
            if (!group.IsValidIndex(handle)) return false;
            var numBits = (int)archive.ReadIntPacked();
            if (numBits == 0) continue;
            var bits = new NetBitReader(archive.ReadBits(numBits), numBits);
            var export = group.NetFieldExports[(int)handle];
            var property = export == null ? null : type.GetProperties()
                .FirstOrDefault(p => p.GetCustomAttribute<NetFieldExportAttribute>()?.Name == export.Name);
            if (property != null)
                property.SetValue(result, ReadValue(bits, numBits, property.GetCustomAttribute<NetFieldExportAttribute>()!.Type));
        }
        exportGroup = result;
        return true;
    }

    private static object? ReadValue(NetBitReader bits, int numBits, RepLayoutCmdType type) => type switch
    {
        RepLayoutCmdType.PropertyBool => bits.ReadBit(),
        RepLayoutCmdType.PropertyInt => bits.ReadBitsToInt(numBits),
        RepLayoutCmdType.PropertyUInt32 => (uint)bits.ReadBitsToInt(numBits),
        RepLayoutCmdType.PropertyFloat => BitConverter.ToSingle(bits.ReadBits(32), 0),
        RepLayoutCmdType.PropertyDouble => BitConverter.ToDouble(bits.ReadBits(64), 0),
        RepLayoutCmdType.PropertyString or RepLayoutCmdType.PropertyName => Encoding.UTF8.GetString(bits.ReadBits(numBits)),
        RepLayoutCmdType.PropertyObject => bits.SerializePropertyObject(),
        _ => new ActorGuid { Value = bits.SerializePropertyObject() },
    };

    /// <summary>Les classes de groupe de ce paquet et de l'assembly du lecteur dérivé, par chemin.</summary>
    private Dictionary<string, Type> ExportTypes() => _exportTypes ??= new[] { typeof(ReplayReader).Assembly, GetType().Assembly }
        .Distinct()
        .SelectMany(a => a.GetTypes())
        .Where(t => typeof(INetFieldExportGroup).IsAssignableFrom(t) && !t.IsAbstract)
        .SelectMany(t => t.GetCustomAttributes<NetFieldExportGroupAttribute>().Select(a => (a.Path, Type: t)))
        .ToDictionary(x => x.Path, x => x.Type);
}
