/*
 * Holds a server-signed trial or full-version receipt and decides from it whether playback is
 * allowed. The receipt is kept in a per-user encrypted file. ActivateAsync posts a fresh nonce to
 * the activation server, and Accept verifies the signed reply and checks that nonce. Accept then
 * saves the envelope with the server's issue time plus the local wall clock and uptime read at
 * that moment. The constructor reloads and re-verifies that file, and Checkpoint later moves the
 * saved trusted time forward. The properties, Accept and Checkpoint take the gate lock around the
 * shared saved and receipt fields.
 */
using System.Net.Http; using System.Net.Http.Json; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace Zallalia.JinglePlayer.Services;
/// <summary>Offline trial and full-version receipts signed by the activation server.</summary>
internal sealed class DemoLicense
{
    internal const string AppId="nl.zallalia.windows.trial"; internal const string Endpoint="https://activation.example/demo/windows.php";
    internal const string PurchaseUrl="https://shop.example/?jsb_download=689&jsb_view=download";
    /// <summary>
    /// Every time reading goes through utc and uptime, both in milliseconds; the short constructor
    /// wires them to the system clock and Environment.TickCount64.
    /// </summary>
    private readonly object gate=new(); private readonly string directory; private readonly string device; private readonly byte[] publicKey; private readonly Func<long> utc; private readonly Func<long> uptime;
    private Saved? saved; private Receipt? receipt;
    private static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true};
    internal DemoLicense(string directory):this(directory,DeviceId(),ReadPublicKey(),()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),()=>Environment.TickCount64){}
    internal DemoLicense(string directory,string device,byte[] publicKey,Func<long> utc,Func<long> uptime)
    {
        this.directory=directory; this.device=device; this.publicKey=publicKey; this.utc=utc; this.uptime=uptime;
        try
        {
            // A missing, unreadable or oversized file ends with no receipt, which reads as "trial
            // not started".
            var raw=File.ReadAllBytes(Path.Combine(directory,"license.dat")); if(raw.Length>65536) return;
            // DPAPI with CurrentUser scope means a file copied from another Windows account fails
            // to decrypt and falls into the catch.
            saved=JsonSerializer.Deserialize<Saved>(ProtectedData.Unprotect(raw,null,DataProtectionScope.CurrentUser));if(saved is null) return;
            receipt=Verify(saved.Envelope);
            // A trusted time earlier than the server's own issue time cannot come from Accept or
            // Checkpoint, so the whole record is discarded.
            if(saved.Trusted<receipt.Issued) {saved=null;receipt=null;}
        }
        catch {saved=null;receipt=null;}
    }
    /// <summary>
    /// The embedded resource holds the server's public key as SubjectPublicKeyInfo bytes, as
    /// ImportSubjectPublicKeyInfo expects in Verify.
    /// </summary>
    private static byte[] ReadPublicKey() {using var stream=typeof(DemoLicense).Assembly.GetManifestResourceStream("Zallalia.DemoPublicKey")??throw new InvalidOperationException("Activatiesleutel ontbreekt.");using var result=new MemoryStream();stream.CopyTo(result);return result.ToArray();}
    private static string DeviceId()
    {
        using var root=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64);
        using var key=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine=key?.GetValue("MachineGuid") as string;if(string.IsNullOrWhiteSpace(machine)||machine.Length>128) throw new InvalidOperationException("Deze pc kan niet veilig worden herkend.");
        // The device id is the lowercase hex SHA-256 of AppId, a colon and the lowercased machine
        // GUID, always 64 characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(AppId+":"+machine.ToLowerInvariant())));
    }
    internal string Reference=>device[..12].ToUpperInvariant();
    internal bool Full {get{lock(gate)return receipt?.Kind=="full";}}
    /// <summary>
    /// Full always plays; a trial plays only while the estimated time is known (not -1) and before
    /// Expires.
    /// </summary>
    internal bool CanPlay {get{lock(gate)return receipt?.Kind=="full"||(receipt is not null&&Now() is var n&&n>=0&&n<receipt.Expires);}}
    /// <summary>
    /// Days left are rounded up with a floor of one: 1.5 days left shows 2, and ten minutes left
    /// shows 1.
    /// </summary>
    internal string Status {get{lock(gate){if(receipt?.Kind=="full")return "Volledige versie geactiveerd";var n=Now();if(receipt is null)return "Start je proefperiode van 3 dagen";if(n<0)return "Controleer de activatie met internet";if(n>=receipt.Expires)return "Proefperiode afgelopen — je inrichting blijft bewaard";return "DEMO · "+Math.Max(1,(int)Math.Ceiling((receipt.Expires-n)/86400000.0))+" dagen resterend";}}}
    /// <summary>
    /// Projects server time from the last save: trusted is server time then, wall and tick the
    /// local clock and uptime then. If uptime advanced and agrees with the wall clock within two
    /// minutes, uptime is used. Example: trusted 1,000,000, wall 5,000→65,000, tick 2,000→62,000
    /// gives 1,060,000. After a reboot tick restarts, tickElapsed goes negative and the wall delta
    /// is used.
    /// </summary>
    internal static long Estimate(long trusted,long wall,long tick,long nowWall,long nowTick)
    {
        if(trusted<=0||tick<0||nowTick<0)return -1;var wallElapsed=nowWall-wall;var tickElapsed=nowTick-tick;
        if(tickElapsed>=0&&Math.Abs(wallElapsed-tickElapsed)<=120000)return trusted+tickElapsed;
        // A wall clock moved back more than two minutes yields unknown (-1); a smaller step back
        // counts as zero elapsed.
        if(wallElapsed<-120000)return -1;return trusted+Math.Max(0,wallElapsed);
    }
    private long Now()=>saved is null?-1:Estimate(saved.Trusted,saved.Wall,saved.Uptime,utc(),uptime());
    internal Receipt Verify(string envelope)
    {
        // The envelope is JSON with base64 "payload" and "signature"; the signature covers the raw
        // payload bytes.
        if(envelope.Length>16384)throw new InvalidDataException("Activatie te groot.");using var document=JsonDocument.Parse(envelope);
        var payload=Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);var signature=Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var rsa=RSA.Create();rsa.ImportSubjectPublicKeyInfo(publicKey,out _);if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Activatiehandtekening klopt niet.");
        // A full receipt must have Expires 0; a trial must expire exactly 259,200,000 ms (three
        // days) after Start; app and device must match this install.
        var data=JsonSerializer.Deserialize<Receipt>(payload,Json)??throw new InvalidDataException("Activatie ontbreekt.");if(data.App!=AppId||data.Device!=device||data.Start<=0||data.Issued<data.Start||((data.Kind!="full"||data.Expires!=0)&&(data.Kind!="trial"||data.Expires-data.Start!=259200000)))throw new InvalidDataException("Activatie is niet geldig voor deze pc.");
        return data;
    }
    internal void Accept(string envelope,string nonce)
    {
        // Only a reply carrying the nonce sent in this same request is accepted, so an earlier
        // server reply cannot be reused.
        var data=Verify(envelope);if(!string.Equals(nonce,data.Nonce,StringComparison.Ordinal))throw new InvalidDataException("Activatieantwoord is verlopen.");
        // Writing before assigning the fields leaves memory unchanged if Save throws.
        lock(gate){var next=new Saved(envelope,data.Issued,utc(),uptime());Save(next);saved=next;receipt=data;}
    }
    /// <summary>
    /// Writing to a .tmp file and then moving it over the target keeps a half-written file from
    /// replacing the old one.
    /// </summary>
    private void Save(Saved value){Directory.CreateDirectory(directory);var raw=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value),null,DataProtectionScope.CurrentUser);var target=Path.Combine(directory,"license.dat");var temp=target+".tmp";File.WriteAllBytes(temp,raw);File.Move(temp,target,true);}
    internal void Checkpoint()
    {
        // Storing the current estimate as the new baseline lets the next Estimate count from here,
        // not from activation, after a reboot or restart.
        lock(gate){if(saved is null||receipt?.Kind=="full")return;var now=Now();if(now<0)return;var next=saved with{Trusted=now,Wall=utc(),Uptime=uptime()};Save(next);saved=next;}
    }
    internal async Task ActivateAsync(string code,CancellationToken token)
    {
        var nonce=Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(15)};
        // A blank code requests a trial; otherwise the trimmed code is sent for redemption.
        using var body=new StringContent(JsonSerializer.Serialize(new{app=AppId,device,nonce,action=string.IsNullOrWhiteSpace(code)?"trial":"redeem",code=code?.Trim()}),Encoding.UTF8,"application/json");
        using var response=await client.PostAsync(Endpoint,body,token).ConfigureAwait(false);
        // The header check only applies when a length is declared; the loop below enforces the
        // same 16 KiB cap while reading.
        if(response.Content.Headers.ContentLength>16384)throw new InvalidDataException("Activatieantwoord te groot.");
        using var stream=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);using var bytes=new MemoryStream();var buffer=new byte[4096];int read;
        while((read=await stream.ReadAsync(buffer,token).ConfigureAwait(false))>0){if(bytes.Length+read>16384)throw new InvalidDataException("Activatieantwoord te groot.");bytes.Write(buffer,0,read);}
        var raw=Encoding.UTF8.GetString(bytes.ToArray());
        if(!response.IsSuccessStatusCode)
        {
            // The server's "error" text is shown when the body parses; otherwise the generic
            // message stays.
            var message="Activatie niet gelukt. Controleer internet en probeer opnieuw.";try{using var error=JsonDocument.Parse(raw);message=error.RootElement.GetProperty("error").GetString()??message;}catch{}
            throw new InvalidOperationException(message.Length<=500?message:"Activatie niet gelukt.");
        }
        Accept(raw,nonce);
    }
    private sealed record Saved(string Envelope,long Trusted,long Wall,long Uptime);
    /// <summary>
    /// Start, Expires and Issued are Unix milliseconds, compared against the estimates from
    /// Estimate.
    /// </summary>
    internal sealed record Receipt(string App,string Device,string Kind,long Start,long Expires,long Issued,string Nonce);
}
