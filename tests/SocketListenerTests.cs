using System.Collections.Concurrent;
using System.IO;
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

        [Fact]
        public void SendReachesOnlyTheUtilsClientsWithTheFirstLengthBytes()
        {
            Listener.Start();
            using (TcpClient util7 = Join(7))
            using (TcpClient util8 = Join(8))
            {
                Assert.True(Listener.Send(Encoding.ASCII.GetBytes("abcXXX"), 3, 7));
                Assert.True(Listener.Send(Encoding.ASCII.GetBytes("deYY"), 2, 7));
                Assert.False(Listener.Send(Encoding.ASCII.GetBytes("z"), 1, 9));
                Listener.Stop(7);
                Assert.Equal("abcde", ReadToEnd(util7));
                Assert.Equal(0, util8.Available);
            }
        }

        // Connects a client and names its util by sending the id first.
        private static TcpClient Join(int utilId)
        {
            TcpClient client = new TcpClient();
            client.ReceiveTimeout = 5000;
            client.Connect(IPAddress.Loopback, ExtUtilConnectionCommons.Port);
            Say(client, utilId.ToString());
            Assert.Equal("0:" + utilId, NextReceived());
            return client;
        }

        private static void Say(TcpClient client, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        private static string NextReceived()
        {
            string received;
            Assert.True(Owner.Received.TryTake(out received, 5000));
            return received;
        }

        private static string ReadToEnd(TcpClient client)
        {
            return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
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
