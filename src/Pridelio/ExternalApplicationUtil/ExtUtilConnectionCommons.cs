using System;
using System.Net.Sockets;
using Pridelio.CMCCommon;

namespace Pridelio.ExternalApplicationUtil
{
    public class ExtUtilConnectionCommons
    {
        /// <summary>
        /// The listen backlog.
        /// </summary>
        public const int MaxConnections = 10;

        /// <summary>
        /// The port the listener bound to, published by Start.
        /// </summary>
        public static int Port;

        /// <summary>
        /// State of one receive: when it was made, the client socket, the receive buffer and a new
        /// queue for the bytes this receive gets.
        /// </summary>
        public class ReceiveState
        {
            public DateTime StartTime;
            public Socket ClientSocket;
            public byte[] ReceiveBuffer;
            public DynamicByteQueue DataQueue;

            public ReceiveState(Socket socket, byte[] buffer)
            {
                this.StartTime = DateTime.Now;
                this.ClientSocket = socket;
                this.ReceiveBuffer = buffer;
                this.DataQueue = new DynamicByteQueue();
            }
        }

        public class ConnectionState : ReceiveState
        {
            public ConnectionState(Socket socket) : base(socket, new byte[131072])
            {
            }

            public byte[] buffer
            {
                get { return this.ReceiveBuffer; }
            }
        }
    }
}
