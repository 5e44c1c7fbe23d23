/*
 * Holds one message's bytes, length and util id, timestamped in local time when constructed.
 */
using System;

namespace Pridelio.ExternalApplicationUtil
{
	public class MessageQueueItem
	{
		public byte[] Data = null;
		public int DataLen = 0;
		public int UtilId = 0;
		public DateTime TimeStamp;

		public MessageQueueItem()
		{
			this.TimeStamp = DateTime.Now;
		}
	}
}
