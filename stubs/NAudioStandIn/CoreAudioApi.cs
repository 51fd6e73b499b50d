// Stands in for NAudio 2.2.1's endpoint enumeration (NAudio.Wasapi.dll, Windows' MMDevice API over COM).
// There is one render endpoint, the stand-in output that WasapiOut plays to.
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }
public enum DeviceState { Active = 1 }
public enum Role { Console, Multimedia, Communications }
public enum AudioClientShareMode { Shared, Exclusive }

public class MMDevice(string id, string friendlyName) : IDisposable
{
    public string ID { get; } = id;
    public string FriendlyName { get; } = friendlyName;
    public void Dispose() { }
}

public class MMDeviceEnumerator : IDisposable
{
    private const string StandInId = "standin-render-0";

    /// <summary>
    /// Capture, or a mask without Active, gives no devices here, whereas NAudio lists the machine's
    /// real endpoints through COM.
    /// </summary>
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
        dataFlow != DataFlow.Capture && stateMask.HasFlag(DeviceState.Active) ? [StandIn()] : [];
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        dataFlow != DataFlow.Capture ? StandIn() : throw new COMException("Geen opname-apparaat.", unchecked((int)0x80070490));
    public MMDevice GetDevice(string id) =>
        id == StandInId ? StandIn() : throw new COMException("Audio-apparaat niet gevonden: " + id, unchecked((int)0x80070490));
    public void Dispose() { }

    private static MMDevice StandIn() => new(StandInId, "Stand-in audio-uitgang (ZALLALIA_AUDIO_CAPTURE)");
}
