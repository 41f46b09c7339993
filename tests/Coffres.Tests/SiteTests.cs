/*
 * End-to-end tests of the client against the site process started by the shared fixture. Each test
 * takes a fresh state, ApiClient and ReplayWorker from Nouveau, drops replay files into the Demos
 * folder, and drives the worker through RefreshNowAsync or calls the client directly. Assertions
 * check both the local AppState bookkeeping and what the site reports back through GetMeAsync,
 * covering uploads, server errors, device registration, account linking, season assets, updates
 * and persistence.
 */
using System.Net;
using System.Net.Http;
using Coffres.Client;
using Coffres.ReplayReader;

namespace Coffres.Tests;

[Collection("Site")]
public class SiteTests(SiteFixture site)
{
    /// <summary>
    /// Nouveau empties Demos, so file names only need to be unique within one test.
    /// </summary>
    private static string Demo(string nom) => Path.Combine(ReplayWorker.DemosFolder, nom + ".replay");

    [Fact]
    public async Task EnvoieChaquePartieTermineeUneFois()
    {
        var (state, api, worker) = site.Nouveau();
        Replays.Ecrire(Replays.Exemple, Demo("partie"));
        var envois = 0;
        // The event's boolean says whether the match was sent. Counting only true values checks
        // that the second refresh sends nothing.
        worker.MatchProcessed += (_, envoye) => envois += envoye ? 1 : 0;

        await worker.RefreshNowAsync();
        await worker.RefreshNowAsync();

        Assert.Equal(1, envois);
        Assert.Equal("done", state.Files["partie.replay"].Status);
        // The site's total of 3 equals the sample's 2 opened plus 1 destroyed.
        Assert.Equal((2, 1), (state.LastMatchOpened, state.LastMatchDestroyed));
        var me = await api.GetMeAsync();
        Assert.Equal((1L, 3L), (me.Matches, me.Total));
        // Load reads from disk, so this shows the cached profile was saved after the upload.
        Assert.Equal(3, AppState.Load().LastMe!.Total);
    }

    [Fact]
    public async Task LaisseLesReplaysEnCoursEtSauteCeuxSansCoffre()
    {
        var (state, _, worker) = site.Nouveau();
        Replays.Ecrire(Replays.Exemple, Demo("en-cours"), enCours: true);
        Replays.Ecrire(new[] { Replays.Debut, "joueur 100 101 moi moi" }, Demo("vide"));

        await worker.RefreshNowAsync();

        // The live replay is left out of Files entirely, unlike the chestless one, which is
        // recorded as skipped.
        Assert.False(state.Files.ContainsKey("en-cours.replay"));
        Assert.Equal("skipped", state.Files["vide.replay"].Status);
    }

    [Fact]
    public async Task GardeLEnvoiQuandLeSiteEstInjoignableEtLeRenvoieEnsuite()
    {
        var (state, api, worker) = site.Nouveau();
        // Port 1 on loopback is expected to refuse connections, so every request fails with
        // HttpRequestException.
        state.ServerUrl = "http://127.0.0.1:1";
        Replays.Ecrire(Replays.Exemple, Demo("partie"));

        await Assert.ThrowsAnyAsync<HttpRequestException>(worker.RefreshNowAsync);
        Assert.Single(state.PendingUploads);

        // L'envoi en attente qui échoue n'empêche pas d'analyser la partie suivante.
        Replays.Ecrire(Replays.Exemple.Select(l => l.Replace("6f1e2d3c", "0f1e2d3c")), Demo("suivante"));
        // Changing one value in the sample makes the second replay a distinct match, so it becomes
        // a second pending entry.
        await Assert.ThrowsAnyAsync<HttpRequestException>(worker.RefreshNowAsync);
        Assert.Equal(2, state.PendingUploads.Count);

        state.ServerUrl = site.Url;
        // Once the URL points back at the running site, a single refresh flushes both queued
        // summaries.
        await worker.RefreshNowAsync();
        Assert.Empty(state.PendingUploads);
        Assert.Equal(2, (await api.GetMeAsync()).Matches);
    }

    [Fact]
    public async Task AbandonneUnePartieRefuseeParLeSite()
    {
        var (state, api, worker) = site.Nouveau();
        // The malformed key is expected to be refused and dropped, while the 32-character key is
        // accepted. Both leave the queue, and only the second shows in the counts.
        state.PendingUploads.Add(new MatchSummary { MatchKey = "pas-une-cle" });
        state.PendingUploads.Add(new MatchSummary { MatchKey = new string('a', 32), Opened = 4 });

        await worker.RefreshNowAsync();

        Assert.Empty(state.PendingUploads);
        Assert.Equal((1L, 4L), ((await api.GetMeAsync()).Matches, (await api.GetMeAsync()).Opened));
    }

    [Fact]
    public async Task SeReenregistreQuandLeJetonEstRefuse()
    {
        var (state, api, _) = site.Nouveau();
        // A token unknown to the site makes GetMeAsync register again, replace the token, clear
        // the cached profile and return the new profile with Total 0.
        state.DeviceToken = "jeton-revoque";
        state.LastMe = new CachedMe { Total = 999 };

        var me = await api.GetMeAsync();

        Assert.Equal(0, me.Total);
        Assert.NotEqual("jeton-revoque", state.DeviceToken);
        Assert.Null(state.LastMe);
    }

    [Fact]
    public async Task RefuseLeTotalDeDepartAvantLaLiaison()
    {
        var (_, api, _) = site.Nouveau();
        // Before linking, the site answers 409 Conflict, and the client surfaces it as an
        // ApiException carrying that status.
        var refus = await Assert.ThrowsAsync<ApiException>(() => api.SetStartingTotalAsync(150));
        Assert.Equal(HttpStatusCode.Conflict, refus.Status);

        // A plain GET on the link URL is enough for the site to link the account.
        using (var http = new HttpClient())
            (await http.GetAsync(await api.GetLinkUrlAsync())).EnsureSuccessStatusCode();
        var me = await api.SetStartingTotalAsync(150);

        Assert.True(me.Linked);
        Assert.Equal((150L, 150L), (me.StartingTotal, me.Total));
    }

    [Fact]
    public async Task TelechargeLesImagesDeLaSaison()
    {
        var (_, _, worker) = site.Nouveau();
        ApiClient.SeasonInfo? saison = null;
        worker.SeasonUpdated += s => saison = s;

        await worker.RefreshNowAsync();

        Assert.Equal("Chasseurs de trésors", saison!.Titre);
        Assert.Equal(new[] { "boutique.png", "tenue.png" }, Directory.GetFiles(ReplayWorker.ImagesFolder).Select(Path.GetFileName).OrderBy(n => n));
    }

    /// <summary>
    /// Rows cover three refusals. 500 000 bytes is too small, while 1 100 000 passes the size
    /// check. The second row lacks the MZ executable signature, and the third has a hash different
    /// from the announced one.
    /// </summary>
    [Theory]
    [InlineData(500_000, "MZ", null, "fichier téléchargé incomplet")]
    [InlineData(1_100_000, "ZM", null, "ce n'est pas un exe")]
    [InlineData(1_100_000, "MZ", "00", "empreinte différente de celle annoncée par le site")]
    public async Task RefuseUneMiseAJourDouteuse(int taille, string debut, string? empreinte, string raison)
    {
        var (_, api, _) = site.Nouveau();
        var contenu = new byte[taille];
        contenu[0] = (byte)debut[0];
        contenu[1] = (byte)debut[1];
        File.WriteAllBytes(site.Exe, contenu);
        var exe = typeof(Updater).Assembly.Location;
        var avant = File.GetLastWriteTimeUtc(exe);

        Assert.Equal(raison, await Updater.InstallAsync(api, new ApiClient.VersionInfo("9.9.9", "/telecharger", empreinte, null)));
        // The running assembly's last-write time must be unchanged, so a refused update never
        // touches the installed file.
        Assert.Equal(avant, File.GetLastWriteTimeUtc(exe));
    }

    [Fact]
    public void EnregistreLEtatEtMetDeCoteUnFichierIllisible()
    {
        var (state, _, _) = site.Nouveau();
        state.LastMatchOpened = 7;
        state.Files["a.replay"] = new FileRecord { Status = "done", Size = 12 };
        // Save and Load round-trip through etat.json in AppState.Folder.
        state.Save();
        var relu = AppState.Load();
        Assert.Equal((7, "done", 12L), (relu.LastMatchOpened, relu.Files["a.replay"].Status, relu.Files["a.replay"].Size));

        // An unparsable etat.json makes Load return a default state and keep the bad content,
        // unchanged, in etat.corrompu.json.
        File.WriteAllText(Path.Combine(AppState.Folder, "etat.json"), "{ illisible");
        Assert.Null(AppState.Load().LastMatchOpened);
        Assert.Equal("{ illisible", File.ReadAllText(Path.Combine(AppState.Folder, "etat.corrompu.json")));
    }
}
