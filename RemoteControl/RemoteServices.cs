/*
 * Gives static access to the remote manager and the shared clip ID registry. Events are dropped
 * while no manager is set.
 */
namespace BroadcastPlayout.RemoteControl
{
    public static class RemoteServices
	{
		public static RemoteControlManager? Remote { get; internal set; } = null;
        public static ClipIdRegistry ClipIds { get; internal set; } = new();

		public static Task PublishEventAsync(string message)
		{
			if (Remote == null) return Task.CompletedTask;
			return Remote.PublishEventAsync(message);
		}
    }
}
