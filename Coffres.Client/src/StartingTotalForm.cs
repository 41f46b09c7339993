/*
 * Dialog that asks for an approximate number of chests opened before installation and exposes it
 * as Value. The constructor stacks a heading, a wrapped hint, a number box and two buttons in one
 * column. The buttons carry DialogResult values and are bound to Enter and Escape.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Coffres.Client;

// Nombre de coffres ouverts avant l'installation.
public sealed class StartingTotalForm : Form
{
    private readonly NumericUpDown _number;

    /// <summary>
    /// The box holds a decimal, and this cast to long truncates it; the range is 0 to 500000.
    /// </summary>
    public long Value => (long)_number.Value;

    public StartingTotalForm(long? current)
    {
        Text = "Coffres ouverts avant l'installation";
        Icon = ChestArt.TrayIcon(32);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10);
        // The form sizes itself to its content, and the hint's 420-pixel maximum width wraps its
        // text instead of widening the window.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        TopMost = true;

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };

        var heading = new Label
        {
            Text = "Combien de coffres avais-tu déjà ouverts ?",
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
        };

        var hint = new Label
        {
            Text = "Indique un nombre approximatif de coffres ouverts avant d'installer Compteur de Coffres. " +
                   "Il est ajouté à tes coffres ouverts, sur le site et dans l'overlay. Tu peux le modifier quand tu veux.",
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 0, 0, 12),
        };

        // The value is clamped before it is assigned because NumericUpDown rejects values outside
        // Minimum and Maximum. Null becomes 0, and 750000 becomes 500000.
        _number = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 500000,
            ThousandsSeparator = true,
            Value = Math.Clamp(current ?? 0, 0, 500000),
            Width = 180,
            Font = new Font("Segoe UI", 13, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 14),
        };

        // Right-to-left flow puts the first button added at the right, so Save sits to the right
        // of Cancel.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };
        var ok = new Button
        {
            Text = "Enregistrer",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
        };
        var cancel = new Button
        {
            Text = "Annuler",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
        };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        // Enter and Escape press these buttons; each button's DialogResult closes the dialog when
        // it is shown modally.
        AcceptButton = ok;
        CancelButton = cancel;

        layout.Controls.Add(heading);
        layout.Controls.Add(hint);
        layout.Controls.Add(_number);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        Shown += (_, _) =>
        {
            // Selecting the whole text once the form is visible lets typing replace the prefilled
            // number.
            _number.Select(0, _number.Text.Length);
            _number.Focus();
        };
    }
}
