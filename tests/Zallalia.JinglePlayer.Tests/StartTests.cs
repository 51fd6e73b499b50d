/*
 * Checks that BundledJingles.Install, given a freshly loaded profile, copies the bundled MP3s into
 * a subfolder of the profile folder and points the first carts of bank 0 at them. When two jingles
 * share a name, both the cart name and the file name of the second get a " (1)" suffix. Install
 * also saves the profile with BundledJinglesInstalled set.
 */
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Tests;

public sealed class StartTests
{
    [Fact]
    public void FreshProfileGetsTheBundledJinglesInTheFirstBank()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zjp-start-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new ProfileStore(folder);
            var profile = store.Load(out _);
            BundledJingles.Install(profile, store);

            var carts = profile.Banks[0].Carts;
            Assert.Equal("Zallalia punt NL", carts[0].Name);
            Assert.Equal("Zallalia punt NL (1)", carts[1].Name);
            Assert.True(File.Exists(Path.Combine(folder, "Meegeleverde jingles", "Zallalia punt NL.mp3")));
            Assert.Equal(Path.Combine(folder, "Meegeleverde jingles", "Zallalia punt NL (1).mp3"), carts[1].FilePath);
            // A second store reads the same folder from disk, which shows that Install saved the
            // flag and the cart paths through the store.
            var reread = new ProfileStore(folder).Load(out _);
            Assert.True(reread.BundledJinglesInstalled);
            Assert.Equal(carts[0].FilePath, reread.Banks[0].Carts[0].FilePath);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}
