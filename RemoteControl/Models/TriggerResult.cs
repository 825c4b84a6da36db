/*
 * Holds the outcome of a routed command: a success flag and a message, built through Success or
 * Fail.
 */
namespace BroadcastPlayout.RemoteControl.Models
{
    public sealed record TriggerResult(
        bool Ok,
        string Message
    )
    {
        public static TriggerResult Success(string message = "OK") => new(true, message);
        public static TriggerResult Fail(string message) => new(false, message);
    }
}
