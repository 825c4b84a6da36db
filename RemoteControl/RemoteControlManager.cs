/*
 * Connects the TCP listener to TriggerRouter. Each received line is parsed into a TriggerCommand
 * on the WPF dispatcher thread and routed. The resulting TriggerResult is formatted as an OK or
 * ERR reply. StartTcp and StopTcp own the single listener. IsRunning is set by Start or StartTcp
 * and cleared by Stop. PublishEventAsync forwards events to subscribed TCP clients only while a
 * listener exists.
 */
using BroadcastPlayout.RemoteControl.Models;
using BroadcastPlayout.RemoteControl.Protocols;
using System.Windows;
using System.Threading.Tasks;
namespace BroadcastPlayout.RemoteControl
{
    public sealed class RemoteControlManager
    {
        private readonly TriggerRouter _router;
        private TcpLineListener? _tcp;

        public RemoteControlManager(TriggerRouter router)
        {
            _router = router;
        }

        public bool IsRunning { get; private set; }

        public void Start()
        {
            // "ready" flag only; actual TCP binding is StartTcp(port)
            IsRunning = true;
        }

        public void Stop()
        {
            StopTcp();
            IsRunning = false;
        }

        /// <summary>
        /// Sends a command straight to the router, skipping parsing and the dispatcher.
        /// </summary>
        public TriggerResult TestExecute(TriggerCommand cmd) => _router.Execute(cmd);

        public void StartTcp(int port)
        {
            // Ignored while a listener exists, even if a different port is given; call StopTcp
            // first to rebind.
            if (_tcp is not null) return;

            IsRunning = true;

            _tcp = new TcpLineListener(port, OnTcpLineAsync);
            _tcp.Start();
        }

        public async Task PublishEventAsync(string message)
        {
            // Copied to a local so that a concurrent StopTcp clearing the field cannot null it
            // between the check and the call.
            var tcp = _tcp;
            if (tcp is null) return;

            await tcp.BroadcastEventAsync(message);
        }

        public void StopTcp()
        {
            if (_tcp is null) return;
            try
            {
                _tcp.Stop();
                _tcp = null;
            }
            catch { }
        }

        /// <summary>
        /// Called from the listener's per-client tasks on pool threads.
        /// </summary>
        private async Task<string> OnTcpLineAsync(string line, string remoteFrom)
        {
            // Execute on UI so MainWindow can use WPF stuff safely
            var result = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var cmd = ParseLine(line, remoteFrom);
                if (cmd is null)
                    return TriggerResult.Fail("Invalid command. Use: PLAY <CLIPID> | STOP | STOPALL | PAUSE | RESUME | NEXT | PREVIOUS | PLAYLIST GO | PLAYLIST NEXT | PLAYLIST PREVIOUS | STATUS | PING");

                // Reuse SAME router (no duplicate mapping)
                return _router.Execute(cmd);
            });

            // For example, Success("PLAY ABC23") becomes "OK PLAY ABC23", and Fail("Invalid
            // ClipID") becomes "ERR Invalid ClipID".
            return result.Ok ? $"OK {result.Message}" : $"ERR {result.Message}";
        }

        /// <summary>
        /// Splits the line on spaces and tabs and drops empty tokens; the verb and sub-verb are
        /// matched without case. Extra tokens are ignored, so "play abc23 now" gives Play with
        /// "ABC23". Returns null for a blank line, an unknown verb, PLAY or PLAYLIST without a
        /// second token, or an unknown PLAYLIST sub-verb. The clip ID is not validated here.
        /// </summary>
        private static TriggerCommand? ParseLine(string line, string remoteFrom)
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;

            var verb = parts[0].Trim().ToUpperInvariant();

            switch (verb)
            {
                case "PING":
                    return new TriggerCommand(TriggerCommandType.Ping);
                case "STATUS":
                    return new TriggerCommand(TriggerCommandType.Status);
                case "STOP":
                    return new TriggerCommand(TriggerCommandType.Stop);
                case "STOPALL":
                    return new TriggerCommand(TriggerCommandType.StopAll);
                case "PAUSE":
                    return new TriggerCommand(TriggerCommandType.Pause);
                case "RESUME":
                    return new TriggerCommand(TriggerCommandType.Resume);
                case "NEXT":
                    return new TriggerCommand(TriggerCommandType.Next);

                // PREV is accepted as a short form, both here and after PLAYLIST.
                case "PREV":
                case "PREVIOUS":
                    return new TriggerCommand(TriggerCommandType.Previous);

                case "PLAY":
                    if (parts.Length < 2) return null;
                    var clipId = parts[1].Trim().ToUpperInvariant();
                    return new TriggerCommand(TriggerCommandType.Play, clipId);

                case "PLAYLIST":
                    if (parts.Length < 2) return null;
                    var sub = parts[1].Trim().ToUpperInvariant();
                    switch (sub)
                    {
                        case "GO":
                            return new TriggerCommand(TriggerCommandType.PlaylistGo);
                        case "NEXT":
                            return new TriggerCommand(TriggerCommandType.PlaylistNext);
                        case "PREVIOUS":
                        case "PREV":
                            return new TriggerCommand(TriggerCommandType.PlaylistPrevious);
                        default:
                            return null;
                    }

                default:
                    return null;
            }
        }
    }
}
