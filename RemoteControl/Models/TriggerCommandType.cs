/*
 * Names remote trigger commands; implicit values follow declaration order, from Play as 0 to Ping
 * as 11.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BroadcastPlayout.RemoteControl.Models
{
    public enum TriggerCommandType { Play, Stop, StopAll, Pause, Resume, Next, Previous, PlaylistGo, PlaylistNext, PlaylistPrevious, Status, Ping }
}
