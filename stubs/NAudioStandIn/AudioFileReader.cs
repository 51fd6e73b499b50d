// Stands in for NAudio 2.2.1's AudioFileReader (NAudio.dll), which decodes through Windows' Media Foundation or ACM.
// WAV is read by NAudio.Core's WaveFileReader, MP3 by NLayer; both come out as IEEE float at the file's own rate and
// channel count. An unreadable file throws from the constructor.
using NLayer;

namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly MpegFile? mp3;
    private readonly WaveFileReader? wav;
    private readonly ISampleProvider? wavSamples;

    public AudioFileReader(string path)
    {
        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            mp3 = new MpegFile(path);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mp3.SampleRate, mp3.Channels);
        }
        else
        {
            wav = new WaveFileReader(path);
            try
            {
                // A WAVE_FORMAT_EXTENSIBLE header (e.g. 24-bit) is read as the PCM or float encoding its sub-format names.
                var format = wav.WaveFormat;
                if (format.Encoding == WaveFormatEncoding.Extensible && format is WaveFormatExtraData { ExtraSize: >= 22 } extensible)
                    format = WaveFormat.CreateCustomFormat((WaveFormatEncoding)BitConverter.ToUInt16(extensible.ExtraData, 6),
                        format.SampleRate, format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample);
                wavSamples = new RawSourceWaveStream(wav, format).ToSampleProvider();
            }
            catch { wav.Dispose(); throw; }
            WaveFormat = wavSamples.WaveFormat;
        }
    }

    public override WaveFormat WaveFormat { get; }
    /// <summary>In bytes of the float output.</summary>
    public override long Length => mp3?.Length ?? wav!.SampleCount * WaveFormat.BlockAlign;
    public override long Position
    {
        get => mp3?.Position ?? wav!.Position / wav.BlockAlign * WaveFormat.BlockAlign;
        set { if (mp3 is not null) mp3.Position = value; else wav!.Position = value / WaveFormat.BlockAlign * wav.BlockAlign; }
    }

    public int Read(float[] buffer, int offset, int count) => mp3?.ReadSamples(buffer, offset, count) ?? wavSamples!.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
    {
        var samples = new float[count / 4];
        int read = Read(samples, 0, samples.Length);
        Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
        return read * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { mp3?.Dispose(); wav?.Dispose(); }
        base.Dispose(disposing);
    }
}
