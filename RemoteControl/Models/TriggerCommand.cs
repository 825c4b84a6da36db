/*
 * Holds a parsed remote command: its type and, for Play, a clip ID.
 */
namespace BroadcastPlayout.RemoteControl.Models
{
    public sealed record TriggerCommand(
        TriggerCommandType Type,
        string? ClipId = null
    );
}
