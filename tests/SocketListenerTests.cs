using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Pridelio.CMCCommon;
using Pridelio.ExternalApplicationUtil;
using Xunit;

namespace Pridelio.ExternalApplicationUtil.Tests
{
    // The listener is a singleton that keeps its first owner, so every test shares this one and
    // the tests of this class run one after another.
    public class SocketListenerTests
    {
        private static readonly RecordingOwner Owner = new RecordingOwner();

        private static readonly SocketListener Listener = SocketListener.GetInstance(Owner);

        [Fact]
        public void StartListensOnLoopbackAtThePublishedPort()
        {
            Listener.Start();
            Assert.True(Listener.IsStarted());
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ExtUtilConnectionCommons.Port);
                Assert.True(client.Connected);
            }
        }

        // Records what it receives; a first message that is a number names the client's util.
        private sealed class RecordingOwner : IExternalUtilSocketOwnerInterface
        {
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

            public void ReceiveData(DynamicByteQueue dataQueue, ref int utilId)
            {
                byte[] bytes = new byte[dataQueue.Count];
                string text = Encoding.ASCII.GetString(bytes, 0, dataQueue.Dequeue(bytes, bytes.Length));
                this.Received.Add(utilId + ":" + text);
                if (utilId == 0)
                {
                    int.TryParse(text, out utilId);
                }
            }

            public void ConnectionStatusChanged(ExtUtilConnectionCommons.ConnectionState conState)
            {
            }
        }
    }
}
