using System.Drawing;
using System.Windows.Forms;

namespace Zallalia.JinglePlayer.UI;

internal sealed class EditorDialog : Form
{
    /// <summary>
    /// Two fixed columns of 235 and 290 pixels. The AutoSize form grows in height with each added
    /// row.
    /// </summary>
    private readonly TableLayoutPanel fields = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(18) };
    public EditorDialog(string title)
    {
        Text = title; Width = 590; MinimumSize = new Size(590, 0); AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(15), FlowDirection = FlowDirection.RightToLeft };
        var save = Theme.Button("Opslaan", () => DialogResult = DialogResult.OK, accent: true);
        var cancel = Theme.Button("Annuleren", () => DialogResult = DialogResult.Cancel, accent: false);
        buttons.Controls.AddRange([save, cancel]); AcceptButton = save; CancelButton = cancel;
        Controls.Add(fields); Controls.Add(buttons); Theme.Apply(this);
        // Mono's WinForms sizes an AutoSize form to no width; the rows' own height is set once they are all added.
        Load += (_, _) => { AutoSize = false; ClientSize = new Size(ClientSize.Width, fields.PreferredSize.Height + buttons.PreferredSize.Height); };
    }
    public T Add<T>(string label, T control) where T : Control
    {
        // The row index is read before RowCount is incremented, so each call appends one new row.
        var row = fields.RowCount++; fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        fields.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 10, 12, 10) }, 0, row);
        control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 6, 0, 6); Theme.Apply(control); fields.Controls.Add(control, 1, row); return control;
    }
    public static string? Ask(IWin32Window owner, string title, string current)
    {
        using var dialog = new EditorDialog(title);
        var input = dialog.Add("Naam", new TextBox { Text = current, MaxLength = 80 });
        // Focus is set on Shown, once the form is visible, so the preselected text is what the
        // user sees.
        dialog.Shown += (_, _) => { input.Focus(); input.SelectAll(); };
        // Cancel, closing the dialog, or blank input all return null. Otherwise the trimmed text,
        // at most 80 characters, is returned.
        return dialog.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrWhiteSpace(input.Text)
            ? input.Text.Trim() : null;
    }
}
