/*
 * Serves remote commands over TCP to clients on private networks, with a self-signed certificate
 * and token loaded from the identity store or created and saved on first run. The accept loop
 * checks each connection's address, rate limits and eight concurrency slots before handing it on.
 * Commands go to the supplied dispatch delegate under a time limit, and results go back as small
 * JSON HTTP responses. Dispose stops the loop and frees the certificate once every slot is free.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Zallalia.JinglePlayer.Services;

internal sealed record RemoteCommand(
    string RequestId,
    string Session,
    string Action,
    Guid CartId,
    long Stamp);

internal sealed record RemoteReply(int Status, string Message);

internal sealed partial class AndroidRemoteServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly Action<string>? log;
    private readonly Dictionary<IPAddress,(long Start,int Count)> rates=new();
    private long globalStart;
    private long lastSecurityLog;
    private int globalCount;
    private readonly CancellationTokenSource lifetime=new();
    private readonly Func<RemoteCommand, CancellationToken, Task<RemoteReply>> dispatch;
    private readonly SemaphoreSlim slots=new(8);
    private readonly object gate=new();
    private readonly Dictionary<string,(RemoteCommand Command,Task<RemoteReply> Work)> requests=new();
    private string snapshot="{}";
    public string Token {get;}
    public string Fingerprint {get;}
    public RemotePairing Pairing {get;}
    public string Session {get;} = Guid.NewGuid().ToString(); public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static bool IsPrivate(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        var b=address.MapToIPv4().GetAddressBytes();
        return b[0]==10 || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168);
    }

    public AndroidRemoteServer(
        int port, 
        Func<RemoteCommand, CancellationToken, Task<RemoteReply>> dispatch,
        IPAddress? bind = null,
        Action<string>? log = null,
        string? identityPath = null)
    {
        this.dispatch = dispatch;
        this.log=log;
        // A newly created token is 128 hex characters: the 64-character SHA-256 certificate
        // fingerprint followed by 64 hex characters from 32 random bytes.
        var identity=RemoteIdentityStore.Read(identityPath);
        if(identity is null)
        {
            using var rsa=new RSACryptoServiceProvider(2048);
            var request=new CertificateRequest("CN=Zallalia Remote",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature,true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.1")},false));
            using var created=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),DateTimeOffset.UtcNow.AddYears(10));
            identity=new RemoteIdentityData(Convert.ToBase64String(created.Export(X509ContentType.Pfx)),
                Convert.ToHexString(SHA256.HashData(created.RawData))+Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            RemoteIdentityStore.Save(identityPath,identity);
        }
        certificate=X509CertificateLoader.LoadPkcs12(
            Convert.FromBase64String(identity.Certificate),
            null, X509KeyStorageFlags.DefaultKeySet);
        Fingerprint=Convert.ToHexString(SHA256.HashData(certificate.RawData));
        Token=identity.Token;
        // Ties the saved token to this certificate: a token that is not hex, has the wrong length
        // or lacks the fingerprint prefix stops construction.
        if(Token.Length is not (84 or 128) ||
            !Token.All(Uri.IsHexDigit)|| !Token.StartsWith(
                Fingerprint,StringComparison.Ordinal))
                throw new IOException("Opgeslagen koppeling is ongeldig.");
        Pairing=new(Fingerprint); listener=new(bind ?? IPAddress.Any, port); 
        // Allows a backlog of 8 pending connections; the accept loop runs unawaited for the
        // server's lifetime.
        listener.Start(8); _=AcceptAsync();
    }
    void SecurityEvent(string category)
    {
        // Logs at most one message per 10 seconds; events inside that window are dropped, not
        // queued.
        lock(gate){var now=Environment.TickCount64;
        if(now-lastSecurityLog<10000)return;
        lastSecurityLog=now;}
        log?.Invoke("Remote: "+category);
    }
    bool Admit(IPAddress address)
    {
        // Two fixed windows: at most 40 connections per second overall, and 80 per address per 10
        // seconds, since an entry keeps its start time until it goes stale and is removed. Refused
        // attempts still raise both counts. At most 256 addresses are tracked, so unknown
        // addresses are refused while the table is full.
        lock(gate){var now=Environment.TickCount64;
        if(now-globalStart>=1000){globalStart=now;globalCount=0;}
        if(++globalCount>40)return false;
        foreach(var stale in rates.Where(x=>now-x.Value.Start>=10000).Select(x=>x.Key).ToArray())rates.Remove(stale);
        if(!rates.TryGetValue(address,out var entry)){if(rates.Count>=256)return false;
        entry=(now,0);}rates[address]=(entry.Start,entry.Count+1);return entry.Count<80;}
    }
    /// <summary>
    /// A volatile write lets other threads reading the snapshot see the newest JSON.
    /// </summary>
    public void Publish(string json) { Volatile.Write(ref snapshot,json); }
    async Task AcceptAsync()
    {
        try
        {
            while(!lifetime.IsCancellationRequested)
            {
                var client=await listener.AcceptTcpClientAsync(lifetime.Token);
                var remote=((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                // Wait(0) takes a slot without blocking; when all 8 are taken, the connection is
                // closed at once.
                if(!IsPrivate(remote) || !Admit(remote) || !slots.Wait(0))
                {client.Dispose(); SecurityEvent("verbinding begrensd/geweigerd");}
                else _=HandleAsync(client);
            }
        }catch(Exception e) when(e is OperationCanceledException or ObjectDisposedException or 
            SocketException){}
    }
    async Task<RemoteReply> Execute(RemoteCommand command)
    {
        using var cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Each command gets 750 ms or until shutdown; WaitAsync returns even when dispatch ignores
        // the token, giving 503, and any other failure gives 500.
        cancel.CancelAfter(750);
        try{return await dispatch(command,cancel.Token).WaitAsync(cancel.Token);}
        catch(OperationCanceledException){return new RemoteReply(503,"Windows reageert niet op tijd; opdracht vervallen");}
        catch{return new RemoteReply(500,"Windows kon de opdracht niet uitvoeren");}
    }
    /// <summary>
    /// The body is {"ok":...,"message":...}, where ok is true only for status 200.
    /// </summary>
    static Task Reply(Stream stream,int code,string message,CancellationToken token)
        => Write(stream,code,JsonSerializer.Serialize(new {ok=code==200,message}),token);
    static async Task Write(Stream stream,int code,string body,CancellationToken token)
    {
        var json=Encoding.UTF8.GetBytes(body);
        // Content-Length uses the UTF-8 byte count, not the string length; Connection: close means
        // one reply per connection.
        var head=Encoding.ASCII.GetBytes($"HTTP/1.1 {code} Response\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {json.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head,token); await stream.WriteAsync(json,token);
    }
    public void Dispose()
    {
        lifetime.Cancel();
        listener.Stop();
        _=ReleaseCertificate();
    }
    async Task ReleaseCertificate()
    {
        // Because it takes all 8 slots, the certificate is freed only after every slot has been
        // released.
        for(int i=0;i<8;i++) await slots.WaitAsync();
        certificate.Dispose();
    }
}
