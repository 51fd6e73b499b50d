/*
 * Turns packed raw MIDI messages into signals and matches them against user mappings, acting only
 * on rising edges. previous holds the last value per type, channel and number. When Learn is set,
 * it receives the next qualifying signal once instead of mappings being matched.
 */
using Zallalia.JinglePlayer.Models;
namespace Zallalia.JinglePlayer.Services;
public readonly record struct MidiSignal(MidiMessageType Type,int Channel,int Number,int Value);
public sealed class MidiMappingManager
{
    private readonly Dictionary<(MidiMessageType Type,int Channel,int Number),int>previous=new();
    public Action<MidiSignal>? Learn{get;set;}
    public void Reset()=>previous.Clear();
    /// <summary>
    /// The low byte is the status and the next two bytes are data. Note-off becomes NoteOn with
    /// value 0, and the channel is 1-based. Example: raw 0x7F3C91 gives NoteOn, channel 2, number
    /// 60, value 127.
    /// </summary>
    public static MidiSignal? Decode(int raw){int status=raw&0xff,high=status&0xf0;if(high is not 0x80 and not 0x90 and not 0xb0)return null;var data1=raw>>8&0xff;var data2=raw>>16&0xff;var isCc=high==0xb0;if(data1>127||data2>127)return null;return new MidiSignal(isCc?MidiMessageType.ControlChange:MidiMessageType.NoteOn,(status&15)+1,data1,high==0x80?0:data2);}
    public IReadOnlyList<MidiMapping>Receive(int raw,IEnumerable<MidiMapping>mappings)
    {
        if(Decode(raw)is not MidiSignal s)return Array.Empty<MidiMapping>();
        var key=(s.Type,s.Channel,s.Number);var old=previous.GetValueOrDefault(key);previous[key]=s.Value;
        // A zero value is a release. A note counts only if its previous value was 0, and a
        // controller only if its value changed, so a held note or a repeated CC value fires once.
        if(s.Value==0||(s.Type==MidiMessageType.NoteOn?old>0:old==s.Value))return Array.Empty<MidiMapping>();
        if(Learn is{} learn){Learn=null;learn(s);return Array.Empty<MidiMapping>();}
        // A NoteOn mapping with value -1 matches any velocity.
        return mappings.Where(m=>m.Type==s.Type&&m.Channel==s.Channel&&m.Number==s.Number&&((m.Type==MidiMessageType.NoteOn&&m.Value==-1)||m.Value==s.Value)).ToArray();
    }
    /// <summary>
    /// Zero is excluded because Receive never matches a value-0 signal. The -1 wildcard is allowed
    /// only for notes.
    /// </summary>
    public static bool Valid(MidiMapping m)=>Enum.IsDefined(m.Action)&&Enum.IsDefined(m.Type)&&m.Channel is>=1and<=16&&m.Number is>=0and<=127&&(m.Type==MidiMessageType.NoteOn?m.Value is >=-1and<=127&&m.Value!=0:m.Value is>=1and<=127);
    /// <summary>
    /// A -1 wildcard on either side conflicts with every value on the same channel, type and
    /// number.
    /// </summary>
    public static bool Conflicts(MidiMapping a,MidiMapping b)=>a.Id!=b.Id&&a.Channel==b.Channel&&a.Type==b.Type&&a.Number==b.Number&&(a.Value==b.Value||a.Value==-1||b.Value==-1);
}
