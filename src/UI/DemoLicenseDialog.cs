using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.UI;

internal sealed class DemoLicenseDialog : Form
{
    /// <summary>
    /// Cancelled when the dialog closes, so a pending activation stops with it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    internal DemoLicenseDialog(DemoLicense license)
    {
        Text = "Zallalia · Demo en activatie";
        ClientSize = new Size(660, 550);
        MinimumSize = new Size(620, 550);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10);
        MaximizeBox = MinimizeBox = false;

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22), AutoScroll = true };
        var logo = new PictureBox { Width = 300, Height = 56, SizeMode = PictureBoxSizeMode.Zoom };
        try
        {
            using var source = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"));
            // Copying into a new Bitmap lets the file handle close with source. The copy is
            // disposed on FormClosed.
            logo.Image = new Bitmap(source);
            layout.Controls.Add(logo);
        }
        catch { logo.Dispose(); }
        var title = new Label { Text = "Zallalia Jingle Player", Font = new Font(Font.FontFamily, 19, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 14) };
        var state = new Label { Text = license.Status, Width = 590, Height = 48, ForeColor = Theme.Accent };
        var info = new Label { Text = "Test alle functies 3 dagen. Voor de eerste activatie is internet nodig; daarna kun je offline spelen.\n\nNa afloop blijven je banken, carts en playlists bewaard. Koop de volledige versie en voer hieronder je licentiecode in om verder te gaan.", Width = 590, Height = 100 };
        var reference = new Label { Text = "Pc-referentie: " + license.Reference + "\nActivatie verstuurt een afgeleide pc-code, geen audio of cartgegevens.", Width = 590, Height = 44 };
        var privacy = new LinkLabel { Text = "Privacy bij activatie", AutoSize = true, LinkColor = Theme.Muted };
        privacy.LinkClicked += (_, _) => Open("https://vendor.example/privacy-jingle-player/");
        var code = new TextBox { Width = 590, MaxLength = 64, PlaceholderText = "Licentiecode na aankoop: JSW-…" };
        var actions = new FlowLayoutPanel { Width = 600, Height = 52 };
        // These placeholder actions do nothing. Real click handlers are attached after Activate is
        // defined.
        var trial = Theme.Button("Demo starten / controleren", () => { }, false);
        var unlock = Theme.Button("Volledige versie activeren", () => { }, true);
        var purchase = Theme.Button("Volledige versie kopen", () => Open("https://vendor.example/?jsb_download=689&jsb_view=download"), true);
        actions.Controls.AddRange([trial, unlock]);

        // Async void because it runs from click handlers; every exception is caught inside. The
        // trial path passes a null code.
        async void Activate(bool paid = false)
        {
            if (paid && string.IsNullOrWhiteSpace(code.Text)) { state.Text = "Vul de licentiecode uit je aankoopbevestiging in."; return; }
            trial.Enabled = unlock.Enabled = false;
            state.Text = "Activatie controleren…";
            try
            {
                await license.ActivateAsync(paid ? code.Text : null, lifetime.Token);
                // The dialog may have closed during the await, and its controls must not be
                // touched then.
                if (IsDisposed) return;
                state.Text = license.Status;
                // Closes with OK only when playing is allowed. Otherwise the status stays visible
                // so the user can retry.
                if (license.CanPlay) { DialogResult = DialogResult.OK; Close(); }
            }
            catch (OperationCanceledException) { if (!IsDisposed) state.Text = "Controle afgebroken. Je gegevens zijn bewaard."; }
            catch (Exception exception) { if (!IsDisposed) state.Text = exception is HttpRequestException ? "Geen verbinding. Controleer internet en probeer opnieuw." : exception.Message; }
            finally { if (!IsDisposed) trial.Enabled = unlock.Enabled = true; }
        }
        trial.Click += (_, _) => Activate();
        unlock.Click += (_, _) => Activate(true);

        if (license.Full)
        {
            info.Text = "Bedankt voor je aankoop. Deze pc is geactiveerd voor volledig gebruik, ook zonder internet. Je banken, carts en playlists blijven bewaard.\n\nContact en ondersteuning: vendor.example";
            // A full license hides the code entry and all action and purchase buttons.
            actions.Visible = purchase.Visible = code.Visible = false;
        }
        layout.Controls.AddRange([title, state, info, reference, privacy, code, actions, purchase]);
        Controls.Add(layout);
        FormClosed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); logo.Image?.Dispose(); };
    }

    private void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { MessageBox.Show(this, "Open deze pagina in je browser:\n" + url); }
    }
}
