/*
 * Pairs a remote client by a six-digit code and SRP-6 with SHA-256 over the RFC 5054 2048-bit
 * group. Open starts a 120-second window of five attempts. Begin spends one attempt and returns a
 * salt and B. Finish checks the client's A and proof, returns the server evidence and closes the
 * window. RemoteIdentityStore persists the resulting certificate and token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls.Crypto;

namespace Zallalia.JinglePlayer.Services;
internal sealed record RemoteIdentityData(string Certificate, string Token);
internal static class RemoteIdentityStore
{
    /// <summary>
    /// A null path or a missing file gives null, while content that deserializes to null throws
    /// IOException.
    /// </summary>
    public static RemoteIdentityData? Read(string? path) => path is null || !File.Exists(path) ? null : JsonSerializer.Deserialize<RemoteIdentityData>(PasswordStore.Unprotect(InputSafety.ReadJson(path))) ?? throw new IOException("Opgeslagen koppeling kon niet worden gelezen.");
    /// <summary>
    /// Writes a uniquely named temp file, then moves it over the target with overwrite, so a failed
    /// write leaves the old file in place. The finally block deletes the temp if the move did not
    /// run.
    /// </summary>
    public static void Save(string? path, RemoteIdentityData data) { if (path is null) return; Directory.CreateDirectory(Path.GetDirectoryName(path)!); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllText(temp, PasswordStore.Protect(JsonSerializer.Serialize(data))); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
}
internal sealed class RemotePairing
{
    internal static readonly Srp6Group Group = Org.BouncyCastle.Tls.Crypto.Srp6StandardGroups.rfc5054_2048; private readonly string fingerprint; private readonly Func<long> clock; private long expires; private int remaining; private readonly object gate = new();
    private readonly Dictionary<string, (Srp6Server Server, long Expires)> attempts = [];
    public string Code { get; private set; } = "";
    public RemotePairing(string fingerprint, Func<long>? clock = null) => (this.fingerprint, this.clock) = (fingerprint, clock ?? (() => Environment.TickCount64));
    /// <summary>
    /// GetInt32(1000000) yields 0 to 999999 and D6 pads it, so 4217 becomes "004217". Reopening
    /// also drops pending attempts.
    /// </summary>
    public string Open() { lock (gate) { Code = RandomNumberGenerator.GetInt32(1000000).ToString("D6"); expires = clock() + 120_000; remaining = 5; attempts.Clear(); return Code; } }
    public void Close() { lock (gate) { expires = 0; remaining = 0; attempts.Clear(); Code = ""; } }
    public bool Available { get { lock (gate) return remaining > 0 && clock() < expires; } }
    /// <summary>
    /// The counter drops before any work, so abandoned attempts also use it up. Each attempt
    /// expires at the earlier of the window end and 30 s later. For example, a window opened at 0
    /// and begun at 100000 gives min(120000, 130000) = 120000.
    /// </summary>
    public object Begin() { lock (gate) { if (!Available) throw new InvalidOperationException("Koppelcode verlopen of pogingen opgebruikt; open op Windows een nieuwe code."); remaining--; foreach (var key in attempts.Where(a => a.Value.Expires < clock()).Select(a => a.Key).ToArray()) attempts.Remove(key); var salt = RandomNumberGenerator.GetBytes(16); var gen = new Srp6VerifierGenerator(); gen.Init(Group.N, Group.G, new Sha256Digest()); var verifier = gen.GenerateVerifier(salt, System.Text.Encoding.UTF8.GetBytes("Zallalia:" + fingerprint), System.Text.Encoding.ASCII.GetBytes(Code)); var srp = new Srp6Server(); srp.Init(Group.N, Group.G, verifier, new Sha256Digest(), new SecureRandom()); var B = srp.GenerateServerCredentials(); var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); attempts.Add(id, (srp, Math.Min(expires, clock() + 30_000))); return new { id, s = Convert.ToHexString(salt), B = B.ToString(16) }; } }
    /// <summary>
    /// The attempt is removed before any check, so an id works only once, even after a wrong proof.
    /// A is limited to 512 hex digits (2048 bits) and to 1 ≤ A &lt; N, and the proof to 64 hex
    /// digits (a SHA-256 value). Success closes the window so the code cannot be reused.
    /// </summary>
    public string Finish(string? id, string? a, string? proof) { lock (gate) { if (id is null || a is null || proof is null) throw new InvalidOperationException("Ongeldig koppelbewijs."); if (!attempts.Remove(id, out var attempt) || clock() >= attempt.Expires) throw new InvalidOperationException("Koppelpoging verlopen."); if (a.Length is < 1 or > 512 || proof.Length is < 1 or > 64 || !a.All(Uri.IsHexDigit) || !proof.All(Uri.IsHexDigit)) throw new InvalidOperationException("Ongeldig koppelbewijs."); var A = new BigInteger(a, 16); if (A.SignValue <= 0 || A.CompareTo(Group.N) >= 0) throw new InvalidOperationException("Ongeldig koppelbewijs."); attempt.Server.CalculateSecret(A); if (!attempt.Server.VerifyClientEvidenceMessage(new BigInteger(proof, 16))) throw new InvalidOperationException("Koppelcode klopt niet."); var evidence = attempt.Server.CalculateServerEvidenceMessage().ToString(16); Close(); return evidence; } }
}
