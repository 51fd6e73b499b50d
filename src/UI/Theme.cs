/*
 * Holds the dark color palette and one shared font, and builds styled controls: Apply restyles a
 * whole control tree, Button makes flat themed buttons, and KeyName turns key codes into display
 * text.
 */
using System.Drawing;

namespace Zallalia.JinglePlayer.UI;

internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(17, 19, 24);
    public static readonly Color Panel = Color.FromArgb(28, 31, 39);
    public static readonly Color Accent = Color.FromArgb(178, 31, 87);
    public static readonly Color Text = Color.FromArgb(236, 238, 243);
    public static readonly Color Muted = Color.FromArgb(155, 163, 179);
    private static readonly Font BodyFont = new("Segoe UI", 10F);

    public static void Apply(Control control)
    {
        // Forms get the darker background and every nested control gets the panel color, applied
        // recursively through the tree.
        control.BackColor = control is Form ? Background : Panel;
        control.ForeColor = Text;
        // Every control shares the one font.
        control.Font = BodyFont;
        foreach (Control child in control.Controls) Apply(child);
    }

    public static Button Button(string text, Action action, bool accent = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 38,
            MinimumSize = new Size(70, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = accent ? Accent : Panel,
            ForeColor = Text,
            Padding = new Padding(10,3,10,3),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Key code 0 shows as a dash, as does a null conversion result.
    /// </summary>
    public static string KeyName(int key) => key == 0 ? "—" :
        new KeysConverter().ConvertToString((Keys)key) ?? "—";
}
