/*
 * Appends timestamped lines from any thread to logs/integrations.log through a bounded channel
 * that one background loop drains. Past 256 queued lines the oldest are dropped. Dispose completes
 * the channel, and Completion then ends once the queue is empty.
 */
using System.Threading.Channels;
namespace Zallalia.JinglePlayer.Services;
public sealed class IntegrationLog : IDisposable
{
    public string FilePath{get;}
    public Task Completion{get;}
    private readonly Channel<string> messages=Channel.CreateBounded<string>(new BoundedChannelOptions(256){FullMode=BoundedChannelFullMode.DropOldest});
    public IntegrationLog(string directory){FilePath=Path.Combine(directory,"logs","integrations.log");Completion=Task.Run(WriteLoop);}
    /// <summary>
    /// Line breaks become spaces, so each entry stays on one line. TryWrite never blocks the
    /// caller.
    /// </summary>
    public void Write(string source,string message)=>messages.Writer.TryWrite($"{DateTimeOffset.Now:O} [{source}] {message.Replace('\r',' ').Replace('\n',' ')}");
    private async Task WriteLoop()
    {
        await foreach(var message in messages.Reader.ReadAllAsync())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past 1 MiB the log moves to a ".1" file, replacing any earlier one. Errors are
                // swallowed so one bad write never stops the loop.
                if(File.Exists(FilePath)&&new FileInfo(FilePath).Length>1048576)File.Move(FilePath,FilePath+".1",true);
                await File.AppendAllTextAsync(FilePath,message+Environment.NewLine);
            }
            catch
            {
            }
        }
    }
    public void Dispose()=>messages.Writer.TryComplete();
}
