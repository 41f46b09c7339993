namespace Coffres.Client;

/// <summary>Dernier état reçu du site, mémorisé ici pour que l'overlay ne reste pas
/// figé à 0 tant que la première interrogation du cycle n'a pas abouti.</summary>
public sealed class CachedMe
{
    /// <summary>
    /// Every field is overwritten from the last site response, so the overlay can show totals
    /// before the first query of a cycle returns.
    /// </summary>
    public bool Linked { get; set; }
    public long Total { get; set; }
    public long Opened { get; set; }
    public long Destroyed { get; set; }
    public long Matches { get; set; }
    /// <summary>Le compteur du site au moment où cet appareil a envoyé sa première donnée.
    /// Null : pas encore connu.</summary>
    public long? StartingTotal { get; set; }
}
