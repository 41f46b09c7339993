/*
 * Sorts free-text weekly reward names into a fixed set of families and draws a small vector icon
 * for each family. KindOf folds case and accents through Strip, then checks keywords in a fixed
 * order. ShortName trims bracketed notes, suffixes and access prefixes for display. Draw maps a
 * 24x24 design grid onto the target rectangle, paints a faint disc, and then calls one private
 * painter that works in those grid units.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Coffres.Client;

// Classement et icones des recompenses de la rotation de la semaine. Les noms
// arrivent en texte libre : on les classe, puis on dessine une icone
// vectorielle propre a chaque famille.
public static class RewardIcons
{
    public enum Kind { Tenue, Boutique, Vehicule, Pioche, Musique, Ecran, Gizmo, Autre }

    // Classe une recompense d'apres son nom.
    public static Kind KindOf(string name)
    {
        // Matching runs on the folded form, so "Véhicule" becomes "vehicule" and hits the vehicle
        // test.
        var s = Strip(name);
        // The tests run from top to bottom and the first hit wins, so "Skin de pioche" is classed
        // Tenue, not Pioche. Keywords are plain substrings.
        if (s.Contains("tenue") || s.Contains("skin")) return Kind.Tenue;
        if (s.Contains("boutique") || s.Contains("jeton") || s.Contains("pirate")) return Kind.Boutique;
        if (s.Contains("vehicule") || s.Contains("voiture")) return Kind.Vehicule;
        if (s.Contains("pioche") || s.Contains("sac")) return Kind.Pioche;
        if (s.Contains("piste") || s.Contains("musi")) return Kind.Musique;
        if (s.Contains("ecran") || s.Contains("chargement")) return Kind.Ecran;
        if (s.Contains("gizmo")) return Kind.Gizmo;
        return Kind.Autre;
    }

    // "Accès Piste Musicale (Artiste)" -> "Piste Musicale" ; "Ecran de chargement
    // de la semaine" -> "Ecran de chargement". Les accents ne sont pas retires.
    public static string ShortName(string name)
    {
        var s = name.Trim();
        // Only a parenthesis after the first character cuts the name; one at index 0 leaves the
        // text whole.
        var p = s.IndexOf('(');
        if (p > 0) s = s[..p].Trim();
        // Each suffix is tried once, in this order and ignoring case, and the remainder is not
        // trimmed again.
        foreach (var suffix in new[] { " de la semaine", " hebdomadaire" })
            if (s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) s = s[..^suffix.Length];
        // Longer prefixes come first and the loop stops at the first match, so "Accès à la " is
        // removed whole. For example, "accès à la tenue hebdomadaire" becomes "accès à la tenue",
        // then "tenue", then "Tenue".
        foreach (var prefix in new[] { "Accès à la ", "Accès à ", "Accès " })
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { s = s[prefix.Length..]; break; }
        // An empty result is returned as it is, so s[0] is never read on an empty string;
        // otherwise only the first letter is upper-cased, using French casing.
        return s.Length == 0 ? s : char.ToUpper(s[0], System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + s[1..];
    }

    // Minuscules sans accent, pour comparer "Tenue" et "tenue".
    private static string Strip(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Lowercasing and then FormD decomposition split é into e plus a combining mark; that mark
        // is a NonSpacingMark and is dropped.
        foreach (var c in s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    // Dessine l'icone dans un carre (coordonnees source sur 24x24).
    public static void Draw(Graphics g, Kind kind, RectangleF r)
    {
        // Saving the state lets the transform and smoothing set here be undone at the end, leaving
        // the caller's Graphics as it was.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // With the default prepend order, points are scaled first and then shifted. For r = (10,
        // 10, 48, 48) the factor is 2, so grid point (12, 12) lands at (34, 34).
        g.TranslateTransform(r.X, r.Y);
        g.ScaleTransform(r.Width / 24f, r.Height / 24f);
        using (var back = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            g.FillEllipse(back, 0.5f, 0.5f, 23f, 23f);
        switch (kind)
        {
            case Kind.Tenue: Tenue(g); break;
            case Kind.Boutique: Piece(g); break;
            case Kind.Vehicule: Voiture(g); break;
            case Kind.Pioche: Pioche(g); break;
            case Kind.Musique: Note(g); break;
            case Kind.Ecran: Cadre(g); break;
            case Kind.Gizmo: Engrenage(g); break;
            default: Gemme(g); break;
        }
        g.Restore(state);
    }

    /// <summary>
    /// Vertical gold gradient from y 3 to y 22 in grid units. A new brush is built on each call,
    /// and each caller disposes it.
    /// </summary>
    private static LinearGradientBrush GoldBrush() => new(new PointF(0, 3), new PointF(0, 22),
        Color.FromArgb(255, 226, 120), Color.FromArgb(201, 140, 40));

    // T-shirt.
    private static void Tenue(Graphics g)
    {
        using var gold = GoldBrush();
        g.FillEllipse(gold, 9f, 3.2f, 6f, 6f);
        using var body = new GraphicsPath();
        // Consecutive AddLine calls join into one outline covering the shoulders, sleeves, sides
        // and hem; CloseFigure links the end back to the start.
        body.AddLine(7.5f, 10.5f, 16.5f, 10.5f);
        body.AddLine(18.5f, 15.5f, 16.2f, 16.3f);
        body.AddLine(15.2f, 13.6f, 15.2f, 20.5f);
        body.AddLine(8.8f, 20.5f, 8.8f, 13.6f);
        body.AddLine(7.8f, 16.3f, 5.5f, 15.5f);
        body.CloseFigure();
        g.FillPath(gold, body);
        using var reflet = new Pen(Color.FromArgb(160, 255, 250, 220), 0.9f);
        g.DrawLine(reflet, 10.2f, 12.2f, 10.2f, 19.2f);
    }

    // Piece : ce que la boutique accepte.
    private static void Piece(Graphics g)
    {
        using var gold = GoldBrush();
        g.FillEllipse(gold, 4, 4, 16, 16);
        using (var ring = new Pen(Color.FromArgb(150, 110, 60, 10), 1.1f)) g.DrawEllipse(ring, 6, 6, 12, 12);
        using var cross = new Pen(Color.FromArgb(120, 70, 20), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(cross, 9, 9, 15, 15);
        g.DrawLine(cross, 15, 9, 9, 15);
        using var dot = new SolidBrush(Color.FromArgb(120, 70, 20));
        g.FillEllipse(dot, 10.6f, 10.6f, 2.8f, 2.8f);
    }

    // Voiture vue de 3/4.
    private static void Voiture(Graphics g)
    {
        using var paint = new SolidBrush(Color.FromArgb(74, 140, 240));
        using var cabin = new GraphicsPath();
        cabin.AddLine(7.5f, 8f, 15.5f, 8f);
        cabin.AddLine(18, 12f, 5.5f, 12f);
        cabin.CloseFigure();
        g.FillPath(paint, cabin);
        using (var glass = new SolidBrush(Color.FromArgb(200, 210, 230, 255)))
            g.FillPolygon(glass, new[] { new PointF(8.4f, 9.2f), new PointF(11.4f, 9.2f), new PointF(11.4f, 11.2f), new PointF(7.2f, 11.2f) });
        g.FillRectangle(paint, 3.5f, 11.5f, 17f, 5.2f);
        using var wheel = new SolidBrush(Color.FromArgb(30, 32, 40));
        using var hub = new SolidBrush(Color.FromArgb(200, 205, 215));
        // The hubs sit centred on the wheels: 5.3 + 4.6/2 = 6.8 + 1.6/2 = 7.6.
        g.FillEllipse(wheel, 5.3f, 14.4f, 4.6f, 4.6f);
        g.FillEllipse(wheel, 14.1f, 14.4f, 4.6f, 4.6f);
        g.FillEllipse(hub, 6.8f, 15.9f, 1.6f, 1.6f);
        g.FillEllipse(hub, 15.6f, 15.9f, 1.6f, 1.6f);
    }

    // Pioche posee, pointe vers le haut droit.
    private static void Pioche(Graphics g)
    {
        using (var manche = new Pen(Color.FromArgb(176, 112, 56), 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(manche, 6f, 19.5f, 15.5f, 8.5f);
        using var tete = new Pen(Color.FromArgb(205, 212, 225), 2.6f) { StartCap = LineCap.Triangle, EndCap = LineCap.Triangle };
        // The circle has centre (14.5, 10.5) and radius 7. Angles run clockwise with y pointing
        // down, so 205° to 325° passes through 270° and forms the head over the handle.
        g.DrawArc(tete, 7.5f, 3.5f, 14f, 14f, 205, 120);
    }

    // Double note de musique.
    private static void Note(Graphics g)
    {
        using var fill = new SolidBrush(Color.FromArgb(185, 140, 255));
        using var hampe = new Pen(Color.FromArgb(185, 140, 255), 1.6f);
        g.FillEllipse(fill, 5.5f, 14.8f, 5f, 4f);
        g.FillEllipse(fill, 13.5f, 12.8f, 5f, 4f);
        // Each stem rises from the right edge of its head, and the slanted polygon joins the two
        // stem tops as the beam.
        g.DrawLine(hampe, 10f, 16.8f, 10f, 6.5f);
        g.DrawLine(hampe, 18f, 14.8f, 18f, 4.5f);
        g.FillPolygon(fill, new[] { new PointF(9.2f, 6.2f), new PointF(18.8f, 3.9f), new PointF(18.8f, 6.8f), new PointF(9.2f, 9.1f) });
    }

    // Cadre d'image avec un soleil.
    private static void Cadre(Graphics g)
    {
        using var teal = new Pen(Color.FromArgb(63, 208, 192), 1.5f);
        g.DrawRectangle(teal, 4, 5.5f, 16, 13);
        using var mont = new SolidBrush(Color.FromArgb(63, 208, 192));
        g.FillPolygon(mont, new[] { new PointF(5.5f, 17), new PointF(10, 11.5f), new PointF(12.6f, 14.3f), new PointF(15.4f, 10.8f), new PointF(18.5f, 17) });
        using var sun = new SolidBrush(Color.FromArgb(255, 214, 110));
        g.FillEllipse(sun, 15f, 7.2f, 3f, 3f);
    }

    // Engrenage.
    private static void Engrenage(Graphics g)
    {
        using var body = new SolidBrush(Color.FromArgb(111, 220, 140));
        for (var i = 0; i < 8; i++)
        {
            // Each tooth restores the state so the rotations do not add up; translating to (12,
            // 12) first makes each turn pivot on the gear's centre.
            var spot = g.Save();
            g.TranslateTransform(12f, 12f);
            g.RotateTransform(i * 45);
            // In rotated coordinates a tooth spans radii 5.5 to 9.5, and the body circle drawn
            // next has radius 6.5, so it covers the tooth bases.
            g.FillRectangle(body, -1.6f, -9.5f, 3.2f, 4f);
            g.Restore(spot);
        }
        g.FillEllipse(body, 5.5f, 5.5f, 13f, 13f);
        using var trou = new SolidBrush(Color.FromArgb(22, 24, 30));
        g.FillEllipse(trou, 9.3f, 9.3f, 5.4f, 5.4f);
    }

    // Jeton / divers.
    private static void Gemme(Graphics g)
    {
        using var paint = new SolidBrush(Color.FromArgb(201, 167, 255));
        g.FillPolygon(paint, new[] { new PointF(7, 6), new PointF(17, 6), new PointF(20, 10), new PointF(12, 19.5f), new PointF(4, 10) });
        using var pli = new Pen(Color.FromArgb(120, 60, 30, 90), 0.8f);
        // The line along the widest row of the pentagon marks the gem's girdle.
        g.DrawLine(pli, 4, 10, 20, 10);
    }
}
