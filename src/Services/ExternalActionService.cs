/*
 * Runs an optional session with an external automation client, kept apart from cart audio.
 * Configure swaps the client when connection settings change, and Tick is called repeatedly to
 * ping or reconnect it on a background task. Execute forwards cart action ids, and the Test
 * methods probe settings with a temporary client. Background tasks touch busy, nextPoll and
 * queuedActions, so these use Interlocked or Volatile. PlaybackPermission lets the owner refuse
 * actions and command tests, for example when the trial is inactive.
 */
using Zallalia.JinglePlayer.Models;
namespace Zallalia.JinglePlayer.Services;
/// <summary>Owns optional ProppFrexx sessions independently of all cart playback.</summary>
public sealed class ExternalActionService:IDisposable
{
    private readonly IntegrationLog log; private ProppFrexxClient? client; private ProppFrexxSettings settings=new();
    private long nextPoll; private int busy; private int queuedActions; private bool disposed,testing;
    internal Func<bool>? PlaybackPermission{get;set;}
    public string Status=>settings.Enabled?client?.Status??"Niet verbonden":"Niet verbonden (uitgeschakeld)";
    public string LastTestResponse{get;private set;}="";
    public ExternalActionService(IntegrationLog log){this.log=log;}
    public void Configure(ProppFrexxSettings value)
    {
        // Only connection fields are compared; a fresh copy is kept so later edits to value do not
        // leak in, and nextPoll 0 makes the next Tick poll at once.
        if(settings.Enabled!=value.Enabled||settings.Host!=value.Host||settings.Port!=value.Port||settings.ProtectedPassword!=value.ProtectedPassword)
        {
            settings=new(){Enabled=value.Enabled,Host=value.Host,Port=value.Port,ProtectedPassword=value.ProtectedPassword};var old=client;client=value.Enabled?new ProppFrexxClient(log):null;old?.Dispose();nextPoll=0;
        }
    }
    public void Tick()
    {
        // The CompareExchange on busy lets only one poll run at a time; the task clears it when
        // done.
        if(disposed||testing||!settings.Enabled||client is null||Environment.TickCount64<System.Threading.Volatile.Read(ref nextPoll)||System.Threading.Interlocked.CompareExchange(ref busy,1,0)!=0)return;
        // Capture the client instance and endpoint; Configure may replace fields while this async poll completes.
        var target=client;var config=settings;nextPoll=Environment.TickCount64+(target.Connected?5000:30000);
        // Polls every 5 seconds while connected and every 30 seconds otherwise. The finally
        // reschedules only if target is still the current client, so a replaced client cannot
        // delay the new one's first poll.
        _=Task.Run(async()=>{try{if(target.Connected)await target.PingAsync();else await target.ConnectAsync(config.Host,config.Port,PasswordStore.Unprotect(config.ProtectedPassword));}catch(Exception ex){log.Write("ProppFrexx","Instellingen niet bruikbaar ("+ex.GetType().Name+")");}finally{if(ReferenceEquals(target,client))System.Threading.Interlocked.Exchange(ref nextPoll,Environment.TickCount64+(target.Connected?5000:30000));System.Threading.Interlocked.Exchange(ref busy,0);}});
    }
    public void Execute(string id){
        if(id.Length==0||PlaybackPermission?.Invoke()==false)return;
        var match=ProppFrexxCommandProvider.Find(id);if(match?.Condition.Length>0)log.Write("ProppFrexx","Selected action: "+match.Name+" | "+id);
        log.Write("ProppFrexx",$"Cart action requested: {id}; enabled={settings.Enabled}; testing={testing}; connected={client?.Connected==true}");
        if(disposed||testing||!settings.Enabled){log.Write("ProppFrexx","Cart action skipped: integration disabled, test running or service closed.");return;}
        var target=client;if(target?.Connected!=true){log.Write("ProppFrexx","Actie overgeslagen: offline. Audio blijft onafhankelijk.");return;}
        // At most eight actions may be in flight; the ninth undoes its increment and is dropped.
        if(System.Threading.Interlocked.Increment(ref queuedActions)>8){System.Threading.Interlocked.Decrement(ref queuedActions);log.Write("ProppFrexx","Actie overgeslagen: wachtrij vol.");return;}
        _=SendAction(target,id);
    }
    private async Task SendAction(ProppFrexxClient target,string id)
    {try{if(PlaybackPermission?.Invoke()==false)return;await target.ExecuteAsync(id).ConfigureAwait(false);}finally{System.Threading.Interlocked.Decrement(ref queuedActions);}}
    public Task<bool> TestAsync(ProppFrexxSettings config,CancellationToken token)=>ProbeAsync(config,null,token);
    public Task<bool> TestPlayerAAsync(ProppFrexxSettings config,CancellationToken token)=>ProbeAsync(config,"player-a",token);
    public Task<bool> TestStandbyAsync(ProppFrexxSettings config,int player,CancellationToken token)=>player is 1 or 2?ProbeAsync(config,"standby-"+player,token):throw new ArgumentOutOfRangeException(nameof(player));
    private async Task<bool> ProbeAsync(ProppFrexxSettings config,string? action,CancellationToken token)
    {
        // A plain connection test is allowed without permission; only tests that send a command
        // are blocked.
        if(action is not null&&PlaybackPermission?.Invoke()==false){LastTestResponse="De proefperiode is niet actief.";return false;}
        if(disposed||testing){LastTestResponse="Test niet gestart: service gesloten of test bezig.";return false;}
        testing=true;
        try{
            var current=client;
            // A live client whose settings match is reused, so the test does not disturb the
            // session.
            if(current?.Connected==true&&settings.Host==config.Host&&settings.Port==config.Port&&settings.ProtectedPassword==config.ProtectedPassword){
                var existingAccepted=action is null?await current.PingAsync(token):await current.ExecuteAsync(action,token);
                LastTestResponse=current.Connected?current.LastResponse:current.Status;return existingAccepted;
            }
            // Otherwise the running client is dropped and a throwaway probe does the test; any
            // exception becomes false with only its type name reported.
            client?.Dispose();client=null;using var probe=new ProppFrexxClient(log);bool accepted;try{
                accepted=await probe.ConnectAsync(config.Host,config.Port,PasswordStore.Unprotect(config.ProtectedPassword),token);
                if(accepted&&action is not null)accepted=await probe.ExecuteAsync(action,token);
                LastTestResponse=probe.Connected?probe.LastResponse:probe.Status;
            }catch(Exception ex){accepted=false;LastTestResponse="Test mislukt: "+ex.GetType().Name;}
            // After the probe a fresh client is created with nextPoll 0 so the next Tick
            // reconnects with the saved settings.
            await probe.DisconnectAsync();if(!disposed&&settings.Enabled){client=new ProppFrexxClient(log);nextPoll=0;}return accepted;
        }finally{testing=false;}
    }
    public void Dispose(){disposed=true;client?.Dispose();}
}
