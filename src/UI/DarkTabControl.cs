using System.Drawing;
using System.Windows.Forms;

namespace Zallalia.JinglePlayer.UI;

internal sealed class DarkTabControl : TabControl
{
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // After the native drawing, the tab strip is painted over for the paint message and the
        // two print messages.
        if (m.Msg != 0x0f && m.Msg != 0x0317 && m.Msg != 0x0318) return;
        if (TabCount == 0) return;
        // For print messages, WParam carries the target device context.
        using var graphics = m.Msg == 0x0f ? Graphics.FromHwnd(Handle) : Graphics.FromHdc(m.WParam);
        using var background = new SolidBrush(Theme.Background);
        var last = GetTabRect(TabCount - 1);
        // When tabs overflow the width, the right 40 pixels stay uncovered so the native scroll
        // arrows remain visible.
        var gutter = last.Right > Width - 8 ? 40 : 0;
        var state = graphics.Save();
        graphics.SetClip(new Rectangle(0, 0, Math.Max(0, Width - gutter), last.Bottom + 2));
        graphics.FillRectangle(background, 0, 0, Width, last.Bottom + 2);
        for (var i = 0; i < TabCount; i++) {
            var rect = GetTabRect(i); rect.Inflate(-2, -2);
            using var fill = new SolidBrush(i == SelectedIndex ? Theme.Accent : Theme.Panel);
            graphics.FillRectangle(fill, rect);
            TextRenderer.DrawText(graphics, TabPages[i].Text, Font, rect, Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        graphics.Restore(state);
        // With the clip restored, this covers the 4-pixel native border on the left, right and
        // bottom.
        graphics.FillRectangle(background, 0, DisplayRectangle.Top - 2, 4, Height);
        graphics.FillRectangle(background, Width - 4, DisplayRectangle.Top - 2, 4, Height);
        graphics.FillRectangle(background, 0, Height - 4, Width, 4);
    }
}
