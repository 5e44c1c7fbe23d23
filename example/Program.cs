/*
 * A console host starts the listener singleton with itself as owner, then prints each message its
 * clients send. Lines read from standard input become Send, Stop and Start calls on the listener.
 * A client's first message, if it is a number, names the util it belongs to.
 */
using System;
using System.Text;
using Pridelio.CMCCommon;

namespace Pridelio.ExternalApplicationUtil.Example
{
    /// <summary>
    /// Plays the host program: as the owner it prints what the utils send, and lines from standard
    /// input drive the listener.
    /// </summary>
    internal class Program : IExternalUtilSocketOwnerInterface
    {
        /// <summary>
        /// A client names its util by sending its id first.
        /// </summary>
        public void ReceiveData(DynamicByteQueue dataQueue, ref int utilId)
        {
            byte[] bytes = new byte[dataQueue.Count];
            // Dequeue returns how many bytes it took, and only that many are decoded. TrimEnd
            // drops trailing whitespace such as a terminal's line ending, so "5\r\n" prints as
            // "5".
            string text = Encoding.ASCII.GetString(bytes, 0, dataQueue.Dequeue(bytes, bytes.Length)).TrimEnd();
            int id;
            // The id can only be set while utilId is still 0. For example, "5" sets it to 5 and
            // prints "util 5 joined", and a later "hi" prints "util 5: hi". A first message that
            // is not a number prints as "util 0: ...".
            if (utilId == 0 && int.TryParse(text, out id))
            {
                utilId = id;
                Console.WriteLine("util " + id + " joined");
            }
            else
            {
                Console.WriteLine("util " + utilId + ": " + text);
            }
        }

        public void ConnectionStatusChanged(ExtUtilConnectionCommons.ConnectionState conState)
        {
        }

        private static void Main()
        {
            SocketListener listener = SocketListener.GetInstance(new Program());
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ExtUtilConnectionCommons.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // send N TEXT, stop N, stop or start
                string[] words = line.Split(new char[] { ' ' }, 3);
                // The split is capped at 3 parts, so spaces inside TEXT survive: "send 4 hello
                // world" gives "send", "4" and "hello world". int.Parse throws FormatException on
                // a non-numeric N, and nothing here catches it.
                if (words[0] == "send" && words.Length == 3)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(words[2]);
                    // Prints the bool that Send returns, which the tests show is false when no
                    // client has that util id.
                    Console.WriteLine(listener.Send(bytes, bytes.Length, int.Parse(words[1])));
                }
                else if (words[0] == "stop" && words.Length == 2)
                {
                    listener.Stop(int.Parse(words[1]));
                }
                else if (words[0] == "stop")
                {
                    listener.Stop();
                    Console.WriteLine(listener.IsStarted());
                }
                else if (words[0] == "start")
                {
                    listener.Start();
                    Console.WriteLine("listening on 127.0.0.1:" + ExtUtilConnectionCommons.Port);
                }
            }
            // ReadLine returns null at the end of input, and the listener is stopped before Main
            // returns.
            listener.Stop();
        }
    }
}
