using System.Drawing.Imaging;
using System.Windows.Forms;
using Coffres.Client;

namespace Coffres.Tests;

[Collection("Site")]
public class ClientTests(SiteFixture site)
{
    [Fact]
    public void DessineLesQuatreApercusDeLOverlay()
    {
        var png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        typeof(OverlayForm).Assembly.EntryPoint!.Invoke(null, [new[] { "--apercu-overlay", png }]);

        var images = new[] { "", "-simple", "-deplie", "-pirate" }
            .Select(s => Convert.ToBase64String(File.ReadAllBytes(Path.ChangeExtension(png, null) + s + ".png"))).ToList();
        Assert.Equal(4, images.Distinct().Count());
    }

    [Theory]
    [InlineData("Tenue dorée de la semaine", RewardIcons.Kind.Tenue)]
    [InlineData("Skin contre un jeton", RewardIcons.Kind.Tenue)]
    [InlineData("Accès à la Boutique PIRATE", RewardIcons.Kind.Boutique)]
    [InlineData("VÉHICULE et décalcomanie", RewardIcons.Kind.Vehicule)]
    [InlineData("Pioche ou sac à dos", RewardIcons.Kind.Pioche)]
    [InlineData("Piste musicale", RewardIcons.Kind.Musique)]
    [InlineData("Écran de chargement", RewardIcons.Kind.Ecran)]
    [InlineData("Gizmo (n'importe lequel)", RewardIcons.Kind.Gizmo)]
    [InlineData("Emote", RewardIcons.Kind.Autre)]
    [InlineData("", RewardIcons.Kind.Autre)]
    public void ClasseLesRecompenses(string nom, RewardIcons.Kind attendu) => Assert.Equal(attendu, RewardIcons.KindOf(nom));

    [Theory]
    [InlineData("Accès Piste Musicale (Artiste)", "Piste Musicale")]
    [InlineData("écran de chargement de la semaine", "Écran de chargement")]
    [InlineData("Lot hebdomadaire de la semaine", "Lot")]
    [InlineData("Lot de la semaine hebdomadaire", "Lot de la semaine")]
    [InlineData("  accès à la tenue  ", "Tenue")]
    [InlineData("(Bonus) lot", "(Bonus) lot")]
    [InlineData("", "")]
    public void RaccourcitLesNoms(string nom, string attendu) => Assert.Equal(attendu, RewardIcons.ShortName(nom));

    [Fact]
    public async Task DemarreEtAfficheLeTotalDuSite()
    {
        var (state, api, _) = site.Nouveau();
        state.StartupConfigured = state.LinkPageOpened = true;
        state.Save();
        Replays.Ecrire(Replays.Exemple, Path.Combine(ReplayWorker.DemosFolder, "partie.replay"));
        var saison = await api.GetSeasonAsync();
        Exception? erreur = null;

        var ui = new Thread(() =>
        {
            try
            {
                using var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
                using var app = new TrayApp(false, signal, false);
                var overlay = Application.OpenForms.OfType<OverlayForm>().Single();
                using var attendu = new OverlayForm();
                attendu.ShowTotal(3, 2, 1);
                attendu.SetSeason(saison);
                var fin = DateTime.UtcNow.AddSeconds(60);
                while (Image(overlay) != Image(attendu))
                {
                    if (DateTime.UtcNow > fin) throw new TimeoutException("L'overlay n'affiche pas le total du site.");
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
            }
            catch (Exception e) { erreur = e; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        await Task.Run(ui.Join);

        Assert.Null(erreur);
        Assert.NotEmpty(AppState.Load().DeviceToken);
    }

    private static string Image(OverlayForm overlay)
    {
        using var bmp = overlay.BuildBitmap();
        using var flux = new MemoryStream();
        bmp.Save(flux, ImageFormat.Png);
        return Convert.ToBase64String(flux.ToArray());
    }
}
