/*
 * Adds the bundled jingles to a profile once, marking this with a flag saved alongside the
 * profile; a failed save restores the flag and carts and rethrows.
 */
using Zallalia.JinglePlayer.Models;

namespace Zallalia.JinglePlayer.Services;

/// <summary>Copy bundled jingles into the profile folder and assign them to carts of the first bank, or of a new bank when carts are already in use.</summary>
public static class BundledJingles
{
    public static void Install(Profile profile, ProfileStore store)
    {
        if (profile.BundledJinglesInstalled) return;
        var names = new[] { "Zallalia punt NL.mp3", "Zallalia punt NL (1).mp3" };
        string folder = Path.Combine(store.DirectoryPath, "Meegeleverde jingles");
        Directory.CreateDirectory(folder);
        foreach (string name in names)
        {
            string dest = Path.Combine(folder, name);
            // Existing copies are kept, so a retry after a failed save does not trip over
            // File.Copy refusing to overwrite.
            if (!File.Exists(dest))
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "Jingles", name), dest);
        }
        // Any cart in any bank with a path, name or nonzero hotkey counts as in use and forces a
        // new bank.
        bool addBank = profile.Banks.Any(b => b.Carts.Any(
            c => c.FilePath.Length > 0 || c.Name.Length > 0 || c.Hotkey != 0));
        var bank = addBank ? new Bank { Name = "Zallalia" } : profile.Banks[0];
        // Holds the two replaced carts so the rollback can put them back.
        var previous = bank.Carts.Take(2).ToArray();
        for (int i = 0; i < names.Length; i++)
            bank.Carts[i] = new Cart { Name = Path.GetFileNameWithoutExtension(names[i]), FilePath = Path.Combine(folder, names[i]) };
        if (addBank) profile.Banks.Add(bank);
        profile.BundledJinglesInstalled = true;
        try { store.Save(profile); }
        catch
        {
            profile.BundledJinglesInstalled = false;
            // Only the bank this call added is removed.
            if (addBank) profile.Banks.Remove(bank);
            else for (int i = 0; i < previous.Length; i++) bank.Carts[i] = previous[i];
            throw;
        }
    }
}
