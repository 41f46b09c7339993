using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Coffres.Client;

/// <summary>
/// Le programme dans la zone de notification : crée le client du site, le surveillant des replays
/// et l'overlay, les relie, et porte le menu (liaison, total de départ, overlay, mise à jour).
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private const string Titre = "Compteur de Coffres";

    private readonly AppState _state;
    private readonly ApiClient _api;
    private readonly ReplayWorker _worker;
    private readonly OverlayForm _overlay;
    private readonly NotifyIcon _icone;
    private readonly SynchronizationContext _ui;
    private readonly RegisteredWaitHandle _signal;

    public TrayApp(bool demarrageSystemeSansFenetre, EventWaitHandle afficher, bool apresMaj)
    {
        if (string.IsNullOrEmpty(AppState.Folder))
            AppState.Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CompteurDeCoffres");
        _state = AppState.Load();
        _api = new ApiClient(_state);
        _worker = new ReplayWorker(_state, _api);
        _overlay = new OverlayForm(_state);
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _overlay.ShowTotal(_state.LastMe?.Total ?? 0, _state.LastMatchOpened, _state.LastMatchDestroyed);

        _icone = new NotifyIcon { Icon = ChestArt.TrayIcon(), Text = Titre, Visible = true, ContextMenuStrip = Menu() };
        _icone.DoubleClick += (_, _) => AfficherOverlay();
        // Le signal d'une seconde instance montre l'overlay.
        _signal = ThreadPool.RegisterWaitForSingleObject(afficher, (_, _) => Ui(AfficherOverlay), null, Timeout.Infinite, false);

        _worker.StatusChanged += s => Ui(() => _icone.Text = s.Length > 63 ? s[..63] : s);
        _worker.StatsUpdated += me => Ui(() =>
        {
            _overlay.ShowTotal(me.Total, _state.LastMatchOpened, _state.LastMatchDestroyed);
            // Un PC neuf, non lié, est guidé une fois vers la page de liaison.
            if (!me.Linked && !_state.LinkPageOpened)
            {
                _state.LinkPageOpened = true;
                _state.Save();
                _ = LierAsync(depuisMenu: false);
            }
        });
        _worker.MatchProcessed += (_, _) => Ui(() =>
            _overlay.ShowTotal(_state.LastMe?.Total ?? 0, _state.LastMatchOpened, _state.LastMatchDestroyed));
        _worker.MatchStateChanged += enPartie => Ui(() =>
        {
            _overlay.SetInMatch(enPartie);
            if (enPartie && _state.OverlayEnabled) AfficherOverlay();
        });
        _worker.SeasonUpdated += saison => Ui(() => _overlay.SetSeason(saison));

        if (!_state.StartupConfigured)
        {
            if (!AppState.IsPortable) DemarrerAvecWindows();
            _state.StartupConfigured = true;
            _state.Save();
        }

        if (_state.OverlayEnabled && !demarrageSystemeSansFenetre) AfficherOverlay();
        _worker.Start();

        if (apresMaj)
        {
            Log.Write($"Démarré après la mise à jour vers la version {AppState.Version}");
            _icone.ShowBalloonTip(5000, Titre, $"Mise à jour installée : version {AppState.Version}.", ToolTipIcon.Info);
        }
        Ui(() => _ = MettreAJourAsync(depuisMenu: false));
    }

    private ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Lier ce PC à mon profil", null, (_, _) => _ = LierAsync(depuisMenu: true));
        menu.Items.Add("Coffres ouverts avant l'installation…", null, (_, _) => _ = TotalDeDepartAsync());
        menu.Items.Add("Actualiser maintenant", null, async (_, _) =>
        {
            try { await _worker.RefreshNowAsync(); }
            catch (Exception ex) { Message("Actualisation impossible : " + ex.Message); }
        });

        var overlay = new ToolStripMenuItem("Overlay");
        var affiche = new ToolStripMenuItem("Afficher l'overlay") { Checked = _state.OverlayEnabled };
        affiche.Click += (_, _) =>
        {
            _state.OverlayEnabled = affiche.Checked = !_state.OverlayEnabled;
            _state.Save();
            if (_state.OverlayEnabled) AfficherOverlay(); else _overlay.Hide();
        };
        var deplie = new ToolStripMenuItem("Panneau déplié");
        deplie.Click += (_, _) => _overlay.SetExpanded(!_state.OverlayExpanded);
        var position = new ToolStripMenuItem("Position");
        foreach (var (coin, nom) in new[]
                 {
                     (OverlayCorner.HautGauche, "En haut à gauche"), (OverlayCorner.HautCentre, "En haut au centre"),
                     (OverlayCorner.HautDroite, "En haut à droite"), (OverlayCorner.MilieuGauche, "Au milieu à gauche"),
                     (OverlayCorner.BasGauche, "En bas à gauche"), (OverlayCorner.BasDroite, "En bas à droite"),
                 })
            position.DropDownItems.Add(nom, null, (_, _) => Regler(() => _state.OverlayCorner = coin));
        var taille = new ToolStripMenuItem("Taille");
        foreach (var echelle in new[] { 0.75, 1.0, 1.25, 1.5 })
            taille.DropDownItems.Add($"{echelle * 100} %", null, (_, _) => Regler(() => _state.OverlayScale = echelle));
        overlay.DropDownItems.AddRange([affiche, deplie, position, taille]);
        overlay.DropDownOpening += (_, _) => deplie.Checked = _state.OverlayExpanded;
        menu.Items.Add(overlay);

        var anciens = new ToolStripMenuItem("Importer les anciens replays") { Checked = _state.ImportOldReplays };
        anciens.Click += (_, _) =>
        {
            _state.ImportOldReplays = anciens.Checked = !_state.ImportOldReplays;
            _state.Save();
            _worker.WakeUp();
        };
        menu.Items.Add(anciens);
        menu.Items.Add("Rechercher une mise à jour", null, (_, _) => _ = MettreAJourAsync(depuisMenu: true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => Quitter());
        return menu;
    }

    private void Ui(Action action) => _ui.Post(_ => action(), null);

    private void AfficherOverlay()
    {
        _overlay.Show();
        _overlay.ApplySettings();
    }

    /// <summary>Change un réglage de l'overlay, l'enregistre et l'applique.</summary>
    private void Regler(Action reglage)
    {
        reglage();
        _state.Save();
        _overlay.ApplySettings();
    }

    private static void Message(string texte) =>
        MessageBox.Show(texte, Titre, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Ouvre dans le navigateur la page du site qui lie ce PC au profil du joueur.</summary>
    private async Task LierAsync(bool depuisMenu)
    {
        try
        {
            var url = await _api.GetLinkUrlAsync();
            // Hors Windows, Mono n'ouvre pas une URL par le shell : xdg-open s'en charge.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log.Write("Page de liaison non ouverte", ex);
            if (depuisMenu) Message("Impossible d'ouvrir la page de liaison : " + ex.Message);
        }
    }

    private async Task TotalDeDepartAsync()
    {
        using var fenetre = new StartingTotalForm(_state.LastMe?.StartingTotal);
        if (fenetre.ShowDialog() != DialogResult.OK) return;
        try
        {
            var me = await _api.SetStartingTotalAsync(fenetre.Value);
            _state.LastMe = me;
            _state.Save();
            _overlay.ShowTotal(me.Total, _state.LastMatchOpened, _state.LastMatchDestroyed);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            Message(ex.Message);
        }
    }

    /// <summary>Installe la version publiée sur le site si elle est plus récente, puis laisse la place au nouvel exe.</summary>
    private async Task MettreAJourAsync(bool depuisMenu)
    {
        string? raison;
        try
        {
            var v = await _api.GetVersionAsync();
            if (v?.Latest is null || !Updater.IsNewer(v.Latest, AppState.Version))
            {
                if (depuisMenu) Message($"Compteur de Coffres est à jour (version {AppState.Version}).");
                return;
            }
            raison = await Updater.InstallAsync(_api, v);
        }
        catch (Exception ex)
        {
            raison = ex.Message;
        }
        if (raison is null)
        {
            Quitter();
            return;
        }
        if (depuisMenu) Message("Mise à jour impossible : " + raison);
        else Log.Write("Mise à jour impossible : " + raison);
    }

    /// <summary>Premier lancement : démarrage avec Windows, avec --demarrage (sans overlay jusqu'à une partie).</summary>
    private static void DemarrerAvecWindows()
    {
        try
        {
            using var cle = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            cle.SetValue("CompteurDeCoffres", $"\"{Assembly.GetEntryAssembly()!.Location}\" --demarrage");
        }
        catch (Exception ex)
        {
            Log.Write("Démarrage avec Windows non configuré", ex);
        }
    }

    private void Quitter()
    {
        Dispose();
        ExitThread();
    }

    /// <summary>Arrête le surveillant et retire l'icône et l'overlay.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _signal.Unregister(null);
            _worker.Dispose();
            _icone.Visible = false;
            _icone.Dispose();
            _overlay.Close();
        }
        base.Dispose(disposing);
    }
}
