// Stand-in for ProppFrexx ONAIR's TCP remote-control server, as far as the Jingle Player's ProppFrexxClient uses it:
// UTF-8 frames ended by CR LF CR LF, "AUTHORIZATION <password>", "PING", two standby players (STANDBY_PLAY n starts
// player n, STANDBY_PLAYPAUSE n toggles it) and "BYE". Each frame gets one reply frame, "OK" or an "ERROR ..." line;
// it holds no playlist and no cartwall, so those commands get an ERROR, as do a wrong password and unknown commands.
// Every exchange is printed to stdout.
// Usage: dotnet run --project stubs/ProppFrexxStandIn -- <port> <password>
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length != 2 || !int.TryParse(args[0], out var port)) { Console.Error.WriteLine("Usage: ProppFrexxStandIn <port> <password>"); return 2; }
var password = args[1];
var playing = new bool[3];
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ProppFrexx stand-in listening on 127.0.0.1:{port}");
while (true) _ = Serve(await listener.AcceptTcpClientAsync());

async Task Serve(TcpClient client)
{
    var peer = client.Client.RemoteEndPoint;
    Console.WriteLine($"{peer} connected");
    using var _ = client;
    var stream = client.GetStream();
    List<byte> pending = [];
    var buffer = new byte[1024];
    var authorized = false;
    try
    {
        while (true)
        {
            int end;
            while ((end = IndexOfTerminator(pending)) < 0)
            {
                int n = await stream.ReadAsync(buffer);
                if (n == 0) { Console.WriteLine($"{peer} closed the connection"); return; }
                pending.AddRange(buffer.AsSpan(0, n));
            }
            var frame = Encoding.UTF8.GetString([.. pending.GetRange(0, end)]);
            pending.RemoveRange(0, end + 4);
            Console.WriteLine($"{peer} -> {frame}");
            var parts = frame.Split(' ', 2);
            var (verb, argument) = (parts[0], parts.Length > 1 ? parts[1] : "");
            if (verb == "BYE") { Console.WriteLine($"{peer} said BYE, closing"); return; }
            var reply = verb == "AUTHORIZATION" ? (authorized = argument == password) ? "OK" : "ERROR wrong password"
                : !authorized ? "ERROR not authorized"
                : verb == "PING" ? "OK"
                : verb is "STANDBY_PLAY" or "STANDBY_PLAYPAUSE" ? Standby(verb == "STANDBY_PLAY", argument)
                : verb.StartsWith("PLS_") ? "ERROR no current playlist"
                : verb.StartsWith("CW") ? "ERROR no cartwall"
                : "ERROR unknown command " + verb;
            await stream.WriteAsync(Encoding.UTF8.GetBytes(reply + "\r\n\r\n"));
            Console.WriteLine($"{peer} <- {reply}");
        }
    }
    catch (Exception ex) { Console.WriteLine($"{peer} dropped: {ex.Message}"); }
}

string Standby(bool start, string argument)
{
    if (!int.TryParse(argument, out var n) || n is < 1 or > 2) return "ERROR no standby player " + argument.Trim();
    lock (playing) playing[n] = start || !playing[n];
    Console.WriteLine($"Standby player {n} is now {(playing[n] ? "playing" : "paused")}");
    return "OK";
}

static int IndexOfTerminator(List<byte> data)
{
    for (int i = 0; i + 3 < data.Count; i++)
        if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10) return i;
    return -1;
}
