// Stand-in du paquet FortniteReplayReader : le modèle du replay lu, seulement ce qu'appelle
// ChestAnalyzer.
namespace FortniteReplayReader.Models;

public class FortniteReplay
{
    public ReplayInfo Info { get; set; } = new();
    public ReplayHeaderInfo Header { get; set; } = new();
    public GameData GameData { get; set; } = new();
    public List<PlayerData> PlayerData { get; set; } = new();
}

public class ReplayInfo
{
    /// <summary>Début de la partie, heure locale.</summary>
    public DateTime Timestamp { get; set; }
    public uint LengthInMs { get; set; }
}

public class ReplayHeaderInfo
{
    /// <summary>(chemin du niveau, temps).</summary>
    public List<(string, uint)> LevelNamesAndTimes { get; set; } = new();
}

public class GameData
{
    public string? CurrentPlaylist { get; set; }
}

public class PlayerData
{
    public string? PlayerId { get; set; }
    /// <summary>Le joueur que le GameState désigne comme celui qui enregistre.</summary>
    public bool IsReplayOwner { get; set; }
}
