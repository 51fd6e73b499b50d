/*
 * Client for a text protocol over TCP in which every message ends with a blank line (CRLF CRLF).
 * One semaphore serializes connect, send and disconnect, so only one exchange uses the socket and
 * the shared pending buffer at a time. Each operation runs under a linked token that is cancelled
 * by the caller, by Dispose, or after Timeout. ConnectAsync must get OK back for AUTHORIZATION
 * before SendAsync will transmit anything, and any exception closes the socket through Fail. The
 * stored password is used to redact itself from logged responses and error messages.
 */
using System.Net.Sockets;
using System.Text;
namespace Zallalia.JinglePlayer.Services;
public sealed class ProppFrexxClient:IDisposable
{
 private TcpClient? tcp;
 private readonly SemaphoreSlim wire=new(1,1);
 private readonly CancellationTokenSource lifetime=new();
 private readonly List<byte> pending=[];
 private readonly IntegrationLog log;
 /// <summary>
 /// Eight hex characters tag this instance's trace lines.
 /// </summary>
 private readonly string session=Guid.NewGuid().ToString("N")[..8];
 private string credential="";
 /// <summary>
 /// With no credential set, text is returned unchanged; otherwise every occurrence of the password
 /// is replaced.
 /// </summary>
 private string Redact(string value)=>credential.Length==0?value:value.Replace(credential,"[REDACTED]",StringComparison.Ordinal);
 public static string Visible(string value)=>value.Replace("\r","\\r").Replace("\n","\\n");
 private void Trace(string value)=>log.Write("ProppFrexx "+session,value);
 public bool Connected{get;private set;}
 public string Status{get;private set;}="Niet verbonden";
 public string LastResponse{get;private set;}="";
 public TimeSpan Timeout{get;set;}=TimeSpan.FromSeconds(3);
 public ProppFrexxClient(IntegrationLog log){this.log=log;}
 private CancellationTokenSource Deadline(CancellationToken token)
 {
  var source=CancellationTokenSource.CreateLinkedTokenSource(token,lifetime.Token);
  source.CancelAfter(Timeout);
  return source;
 }
 public async Task<bool> ConnectAsync(string host,int port,string password,CancellationToken token=default)
 {
  using var deadline=Deadline(token);
  // Tracks whether the semaphore was acquired, so it is released only then; a validation error or
  // a timed-out wait returns false without calling Fail or changing Status.
  var entered=false;
  try
  {
   if(string.IsNullOrWhiteSpace(host)||port is<1 or>65535||password.Any(char.IsControl))throw new ArgumentException("Controleer host, poort en wachtwoord.");
   await wire.WaitAsync(deadline.Token).ConfigureAwait(false);
   // Closing first discards any previous socket and leftover bytes; the credential is stored
   // before the exchange so the reply can already be redacted.
   entered=true;CloseSocket();credential=password;LastResponse="";Status="Verbinden...";
   tcp=new TcpClient{NoDelay=true};await tcp.ConnectAsync(host.Trim(),port,deadline.Token).ConfigureAwait(false);
   Trace("TCP connected "+host.Trim()+":"+port);
   var answer=await Exchange("AUTHORIZATION "+password,deadline.Token).ConfigureAwait(false);
   if(answer.Trim()!="OK")throw new IOException("Authenticatie geweigerd.");
   Connected=true;Status="Verbonden";log.Write("ProppFrexx",Status);return true;
  }
  catch(Exception ex)when(ex is not OutOfMemoryException)
  {
   if(entered)Fail(ex);return false;
  }
  finally{if(entered)wire.Release();}
 }
 public async Task<bool> ExecuteAsync(string actionId,CancellationToken token=default)
 {
  var command=ProppFrexxCommandProvider.Find(actionId);
  if(command is null)
  {
   log.Write("ProppFrexx","Onbekende actie geweigerd.");
   return false;
  }
  // Only commands with a non-empty Condition are audited, and the request GUID ties together the
  // selection, execution and response trace lines.
  string? audit=command.Condition.Length==0?null:$"{command.Id} | {command.Name} | request={Guid.NewGuid():N}";
  if(audit is not null)Trace("selected action: "+audit);
  return await SendAsync(command.WireCommand,token,audit).ConfigureAwait(false);
 }
 public Task<bool> PingAsync(CancellationToken token=default)=>SendAsync("PING",token);
 private async Task<bool> SendAsync(string command,CancellationToken token,string? audit=null)
 {
  using var deadline=Deadline(token);
  var entered=false;
  try
  {
   await wire.WaitAsync(deadline.Token).ConfigureAwait(false);entered=true;
   if(!Connected){Trace("Command skipped: TCP not connected"+(audit is null?"":" | "+audit));return false;}
   if(audit is not null)Trace("executing action: "+audit);
   string response=await Exchange(command,deadline.Token).ConfigureAwait(false);
   if(audit is not null)Trace("action response: "+audit+" | "+Visible(Redact(response+"\r\n\r\n")));
   // An ERROR reply, compared case-insensitively, fails the call but leaves the connection open,
   // unlike an exception.
   if(response.StartsWith("ERROR",StringComparison.OrdinalIgnoreCase))
   {Status="Fout: "+Visible(LastResponse);log.Write("ProppFrexx",Status);return false;}
   Status="Verbonden";return true;
  }
  catch(Exception ex)when(ex is not OutOfMemoryException)
  {
   if(audit is not null)Trace("action timeout/error: "+audit+" | "+ex.GetType().Name);
   if(entered)Fail(ex);return false;
  }
  finally{if(entered)wire.Release();}
 }
 private async Task<string> Exchange(string command,CancellationToken token)
 {
  // Rejecting control characters keeps a command from containing the terminator.
  if(command.Any(char.IsControl))throw new ArgumentException("Ongeldige protocoltekens.");
  var stream=tcp!.GetStream();
  // A command without a space gets one appended, e.g. "PING" is sent as "PING \r\n\r\n".
  byte[] packet=Encoding.UTF8.GetBytes(command+(command.Contains(' ')?"":" ")+"\r\n\r\n");
  await stream.WriteAsync(packet,token).ConfigureAwait(false);
  Trace(command.StartsWith("AUTHORIZATION ",StringComparison.Ordinal)?"authentication sent: AUTHORIZATION [REDACTED]\\r\\n\\r\\n":"exact command sent: "+Visible(Encoding.UTF8.GetString(packet)));
  var buffer=new byte[1024];
  while(true)
  {
   // Finds the first terminator; bytes after it stay buffered. E.g. pending "OK\r\n\r\nX" gives
   // i=2, returns "OK", removes 6 bytes and leaves "X".
   for(int i=0;i+3<pending.Count;i++)
    if(pending[i]==13&&pending[i+1]==10&&pending[i+2]==13&&pending[i+3]==10)
    {
     // The decoder throws on invalid UTF-8, which reaches the caller's catch and closes the
     // connection.
     string raw=new UTF8Encoding(false,true).GetString(pending.Take(i).ToArray());
     LastResponse=Redact(raw);
     Trace((command.StartsWith("AUTHORIZATION ",StringComparison.Ordinal)?"authentication response: ":"raw response: ")+Visible(LastResponse+"\r\n\r\n"));
     pending.RemoveRange(0,i+4);
     return raw;
    }
   // The limit is checked only when no terminator has been found in the buffered bytes.
   if(pending.Count>16384)throw new IOException("Antwoord te groot.");
   // net48's NetworkStream checks the token only before a read starts, so the wait is bounded instead.
   int n=await stream.ReadAsync(buffer,token).AsTask().WaitAsync(token).ConfigureAwait(false);
   // A zero-byte read means the peer closed the connection.
   if(n==0)throw new IOException("Verbinding verbroken.");
   pending.AddRange(buffer.Take(n));
  }
 }
 public async Task DisconnectAsync()
 {
  // Uses only Timeout and Dispose for cancellation, because no caller token is accepted.
  using var deadline=Deadline(CancellationToken.None);
  var entered=false;
  try
  {
   await wire.WaitAsync(deadline.Token).ConfigureAwait(false);entered=true;
   if(Connected&&tcp is not null)
   {
    // BYE is sent without waiting for a reply, and write errors are ignored; the socket is closed
    // whenever the lock was obtained.
    await tcp.GetStream().WriteAsync(Encoding.UTF8.GetBytes("BYE \r\n\r\n"),deadline.Token).ConfigureAwait(false);
    Trace("exact command sent: BYE \\r\\n\\r\\n (no reply expected)");
   }
  }
  catch{}
  finally{if(entered){CloseSocket();Status="Niet verbonden";wire.Release();}}
 }
 private void Fail(Exception ex)
 {
  // Partial bytes are decoded leniently here so logging cannot throw.
  if(pending.Count>0)Trace("raw partial response before failure: "+Visible(Redact(Encoding.UTF8.GetString(pending.ToArray()))));
  Trace("timeout/error: "+ex.GetType().Name+" "+Visible(Redact(ex.Message)));
  CloseSocket();Status=ex is OperationCanceledException?"Fout: verbindingstimeout of geannuleerd":"Fout: verbinding of authenticatie mislukt";
  log.Write("ProppFrexx",Status+" ("+ex.GetType().Name+")");
 }
 private void CloseSocket(){if(tcp is not null)Trace("TCP disconnected");Connected=false;tcp?.Dispose();tcp=null;pending.Clear();}
 /// <summary>
 /// Cancelling lifetime aborts any pending wait or exchange through its linked token; the semaphore
 /// is not taken here.
 /// </summary>
 public void Dispose(){lifetime.Cancel();Connected=false;tcp?.Dispose();}
}
