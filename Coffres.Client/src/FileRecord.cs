namespace Coffres.Client;

public sealed class FileRecord
{
    /// <summary>Taille du fichier (octets) au moment du dernier tir. Sert de signature fiable.</summary>
    public long Size { get; set; }
    /// <summary>Date de modification (DateTimeOffset converti en ticks UTC).</summary>
    public long MtimeTicks { get; set; }
    /// <summary>
    /// ReplayWorker writes only these five values; an empty string means the file has not been
    /// classified yet.
    /// </summary>
    public string Status { get; set; } = "";   // "done" | "skipped" | "error" | "retry" | "incomplete"
    public int Attempts { get; set; }
}
