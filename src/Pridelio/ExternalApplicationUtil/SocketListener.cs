/*
 * Runs a singleton TCP listener on the loopback address for external utils and passes the bytes
 * each client sends to an owner object. Start binds to a system-chosen port, publishes that port
 * through ExtUtilConnectionCommons.Port and begins accepting, with completions going to OnAccept.
 * Connected clients are kept as ClientSession entries in a shared list, and every access to that
 * list here takes a Monitor lock on it. OnReceive finds the caller's session, hands the queued
 * data and the session's util id to the owner, then starts the next receive. On any failure it
 * drops and closes that client, and Stop closes every client and then the listener.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Pridelio.ExternalApplicationUtil
{
    internal sealed partial class SocketListener : IExtUtilSocketInterface
    {
        /// <summary>
        /// Created by the first GetInstance call, so the owner given in that first call is kept and
        /// later owner arguments are ignored.
        /// </summary>
        private static SocketListener instance;

        private Socket listenerSocket;

        /// <summary>
        /// Holds ClientSession objects and is also the lock object used by Stop and OnReceive.
        /// </summary>
        private ArrayList clients;

        /// <summary>
        /// Set by Start and cleared by Stop; IsStarted only reports this flag and does not check
        /// the sockets.
        /// </summary>
        private bool started;

        private IExternalUtilSocketOwnerInterface owner;

        /// <summary>
        /// Tracks one connected client and the id of the util it belongs to, which the owner sets.
        /// </summary>
        internal sealed class ClientSession
        {
            public Socket ClientSocket;

            public int UtilId;

            /// <summary>
            /// Two sessions are equal when their hash codes match, which means when their
            /// ClientSocket hash codes match. This lets OnReceive find a stored session with
            /// IndexOf by building a fresh probe session around the same socket.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return this.GetHashCode() == obj.GetHashCode();
            }

            /// <summary>
            /// ClientSocket must be set before hashing or comparing, or this throws
            /// NullReferenceException.
            /// </summary>
            public override int GetHashCode()
            {
                return this.ClientSocket.GetHashCode();
            }
        }

        private SocketListener(IExternalUtilSocketOwnerInterface socketOwner)
        {
            this.owner = socketOwner;
            this.clients = new ArrayList();
        }

		public static SocketListener GetInstance(IExternalUtilSocketOwnerInterface socketOwner)
        {
            if (SocketListener.instance == null)
            {
                SocketListener.instance = new SocketListener(socketOwner);
            }
            return SocketListener.instance;
        }

        /// <summary>
        /// started is set before the try, so it stays true even if binding or listening then
        /// throws.
        /// </summary>
        public void Start()
        {
            this.started = true;
            try
            {
                if (this.listenerSocket != null)
                {
                    // Stop clears started and removes the client sessions it closes, so the flag
                    // is set again before the new listener is built.
                    this.Stop();
                    this.started = true;
                }
                this.listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Port 0 on loopback lets the system pick a free port, read back after Bind and
                // published.
                this.listenerSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // The backlog of pending connections comes from
                // ExtUtilConnectionCommons.MaxConnections.
                this.listenerSocket.Listen(ExtUtilConnectionCommons.MaxConnections);
                this.listenerSocket.BeginAccept(new AsyncCallback(this.OnAccept), this.listenerSocket);
                // Clients can only learn the listening port from this value once Bind has run.
                ExtUtilConnectionCommons.Port = ((IPEndPoint)this.listenerSocket.LocalEndPoint).Port;
            }
            catch (SocketException ex)
            {
                // Socket errors are rethrown wrapped in ApplicationException, while other errors
                // are logged and rethrown.
                throw new ApplicationException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754930755) + ex.ToString());
                throw ex;
            }
        }

        public void Stop()
        {
            this.started = false;
            Monitor.Enter(this.clients);
            try
            {
                // Walking backwards keeps RemoveAt from shifting entries not yet visited; with 3
                // sessions, indexes 2, 1 and 0 are removed in turn.
                for (int i = this.clients.Count - 1; i >= 0; i--)
                {
                    Socket socket = ((ClientSession)this.clients[i]).ClientSocket;
                    if (socket != null)
                    {
                        try
                        {
                            socket.Shutdown(SocketShutdown.Both);
                            socket.Close();
                        }
                        catch (SocketException ex)
                        {
                            ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754931587) + ex.ToString());
                        }
                        catch (ObjectDisposedException ex)
                        {
                            ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754931709) + ex.ToString());
                        }
                        finally
                        {
                            // Runs even when Shutdown or Close threw, so the socket is closed and
                            // its entry removed anyway. Entries whose ClientSocket is null are
                            // skipped and stay in the list.
                            socket.Close();
                            this.clients.RemoveAt(i);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754931460) + ex.ToString());
                throw ex;
            }
            finally
            {
                Monitor.Exit(this.clients);
            }
            // The listener is closed after the client lock is released, and listenerSocket keeps
            // its reference afterwards.
            if (this.listenerSocket != null)
            {
                try
                {
                    this.listenerSocket.Close();
                }
                catch (SocketException ex)
                {
                    ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754931587) + ex.ToString());
                }
                catch (Exception ex)
                {
                    ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754931460) + ex.ToString());
                    throw ex;
                }
            }
        }

        public void OnReceive(IAsyncResult result)
        {
            ExtUtilConnectionCommons.ReceiveState state = (ExtUtilConnectionCommons.ReceiveState)result.AsyncState;
            try
            {
                int received = state.ClientSocket.EndReceive(result);
                ClientSession session;
                Monitor.Enter(this.clients);
                try
                {
                    // The probe session only carries the socket; IndexOf matches it against stored
                    // sessions through Equals.
                    session = new ClientSession();
                    session.ClientSocket = state.ClientSocket;
                    int index = this.clients.IndexOf(session);
                    if (index != -1)
                    {
                        session = this.clients[index] as ClientSession;
                    }
                    else
                    {
                        // A socket with no stored session ends up in the catch below, which closes
                        // it.
                        throw new InvalidOperationException(StringTable.ba(754932416));
                    }
                }
                finally
                {
                    Monitor.Exit(this.clients);
                }
                if (received > 0)
                {
                    // Only the first received bytes of the buffer are queued.
                    state.DataQueue.Enqueue(state.ReceiveBuffer, received);
                    // UtilId is passed by ref so the util id the owner sets is kept on the stored
                    // session between receives from this client.
                    this.owner.ReceiveData(state.DataQueue, ref session.UtilId);
                }
                else if (DateTime.Now - state.StartTime < TimeSpan.FromMilliseconds(2.0))
                {
                    Thread.Sleep(20);
                }
                // Zero bytes means the client closed its side: the catch below drops and closes
                // the session instead of receiving again.
                if (received == 0)
                {
                    throw new SocketException((int)SocketError.Disconnecting);
                }
                // Each receive gets a new ReceiveState that shares the same buffer and asks for up
                // to 131072 bytes. Its completion calls OnReceive again, so for each client one
                // receive follows another.
                state.ClientSocket.BeginReceive(state.ReceiveBuffer, 0, 131072, SocketFlags.Partial, new AsyncCallback(this.OnReceive), new ExtUtilConnectionCommons.ReceiveState(state.ClientSocket, state.ReceiveBuffer));
            }
            catch (Exception ex)
            {
                // Any failure, including an owner exception or a zero-byte read, removes every
                // session holding this socket by reference and closes the socket. The exception is
                // logged and not rethrown, so no further receive is started for this client.
                Monitor.Enter(this.clients);
                try
                {
                    for (int i = this.clients.Count - 1; i >= 0; i--)
                    {
                        if (((ClientSession)this.clients[i]).ClientSocket == state.ClientSocket)
                        {
                            this.clients.RemoveAt(i);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this.clients);
                }
                if (state != null && state.ClientSocket != null)
                {
                    try
                    {
                        state.ClientSocket.Close();
                    }
                    catch (SocketException ex2)
                    {
                        ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754932272) + ex2.ToString());
                    }
                    catch (ObjectDisposedException ex2)
                    {
                        ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754932343) + ex2.ToString());
                    }
                }
                ExternalApplicationUtilLogger.WriteLog(StringTable.ba(754933123) + ex.ToString());
            }
        }

        public bool IsStarted()
        {
            return this.started;
        }
    }
}
