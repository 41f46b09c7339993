// Stand-in du jeu : il écrit ce que le jeu écrirait, un replay au format du stand-in
// stubs/FortniteReplayReader (décrit en tête de ReplayReader.cs), à partir d'un scénario d'une
// ligne par évènement (# commente) :
//   partie <début ISO 8601, heure locale> <durée s> <carte> <liste de lecture> <id de session>
//   joueur <acteur PlayerState> <acteur pion> <id du joueur> [moi]   (moi : le joueur qui enregistre)
//   coffre <acteur> <chemin de classe>
//   temps <secondes>                (temps du monde, GameState)
//   fouille <pion> <acteur>         (le pion ouvre le conteneur)
//   referme <acteur>                (le conteneur se referme)
//   coup <pion> <acteur> [fatal]
//   detruit <acteur>
//   palier <acteur> <palier> [bits] (32 bits par défaut)
//   sante <acteur> <points> [bits]  (32 bits par défaut)
//   stat <pion> <nom> <valeur>      (stat observée, en net delta)
//   ferme <acteur>                  (son canal se ferme ; un évènement suivant le rouvre)
// L'acteur 1 est le GameState.
using System.Globalization;
using System.Text;

namespace Fortnite;

public static class Partie
{
    private const string CheminGameState = "/Game/Athena/Athena_GameState.Athena_GameState_C";
    private const string CheminPion = "/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C";
    private const string CheminPlayerState = "/Game/Athena/Athena_PlayerState.Athena_PlayerState_C";
    private const string CheminCoups = "/Script/FortniteGame.FortPawn:NetMulticast_Athena_BatchedDamageCues";
    private const string CheminStat = "/Script/FortniteGame.FortClientObservedStat";
    private const uint GameState = 1;

    private static readonly Dictionary<string, string[]> Exports = new()
    {
        [CheminGameState] = ["RecorderPlayerState", "GameSessionId", "ReplicatedWorldTimeSecondsDouble", "ReplicatedWorldTimeSeconds", "CurrentPlaylist"],
        [CheminPion] = ["PlayerState"],
        [CheminPlayerState] = ["PlayerId"],
        [CheminCoups] = ["HitActor", "NonPlayerHitActor", "bIsFatal", "NonPlayerbIsFatal"],
        [CheminStat] = ["StatName", "StatValue"],
    };
    private static readonly string[] ExportsConteneur = ["bAlreadySearched", "SearchingPawn", "bDestroyed", "ReplicatedLootTier", "Health"];

    /// <summary>Le dossier où le jeu range ses replays (celui que ReplayWorker surveille).</summary>
    public static string DossierDemos => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteGame", "Saved", "Demos");

    /// <summary>Le début de la partie, lu sur la ligne « partie » du scénario.</summary>
    public static DateTime Debut(IEnumerable<string> scenario) =>
        DateTime.Parse(Mots(scenario.First(l => Mots(l).FirstOrDefault() == "partie"))[1], CultureInfo.InvariantCulture);

    /// <summary>Nom du replay tiré du début de la partie, comme le jeu le fait.</summary>
    public static string NomFichier(DateTime debut) => $"UnsavedReplay-{debut:yyyy.MM.dd-HH.mm.ss}.replay";

    /// <summary>Écrit le replay du scénario ; enCours laisse le drapeau « en cours » levé.</summary>
    public static void Ecrire(IEnumerable<string> scenario, string chemin, bool enCours)
    {
        var corps = new MemoryStream();
        var w = new BinaryWriter(corps, Encoding.UTF8);
        var groupes = new Dictionary<string, uint>();
        var canaux = new Dictionary<uint, uint>();
        var classes = new Dictionary<uint, string>();
        var pions = new HashSet<uint>();
        uint prochainCanal = 1, dureeMs = 0;
        var debut = DateTime.MinValue;

        uint Canal(uint acteur)
        {
            if (canaux.TryGetValue(acteur, out var c)) return c;
            canaux[acteur] = c = prochainCanal++;
            w.Write((byte)4); w.Write(c); w.Write(acteur);
            return c;
        }

        void Bloc(uint acteur, string groupe, bool netDelta, params (string Export, Action<Bits> Valeur)[] proprietes)
        {
            var noms = classes.ContainsKey(acteur) && groupe == classes[acteur] ? ExportsConteneur : Exports[groupe];
            if (!groupes.TryGetValue(groupe, out var index))
            {
                groupes[groupe] = index = (uint)groupes.Count;
                w.Write((byte)3); w.Write(index); w.Write(groupe); w.Write(noms.Length);
                foreach (var nom in noms) w.Write(nom);
            }
            var bits = new Bits();
            bits.Ecrire(0, 1); // somme de contrôle
            foreach (var (export, valeur) in proprietes)
            {
                var valeurBits = new Bits();
                valeur(valeurBits);
                bits.Packed((uint)Array.IndexOf(noms, export) + 1);
                bits.Packed((uint)valeurBits.Nombre);
                bits.Ajouter(valeurBits);
            }
            bits.Packed(0);
            var canal = Canal(acteur);
            w.Write((byte)5); w.Write(canal); w.Write(index); w.Write(netDelta); w.Write(bits.Nombre); w.Write(bits.Octets());
        }

        Action<Bits> Objet(uint guid) => b => b.Packed(guid);
        Action<Bits> Booleen(bool v) => b => b.Ecrire(v ? 1u : 0u, 1);
        Action<Bits> Entier(long v, int n = 32) => b => b.Ecrire((ulong)v, n);
        Action<Bits> Texte(string s) => b => { foreach (var o in Encoding.UTF8.GetBytes(s)) b.Ecrire(o, 8); };

        foreach (var ligne in scenario)
        {
            var m = Mots(ligne);
            if (m.Length == 0) continue;
            uint U(int i) => uint.Parse(m[i], CultureInfo.InvariantCulture);
            int Bits(int i) => m.Length > i ? int.Parse(m[i], CultureInfo.InvariantCulture) : 32;
            switch (m[0])
            {
                case "partie":
                    debut = DateTime.Parse(m[1], CultureInfo.InvariantCulture);
                    dureeMs = U(2) * 1000;
                    w.Write((byte)1); w.Write(m[3]); w.Write(0u);
                    Bloc(GameState, CheminGameState, false, ("GameSessionId", Texte(m[5])), ("CurrentPlaylist", Texte(m[4])));
                    break;
                case "joueur":
                    Bloc(U(1), CheminPlayerState, false, ("PlayerId", Texte(m[3])));
                    Bloc(U(2), CheminPion, false, ("PlayerState", Objet(U(1))));
                    pions.Add(U(2));
                    if (m.Length > 4 && m[4] == "moi")
                        Bloc(GameState, CheminGameState, false, ("RecorderPlayerState", Objet(U(1))));
                    break;
                case "coffre":
                    classes[U(1)] = m[2];
                    w.Write((byte)2); w.Write(U(1)); w.Write(m[2]);
                    Bloc(U(1), m[2], false, ("bAlreadySearched", Booleen(false)));
                    break;
                case "temps":
                    var t = double.Parse(m[1], CultureInfo.InvariantCulture);
                    Bloc(GameState, CheminGameState, false, ("ReplicatedWorldTimeSecondsDouble", Entier(BitConverter.DoubleToInt64Bits(t), 64)));
                    break;
                case "fouille":
                    Bloc(U(2), classes[U(2)], false, ("SearchingPawn", Objet(U(1))), ("bAlreadySearched", Booleen(true)));
                    break;
                case "referme":
                    Bloc(U(1), classes[U(1)], false, ("bAlreadySearched", Booleen(false)));
                    break;
                case "coup":
                    var fatal = m.Length > 3 && m[3] == "fatal";
                    Bloc(U(1), CheminCoups, false, pions.Contains(U(2))
                        ? [("HitActor", Objet(U(2))), ("bIsFatal", Booleen(fatal))]
                        : [("NonPlayerHitActor", Objet(U(2))), ("NonPlayerbIsFatal", Booleen(fatal))]);
                    break;
                case "detruit":
                    Bloc(U(1), classes[U(1)], false, ("bDestroyed", Booleen(true)));
                    break;
                case "palier":
                    Bloc(U(1), classes[U(1)], false, ("ReplicatedLootTier", Entier(U(2), Bits(3))));
                    break;
                case "sante":
                    Bloc(U(1), classes[U(1)], false, ("Health", Entier(U(2), Bits(3))));
                    break;
                case "stat":
                    Bloc(U(1), CheminStat, true, ("StatName", Texte(m[2])), ("StatValue", Entier(int.Parse(m[3], CultureInfo.InvariantCulture))));
                    break;
                case "ferme":
                    if (canaux.TryGetValue(U(1), out var canal))
                    {
                        w.Write((byte)6); w.Write(canal);
                        canaux.Remove(U(1));
                    }
                    break;
                default:
                    throw new FormatException("Ligne de scénario inconnue : " + ligne);
            }
        }

        var fichier = new MemoryStream();
        var h = new BinaryWriter(fichier, Encoding.UTF8);
        h.Write(0x1CA2E27Fu); h.Write(6u); // magic, version de fichier (sans table de versions)
        h.Write(dureeMs); h.Write(2u); h.Write(0u); // LengthInMS, NetworkVersion, Changelist
        var nom = Encoding.ASCII.GetBytes("Unsaved Replay\0");
        h.Write(nom.Length); h.Write(nom);
        h.Write(enCours ? 1u : 0u);
        h.Write(debut.Ticks);
        w.Flush();
        h.Write(corps.ToArray());
        h.Flush();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(chemin))!);
        File.WriteAllBytes(chemin, fichier.ToArray());
    }

    private static string[] Mots(string ligne)
    {
        var sansCommentaire = ligne.Split('#')[0];
        return sansCommentaire.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Suite de bits, du poids faible au poids fort de chaque octet.</summary>
    private sealed class Bits
    {
        private readonly List<bool> _bits = new();
        public int Nombre => _bits.Count;

        public void Ecrire(ulong valeur, int nombre)
        {
            for (var i = 0; i < nombre; i++) _bits.Add((valeur >> i & 1) != 0);
        }

        /// <summary>Entier packed : 7 bits par octet, le bit 0 dit qu'un octet suit.</summary>
        public void Packed(uint valeur)
        {
            do
            {
                var suite = valeur >> 7 != 0;
                Ecrire((valeur & 0x7F) << 1 | (suite ? 1u : 0u), 8);
                valeur >>= 7;
            } while (valeur != 0);
        }

        public void Ajouter(Bits autres) => _bits.AddRange(autres._bits);

        public byte[] Octets()
        {
            var octets = new byte[(_bits.Count + 7) / 8];
            for (var i = 0; i < _bits.Count; i++)
                if (_bits[i]) octets[i / 8] |= (byte)(1 << i % 8);
            return octets;
        }
    }
}
