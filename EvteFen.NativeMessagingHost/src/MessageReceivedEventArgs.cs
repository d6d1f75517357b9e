/*
 * Holds a message's raw bytes in a read-only property; the array passed in is stored as given,
 * without copying.
 */
namespace EvteFen
{
	public class MessageReceivedEventArgs
	{
		public byte[] Message { get; }

		public MessageReceivedEventArgs(byte[] message)
		{
			this.Message = message;
		}
	}
}
