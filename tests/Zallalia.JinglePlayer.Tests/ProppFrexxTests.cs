/*
 * Tests ProppFrexxClient, ExternalActionService, CartFollowUp and the integration settings dialog
 * against a loopback TcpListener, which Serve turns into a scripted server. Frames end with a
 * blank line (CRLF CRLF), each frame received is queued in received, and replies follow the script
 * given per test. A concurrent queue is used because server tasks enqueue while the test thread
 * reads. Voice builds a tiny voice, and End plays it through so its completion time can drive
 * CartFollowUp.Tick.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NAudio.Wave;
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;
using Zallalia.JinglePlayer.UI;

using static Zallalia.JinglePlayer.Tests.ControlTree;

namespace Zallalia.JinglePlayer.Tests;

public sealed class ProppFrexxTests : IDisposable
{
    /// <summary>
    /// Four floats at 48 kHz stereo make two frames, so a single read exhausts the voice.
    /// </summary>
    private static AudioEngine.Voice Voice() => new(new float[4], WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2), 1);
    /// <summary>
    /// Reading all four floats finishes the voice, so its Completion carries the FinishedAt time
    /// that Tick is compared against.
    /// </summary>
    private static long End(AudioEngine.Voice voice) { voice.Read(new float[4], 0, 4); return voice.Completion.FinishedAt; }

    /// <summary>
    /// Port 0 lets the system choose a free port; Port reads it back after Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zjp-pf-" + Guid.NewGuid().ToString("N"));
    private readonly IntegrationLog log;
    private readonly ConcurrentQueue<string> received = new();
    private int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public ProppFrexxTests() { listener.Start(); log = new IntegrationLog(folder); }
    public void Dispose() { listener.Stop(); log.Dispose(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>Serves connections in turn: each frame goes to received and gets the next reply ("OK" when none is
    /// left, nothing for null or BYE); '|' splits a reply over two writes.</summary>
    private void Serve(params string?[] replies) => _ = Task.Run(async () =>
    {
        // next lives outside the accept loop, so a client that reconnects continues with the
        // following scripted reply.
        for (var next = 0; ;)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream(); var text = ""; var buffer = new byte[256];
            for (int end, n; ;)
            {
                while ((end = text.IndexOf("\r\n\r\n")) < 0 && (n = await stream.ReadAsync(buffer, 0, 256)) > 0) text += Encoding.UTF8.GetString(buffer, 0, n);
                if (end < 0) break;
                received.Enqueue(text.Substring(0, end)); text = text.Substring(end + 4);
                // A BYE frame gets no reply. A null in the script also sends nothing, which is how
                // a test makes the client time out.
                var reply = received.Last() == "BYE " ? null : next < replies.Length ? replies[next++] : "OK";
                // For example, "O|K" is written as "O", then "K" with the terminator, 100 ms
                // apart, so the client must join a reply that arrives in pieces.
                foreach (var part in reply is null ? [] : (reply + "\r\n\r\n").Split('|')) { await stream.WriteAsync(Encoding.UTF8.GetBytes(part), 0, part.Length); await Task.Delay(100); }
            }
        }
    });

    private static void Until(Func<bool> done)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then asserts once more so a timeout
        // is reported as a failure.
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    [Fact]
    public async Task ClientAuthorisesKeepsTheConnectionAfterAnErrorTakesSplitRepliesAndTimesOut()
    {
        // Replies in order: an error for the wrong password, OK for the right one, a split OK for
        // the ping, an error for "next", OK for standby, and silence for the last ping. "nope"
        // never reaches the server, as the received list shows.
        Serve("ERROR wrong password", "OK", "O|K", "ERROR no current playlist", "OK", null);
        using var client = new ProppFrexxClient(log) { Timeout = TimeSpan.FromMilliseconds(500) };
        Assert.False(await client.ConnectAsync("127.0.0.1", Port, "fout"));
        Assert.Equal(("Fout: verbinding of authenticatie mislukt", false), (client.Status, client.Connected));
        Assert.True(await client.ConnectAsync("127.0.0.1", Port, "geheim42"));
        Assert.True(await client.PingAsync());
        Assert.False(await client.ExecuteAsync("next"));
        // An ERROR reply fails the command but keeps the connection, unlike a failed
        // authorisation.
        Assert.Equal(("Fout: ERROR no current playlist", true), (client.Status, client.Connected));
        Assert.True(await client.ExecuteAsync("standby-1-play"));
        Assert.False(await client.ExecuteAsync("nope"));
        var ping = client.PingAsync();
        // The 500 ms timeout must end the ping well within five seconds, so a hang fails the test
        // instead of blocking it.
        Assert.Same(ping, await Task.WhenAny(ping, Task.Delay(5000)));
        Assert.Equal((false, "Fout: verbindingstimeout of geannuleerd", false), (await ping, client.Status, client.Connected));
        // "next" becomes PLS_CURRENT_PLAY_NEXT and "standby-1-play" becomes STANDBY_PLAY 1.
        // Commands without an argument still end with a space.
        Assert.Equal(["AUTHORIZATION fout", "AUTHORIZATION geheim42", "PING ", "PLS_CURRENT_PLAY_NEXT ", "STANDBY_PLAY 1", "PING "], received);
        // Disposing the log and awaiting Completion lets pending writes reach the file before it
        // is read.
        log.Dispose(); await log.Completion;
        var text = File.ReadAllText(Path.Combine(folder, "logs", "integrations.log"));
        Assert.Contains("AUTHORIZATION [REDACTED]", text);
        Assert.DoesNotContain("geheim42", text);
    }

    [Fact]
    public async Task CartActionsReachProppFrexxOnlyWhenAllowedEnabledAndConnected()
    {
        Serve();
        var allowed = true;
        using var service = new ExternalActionService(log) { PlaybackPermission = () => allowed };
        using var audio = new AudioEngine(new TestSink());
        var followUp = new CartFollowUp(audio, service.Execute);
        // Armed before Configure, and again before the first Tick connects, these actions reach
        // nothing, because received holds no frame for them.
        followUp.Arm(Guid.NewGuid(), null, "standby-1");
        var settings = new ProppFrexxSettings { Enabled = true, Port = Port, ProtectedPassword = PasswordStore.Protect("geheim42") };
        service.Configure(settings);
        followUp.Arm(Guid.NewGuid(), null, "standby-1");
        // Tick drives the connection, so the test waits until the status shows it is connected.
        service.Tick();
        Until(() => service.Status == "Verbonden");
        Assert.True(await service.TestAsync(settings, default));
        Assert.Equal("OK", service.LastTestResponse);
        // PlaybackPermission is read on each action, so turning it off refuses both the armed cart
        // and the standby test locally without sending a frame.
        allowed = false;
        followUp.Arm(Guid.NewGuid(), null, "standby-1");
        Assert.False(await service.TestStandbyAsync(settings, 1, default));
        Assert.Equal("De proefperiode is niet actief.", service.LastTestResponse);
        allowed = true;
        Assert.True(await service.TestStandbyAsync(settings, 1, default));
        followUp.Arm(Guid.NewGuid(), null, "standby-2");
        // The standby-2 action goes out when armed, while standby-1-play tied to a voice is sent
        // only when Tick passes the voice's end plus 40.
        var voice = Voice(); followUp.Arm(Guid.NewGuid(), voice, "standby-1-play"); followUp.Tick(End(voice) + 40);
        Until(() => received.Count == 5);
        Assert.Equal(["AUTHORIZATION geheim42", "PING ", "STANDBY_PLAYPAUSE 1", "STANDBY_PLAYPAUSE 2", "STANDBY_PLAY 1"], received);
    }

    [Fact]
    public void FollowUpStartsOnlyAfterTheNaturalEnd()
    {
        using var audio = new AudioEngine(new TestSink());
        List<string> sent = [];
        var followUp = new CartFollowUp(audio, sent.Add);
        var (carts, voices) = (new Guid[5].Select(_ => Guid.NewGuid()).ToArray(), new int[5].Select(_ => Voice()).ToArray());
        // Four start actions wait for their voice's natural end, while standby-2 is sent as soon
        // as it is armed.
        for (var i = 0; i < 5; i++) followUp.Arm(carts[i], voices[i], i < 4 ? "start-" + i : "standby-2");
        Assert.Equal(["standby-2"], sent);
        // Three ways to lose a follow-up: voice 1 is stopped early, cart 2 is cancelled, and cart
        // 3 is unloaded from the engine. Only cart 0 is left to fire.
        voices[1].Stop(0); followUp.Cancel(carts[2]); audio.Unload(carts[3]);
        var end = voices.Select(End).ToArray()[0];
        // At 39 past the end nothing is sent. At 40, start-0 fires, and the later Tick at 80 does
        // not send it again.
        followUp.Tick(end + 39);
        Assert.Equal(["standby-2"], sent);
        followUp.Tick(end + 40); followUp.Tick(end + 80);
        Assert.Equal(["standby-2", "start-0"], sent);
        followUp.Arm(carts[0], voices[0] = Voice(), "start-0");
        // StopAll ends the re-armed voice before its natural end, so start-0 is not sent a second
        // time.
        audio.StopAll(); followUp.Tick(End(voices[0]) + 40);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void SettingsRefuseAMissingPortAndStoreThePasswordProtected()
    {
        using var midi = new MidiService(log);
        using var service = new ExternalActionService(log);
        var profile = new Profile();
        // Each round opens a new dialog on the Draft of the round before, so it checks what the
        // previous save stored.
        for (var round = 0; round < 3; round++)
        {
            using var dialog = new IntegrationSettingsDialog(profile, midi, new MidiMappingManager(), service);
            dialog.Show();
            All(dialog).OfType<TabControl>().Single().SelectedIndex = 3;
            void Click(string caption) => All(dialog).OfType<Button>().First(b => b.Text == caption).PerformClick();
            All(dialog).OfType<CheckBox>().Single(c => c.Text.StartsWith("ProppFrexx")).Checked = true;
            // In round 0 the integration is switched on with no port, so saving shows the host and
            // port message in the wide label. Port 1 and the password are then filled in.
            if (round == 0)
            {
                Click("Opslaan");
                Assert.Equal("Vul een host en poort (1-65535) in.", All(dialog).OfType<Label>().Single(l => l.MaximumSize.Width == 620).Text);
                All(dialog).OfType<NumericUpDown>().Single(n => n.Maximum == 65535).Value = 1;
                All(dialog).OfType<TextBox>().Single(b => b.UseSystemPasswordChar).Text = "geheim42";
            }
            // Round 1 saves without changes and the password survives. Round 2 clears it, so it
            // comes back empty after Unprotect.
            if (round == 2) Click("Wachtwoord wissen");
            Click("Opslaan");
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            profile = dialog.Draft;
            Assert.Equal(round < 2 ? "geheim42" : "", PasswordStore.Unprotect(profile.ProppFrexx.ProtectedPassword));
        }
    }
}
