/*
 * Serves the Android remote's HTTPS requests. Each accepted connection gets a TLS handshake with
 * the server certificate, then one request is read and parsed by hand, and its route decides the
 * reply. The two pairing routes need no token; every other route needs the bearer token, which is
 * compared in constant time. Commands are deduplicated by request ID in the shared requests table
 * under gate, so a retried request waits on the same task instead of running twice. A 10-second
 * deadline, linked to the server's lifetime, bounds the whole exchange.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zallalia.JinglePlayer.Services;
internal sealed partial class AndroidRemoteServer
{
    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, so the phone's requestId,
    /// session and action fill RemoteCommand.
    /// </summary>
    static readonly JsonSerializerOptions Web=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HTTP/1.1 request per connection over TLS: head and body together at most 16 KB, all of it within 10
    /// seconds. The slot taken in AcceptAsync is released however the connection ends.
    /// </summary>
    async Task HandleAsync(TcpClient client)
    {
        try
        {
            // The deadline covers the handshake, the reading and the wait on the command, and
            // shutting the server down cancels it too.
            using var cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); cancel.CancelAfter(10000); var token=cancel.Token;
            // net48 streams ignore the token while reading, so the timeout closes the socket.
            using var closing=token.Register(client.Dispose); using var tls=new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            // The whole request must fit this one buffer. count is the number of bytes received;
            // head becomes the offset of the blank line that ends the headers.
            var data=new byte[16384]; int count=0,head,read;
            // ASCII decodes one character per byte, so string positions are byte positions.
            while((head=Encoding.ASCII.GetString(data,0,count).IndexOf("\r\n\r\n",StringComparison.Ordinal))<0)
            { if(count==data.Length){await Reply(tls,400,"Ongeldig verzoek",token);return;} if((read=await tls.ReadAsync(data,count,data.Length-count,token))==0)return; count+=read; }
            // lines[0] is the request line, for example "POST /command HTTP/1.1", split on single
            // spaces into method, path and version.
            var lines=Encoding.ASCII.GetString(data,0,head).Split(["\r\n"],StringSplitOptions.None); var start=lines[0].Split(' ');
            // Gives the trimmed value of the last header whose name matches case-insensitively, or
            // null if none matches. Lines without a colon are skipped.
            string? Header(string name)=>lines.Skip(1).Select(l=>l.Split([':'],2)).LastOrDefault(p=>p.Length==2&&p[0].Trim().Equals(name,StringComparison.OrdinalIgnoreCase))?[1].Trim();
            var length=0; var declared=Header("Content-Length");
            // A missing Content-Length means an empty body. A declared length must be a
            // non-negative integer that fits after the headers: with head at 116, at most 16384 -
            // 116 - 4 = 16264 body bytes.
            if(start.Length!=3||!start[2].StartsWith("HTTP/1.",StringComparison.Ordinal)||declared!=null&&(!int.TryParse(declared,out length)||length<0||length>data.Length-head-4))
            {await Reply(tls,400,"Ongeldig verzoek",token);return;}
            // Reads only the body bytes still missing. A connection closed early ends with no
            // reply, and bytes received beyond the declared length are ignored.
            for(;count<head+4+length;count+=read)if((read=await tls.ReadAsync(data,count,head+4+length-count,token))==0)return;
            var (method,path,body)=(start[0],start[1],Encoding.UTF8.GetString(data,head+4,length));
            try
            {
                // Pairing refusals arrive as InvalidOperationException and are sent back as 403
                // with their message.
                if(method=="POST"&&path=="/pair/begin"){try{await Write(tls,200,JsonSerializer.Serialize(Pairing.Begin()),token);}catch(InvalidOperationException e){await Reply(tls,403,e.Message,token);}return;}
                if(method=="POST"&&path=="/pair/finish")
                {
                    // JSON null gives an empty dictionary, so missing fields reach Finish as null.
                    // A body that is not an object of strings throws JsonException and gets 400
                    // below.
                    var proof=JsonSerializer.Deserialize<Dictionary<string,string?>>(body)??[];
                    // The token goes out only after Finish has accepted the phone's proof M1; M2
                    // lets the phone check the server in turn.
                    try{await Write(tls,200,JsonSerializer.Serialize(new{M2=Pairing.Finish(proof.GetValueOrDefault("id"),proof.GetValueOrDefault("A"),proof.GetValueOrDefault("M1")),token=Token}),token);}
                    catch(InvalidOperationException e){await Reply(tls,403,e.Message,token);}
                    return;
                }
                // A missing header is compared as an empty string. FixedTimeEquals returns false
                // when the lengths differ.
                if(!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Header("Authorization")??""),Encoding.UTF8.GetBytes("Bearer "+Token)))
                {SecurityEvent("ongeldige sleutel");await Reply(tls,401,"Niet gekoppeld; koppel opnieuw",token);return;}
                // snapshot is replaced elsewhere; Volatile.Read returns the latest published JSON
                // without taking the lock.
                if(method=="GET"&&path=="/state"){await Write(tls,200,Volatile.Read(ref snapshot),token);return;}
                if(method!="POST"||path!="/command"){await Reply(tls,404,"Onbekend adres",token);return;}
                var command=JsonSerializer.Deserialize<RemoteCommand>(body,Web);
                // A body such as {} deserializes to nulls and is rejected here, so nothing runs.
                if(command?.RequestId is null||command.Session is null||command.Action is null){await Reply(tls,400,"Ongeldig verzoek",token);return;}
                Task<RemoteReply>? work=null;
                lock(gate)
                {
                    // A known ID with an equal command joins the existing task, running or
                    // finished, so a retry gets the same reply without a second run. A known ID
                    // with a different command leaves work null.
                    if(requests.TryGetValue(command.RequestId,out var seen)){if(seen.Command==command)work=seen.Work;}
                    else
                    {
                        // Finished requests are dropped once 256 are kept. With at most 40 connections a second that is
                        // over six seconds later, when a retry is stale anyway; at most eight are still running.
                        if(requests.Count>=256)foreach(var done in requests.Where(r=>r.Value.Work.IsCompleted).Select(r=>r.Key).ToArray())requests.Remove(done);
                        // The task is stored inside the lock before anything awaits, so two
                        // simultaneous copies of one request share a single Execute.
                        requests.Add(command.RequestId,(command,work=Task.Run(()=>Execute(command))));
                    }
                }
                // A reused ID gets 409; otherwise the reply waits for the command, which may have
                // been started by an earlier connection.
                var reply=work is null?new RemoteReply(409,"Opdracht-ID al gebruikt voor een andere opdracht"):await work;
                await Reply(tls,reply.Status,reply.Message,token);
            }
            catch(JsonException){await Reply(tls,400,"Ongeldig verzoek",token);}
        }
        catch(Exception e) when(e is IOException or ObjectDisposedException or OperationCanceledException or System.Security.Authentication.AuthenticationException){}
        finally{client.Dispose();slots.Release();}
    }
}
