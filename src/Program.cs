using System.Windows.Forms;
using Zallalia.JinglePlayer.Services;
using Zallalia.JinglePlayer.UI;

namespace Zallalia.JinglePlayer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The Local\ prefix limits the mutex to the current session, so only a second instance in
        // the same session is refused. The mutex stays held until Main returns.
        using var mutex = new Mutex(true, @"Local\Zallalia.JinglePlayerTrial", out bool createdNew);

        if (!createdNew)
        {
            MessageBox.Show("Zallalia Jingle Player is al geopend.");
            return;
        }

        try
        {
            var store = new ProfileStore();
            var profile = store.Load(out var recoveryMessage);
            try
            {
                // A failure here does not stop startup. Its message is appended to any recovery
                // message from Load, separated by a space.
                BundledJingles.Install(profile, store);
            }
            catch (Exception fileError)
            {
                recoveryMessage = (recoveryMessage is null ? "" : recoveryMessage + " ")
                    + "Meegeleverde jingles konden niet worden klaargezet: " + fileError.Message;
            }
            var license = new DemoLicense(store.DirectoryPath);
            using var form = new MainForm(profile, store, recoveryMessage, null, license);
            Application.Run(form);
        }
        catch (Exception exception)
        {
            MessageBox.Show("Jingle Player kon niet starten.\n\n" + exception.Message, "Zallalia",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
