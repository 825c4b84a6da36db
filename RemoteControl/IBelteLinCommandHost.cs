/*
 * Defines the playback and playlist operations that the remote router can invoke. Action methods
 * return true, or return false with a message in error. GetStatus and Ping return reply text.
 */
namespace BroadcastPlayout.RemoteControl
{
    public interface IBelteLinCommandHost
    {
        bool PlayByClipId(string clipId, out string error);

        bool Stop(out string error);
        bool StopAll(out string error);
        bool Pause(out string error);
        bool Resume(out string error);

        bool Next(out string error);
        bool Previous(out string error);

        bool PlaylistGo(out string error);
        bool PlaylistNext(out string error);
        bool PlaylistPrevious(out string error);

        string GetStatus();
        string Ping();
    }
}
