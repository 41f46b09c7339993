using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Coffres.Client;

/// <summary>
/// Mise à jour sur place d'un exe à un dossier fixe : on remplace le fichier du même dossier,
/// rien qui se décale. Windows autorise de renommer un fichier en cours d'exécution (les droits
/// suivent le nom), donc pas besoin de lanceur externe.
/// </summary>
public static class Updater
{
    public static bool IsNewer(string latest, string current)
        => Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;

    private static string ExePath => typeof(Updater).Assembly.Location is { Length: > 0 } p ? p : throw new InvalidOperationException("Chemin de l'exe inconnu");
    private static string Dir => Path.GetDirectoryName(ExePath)!;
    private static string NewPath => Path.Combine(Dir, Path.GetFileNameWithoutExtension(ExePath) + ".nouveau.tmp");
    private static string OldPath => Path.Combine(Dir, Path.GetFileNameWithoutExtension(ExePath) + ".ancien.tmp");

    /// <returns>null si on a remplacé l'exe et relancé, sinon la raison pour laquelle ça n'a pas pu se faire (affichée à l'utilisateur pour qu'il sache quoi faire).</returns>
    public static async Task<string?> InstallAsync(ApiClient api, ApiClient.VersionInfo v, CancellationToken ct = default)
    {
        try
        {
            Log.Write($"Mise à jour vers {v.Latest} : téléchargement");
            await api.DownloadExeAsync(NewPath, ct);

            // Si on coupe pendant le téléchargement, le fichier est plus petit que ce qui était annoncé.
            // Contrôle minimal, indépendant de l'empreinte.
            var actualSize = new FileInfo(NewPath).Length;
            if (actualSize < 1_000_000 || (v.Size is { } s && actualSize != s))
                return Refused("fichier téléchargé incomplet");

            using (var fs = File.OpenRead(NewPath))
            {
                var head = new byte[2];
                if (await fs.ReadAsync(head, ct) != 2 || head[0] != 0x4D || head[1] != 0x5A)
                { fs.Dispose(); return Refused("ce n'est pas un exe"); }

                fs.Position = 0;
                var expected = v.Sha256;
                if (!string.IsNullOrEmpty(expected))
                {
                    var actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    { fs.Dispose(); return Refused("empreinte différente de celle annoncée par le site"); }
                }
                // Pas d'empreinte annoncée (site qui ne la renvoie pas encore) : on se rabat sur la taille.
            }

            if (File.Exists(OldPath)) File.Delete(OldPath);
            File.Move(ExePath, OldPath); // l'exe en cours se renomme, il reste exécutable jusqu'à la fin du processus
            try { File.Move(NewPath, ExePath); }
            catch
            {
                File.Move(OldPath, ExePath); // sinon on perd l'application au prochain lancement
                throw;
            }

            var psi = new ProcessStartInfo(ExePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Dir,
            };
            foreach (var a in Environment.GetCommandLineArgs().Skip(1))
                if (!a.Equals("--apres-maj", StringComparison.OrdinalIgnoreCase))
                    psi.ArgumentList.Add(a);
            psi.ArgumentList.Add("--apres-maj");
            Process.Start(psi);

            Log.Write($"Mise à jour vers {v.Latest} installée, redémarrage");
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Dossier en lecture seule (lancé depuis un zip ou un script qui a mis le dossier en lecture seule)
            // On ne tente pas de l'éléver : il vaut mieux que l'utilisateur déplace dans un dossier perso.
            return Refused("dossier protégé en écriture");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Write("Mise à jour impossible", ex);
            TryDelete(NewPath);
            return ex.Message;
        }
    }

    /// <summary>Suppression des fichiers laissés par la mise à jour précédente.</summary>
    public static void CleanupLater()
    {
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 10; i++)
            {
                if (!File.Exists(OldPath) && !File.Exists(NewPath)) return;
                TryDelete(OldPath);
                TryDelete(NewPath);
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
        });
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    internal static string? Refused(string reason)
    {
        Log.Write("Mise à jour refusée : " + reason);
        TryDelete(NewPath);
        return reason;
    }
}
