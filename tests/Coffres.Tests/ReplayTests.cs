using Coffres.ReplayReader;
using Fortnite;

namespace Coffres.Tests;

public class ReplayTests
{
    [Fact]
    public void Exemple()
    {
        var path = Path.GetTempFileName();
        Partie.Ecrire(File.ReadAllLines(Path.Combine(Racine.Dossier, "stubs/Fortnite/exemple.txt")), path, false);
        var s = ChestAnalyzer.Analyze(path);
        Assert.Equal(2, s.Opened);
    }
}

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
