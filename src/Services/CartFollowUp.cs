using Zallalia.JinglePlayer.Audio;

namespace Zallalia.JinglePlayer.Services;

/// <summary>
/// Owns automatic continuation after a cart reaches its end (not after it was stopped).
/// Tick must be called periodically.
/// </summary>
internal sealed class CartFollowUp(AudioEngine audio, Action<string> execute)
{
    private readonly Dictionary<Guid, Pending> pending = [];
    public void Arm(Guid cart, AudioEngine.Voice? voice, string action)
    {
        pending.Remove(cart);
        // Standby actions run at once when armed and are never held pending.
        if (action is "standby-1" or "standby-2") { execute(action); return; }
        if (voice is not null && action.Length > 0)
            pending[cart] = new(voice, action, audio.StopGeneration, audio.CartRevision(cart));
    }
    public void Cancel(Guid cart) => pending.Remove(cart);
    public void Tick(long? now = null)
    {
        long stamp = now ?? Environment.TickCount64;
        foreach (var item in pending.ToArray())
        {
            var p = item.Value;
            var (stopped, finishedAt) = p.Voice.Completion;
            // A set stopped flag, a changed StopGeneration or revision, or unready output drops the
            // entry unrun. Otherwise the action fires once stamp is twice RequestedLatencyMs past
            // finishedAt, for example 200 ms at 100 ms.
            if (stopped || p.Generation != audio.StopGeneration
                || p.Revision != audio.CartRevision(item.Key) || !audio.OutputReady)
                pending.Remove(item.Key);
            else if (finishedAt >= 0 && unchecked(stamp - finishedAt) >= audio.RequestedLatencyMs * 2L)
            {
                pending.Remove(item.Key);
                execute(p.Action);
            }
        }
    }

    private sealed record Pending(AudioEngine.Voice Voice, string Action, long Generation, long Revision);
}
