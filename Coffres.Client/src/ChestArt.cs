/*
 * Draws a chest from filled vector shapes on a 40×40 grid scaled to any rectangle. Render paints
 * it onto a transparent square bitmap, and TrayIcon turns that bitmap into an Icon.
 */
using System.Drawing.Drawing2D;

namespace Coffres.Client;

/// <summary>Le coffre, dessiné en vectoriel (lisible de 16 à 256 px) :
/// corps bois, couvercle, barre dorée et serrure claire.</summary>
public static class ChestArt
{
    // viewBox 40×40.
    public static void Draw(Graphics g, RectangleF r)
    {
        // S converts grid units to pixels from the width alone, so r is assumed square; at a width
        // of 80, S(18) gives 36.
        float S(float v) => v / 40f * r.Width;
        PointF P(float x, float y) => new(r.X + S(x), r.Y + S(y));

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var bois = new SolidBrush(Color.FromArgb(154, 91, 34));   // #9a5b22
        using (var path = new GraphicsPath())
        {
            path.AddLine(P(8, 18), P(32, 18));
            path.AddLine(P(32, 18), P(32, 30));
            // Five-unit arcs round the body's bottom corners between the straight edges.
            path.AddArc(r.X + S(27), r.Y + S(27.5f), S(5), S(5), 0, 90);
            path.AddLine(P(29.5f, 32.5f), P(10.5f, 32.5f));
            path.AddArc(r.X + S(8), r.Y + S(27.5f), S(5), S(5), 90, 90);
            path.CloseFigure();
            g.FillPath(bois, path);
        }

        using var couvercle = new GraphicsPath();
        // Two 18-unit arcs meet the flat top segment to form the domed lid.
        couvercle.AddArc(r.X + S(8), r.Y + S(9), S(18), S(18), 180, 90);
        couvercle.AddLine(P(17, 9), P(23, 9));
        couvercle.AddArc(r.X + S(14), r.Y + S(9), S(18), S(18), 270, 90);
        couvercle.CloseFigure();
        using var fer = new SolidBrush(Color.FromArgb(212, 139, 48));   // #d48b30
        g.FillPath(fer, couvercle);

        using var or = new SolidBrush(Color.FromArgb(255, 211, 107));   // #ffd36b
        g.FillRectangle(or, r.X + S(7), r.Y + S(16.6f), S(26), S(3.4f));

        using var creme = new SolidBrush(Color.FromArgb(255, 241, 196));
        g.FillRectangle(creme, r.X + S(17.2f), r.Y + S(17.4f), S(5.6f), S(7));
    }

    public static Bitmap Render(int size)
    {
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        // Le coffre occupe la moitié basse du viewBox : on l'agrandit légèrement et on le remonte.
        Draw(g, new RectangleF(-size * 0.05f, -size * 0.12f, size * 1.1f, size * 1.1f));
        return bmp;
    }

    public static Icon TrayIcon(int size = 32)
    {
        using var bmp = Render(size);
        // GetHicon creates an unmanaged handle; the Icon is cloned before the handle is destroyed
        // so the returned copy stays valid.
        var hicon = bmp.GetHicon();
        using var tmp = Icon.FromHandle(hicon);
        var icon = (Icon)tmp.Clone();
        Native.DestroyIcon(hicon);
        return icon;
    }
}
