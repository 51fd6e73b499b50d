/*
 * Downloads, checks and installs a newer build of this application. A signed manifest is fetched
 * and parsed into an UpdateRelease. The release's zip is then downloaded into a fresh folder under
 * Storage, hashed and extracted into an "app" stage. A copy of the program is started from that
 * stage with a plan file, and it swaps the stage files into the install directory. The signed
 * envelope and update.zip are kept beside the stage, so VerifyStage can re-prove the stage before
 * PrepareInstall, LaunchInstaller and ApplyInstall act on it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallalia.JinglePlayer.Services;

internal static class AppUpdates
{
    internal const string ManifestUrl = "https://zallalia.example/updates/latest.json";
    /// <summary>
    /// The running assembly's version; DownloadAsync rejects any release that is not strictly
    /// newer. When the staged copy runs ApplyInstall, this is the staged build's version.
    /// </summary>
    internal static readonly Version Current = typeof(AppUpdates).Assembly.GetName().Version!;
    /// <summary>
    /// Parent folder for the per-download "download-&lt;guid&gt;" folders and the
    /// "backup-&lt;guid&gt;" folders, under the user's local application data.
    /// </summary>
    internal static readonly string Storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zallalia", "Updates");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode and throws
    /// instead of leading to another host. The 10-minute client timeout is an outer bound; callers
    /// add their own shorter deadlines.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// The envelope is JSON with base64 "payload" and "signature". The signature is checked as RSA
    /// PKCS#1 v1.5 over SHA-256 of the raw payload bytes, before the payload is parsed at all. Only
    /// schema 1 is accepted, and only its "windows" object is read. The whole envelope text is
    /// attached to the result so it can be re-verified later from disk.
    /// </summary>
    internal static UpdateRelease Parse(string envelope, string publicKey)
    {
        using var document = JsonDocument.Parse(envelope);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var key = RSA.Create();
        key.ImportFromPem(publicKey);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("De updatehandtekening klopt niet.");
        using var data = JsonDocument.Parse(payload);
        if (data.RootElement.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("Onbekend updateformaat.");
        var release = JsonSerializer.Deserialize<UpdateRelease>(data.RootElement.GetProperty("windows"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Validate(release);
        // Keeping the full envelope lets DownloadAsync and VerifyStage parse it again and compare
        // it, rather than trusting in-memory fields.
        return release with { SignedEnvelope = envelope };
    }

    /// <summary>
    /// Enforces the shape of a release: a parseable version, a size between 1 byte and 1 GiB, and a
    /// SHA-256 of exactly 64 hex characters in either case. The download URL must be plain HTTPS to
    /// one fixed host on the default port. It may carry no credentials, query or fragment, and its
    /// path must sit under /updates/ and end in .zip.
    /// </summary>
    internal static void Validate(UpdateRelease r)
    {
        if (!Version.TryParse(r.Version, out _) || r.Size <= 0 || r.Size > 1_073_741_824 || r.Sha256.Length != 64 || !r.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Ongeldige updategegevens.");
        // Throws UriFormatException for a relative or malformed URL, so Validate can also fail
        // with that type and not only InvalidDataException.
        var url = new Uri(r.Url);
        if (url.Scheme != "https" || url.Host != "zallalia.example" || !url.IsDefaultPort || url.UserInfo.Length != 0 || url.Query.Length != 0
            || url.Fragment.Length != 0 || !url.AbsolutePath.StartsWith("/updates/", StringComparison.Ordinal) || !url.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ongeldig downloadadres.");
    }

    /// <summary>
    /// Fetches the manifest within 15 seconds in total, headers and body together, then verifies it
    /// with the embedded public key.
    /// </summary>
    internal static async Task<UpdateRelease> CheckAsync()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await Http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // A 404 gets its own message ahead of the generic status check.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) throw new IOException("De updatebestanden staan nog niet op Zallalia.example.");
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The check runs before the write, so the body can never exceed 128 KiB. A
            // 131,073-byte body throws on the chunk that crosses the limit.
            if (output.Length + read > 131_072) throw new InvalidDataException("Updatebericht is te groot.");
            await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
        }
        return Parse(Encoding.UTF8.GetString(output.ToArray()), PublicKey());
    }

    /// <summary>
    /// Returns the stage folder path. The caller's token is linked with a 10-minute cap, and every
    /// later await uses the combined token. Phase messages are optional; byte progress is required
    /// and reported as a whole percentage.
    /// </summary>
    internal static async Task<string> DownloadAsync(UpdateRelease release, IProgress<int> progress, CancellationToken token, IProgress<string>? phase = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        token = deadline.Token;
        Validate(release);
        // Re-parses the carried envelope and requires value equality with the passed release. Any
        // field edited after Parse (URL, size, hash, version) therefore fails here, even if
        // Validate accepts it.
        if (release.SignedEnvelope is null || Parse(release.SignedEnvelope, PublicKey()) != release) throw new InvalidDataException("Ondertekende downloadtoestemming ontbreekt.");
        if (Version.Parse(release.Version) <= Current) throw new InvalidOperationException("Deze versie is al geïnstalleerd.");
        // A new GUID folder per attempt keeps concurrent or repeated downloads from sharing files.
        var folder = Path.Combine(Storage, "download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var archive = Path.Combine(folder, "update.zip");
        try
        {
            using var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            using (var input = await response.Content.ReadAsStreamAsync(token))
            using (var output = File.Create(archive))
            {
                var buffer = new byte[65536];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    // Stops as soon as the server sends more than the signed size, so the archive
                    // on disk never grows past it.
                    if (total > release.Size) throw new InvalidDataException("Download is groter dan verwacht.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // Integer percent of the signed size: for example, 50,000,000 of 200,000,000
                    // bytes reports 25.
                    progress.Report((int)(total * 100 / release.Size));
                }
                // A stream that ends early is rejected here; the hash check below then covers
                // content.
                if (total != release.Size) throw new InvalidDataException("Download is niet compleet.");
            }
            phase?.Report("Download controleren…");
            await VerifyFile(archive, release, token);
            var stage = Path.Combine(folder, "app");
            phase?.Report("Update uitpakken…");
            // Extraction runs on the thread pool. The token only stops it from starting; once
            // running, Extract does not observe cancellation.
            await Task.Run(() => Extract(archive, stage), token);
            var installed = FileVersionInfo.GetVersionInfo(Path.Combine(stage, "Zallalia.JinglePlayer.exe"));
            // The staged executable's file version, in major.minor.build form, must equal the
            // signed version. For example, "2.3.1" matches a file version 2.3.1.x.
            if (new Version(installed.FileMajorPart, installed.FileMinorPart, installed.FileBuildPart) != Version.Parse(release.Version)) throw new InvalidDataException("De programmaversie komt niet overeen met het updatebericht.");
            // Written only after the hash and version checks pass. VerifyStage reads this file
            // from the stage's parent to re-prove the stage.
            File.WriteAllText(Path.Combine(folder, "signed-envelope.json"), release.SignedEnvelope!);
            phase?.Report("Programmabestanden controleren…");
            // Hashes every extracted file against its zip entry and rejects extra files, so the
            // stage matches the archive exactly before its path is returned.
            await VerifyStageAsync(stage, null, token);
            return stage;
        }
        catch
        {
            // Only the archive is removed on failure; the download folder and any partly extracted
            // stage stay on disk.
            if (File.Exists(archive)) File.Delete(archive);
            throw;
        }
    }

    /// <summary>
    /// Checks the length first, which is cheap, and then compares the SHA-256 hex without regard to
    /// case, because ToHexString yields upper case while the manifest may use lower case.
    /// </summary>
    internal static async Task VerifyFile(string path, UpdateRelease release, CancellationToken token = default)
    {
        if (new FileInfo(path).Length != release.Size) throw new InvalidDataException("Download is niet compleet.");
        using var input = File.OpenRead(path);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(input, token).ConfigureAwait(false)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bestandscontrole mislukt. Download opnieuw.");
    }

    /// <summary>
    /// All entries are checked before anything is written, so a single bad entry leaves the
    /// destination untouched. Rejected entries are those that resolve outside the destination,
    /// contain a colon, are Unix symlinks, or collide with another entry's full path.
    /// </summary>
    internal static void Extract(string archive, string destination)
    {
        // The trailing separator stops a sibling such as "app2" from passing the prefix test for
        // "app".
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        long total = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Windows names are case-insensitive aliases
        if (zip.Entries.Count > 10_000) throw new InvalidDataException("Te veel bestanden.");
        foreach (var entry in zip.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // The upper 16 bits of a zip entry's external attributes hold the Unix mode, and file
            // type 0xA000 marks a symbolic link.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(':')
                || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) || !seen.Add(target))
                throw new InvalidDataException("Onveilig pad in update.");
            // Sums the declared uncompressed sizes, capping the extracted total at 3 GiB.
            total += entry.Length;
            if (total > 3_221_225_472) throw new InvalidDataException("Update is te groot.");
        }
        // The match is exact and case-sensitive, and the program must sit at the archive root,
        // which is where DownloadAsync and LaunchInstaller look for it.
        if (!zip.Entries.Any(e => e.FullName == "Zallalia.JinglePlayer.exe")) throw new InvalidDataException("Programma ontbreekt in update.");
        ZipFile.ExtractToDirectory(archive, destination);
    }

    /// <summary>
    /// Returns the PEM text of the update signing key embedded in the assembly. A missing resource
    /// surfaces as a NullReferenceException in StreamReader.
    /// </summary>
    internal static string PublicKey()
    {
        using var key = typeof(AppUpdates).Assembly.GetManifestResourceStream("Zallalia.UpdatePublicKey")!;
        using var reader = new StreamReader(key);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Moves the synchronous, I/O-heavy VerifyStage onto the thread pool for UI callers.
    /// </summary>
    internal static Task<Dictionary<string, string>> VerifyStageAsync(string stage, string? testKey = null, CancellationToken token = default)
        => Task.Run(() => VerifyStage(stage, testKey, token), token);

    /// <summary>
    /// Proves the stage still equals the signed archive. It re-verifies the envelope and update.zip
    /// in the stage's parent folder and hashes each extracted file against its entry. It refuses
    /// reparse points anywhere on each file's path and rejects files not in the archive. The
    /// returned map, from relative path to upper-case SHA-256 hex, is what ReplaceFiles checks each
    /// file against just before copying. testKey replaces the embedded key when given.
    /// </summary>
    internal static Dictionary<string, string> VerifyStage(string stage, string? testKey = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        stage = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stage));
        var folder = Path.GetDirectoryName(stage)!;
        var release = Parse(InputSafety.ReadJson(Path.Combine(folder, "signed-envelope.json")), testKey ?? PublicKey());
        var archive = Path.Combine(folder, "update.zip");
        if (new FileInfo(archive).Length != release.Size) throw new InvalidDataException("Download is niet compleet.");
        using (var input = File.OpenRead(archive))
            if (!Convert.ToHexString(SHA256.HashData(input)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Bestandscontrole mislukt. Download opnieuw.");
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var zip = ZipFile.OpenRead(archive);
        var root = stage.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Directory entries have an empty Name and produce no file to compare.
            if (entry.Name.Length == 0) continue;
            var target = Path.GetFullPath(Path.Combine(stage, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(':') || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000))
                throw new InvalidDataException("Onveilig stagingpad.");
            // Walks every ancestor up to the volume root, so a linked stage or parent folder is
            // caught as well as a linked subfolder.
            for (var d = new DirectoryInfo(Path.GetDirectoryName(target)!); d is not null; d = d.Parent)
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Gekoppelde stagingmap.");
            // A staged file that is missing makes GetAttributes throw, so absence also fails the
            // check.
            if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Gekoppeld stagingbestand.");
            using var entryStream = entry.Open();
            var expected = Convert.ToHexString(SHA256.HashData(entryStream));
            using var actual = File.OpenRead(target);
            if (actual.Length != entry.Length || !Convert.ToHexString(SHA256.HashData(actual)).Equals(expected, StringComparison.Ordinal))
                throw new InvalidDataException("Stagingbestand gewijzigd.");
            hashes.Add(Path.GetRelativePath(stage, target), expected);
        }
        // update-plan.json is written into the stage by PrepareInstall after extraction, so it is
        // the one file allowed beyond the archive's contents.
        var actualFiles = Directory.GetFiles(stage, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(stage, f))
            .Where(f => f != "update-plan.json").ToArray();
        if (actualFiles.Length != hashes.Count || actualFiles.Any(f => !hashes.ContainsKey(f))) throw new InvalidDataException("Onverwacht bestand in staging.");
        token.ThrowIfCancellationRequested();
        return hashes;
    }

    /// <summary>
    /// Handles a stage that has no signed-envelope.json beside it. It fetches the current manifest
    /// and requires its version to equal this build's three-part version. It then downloads and
    /// hash-checks update.zip into the stage's parent and writes the envelope, so the VerifyStage
    /// call that follows in ApplyInstall can succeed.
    /// </summary>
    private static async Task RecoverLegacyStage(string stage)
    {
        var folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(stage)))!;
        if (File.Exists(Path.Combine(folder, "signed-envelope.json"))) return;
        var release = await CheckAsync();
        if (Version.Parse(release.Version) != new Version(Current.Major, Current.Minor, Current.Build))
            throw new InvalidDataException("Deze overgangsupdate kan niet worden bevestigd. Download de actuele versie opnieuw.");
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        var path = Path.Combine(folder, "update.zip");
        using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
        using (var output = File.Create(path))
        {
            var buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
            {
                total += read;
                if (total > release.Size) throw new InvalidDataException("Overgangsupdate te groot.");
                await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
            }
        }
        await VerifyFile(path, release, deadline.Token);
        File.WriteAllText(Path.Combine(folder, "signed-envelope.json"), release.SignedEnvelope!);
    }

    /// <summary>
    /// Verifies the stage, then proves the install directory is writable by creating and deleting a
    /// random probe file. Only then does it write the plan. The plan records the target, this
    /// process's id and its UTC start ticks, so the installer can tell this exact process from a
    /// later one that reuses the id.
    /// </summary>
    internal static string PrepareInstall(string stage, CancellationToken token = default)
    {
        VerifyStage(stage, null, token);
        var target = Path.GetFullPath(AppContext.BaseDirectory);
        var probe = Path.Combine(target, ".update-write-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(probe, ""); File.Delete(probe);
        var plan = Path.Combine(stage, "update-plan.json");
        File.WriteAllText(plan, JsonSerializer.Serialize(
            new InstallPlan(target, Environment.ProcessId, Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks)));
        return plan;
    }

    /// <summary>
    /// Verifies again immediately before starting the staged executable, which receives
    /// "--apply-update" and the plan path.
    /// </summary>
    internal static void LaunchInstaller(string stage, string plan)
    {
        VerifyStage(stage);
        Process.Start(new ProcessStartInfo(Path.Combine(stage, "Zallalia.JinglePlayer.exe"))
        { UseShellExecute = false, WorkingDirectory = stage, ArgumentList = { "--apply-update", plan } });
    }

    /// <summary>
    /// Runs inside the staged copy, so BaseDirectory is the stage. The plan must be that stage's
    /// own update-plan.json. The target must be a different folder that already contains the
    /// program. Every failure is shown to the user rather than thrown, and the updated program is
    /// started only after ReplaceFiles completes.
    /// </summary>
    internal static void ApplyInstall(string planPath)
    {
        string? target = null; bool done = false;
        try
        {
            var source = Path.GetFullPath(AppContext.BaseDirectory);
            if (!Path.GetFullPath(planPath).Equals(Path.Combine(source, "update-plan.json"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Ongeldig updateplan.");
            RecoverLegacyStage(source).GetAwaiter().GetResult();
            var plan = JsonSerializer.Deserialize<InstallPlan>(File.ReadAllText(planPath))!;
            target = Path.GetFullPath(plan.Target);
            if (target.TrimEnd('\\').Equals(source.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || !File.Exists(Path.Combine(target, "Zallalia.JinglePlayer.exe"))) throw new IOException("Doelprogramma niet gevonden.");
            // Waits up to 30 seconds only if the process with the recorded id also has the
            // recorded start time. GetProcessById throws ArgumentException when no such process
            // exists, which counts as already exited.
            try { using var old = Process.GetProcessById(plan.ProcessId); if (old.StartTime.ToUniversalTime().Ticks == plan.Started && !old.WaitForExit(30000)) throw new IOException("Jingle Player is nog geopend; de update is niet uitgevoerd."); } catch (ArgumentException) { }
            using var mutex = new Mutex(false, "Local\\Zallalia.JinglePlayer");
            bool owned;
            // The named mutex is tried without waiting. An abandoned mutex is acquired by the
            // caller, so it counts as owned.
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Sluit de andere Jingle Player eerst af.");
            try
            {
                // The stage is verified once more while the mutex is held, and these hashes are
                // rechecked per file during the copy.
                var verified = VerifyStage(source);
                ReplaceFiles(source, target, verified);
                done = true;
            }
            finally { mutex.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Update niet voltooid.\n\n" + ex.Message + "\n\nJe profiel en jingles zijn niet gewijzigd.",
                "Zallalia update", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        if (done && target is not null)
            Process.Start(new ProcessStartInfo(Path.Combine(target, "Zallalia.JinglePlayer.exe"))
                { UseShellExecute = true, WorkingDirectory = target });
    }

    /// <summary>
    /// First, every target file that will be overwritten is copied into a new backup folder. Each
    /// staged file is then written beside its destination under a temporary name, flushed to disk
    /// and swapped in. On any failure, files are undone in reverse order: preserved ones are
    /// restored from backup, new ones deleted. The IOException raised afterwards names the backup
    /// folder and any file it could not undo.
    /// </summary>
    internal static void ReplaceFiles(string source, string target, IReadOnlyDictionary<string, string>? verifiedHashes = null)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        var backup = Path.Combine(Storage, "backup-" + Guid.NewGuid().ToString("N"));
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(source, f))
            .Where(f => f != "update-plan.json").ToArray();
        var replaced = new List<string>();
        var preserved = new HashSet<string>();
        foreach (var relative in files)
        {
            var destination = Path.Combine(target, relative);
            // Existing ancestors of the destination are checked; a folder not yet created is
            // skipped because Exists is false.
            for (var d = new DirectoryInfo(Path.GetDirectoryName(destination)!); d is not null; d = d.Parent)
                if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Updates via een gekoppelde map worden niet ondersteund.");
            if (File.Exists(destination))
            {
                if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Gekoppeld bestand in doelmap.");
                var previous = Path.Combine(backup, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                File.Copy(destination, previous);
                preserved.Add(relative);
            }
        }
        try
        {
            foreach (var relative in files)
            {
                var destination = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var fileStream = new FileStream(Path.Combine(source, relative), FileMode.Open, FileAccess.Read, FileShare.Read);
                // Hashing the open read-shared stream means the bytes checked are the same bytes
                // copied, with no window to swap the file between check and copy.
                if (verifiedHashes is not null && (!verifiedHashes.TryGetValue(relative, out var expected) || !Convert.ToHexString(SHA256.HashData(fileStream)).Equals(expected, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Staging gewijzigd; installatie afgebroken.");
                fileStream.Position = 0;
                var prepared = destination + ".update-new-" + Guid.NewGuid().ToString("N");
                try
                {
                    // Flush(true) forces the new copy to disk before the swap, so the destination
                    // never points at unwritten data.
                    using (var output = new FileStream(prepared, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fileStream.CopyTo(output); output.Flush(true); }
                    // Recorded before the swap, so a swap that fails half-way is still reviewed
                    // during rollback.
                    replaced.Add(relative);
                    ReplacePrepared(prepared, destination);
                }
                finally { if (File.Exists(prepared)) File.Delete(prepared); }
            }
        }
        catch (Exception installFailure)
        {
            var failed = new List<string>();
            foreach (var relative in replaced.AsEnumerable().Reverse())
            {
                try
                {
                    var destination = Path.Combine(target, relative);
                    if (preserved.Contains(relative))
                    {
                        if (File.Exists(destination))
                        {
                            using var original = File.OpenRead(destination);
                            using var previous = File.OpenRead(Path.Combine(backup, relative));
                            // A destination still identical to its backup, for example because the
                            // swap failed before moving anything, is left alone.
                            if (SHA256.HashData(original).AsSpan().SequenceEqual(SHA256.HashData(previous))) continue;
                        }
                        var restored = destination + ".update-restore-" + Guid.NewGuid().ToString("N");
                        try { File.Copy(Path.Combine(backup, relative), restored); ReplacePrepared(restored, destination); }
                        finally { if (File.Exists(restored)) File.Delete(restored); }
                    }
                    else File.Delete(destination);
                }
                catch { failed.Add(relative); }
            }
            // With no failures the message says the old files are back; otherwise it lists the
            // unrestored relative paths and the backup folder to recover from.
            throw new IOException(failed.Count == 0 ? "De vorige programmabestanden zijn hersteld. " + installFailure.Message
                : $"Herstel nodig vanuit {backup}: " + string.Join(", ", failed) + ". Oorzaak: " + installFailure.Message, installFailure);
        }
    }

    /// <summary>
    /// Swaps one file in two moves: the current file is moved aside, then the prepared file is
    /// moved into place. If the second move fails, the original is moved back before the error
    /// propagates. The set-aside original is deleted only when both moves succeeded, and a failed
    /// delete is ignored.
    /// </summary>
    private static void ReplacePrepared(string prepared, string destination)
    {
        var previous = destination + ".update-old-" + Guid.NewGuid().ToString("N");
        var hadOriginal = false; bool newInPlace = false;
        try
        {
            if (File.Exists(destination)) { MoveWithRetry(destination, previous); hadOriginal = true; }
            try
            {
                MoveWithRetry(prepared, destination); newInPlace = true;
            }
            catch { if (hadOriginal) { MoveWithRetry(previous, destination); hadOriginal = false; } throw; }
        }
        finally
        {
            if (hadOriginal && newInPlace)
                try { File.Delete(previous); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Retries a move every 100 ms for about 3 seconds while the file is locked or access is
    /// denied. After that the exception filters stop matching and the last error propagates.
    /// </summary>
    private static void MoveWithRetry(string source, string destination)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try { File.Move(source, destination); break; }
            catch (IOException) when (sw.Elapsed < TimeSpan.FromSeconds(3)) { Thread.Sleep(100); }
            catch (UnauthorizedAccessException) when (sw.Elapsed < TimeSpan.FromSeconds(3)) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Serialized by PrepareInstall and read by ApplyInstall. Started holds UTC ticks of the
    /// process start time.
    /// </summary>
    internal sealed record InstallPlan(string Target, int ProcessId, long Started);
}
