namespace Coffres.Client;

/// <summary>Coin de l'écran sur lequel le panneau affiche la priorité courante.</summary>
public enum OverlayCorner { HautGauche, HautCentre = 6, HautDroite = 1, MilieuGauche, BasGauche, BasDroite, Personnalisee }
