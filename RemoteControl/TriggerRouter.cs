using BroadcastPlayout.RemoteControl.Models;

namespace BroadcastPlayout.RemoteControl
{
    public sealed class TriggerRouter
    {
        private readonly IBelteLinCommandHost _host;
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
                        var clipId = cmd.ClipId?.Trim().ToUpperInvariant();
                        if (!_clipIds.IsValidClipId(clipId!))
                            return TriggerResult.Fail("Invalid ClipID");

                        if (!_host.PlayByClipId(clipId!, out var err))
                            return TriggerResult.Fail(err);

                        return TriggerResult.Success($"PLAY {clipId}");
                    }

                case TriggerCommandType.Stop:
                    if (!_host.Stop(out var err1))
                        return TriggerResult.Fail(err1);
                    return TriggerResult.Success("STOP");

                case TriggerCommandType.StopAll:
                    if (!_host.StopAll(out var err2))
                        return TriggerResult.Fail(err2);
                    return TriggerResult.Success("STOPALL");

                case TriggerCommandType.Pause:
                    if (!_host.Pause(out var err3))
                        return TriggerResult.Fail(err3);
                    return TriggerResult.Success("PAUSE");

                case TriggerCommandType.Resume:
                    if (!_host.Resume(out var err4))
                        return TriggerResult.Fail(err4);
                    return TriggerResult.Success("RESUME");

                case TriggerCommandType.Next:
                    if (!_host.Next(out var err5))
                        return TriggerResult.Fail(err5);
                    return TriggerResult.Success("NEXT");

                case TriggerCommandType.Previous:
                    if (!_host.Previous(out var err6))
                        return TriggerResult.Fail(err6);
                    return TriggerResult.Success("PREVIOUS");

                case TriggerCommandType.PlaylistGo:
                    if (!_host.PlaylistGo(out var err7))
                        return TriggerResult.Fail(err7);
                    return TriggerResult.Success("PLAYLIST GO");

                case TriggerCommandType.PlaylistNext:
                    if (!_host.PlaylistNext(out var err8))
                        return TriggerResult.Fail(err8);
                    return TriggerResult.Success("PLAYLIST NEXT");

                case TriggerCommandType.PlaylistPrevious:
                    if (!_host.PlaylistPrevious(out var err9))
                        return TriggerResult.Fail(err9);
                    return TriggerResult.Success("PLAYLIST PREVIOUS");

                case TriggerCommandType.Status:
                    return TriggerResult.Success(_host.GetStatus());
                case TriggerCommandType.Ping:
                    return TriggerResult.Success(_host.Ping());
                default:
                    return TriggerResult.Fail("Unknown command");
            }
        }
    }
}
