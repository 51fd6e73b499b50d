/*
 * Drives AndroidRemoteServer over real TLS sockets on loopback. It pairs as a phone would, with
 * BouncyCastle's SRP-6a client, then sends hand-built HTTP/1.1 requests. Start builds a server
 * whose dispatch counts each executed command in runs, which lets the tests prove that retries do
 * not run twice. Each test instance has its own identity file, and the first test reuses it to
 * show that a token outlives the server.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Tests;

public sealed class AndroidRemoteTests
{
    /// <summary>
    /// A new folder per test instance keeps identity files apart, and both servers in the first
    /// test point at the same file.
    /// </summary>
    readonly string identityFile = Path.Combine(Path.GetTempPath(), "zjp-remote-" + Guid.NewGuid().ToString("N"), "remote-identity.dat");
    int runs;

    /// <summary>A dispatch as MainForm gives it: stale sessions refused, otherwise the action is carried out.</summary>
    AndroidRemoteServer Start()
    {
        AndroidRemoteServer? server = null;
        // server is assigned after the constructor returns, so the lambda reads it through the
        // captured variable. A command from another session gets 409; any other returns its action
        // and the run count, e.g. "start 1".
        server = new AndroidRemoteServer(0, (command, _) => Task.FromResult(command.Session != server!.Session ? new RemoteReply(409, "Opdracht vervallen")
            : new RemoteReply(200, command.Action + " " + Interlocked.Increment(ref runs))), IPAddress.Loopback, null, identityFile);
        return server;
    }

    [Fact]
    public async Task PhonePairsReadsStateAndRunsEachCommandOnceAndTheTokenOutlivesARestart()
    {
        string token;
        using (var server = Start())
        {
            token = await Pair(server, server.Pairing.Open());
            server.Publish("""{"banks":[{"name":"Ochtend"}]}""");
            Assert.Equal((200, """{"banks":[{"name":"Ochtend"}]}"""), await Send(server, "GET", "/state", token: token));
            var start = Command(server, "r1", "start");
            Assert.Equal((200, """{"ok":true,"message":"start 1"}"""), await Send(server, "POST", "/command", start, token));
            // Same request ID and same body: the stored reply comes back and runs stays at 1.
            Assert.Equal((200, """{"ok":true,"message":"start 1"}"""), await Send(server, "POST", "/command", start, token));
            // Reusing r1 for another action is refused with 409 and runs nothing.
            Assert.Equal(409, (await Send(server, "POST", "/command", Command(server, "r1", "stopAll"), token)).Status);
            Assert.Equal((200, """{"ok":true,"message":"stopAll 2"}"""), await Send(server, "POST", "/command", Command(server, "r2", "stopAll"), token));
        }
        using var again = Start();
        // A new server on the same identity file accepts the token issued by the first one.
        Assert.Equal(200, (await Send(again, "GET", "/state", token: token)).Status);
        // Only start and the r2 stopAll ran.
        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task RefusesWrongCodeTokenRouteAndMalformedRequests()
    {
        using var server = Start();
        var code = server.Pairing.Open();
        // Eight broken handshakes: a slot kept by any of them would leave the later requests unanswered.
        for (var i = 0; i < 8; i++)
        {
            // Plain HTTP on the TLS port fails the handshake. Reading until the server closes
            // shows that each connection ends.
            using var tcp = new TcpClient(); await tcp.ConnectAsync(IPAddress.Loopback, server.Port);
            var stream = tcp.GetStream(); await stream.WriteAsync(Encoding.ASCII.GetBytes("GET /state HTTP/1.1\r\n\r\n"), 0, 23);
            // An IOException from a reset connection counts as closed.
            try { while (await stream.ReadAsync(new byte[64], 0, 64) > 0) { } } catch (IOException) { }
        }
        // Picks a six-digit code that surely differs from the one opened.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Pair(server, code == "000000" ? "000001" : "000000"));
        Assert.Contains("403", refused.Message);
        Assert.Contains("Koppelcode klopt niet", refused.Message);
        // A proof for an unknown pairing id is refused in the same way.
        Assert.Equal(403, (await Send(server, "POST", "/pair/finish", """{"id":"00","A":"1","M1":"1"}""")).Status);
        var token = await Pair(server, code);
        Assert.Equal(401, (await Send(server, "GET", "/state")).Status);
        // Same length as the real token but different content, so only the comparison can refuse
        // it.
        Assert.Equal(401, (await Send(server, "GET", "/state", token: token.Substring(1) + "0")).Status);
        Assert.Equal(404, (await Send(server, "GET", "/carts", token: token)).Status);
        // Missing session and action give 400 before anything is dispatched.
        Assert.Equal(400, (await Send(server, "POST", "/command", """{"requestId":"r1","cartId":"no guid"}""", token)).Status);
        Assert.Equal(400, (await Send(server, "POST", "/command", "{}", token)).Status);
        // A JSON array cannot become the dictionary that Finish reads from.
        Assert.Equal(400, (await Send(server, "POST", "/pair/finish", "[1]")).Status);
        // Uses the raw overload: a Content-Length beyond the 16 KB buffer is refused on the head
        // alone.
        Assert.Equal(400, (await Send(server, "GET /state HTTP/1.1\r\nContent-Length: 99999\r\n\r\n")).Status);
        // None of the refused requests reached the dispatch.
        Assert.Equal(0, runs);
    }

    /// <summary>
    /// Builds a command for the server's current session, so the dispatch in Start accepts it.
    /// </summary>
    static string Command(AndroidRemoteServer server, string id, string action)
        => JsonSerializer.Serialize(new { requestId = id, session = server.Session, action, cartId = Guid.Empty, stamp = 1 });

    /// <summary>SRP-6a as a phone does it, with the certificate's fingerprint in the identity; returns the token.</summary>
    static async Task<string> Pair(AndroidRemoteServer server, string code)
    {
        var begin = JsonDocument.Parse((await Send(server, "POST", "/pair/begin")).Body).RootElement;
        var srp = new Srp6Client();
        // The group and SHA-256 must match the server's side for the two proofs to agree.
        srp.Init(RemotePairing.Group.N, RemotePairing.Group.G, new Sha256Digest(), new SecureRandom());
        // The identity joins "Zallalia:" with the certificate fingerprint, so a proof made against
        // another certificate fails. The salt s arrives as hex.
        var a = srp.GenerateClientCredentials(Hex.Decode(begin.GetProperty("s").GetString()), Encoding.UTF8.GetBytes("Zallalia:" + server.Fingerprint), Encoding.ASCII.GetBytes(code));
        srp.CalculateSecret(new BigInteger(begin.GetProperty("B").GetString(), 16));
        // A and M1 go out as hexadecimal, just as B and M2 come back.
        var proof = JsonSerializer.Serialize(new { id = begin.GetProperty("id").GetString(), A = a.ToString(16), M1 = srp.CalculateClientEvidenceMessage().ToString(16) });
        var (status, body) = await Send(server, "POST", "/pair/finish", proof);
        if (status != 200) throw new InvalidOperationException(status + " " + body);
        var reply = JsonDocument.Parse(body).RootElement;
        // M2 shows that the server holds the verifier for the same code.
        Assert.True(srp.VerifyServerEvidenceMessage(new BigInteger(reply.GetProperty("M2").GetString(), 16)));
        return reply.GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Content-Length counts UTF-8 bytes, matching how the server slices the body. The
    /// Authorization header is added only when a token is given.
    /// </summary>
    static Task<(int Status, string Body)> Send(AndroidRemoteServer server, string method, string path, string body = "", string? token = null)
        => Send(server, $"{method} {path} HTTP/1.1\r\nHost: pc\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n{(token is null ? "" : "Authorization: Bearer " + token + "\r\n")}\r\n{body}");

    /// <summary>One request over TLS; the certificate is bound through the fingerprint in the pairing identity.</summary>
    static async Task<(int Status, string Body)> Send(AndroidRemoteServer server, string request)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, server.Port);
        // The callback accepts any certificate; the binding is checked instead through the
        // fingerprint in the SRP identity.
        using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("pc");
        var bytes = Encoding.UTF8.GetBytes(request);
        await tls.WriteAsync(bytes, 0, bytes.Length);
        // Reading to the end works because the server answers one request and then closes.
        var response = await new StreamReader(tls, Encoding.UTF8).ReadToEndAsync();
        // The status code is the three characters after "HTTP/1.1 ", and the body starts after the
        // blank line.
        return (int.Parse(response.Substring(9, 3)), response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
    }
}
