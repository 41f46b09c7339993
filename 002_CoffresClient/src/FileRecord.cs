namespace Coffres.Client;

public sealed class FileRecord
{
    /// <summary>Taille du fichier (octets) au moment du dernier tir. Sert de signature fiable.</summary>
    public long Size { get; set; }
    /// <summary>Date de modification (DateTimeOffset converti en ticks UTC).</summary>
    public long MtimeTicks { get; set; }
    /// <summary>
    /// Only these four values are written by the shown code's callers; an empty string means the
    /// file has not been classified yet.
    /// </summary>
    public string Status { get; set; } = "";   // "new" | "done" | "later" | "skipped"
    public int Attempts { get; set; }
}
