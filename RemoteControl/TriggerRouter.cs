/*
 * Maps each TriggerCommand to one call on the command host and wraps the outcome in a
 * TriggerResult. Action commands succeed with the command name as the message, or fail with the
 * host's error text. Status and Ping return the host's text as a success. Play is the only command
 * checked against the clip ID registry before it reaches the host.
 */
using BroadcastPlayout.RemoteControl.Models;

namespace BroadcastPlayout.RemoteControl
{
    public sealed class TriggerRouter
    {
        /// <summary>
        /// Performs every action; the router itself keeps no playback state.
        /// </summary>
        private readonly IBelteLinCommandHost _host;
        /// <summary>
        /// Used only for format checks on Play, never for tile lookup.
        /// </summary>
        private readonly ClipIdRegistry _clipIds;

        public TriggerRouter(IBelteLinCommandHost host, ClipIdRegistry clipIds)
        {
            _host = host;
            _clipIds = clipIds;
        }

        public TriggerResult Execute(TriggerCommand cmd)
        {
            switch (cmd.Type)
            {
                case TriggerCommandType.Play:
                    {
                        // A null ClipId stays null, and IsValidClipId rejects it, so the !
                        // operators only satisfy the compiler. Only the ID's format is checked;
                        // the host decides whether the clip exists.
                        var clipId = cmd.ClipId?.Trim().ToUpperInvariant();
                        if (!_clipIds.IsValidClipId(clipId!))
                            return TriggerResult.Fail("Invalid ClipID");

                        if (!_host.PlayByClipId(clipId!, out var err))
                            return TriggerResult.Fail(err);

                        // Echoes the normalized ID, so a request for "abc23" is answered with
                        // "PLAY ABC23".
                        return TriggerResult.Success($"PLAY {clipId}");
                    }

                case TriggerCommandType.Stop:
                    if (!_host.Stop(out var stopErr))
                        return TriggerResult.Fail(stopErr);
                    return TriggerResult.Success("STOP");

                case TriggerCommandType.StopAll:
                    if (!_host.StopAll(out var stopAllErr))
                        return TriggerResult.Fail(stopAllErr);
                    return TriggerResult.Success("STOPALL");

                case TriggerCommandType.Pause:
                    if (!_host.Pause(out var pauseErr))
                        return TriggerResult.Fail(pauseErr);
                    return TriggerResult.Success("PAUSE");

                case TriggerCommandType.Resume:
                    if (!_host.Resume(out var resumeErr))
                        return TriggerResult.Fail(resumeErr);
                    return TriggerResult.Success("RESUME");

                case TriggerCommandType.Next:
                    if (!_host.Next(out var nextErr))
                        return TriggerResult.Fail(nextErr);
                    return TriggerResult.Success("NEXT");

                case TriggerCommandType.Previous:
                    if (!_host.Previous(out var previousErr))
                        return TriggerResult.Fail(previousErr);
                    return TriggerResult.Success("PREVIOUS");

                case TriggerCommandType.PlaylistGo:
                    if (!_host.PlaylistGo(out var playlistGoErr))
                        return TriggerResult.Fail(playlistGoErr);
                    return TriggerResult.Success("PLAYLIST GO");

                case TriggerCommandType.PlaylistNext:
                    if (!_host.PlaylistNext(out var playlistNextErr))
                        return TriggerResult.Fail(playlistNextErr);
                    return TriggerResult.Success("PLAYLIST NEXT");

                case TriggerCommandType.PlaylistPrevious:
                    if (!_host.PlaylistPrevious(out var playlistPreviousErr))
                        return TriggerResult.Fail(playlistPreviousErr);
                    return TriggerResult.Success("PLAYLIST PREVIOUS");

                // Always reported as a success, even when the host returns error text starting
                // with "STATUS ERROR".
                case TriggerCommandType.Status:
                    return TriggerResult.Success(_host.GetStatus());
                case TriggerCommandType.Ping:
                    return TriggerResult.Success(_host.Ping());
                // Reached by any command type that has no case above.
                default:
                    return TriggerResult.Fail("Unknown command");
            }
        }
    }
}
