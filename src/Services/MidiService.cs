/*
 * Connects to one MIDI input chosen by key and queues its raw messages for polling. Run wakes
 * every two seconds and snapshots the settings under gate. It reopens the device when the
 * generation, the device index or the fault flag changes, and it updates Status. Each message is
 * stamped with a tick and a generation. TryRead discards events older than 500 ms or from an
 * earlier configuration. ConnectionEpoch grows on each connect, each dropped event and each
 * discarded stale event, so callers can detect gaps.
 */
using NAudio.Midi;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using Zallalia.JinglePlayer.Models;
namespace Zallalia.JinglePlayer.Services;
public sealed record MidiDevice(string Key,string Name,int Index){public override string ToString()=>Name;}
public sealed class WindowsMidiBackend:IMidiBackend
{
    /// <summary>
    /// Identical devices share a manufacturer:product:name family and get a running count. The
    /// second gets key suffix ":1" and display suffix "(2)".
    /// </summary>
    public IReadOnlyList<MidiDevice>Devices(){var list=new List<MidiDevice>();var numbers=new Dictionary<string,int>();for(int i=0;i<MidiIn.NumberOfDevices;i++){var d=MidiIn.DeviceInfo(i);var family=$"{d.Manufacturer}:{d.ProductId}:{d.ProductName}";var number=numbers.GetValueOrDefault(family);numbers[family]=number+1;list.Add(new(family+":"+number,d.ProductName+(number==0?"":$" ({number+1})"),i));}return list;}
    public IMidiInput Open(int index)=>new Input(index);
    private sealed class Input:IMidiInput{private readonly MidiIn input;public event Action<int>? Message;public event Action? Fault;public Input(int index){input=new MidiIn(index);input.MessageReceived+=(_,e)=>Message?.Invoke(e.RawMessage);input.ErrorReceived+=(_,_)=>Fault?.Invoke();}public void Start()=>input.Start();public void Dispose(){try{input.Stop();}finally{input.Dispose();}}}
}
public sealed class MidiService:IDisposable
{
    private readonly IMidiBackend backend;private readonly IntegrationLog log;private readonly CancellationTokenSource lifetime=new();private readonly object gate=new();
    private readonly Channel<(int Raw,long Tick,int Generation)>events;
    private int connectionEpoch;public int ConnectionEpoch=>Volatile.Read(ref connectionEpoch);
    private bool enabled;private string key="";private int generation;public string Status{get;private set;}="MIDI uitgeschakeld";public Task Completion{get;}
    /// <summary>
    /// The channel's drop callback bumps the epoch whenever the oldest queued event is discarded.
    /// </summary>
    public MidiService(IntegrationLog log,IMidiBackend? backend=null){this.log=log;this.backend=backend??new WindowsMidiBackend();events=Channel.CreateBounded<(int,long,int)>(new BoundedChannelOptions(256){FullMode=BoundedChannelFullMode.DropOldest},_=>Interlocked.Increment(ref connectionEpoch));Completion=Task.Run(Run);}
    public Task<IReadOnlyList<MidiDevice>>DetectAsync()=>Task.Run(backend.Devices);
    /// <summary>
    /// Bumping generation makes Run reopen the input and makes TryRead ignore events queued under
    /// the old settings.
    /// </summary>
    public void Configure(bool active,string deviceKey){lock(gate){enabled=active;key=deviceKey;generation++;}}
    /// <summary>
    /// Every stale event skipped here also bumps the epoch.
    /// </summary>
    public bool TryRead(out int raw){while(events.Reader.TryRead(out var e)){if(e.Generation==Volatile.Read(ref generation)&&Environment.TickCount64-e.Tick<500){raw=e.Raw;return true;}Interlocked.Increment(ref connectionEpoch);}raw=0;return false;}
    private async Task Run()
    {IMidiInput?input=null;int openedGeneration=-1,openedIndex=-1;bool failed=false;
        try{while(!lifetime.IsCancellationRequested){string selected;int version;bool on;lock(gate){on=enabled;selected=key;version=generation;}
                try{
                    var device=on?backend.Devices().FirstOrDefault(d=>d.Key==selected):null;
                    // The old input is closed first, so the branch below opens a fresh one in the
                    // same pass.
                    if(input is not null&&(version!=openedGeneration||device?.Index!=openedIndex||Volatile.Read(ref failed))){input.Dispose();input=null;}
                    if(!on)SetStatus("MIDI uitgeschakeld");
                    else if(device is null)SetStatus("MIDI-apparaat niet beschikbaar; opnieuw zoeken...");
                    else if(input is null){Interlocked.Increment(ref connectionEpoch);input=backend.Open(device.Index);openedIndex=device.Index;openedGeneration=version;Volatile.Write(ref failed,false);input.Message+=raw=>events.Writer.TryWrite((raw,Environment.TickCount64,version));
// The handler captured version, so events carry the generation the input was opened for. A fault
// only sets failed, and the next pass disposes and reopens the input.
input.Fault+=()=>Volatile.Write(ref failed,true);input.Start();SetStatus("Verbonden: "+device.Name);}
                }catch(Exception ex){try{input?.Dispose();}catch{}input=null;SetStatus("MIDI-fout: "+ex.Message);}
                // Dispose cancels this delay, which ends the loop. The finally block then releases
                // the input and completes the channel.
                await Task.Delay(2000,lifetime.Token).ConfigureAwait(false);
            }
        }catch(OperationCanceledException){}finally{try{input?.Dispose();}catch{}events.Writer.TryComplete();}
    }
    /// <summary>
    /// Only changes are logged, so repeated passes add no duplicate lines.
    /// </summary>
    private void SetStatus(string text){if(Status==text)return;Status=text;log.Write("MIDI",text);}
    /// <summary>
    /// Completion ends after Run's cleanup has run.
    /// </summary>
    public void Dispose()=>lifetime.Cancel();
}
