namespace Coffres.Client;

public sealed class FileRecord
{
    /// <summary>15.0.1 — taille du fichier (octets) au moment du dernier tir. Sert de signature fiable.</summary>
    public long Size { get; set; }
    /// <summary>15.0.1 — date de modification (DateTimeOffset converti en ticks UTC).</summary>
    public long MtimeTicks { get; set; }
    /// <summary>
    /// Only these four values are written by the shown code's callers; an empty string means the
    /// file has not been classified yet.
    /// </summary>
    public string Status { get; set; } = "";   // "new" | "done" | "later" | "skipped"
    public int Attempts { get; set; }
}
