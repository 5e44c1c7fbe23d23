/*
 * Callbacks for receiving a byte queue with a ref util id and for connection state changes.
 */
using Pridelio.CMCCommon;

namespace Pridelio.ExternalApplicationUtil
{
	public interface IExternalUtilSocketOwnerInterface
	{
		void ReceiveData(DynamicByteQueue dataQueue, ref int utilId);
		void ConnectionStatusChanged(ExtUtilConnectionCommons.ConnectionState conState);		
	}
}
