// Stand-in du jeu : Fortnite <scénario> [--en-cours] [chemin de sortie]
// Sans chemin, le replay va dans le dossier Demos que ReplayWorker surveille, nommé d'après le
// début de la partie : relancer sans --en-cours termine donc le même fichier.
namespace Fortnite;

public static class Program
{
    public static int Main(string[] args)
    {
        var enCours = args.Contains("--en-cours");
        var autres = args.Where(a => a != "--en-cours").ToArray();
        if (autres.Length == 0)
        {
            Console.Error.WriteLine("Usage : Fortnite <scénario> [--en-cours] [chemin de sortie]");
            return 2;
        }
        var scenario = File.ReadAllLines(autres[0]);
        var chemin = autres.Length > 1 ? autres[1] : Path.Combine(Partie.DossierDemos, Partie.NomFichier(Partie.Debut(scenario)));
        Partie.Ecrire(scenario, chemin, enCours);
        Console.WriteLine((enCours ? "Replay en cours d'enregistrement : " : "Replay terminé : ") + chemin);
        return 0;
    }
}
