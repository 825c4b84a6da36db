/*
 * Lists the stages of a media import and the sources that can trigger playback.
 */
namespace BroadcastPlayout
{
    public enum ImportStage
    {
        Copying,
        NormalizingPass1,
        NormalizingPass2,
        Adding,
        Skipped,
        Done
    }

    public enum TriggerSource
    {
        UI,
        Remote,
        Playlist
    }
}
