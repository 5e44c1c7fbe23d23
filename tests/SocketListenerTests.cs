/*
 * Runs the shared listener against real loopback TCP clients. Join connects a client, names its
 * util and waits until the owner records the id. The recording owner queues "utilId:text" strings,
 * and NextReceived takes them with a timeout. ReadToEnd shows what a client got before the
 * listener closed it, and "" means it was closed with nothing sent.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pridelio.CMCCommon;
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
        public void StartListensAtThePublishedPortAndStartsAgainThere()
        {
            Listener.Start();
            Assert.True(Listener.IsStarted());
            // The port is saved so the test can check that a second Start leaves it closed and
            // publishes a working one.
            int oldPort = ExtUtilConnectionCommons.Port;
            using (TcpClient util41 = Join(41))
            {
                Listener.Start();
                Assert.True(Listener.IsStarted());
                Assert.Equal("", ReadToEnd(util41));
                // Nothing listens at the old port any more, so the connect is refused.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, oldPort));
                // Joining at the newly published port proves the restarted listener accepts.
                Join(42).Close();
            }
        }

        [Fact]
        public void ReceiveHandsEachClientsBytesInOrderWithItsUtilId()
        {
            Listener.Start();
            using (TcpClient util11 = Join(11))
            using (TcpClient util12 = Join(12))
            {
                Say(util11, "one");
                // Each message arrives tagged with the id its client sent in Join.
                Assert.Equal("11:one", NextReceived());
                Say(util12, "two");
                Assert.Equal("12:two", NextReceived());
                Say(util11, "three");
                Assert.Equal("11:three", NextReceived());
                // A client that closes its side is dropped, so its util has no one to send to.
                util11.Close();
                // The sleep gives the listener time to see the close before Send is tried.
                Thread.Sleep(200);
                Assert.False(Listener.Send(Encoding.ASCII.GetBytes("gone"), 4, 11));
            }
        }

        [Fact]
        public void SendReachesOnlyTheUtilsClientsWithTheFirstLengthBytes()
        {
            Listener.Start();
            using (TcpClient util7 = Join(7))
            using (TcpClient util8 = Join(8))
            {
                // Only the first 3 bytes go out, then 2 from the next array, so util 7 should read
                // "abcde". Util 9 has no client, so Send returns false.
                Assert.True(Listener.Send(Encoding.ASCII.GetBytes("abcXXX"), 3, 7));
                Assert.True(Listener.Send(Encoding.ASCII.GetBytes("deYY"), 2, 7));
                Assert.False(Listener.Send(Encoding.ASCII.GetBytes("z"), 1, 9));
                // Stop(7) closes util 7's client, which lets ReadToEnd return instead of waiting.
                Listener.Stop(7);
                Assert.Equal("abcde", ReadToEnd(util7));
                // Util 8 received none of util 7's data.
                Assert.Equal(0, util8.Available);
            }
        }

        [Fact]
        public void StopUtilClosesOnlyThatUtilsClients()
        {
            Listener.Start();
            using (TcpClient util21 = Join(21))
            using (TcpClient util22 = Join(22))
            {
                Listener.Stop(21);
                Assert.Equal("", ReadToEnd(util21));
                // Util 22's client stays open after util 21 is stopped. Its data is read back only
                // after its own Stop closes it.
                Assert.True(Listener.Send(Encoding.ASCII.GetBytes("still"), 5, 22));
                Listener.Stop(22);
                Assert.Equal("still", ReadToEnd(util22));
            }
        }

        [Fact]
        public void StopClosesEveryClientAndTheListener()
        {
            Listener.Start();
            // The port is saved to check that the listener is closed after Stop.
            int port = ExtUtilConnectionCommons.Port;
            using (TcpClient util31 = Join(31))
            using (TcpClient util32 = Join(32))
            {
                Listener.Stop();
                Assert.Equal("", ReadToEnd(util31));
                Assert.Equal("", ReadToEnd(util32));
                // Gives the ended accept time to run its callback, which must not start again.
                Thread.Sleep(200);
                Assert.False(Listener.IsStarted());
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            }
        }

        // Connects a client and names its util by sending the id first.
        private static TcpClient Join(int utilId)
        {
            TcpClient client = new TcpClient();
            // With a receive timeout, ReadToEnd throws after 5 seconds instead of hanging if the
            // server never closes.
            client.ReceiveTimeout = 5000;
            client.Connect(IPAddress.Loopback, ExtUtilConnectionCommons.Port);
            Say(client, utilId.ToString());
            // The naming message is recorded with id 0, so Join returns only once the owner has
            // already set the id.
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
            // TryTake waits at most 5000 ms, so a missing message fails the assert instead of
            // blocking the run.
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
                // The string is built before the id changes, so the naming message shows "0:".
                string received = utilId + ":" + text;
                if (utilId == 0)
                {
                    // TryParse leaves 0 when the text is not a number, so the client stays
                    // unnamed.
                    int.TryParse(text, out utilId);
                }
                // Recorded after the id is set, so a test that has seen it can already send to it.
                this.Received.Add(received);
            }

            public void ConnectionStatusChanged(ExtUtilConnectionCommons.ConnectionState conState)
            {
            }
        }
    }
}
