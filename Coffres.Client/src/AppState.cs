using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Coffres.ReplayReader;

namespace Coffres.Client;

public sealed class AppState
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string ServerUrl { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public DateTime InstalledAtUtc { get; set; } = DateTime.UtcNow;
    public bool LinkPageOpened { get; set; }
    /// <summary>Version des paramètres personnalisables que le site a déjà reçue de cet appareil.</summary>
    public int ParamsVersion { get; set; }
    public bool OverlayEnabled { get; set; } = true;
    public OverlayCorner OverlayCorner { get; set; } = OverlayCorner.HautCentre;
    public double OverlayScale { get; set; } = 1.0;
    /// <summary>Position de l'overlay posée à la main ; null = pas de position mémorisée.</summary>
    public double? OverlayX { get; set; }
    public double? OverlayY { get; set; }
    /// <summary>L'overlay complet (verre fumé) ou réduit au coffre + acronyme.</summary>
    public bool OverlayExpanded { get; set; }
    public bool ImportOldReplays { get; set; }
    /// <summary>C.-à-d. que le premier lancement, boîte « Démarrer » comprise, a été traité ;
    /// propre à cet utilisateur Windows (ce dossier) — un autre compte voit donc le premier lancement.</summary>
    public bool StartupConfigured { get; set; }
    /// <summary>Dernière réponse du site, pour un overlay sans case à « — ».</summary>
    public CachedMe? LastMe { get; set; }
    /// <summary>Dernier match envoyé OU rejeté par le site depuis ce PC (parts incluses).</summary>
    public int? LastMatchOpened { get; set; }
    public int? LastMatchDestroyed { get; set; }
    public DateTime? LastMatchAtUtc { get; set; }
    /// <summary>
    /// Keys are file paths compared case-insensitively, matching Windows path rules.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, FileRecord> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<MatchSummary> PendingUploads { get; set; } = new();

    [JsonIgnore] private readonly object _lock = new();
    [JsonIgnore] public static string Folder { get; set; } = "";
    /// <summary>C.-à-d. démarrée depuis un dossier amovible ; fixé une fois, au lancement.</summary>
    [JsonIgnore] public static bool IsPortable { get; set; }
    private static string FilePath => Path.Combine(Folder, "etat.json");

    public static AppState Load()
    {
        // A missing file is a first launch and yields default settings.
        if (!File.Exists(FilePath)) return new();
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // A null deserialisation result, from a file containing only null, also falls back to
            // defaults.
            try { return JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath), Json) ?? new(); }
            catch (IOException ex)
            {
                // IO errors such as a locked file are retried ten times, 150 ms apart, about 1.5 s
                // in all, and only the last failure is logged.
                if (attempt == 9) Log.Write("Lecture de etat.json impossible", ex);
                Thread.Sleep(150);
            }
            catch (Exception ex)
            {
                // Any other exception means unreadable content: a copy is kept as
                // etat.corrompu.json and defaults are returned, so the next Save overwrites the
                // original.
                Log.Write("etat.json illisible, copie de sauvegarde créée", ex);
                try { File.Copy(FilePath, Path.Combine(Folder, "etat.corrompu.json"), true); } catch { }
                break;
            }
        }
        return new();
    }

    public void Save()
    {
        // One lock per instance; concurrent saves of the same state never race on the temporary
        // file.
        lock (_lock)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var temp = FilePath + ".tmp";
                    // Writing to a temporary file and then moving it over etat.json keeps the
                    // previous file intact if the write fails partway.
                    File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
                    File.Move(temp, FilePath, true);
                    return;
                }
                catch (InvalidOperationException)
                {
                    Thread.Sleep(20);
                }
                catch (IOException ex)
                {
                    if (attempt == 2) Log.Write("Écriture de etat.json impossible", ex);
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Log.Write("Écriture de etat.json impossible", ex);
                    return;
                }
            }
        }
    }

    /// <summary>L'URL réellement contactée : celle enregistrée si elle est renseignée, sinon
    /// celle intégrée à l'exécutable.</summary>
    public string EffectiveServerUrl =>
        (string.IsNullOrWhiteSpace(ServerUrl) ? BuiltInServerUrl : ServerUrl).TrimEnd('/');

    /// <summary>
    /// Read once from assembly metadata; an empty value means no URL was embedded at build time.
    /// </summary>
    public static string BuiltInServerUrl { get; } = Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "ServerUrl")?.Value ?? "";

    /// <summary>Texte fixe de la signature d'overlay (défini au build).
    /// Non modifiable depuis l'application.</summary>
    public static string BuiltInWatermark { get; } = Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "Instagram")?.Value ?? "";

    public static string Version { get; } = Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "0.0.0";
}
