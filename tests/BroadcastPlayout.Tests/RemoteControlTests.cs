/*
 * Drives the remote-control stack end to end: a fake command host sits behind a TriggerRouter, a
 * local handler turns text lines into TriggerCommands the way the main window does, and a
 * TcpLineListener on a free loopback port carries them between real TCP clients. The listener
 * itself is expected to send a two-line greeting, handle SUBSCRIBE and UNSUBSCRIBE, send the
 * status as an EVENT STATE line on subscribe, broadcast events only to subscribers and say goodbye
 * on Stop. Other tests check that answers and events sharing one busy connection arrive as whole
 * lines, and that the router maps each command type to its host action or a fixed error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BroadcastPlayout.RemoteControl;
using BroadcastPlayout.RemoteControl.Models;
using BroadcastPlayout.RemoteControl.Protocols;
using Xunit;

namespace BroadcastPlayout.Tests;

public class RemoteControlTests
{
    /// <summary>
    /// Upper bound for connects and line reads, so a missing reply fails the test after five
    /// seconds instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    // The command host the main window is; it plays a clip when the registry resolves its id.
    private sealed class Host : IBelteLinCommandHost
    {
        /// <summary>
        /// Handed to the router in each test, so an id registered here is one that PLAY can
        /// resolve.
        /// </summary>
        public ClipIdRegistry ClipIds = new();
        /// <summary>
        /// When set, every Do-based action fails with "&lt;name&gt; refused"; PlayByClipId ignores
        /// it.
        /// </summary>
        public bool Refuse;
        /// <summary>
        /// One entry per Do-based action call, in call order; Ping, GetStatus and PlayByClipId
        /// never add to it.
        /// </summary>
        public readonly List<string> Calls = new();
        public string? Playing;

        /// <summary>
        /// Logs the action, then succeeds with an empty error or fails with a message built from
        /// the name, e.g. Pause gives "Pause refused".
        /// </summary>
        private bool Do(string name, out string error)
        {
            Calls.Add(name);
            error = Refuse ? name + " refused" : "";
            return !Refuse;
        }

        public bool PlayByClipId(string clipId, out string error)
        {
            error = "";
            // Playing changes only when the id resolves, so a failed PLAY leaves the previous clip
            // in the status.
            if (ClipIds.TryResolveTile(clipId, out _)) { Playing = clipId; return true; }
            error = $"Clip {clipId} not found or not playable";
            return false;
        }

        public bool Stop(out string error) => Do("Stop", out error);
        public bool StopAll(out string error) => Do("StopAll", out error);
        public bool Pause(out string error) => Do("Pause", out error);
        public bool Resume(out string error) => Do("Resume", out error);
        public bool Next(out string error) => Do("Next", out error);
        public bool Previous(out string error) => Do("Previous", out error);
        public bool PlaylistGo(out string error) => Do("PlaylistGo", out error);
        public bool PlaylistNext(out string error) => Do("PlaylistNext", out error);
        public bool PlaylistPrevious(out string error) => Do("PlaylistPrevious", out error);
        /// <summary>
        /// When nothing is playing CLIPID is left empty, e.g. "STATE=STOPPED CLIPID=".
        /// </summary>
        public string GetStatus() => $"STATE={(Playing == null ? "STOPPED" : "PLAYING")} CLIPID={Playing}";
        public string Ping() => "PONG";
    }

    private static async Task<(TcpClient, StreamReader, StreamWriter)> ConnectAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Wait);
        var stream = client.GetStream();
        // Reader and writer share one stream; AutoFlush makes each WriteLineAsync reach the socket
        // at once, which matters because the test then waits for the reply.
        return (client, new StreamReader(stream, Encoding.ASCII), new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true });
    }

    private static Task<string?> ReadAsync(StreamReader reader) => reader.ReadLineAsync().WaitAsync(Wait);

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port; the probe is stopped right away so the
        // listener under test can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Tcp_clients_play_clips_by_id_and_subscribers_get_events()
    {
        // RemoteServices.ClipIds cannot be linked here (RemoteServices names the WPF-bound
        // RemoteControlManager), so the same registry class is used and a tile registered the way
        // the main window does it: AssignNew then Reserve.
        var host = new Host();
        var tile = Guid.NewGuid();
        var id = host.ClipIds.AssignNew(tile);
        host.ClipIds.Reserve(id);
        // Changes only the first character ('Y' if it was 'Z', else 'Z'), so the id keeps its
        // length and shape and passes the router's format check but differs from the one
        // registered id.
        var unknown = (id[0] == 'Z' ? "Y" : "Z") + id[1..];
        var router = new TriggerRouter(host, host.ClipIds);

        // As RemoteControlManager.OnTcpLineAsync does (its ParseLine is private there), for the
        // lines sent here: PLAY <id>, and STATUS for the subscribe snapshot.
        Task<string> OnLine(string line, string remote)
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Every verb but PLAY, including the STATUS used for the subscribe snapshot, becomes a
            // Status command; PLAY ids are upper-cased so the lower-case send below still
            // resolves.
            var cmd = parts[0].ToUpperInvariant() == "PLAY"
                ? new TriggerCommand(TriggerCommandType.Play, parts[1].Trim().ToUpperInvariant())
                : new TriggerCommand(TriggerCommandType.Status);
            var result = router.Execute(cmd);
            // Success and failure become OK or ERR lines carrying the router's message, e.g. "OK
            // PLAY <id>" or "ERR Invalid ClipID".
            return Task.FromResult(result.Ok ? $"OK {result.Message}" : $"ERR {result.Message}");
        }

        int port = FreePort();
        var listener = new TcpLineListener(port, OnLine);
        listener.Start();
        try
        {
            var (a, aIn, aOut) = await ConnectAsync(port);
            using var closeA = a;
            var (b, bIn, bOut) = await ConnectAsync(port);
            using var closeB = b;

            // Each client first gets a two-line greeting; b's greeting is read and dropped so its
            // later reads start at replies.
            Assert.Equal("BelteLin Remote API v1", await ReadAsync(aIn));
            Assert.StartsWith("Commands: PLAY <CLIPID> | STOP", await ReadAsync(aIn));
            await ReadAsync(bIn);
            await ReadAsync(bIn);

            // Sent lower-case; the expected reply carries the upper-cased id because OnLine
            // normalizes it.
            await aOut.WriteLineAsync("PLAY " + id.ToLowerInvariant());
            Assert.Equal("OK PLAY " + id, await ReadAsync(aIn));
            Assert.Equal(id, host.Playing);

            // Ids of the wrong shape stop at the router; well-formed unknown ones at the host.
            await aOut.WriteLineAsync("PLAY AB1CD");
            Assert.Equal("ERR Invalid ClipID", await ReadAsync(aIn));
            await aOut.WriteLineAsync("PLAY " + unknown);
            Assert.Equal($"ERR Clip {unknown} not found or not playable", await ReadAsync(aIn));
            Assert.Equal(id, host.Playing);

            // SUBSCRIBE is accepted padded and in lower case and answered by the listener itself,
            // which then pushes the current status with its OK prefix replaced by EVENT STATE.
            await aOut.WriteLineAsync(" subscribe ");
            Assert.Equal("OK SUBSCRIBED", await ReadAsync(aIn));
            Assert.Equal($"EVENT STATE STATE=PLAYING CLIPID={id}", await ReadAsync(aIn));

            // Only the subscriber a receives this, which is why b's next line below must be its
            // own STATUS answer.
            await listener.BroadcastEventAsync("STOPPED");
            Assert.Equal("EVENT STOPPED", await ReadAsync(aIn));
            // b never subscribed: the next line it reads is the answer to its own command.
            await bOut.WriteLineAsync("STATUS");
            Assert.Equal($"OK STATE=PLAYING CLIPID={id}", await ReadAsync(bIn));

            await aOut.WriteLineAsync("UNSUBSCRIBE");
            Assert.Equal("OK UNSUBSCRIBED", await ReadAsync(aIn));
            // Sent after a unsubscribed; had it reached a, the next line read would be EVENT
            // PAUSED rather than the STATUS answer.
            await listener.BroadcastEventAsync("PAUSED");
            await aOut.WriteLineAsync("STATUS");
            Assert.Equal($"OK STATE=PLAYING CLIPID={id}", await ReadAsync(aIn));

            // Stop is expected to send each client a goodbye line and then close, so the following
            // read returns null at end of stream.
            listener.Stop();
            Assert.Equal("Remote control disabled - disconnecting", await ReadAsync(bIn));
            Assert.Null(await ReadAsync(bIn));
        }
        finally
        {
            // Runs again after the Stop above when the test passes; it is here so a failed assert
            // still frees the port.
            listener.Stop();
        }
    }

    [Fact]
    public async Task Events_broadcast_while_a_subscriber_gets_answers_arrive_whole()
    {
        // 2000 pings and 2000 events of about 10 KB each, roughly 20 MB of events, far more than
        // the socket buffers hold.
        const int count = 2000;
        int port = FreePort();
        // STATUS feeds the subscribe snapshot, giving "EVENT STATE IDLE"; every other line, here
        // PING, is answered "OK PONG".
        var listener = new TcpLineListener(port, (line, _) => Task.FromResult(line == "STATUS" ? "OK IDLE" : "OK PONG"));
        listener.Start();
        try
        {
            var (client, input, output) = await ConnectAsync(port);
            using var close = client;
            await ReadAsync(input);
            await ReadAsync(input);
            await output.WriteLineAsync("SUBSCRIBE");
            Assert.Equal("OK SUBSCRIBED", await ReadAsync(input));
            Assert.Equal("EVENT STATE IDLE", await ReadAsync(input));

            // The answers to the client's own lines and the events share one connection; the
            // client reads nothing for a while, so writes wait on a full socket.
            var tick = "TICK " + new string('x', 10000);
            var pings = Task.Run(async () => { for (int i = 0; i < count; i++) await output.WriteLineAsync("PING"); });
            var events = Task.Run(async () => { for (int i = 0; i < count; i++) await listener.BroadcastEventAsync(tick); });
            // Lets both writers run into the full socket before any reading starts, so answers and
            // events compete for the blocked connection.
            await Task.Delay(300);

            var lines = new List<string?>();
            for (int i = 0; i < 2 * count; i++)
                lines.Add(await ReadAsync(input));
            await Task.WhenAll(pings, events);

            // Exact counts of whole lines: a torn or interleaved write would turn at least one
            // line into text that matches neither pattern.
            Assert.Equal(count, lines.Count(l => l == "OK PONG"));
            Assert.Equal(count, lines.Count(l => l == "EVENT " + tick));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Theory]
    [InlineData(TriggerCommandType.Stop, "Stop", "STOP")]
    [InlineData(TriggerCommandType.StopAll, "StopAll", "STOPALL")]
    [InlineData(TriggerCommandType.Pause, "Pause", "PAUSE")]
    [InlineData(TriggerCommandType.Resume, "Resume", "RESUME")]
    [InlineData(TriggerCommandType.Next, "Next", "NEXT")]
    [InlineData(TriggerCommandType.Previous, "Previous", "PREVIOUS")]
    [InlineData(TriggerCommandType.PlaylistGo, "PlaylistGo", "PLAYLIST GO")]
    [InlineData(TriggerCommandType.PlaylistNext, "PlaylistNext", "PLAYLIST NEXT")]
    [InlineData(TriggerCommandType.PlaylistPrevious, "PlaylistPrevious", "PLAYLIST PREVIOUS")]
    public void Router_sends_each_command_to_its_host_action_and_passes_refusals_on(
        TriggerCommandType type, string action, string reply)
    {
        var host = new Host();
        var router = new TriggerRouter(host, host.ClipIds);

        // A success reply is the command's wire form, e.g. PlaylistGo gives "PLAYLIST GO".
        Assert.Equal(TriggerResult.Success(reply), router.Execute(new TriggerCommand(type)));
        host.Refuse = true;
        // The host's error text is passed on unchanged as the failure message.
        Assert.Equal(TriggerResult.Fail(action + " refused"), router.Execute(new TriggerCommand(type)));
        // Two entries show each Execute made exactly one host call, whether refused or not.
        Assert.Equal(new[] { action, action }, host.Calls);
    }

    [Fact]
    public void Router_answers_ping_unknown_commands_and_missing_ids_without_host_actions()
    {
        var host = new Host();
        var router = new TriggerRouter(host, host.ClipIds);

        Assert.Equal(TriggerResult.Success("PONG"), router.Execute(new TriggerCommand(TriggerCommandType.Ping)));
        // 99 is outside the named command types and gets a fixed failure.
        Assert.Equal(TriggerResult.Fail("Unknown command"), router.Execute(new TriggerCommand((TriggerCommandType)99)));
        // Play with no id fails the router's id check before the host is asked, so Playing stays
        // null.
        Assert.Equal(TriggerResult.Fail("Invalid ClipID"), router.Execute(new TriggerCommand(TriggerCommandType.Play)));
        Assert.Empty(host.Calls);
        Assert.Null(host.Playing);
    }
}
