/*
 * Shared test plumbing that finds the repository root, writes replay scenarios to files and runs
 * the local site process once for all tests in the "Site" collection. SiteFixture picks a free
 * loopback port, launches Site.dll with dotnet on it, and polls the season endpoint until it
 * answers. Nouveau then gives each test a fresh data folder, an empty Demos folder, and a new
 * state, client and worker pointed at that site. Parallel test execution is off for the whole
 * assembly because the fixture changes process-wide state: an environment variable, the static
 * AppState.Folder and the shared Demos folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Coffres.Client;
using Fortnite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Coffres.Tests;

/// <summary>Le dossier du dépôt (celui de Coffres.sln).</summary>
static class Racine
{
    public static string Dossier { get; } = Trouver();

    private static string Trouver()
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Coffres.sln"))) d = d.Parent!;
        return d.FullName;
    }
}

static class Replays
{
    /// <summary>
    /// The match-start line that every scenario begins with; its session and start time feed the
    /// match key checked in ReplayTests.
    /// </summary>
    public const string Debut = "partie 2026-12-18T20:15:00 1320 /Game/Athena/Maps/Athena_Terrain Playlist_DefaultSolo sess123";
    public const string Coffre = "/Game/Athena/Environments/Containers/Carbide/Athena/Tiered_Chest_Athena.Tiered_Chest_Athena_C";

    /// <summary>Le scénario d'exemple livré avec le stand-in du jeu.</summary>
    public static string[] Exemple => File.ReadAllLines(Path.Combine(Racine.Dossier, "stubs/Fortnite/exemple.txt"));

    public static string Ecrire(IEnumerable<string> scenario, string? chemin = null, bool enCours = false)
    {
        // A call without a path gets a unique temp file, so two tests share a replay file only if
        // they pass the same path.
        chemin ??= Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".replay");
        // Partie.Ecrire turns the scenario lines into a replay file, marked as still recording
        // when enCours is true.
        Partie.Ecrire(scenario, chemin, enCours);
        return chemin;
    }
}

/// <summary>
/// Le stand-in du site, démarré sur un port libre de 127.0.0.1, et des dossiers temporaires pour
/// LocalApplicationData (XDG_DATA_HOME sous Mono) et les données de l'appli.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    private readonly Process _site;
    public string Url { get; }
    /// <summary>Le fichier que le site publie comme exe.</summary>
    public string Exe { get; } = Path.Combine(Path.GetTempPath(), "coffres-exe-" + Guid.NewGuid() + ".exe");

    public SiteFixture()
    {
        // Sends the per-user data folder to a unique temp directory for this run, so no real user
        // data is read or written.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "coffres-xdg-" + Guid.NewGuid()));
        // Port 0 makes the OS pick a free port. The listener is stopped at once so the site can
        // bind the same port.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        // When there are several build outputs, the most recently written Site.dll is used.
        var dll = Directory.GetFiles(Path.Combine(Racine.Dossier, "stubs/Site/bin"), "Site.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _site = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --Exe \"{Exe}\"") { UseShellExecute = false })!;
        using var http = new HttpClient();
        // Retries every 200 ms. Connection errors are swallowed while i < 150 (about 30 s); after
        // that the AggregateException escapes and the fixture fails. A non-success reply leads to
        // another attempt.
        for (var i = 0; ; i++)
        {
            try { if (http.GetAsync(Url + "/api/v1/saison").Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (i < 150) { }
            Thread.Sleep(200);
        }
    }

    /// <summary>Un état neuf dans un dossier neuf, un dossier Demos vide, et le surveillant.</summary>
    public (AppState State, ApiClient Api, ReplayWorker Worker) Nouveau()
    {
        // AppState.Folder is static, so this redirects where every state in the process loads and
        // saves.
        AppState.Folder = Path.Combine(Path.GetTempPath(), "coffres-donnees-" + Guid.NewGuid());
        if (Directory.Exists(ReplayWorker.DemosFolder)) Directory.Delete(ReplayWorker.DemosFolder, true);
        Directory.CreateDirectory(ReplayWorker.DemosFolder);
        var state = new AppState { ServerUrl = Url, InstalledAtUtc = DateTime.UtcNow.AddMinutes(-1) };
        var api = new ApiClient(state);
        return (state, api, new ReplayWorker(state, api));
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited, and that case
        // is ignored.
        try { _site.Kill(); } catch (InvalidOperationException) { }
    }
}

/// <summary>
/// Every test class marked [Collection("Site")] shares one SiteFixture, created before the first
/// such test and disposed after the last.
/// </summary>
[CollectionDefinition("Site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>;
