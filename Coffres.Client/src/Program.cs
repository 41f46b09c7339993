/*
 * Parses the command-line switches, then either renders overlay preview images and exits, or
 * starts the tray application as the only running instance. A named mutex decides which process is
 * first. A later launch only sets a named auto-reset event and exits, and the running instance,
 * which receives that event through TrayApp, can react to it. The preview path returns before the
 * mutex is created, so it can run while an instance is already open. The owning instance logs UI,
 * domain and task exceptions, sets DPI and text rendering, and then runs the tray loop.
 */
using System.Runtime;
using Coffres.ReplayReader;

namespace Coffres.Client;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The switch's following argument becomes the data folder. It is made absolute and
        // portable mode is set before any later code reads AppState.Folder.
        var dossier = Arg(args, "--donnees");
        if (dossier is not null)
        {
            AppState.Folder = Path.GetFullPath(dossier);
            AppState.IsPortable = true;
        }

        var apercu = Arg(args, "--apercu-overlay");
        if (apercu is not null)
        {
            RenderPreviews(apercu);
            return;
        }

        // With initiallyOwned set to true, premiere comes back true only when this call created
        // the mutex and so owns it; otherwise another instance holds it.
        using var mutex = new Mutex(true, @"Local\CompteurDeCoffres_Instance", out var premiere);
        // Both processes open the same named event; being auto-reset, each Set releases a single
        // wait in the owning instance.
        using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CompteurDeCoffres_Afficher");

        var apresMaj = args.Contains("--apres-maj", StringComparer.OrdinalIgnoreCase);
        // Au redémarrage après mise à jour, l'ancienne instance peut encore être en cours
        // d'arrêt : on attend sa fin plutôt que d'abandonner.
        if (!premiere && apresMaj)
        {
            // WaitOne returns false if the mutex is still held after 30 seconds. An
            // AbandonedMutexException means the previous owner exited without releasing it; the
            // wait still grants ownership, so the process counts as first.
            try { premiere = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { premiere = true; }
        }
        if (!premiere)
        {
            // A non-owning launch only signals the running instance and exits without showing any
            // UI.
            ev.Set();
            return;
        }

        Application.ThreadException += (_, e) => Log.Write("Erreur interface", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("Erreur fatale", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("Erreur en arrière-plan", e.Exception);
            e.SetObserved();
        };

        Native.EnableEfficiencyMode();

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to the ThreadException handler registered
        // above.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // This flag is forwarded to TrayApp, together with the shared event and the after-update
        // flag.
        var demarrageSystemeSansFenetre = args.Contains("--demarrage", StringComparer.OrdinalIgnoreCase);
        Updater.CleanupLater();
        Application.Run(new TrayApp(demarrageSystemeSansFenetre, ev, apresMaj));
    }

    // Génère une image par état de l'overlay :
    //   --apercu-overlay chemin.png            → accueil complet
    //   chemin-simple.png                      → sans rien connu (première utilisation)
    //   chemin-deplie.png                      → panneau déplié
    //   chemin-pirate.png                      → zone pirate en cours (bordure + badge)
    private static void RenderPreviews(string png)
    {
        // An empty suffix returns the path unchanged. Otherwise the extension is dropped and the
        // suffix plus ".png" is appended, e.g. "C:\x\vue.png" with "-simple" gives
        // "C:\x\vue-simple.png".
        string Out(string suffix) =>
            suffix.Length == 0 ? png : Path.ChangeExtension(png, null) + suffix + ".png";

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        var maintenant = DateTime.UtcNow;
        // Fixed sample rewards give every preview the same list; nothing here comes from the API.
        var sousEnsemble = new List<ApiClient.SeasonLoot>
        {
            new("Tenue dorée de la semaine", 1_562_500, 1_562_500 / 10.0, false, null),
            new("Accès à la Boutique pirate", 137_500, 137_500 / 2.0, true, null),
            new("Véhicule et décalcomanie de la semaine", 7_813, 7_813 / 10.0, false, null),
            new("Pioche ou sac à dos de la semaine", 568, null, false, null),
            new("Piste musicale de la semaine", 391, null, false, null),
            new("Écran de chargement de la semaine", 272, null, false, null),
            new("Gizmo (n'importe lequel)", 127, null, false, null),
        };
        // The round-end slot is about four days and six hours ahead of the render time, so the
        // countdown shows days.
        var finManche = new ApiClient.SeasonSlot(
            maintenant.AddDays(4).AddHours(6).AddMinutes(10), maintenant.AddDays(4).AddHours(8),
            null, 2, false);

        using var overlay = new OverlayForm();
        overlay.ShowTotal(12345, 7, 1);
        overlay.SetSeason(new ApiClient.SeasonInfo("Chasseurs de trésors", null, finManche, sousEnsemble, "Appli dispo sur Insta @zallavex"));
        using (var bmp = overlay.BuildBitmap())
            bmp.Save(Out(""), System.Drawing.Imaging.ImageFormat.Png);

        overlay.ShowTotal(12345, null, null);
        using (var bmp = overlay.BuildBitmap())
            bmp.Save(Out("-simple"), System.Drawing.Imaging.ImageFormat.Png);

        // Known values are restored after the "-simple" capture so the expanded image shows the
        // full panel.
        overlay.ShowTotal(12345, 7, 1);
        // Dégradé d'un lutin pour montrer l'illustration à côté de chaque récompense.
        var exemple = new System.Drawing.Bitmap(64, 64);
        using (var g = System.Drawing.Graphics.FromImage(exemple))
        using (var brosse = new System.Drawing.Drawing2D.LinearGradientBrush(
            new System.Drawing.Rectangle(0, 0, 64, 64),
            System.Drawing.Color.FromArgb(255, 200, 80), System.Drawing.Color.FromArgb(150, 60, 200), 45f))
            g.FillRectangle(brosse, 0, 0, 64, 64);
        overlay.SetImageForPreview("Tenue dorée de la semaine", exemple);
        overlay.SetExpanded(true);
        using (var bmp = overlay.BuildBitmap())
            bmp.Save(Out("-deplie"), System.Drawing.Imaging.ImageFormat.Png);

        // This shop slot began 20 minutes before render time and ends 100 minutes after it, so it
        // is active. Combined with SetInMatch(true), it yields the in-progress state for the last
        // image.
        var finBoutique = new ApiClient.SeasonSlot(
            maintenant.AddMinutes(-20), maintenant.AddMinutes(100), null, 1.5, false);
        overlay.SetSeason(new ApiClient.SeasonInfo("Chasseurs de trésors", finBoutique, finManche, sousEnsemble, "Appli dispo sur Insta @zallavex"));
        overlay.SetInMatch(true);
        using (var bmp = overlay.BuildBitmap())
            bmp.Save(Out("-pirate"), System.Drawing.Imaging.ImageFormat.Png);
    }

    private static string? Arg(string[] a, string name)
    {
        // Matching is case-insensitive and uses only the first occurrence. For ["--donnees",
        // "D:\x"] it returns "D:\x"; a missing switch, or one that is the last argument, returns
        // null.
        var i = Array.FindIndex(a, s => s.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}
