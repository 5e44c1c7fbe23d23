/*
 * Tracks the external-application sessions held in the shared clients list and moves data to and
 * from their sockets. OnAccept runs as the listener's accept callback: it stores each new socket
 * as a ClientSession, starts an asynchronous receive into OnReceive, and then schedules the next
 * accept. Send writes to sessions with a given UtilId and Stop closes and removes them. Every read
 * or change of clients happens while holding the Monitor lock on that list.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using static Pridelio.ExternalApplicationUtil.ExtUtilConnectionCommons;

namespace Pridelio.ExternalApplicationUtil;

internal sealed partial class SocketListener : IExtUtilSocketInterface
{
    /// <summary>
    /// Closes and removes every session whose UtilId equals id. The lock on clients is held
    /// for the whole pass, so Send and OnAccept cannot change the list meanwhile. Sessions with a
    /// null socket stay in the list.
    /// </summary>
    public void Stop(int id)
    {
        System.Threading.Monitor.Enter(clients);
        try
        {
            // Walking from the last index down lets RemoveAt drop the current entry without
            // shifting the entries not yet visited.
            for (int i = clients.Count - 1; i >= 0; i--)
            {
                Socket client;
                ClientSession ClientInfo;

                ClientInfo = (ClientSession)clients[i];
                if (ClientInfo.UtilId == id)
                {
                    client = ClientInfo.ClientSocket;
                    if (client != null)
                    {
                        try
                        {
                            // Shutdown with Both ends sending and receiving before Close releases
                            // the socket.
                            client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                            client.Close();
                        }
                        catch (SocketException ex)
                        {
                            ExternalApplicationUtilLogger.WriteLog("Error SocketException (This error should not appear, but is relatively common, especially if a stale socket is killed before it has properly completed): " + ex.ToString()); 
                        }
                        catch (ObjectDisposedException ex)
                        {
                            ExternalApplicationUtilLogger.WriteLog("Error ObjectDisposedException : " + ex.ToString());
                        }
                        finally
                        {
                            // Closing and removal sit in finally, so a session's socket is closed
                            // and the session leaves the list even when Shutdown or Close throws.
                            client.Close();
                            clients.RemoveAt(i);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure is logged and rethrown to the caller, and the lock is still
            // released in the finally below.
            ExternalApplicationUtilLogger.WriteLog("Logical error in Stop(int id)" + ex.ToString());
            Trace.WriteLine("ExtendedTrackingAppL1 error" + ex);
            throw ex;
        }
        finally
        {
            System.Threading.Monitor.Exit(clients);
        }
    }

    /// <summary>
    /// Completes one pending accept and then starts the next one, so the listener keeps accepting
    /// connections one at a time for as long as this chain is not broken.
    /// </summary>
    public void OnAccept(IAsyncResult result)
    {
        Socket sock = null;
        ClientSession client = null;

        try
        {
            ExternalApplicationUtilLogger.WriteLog("In AcceptConnection");
            // AsyncState carries the listening socket that was passed to BeginAccept, and
            // EndAccept on it returns the socket for the new connection.
            sock = ((Socket)result.AsyncState).EndAccept(result);

            // The sock for the new connection will be in the asyncState
            client = new ClientSession();
            client.ClientSocket = sock;

            // Adding under the lock keeps the list consistent with Send and Stop, which iterate it
            // on other threads.
            System.Threading.Monitor.Enter(clients);
            try
            {
                ExternalApplicationUtilLogger.WriteLog("Monitor.Enter(_clients) three");

                clients.Add(client);
            }
            catch (Exception ex)
            {
                ExternalApplicationUtilLogger.WriteLog("Logical error out of a try-catch(int id): " + ex.ToString());
                Trace.WriteLine("ExtendedTrackingAppL1 error" + ex);
                throw ex;
            }
            finally
            {
                System.Threading.Monitor.Exit(clients);
            }
            ExternalApplicationUtilLogger.WriteLog("OLD COMMENT type of socket6");
            // ConnectionState carries the socket and its buffer into OnReceive. Its buffer must
            // hold at least 131072 bytes, because BeginReceive rejects a size that runs past the
            // end of the buffer.
            ConnectionState connState = new ConnectionState(sock);
            
            // Handle begin receiving messages from the client. If part of a message received, will buffer it
            sock.BeginReceive(connState.buffer, 0, 131072, SocketFlags.Partial, new AsyncCallback(OnReceive), connState);

            ExternalApplicationUtilLogger.WriteLog("About to do _listener.BeginAccept(new AsyncCallback(AcceptConnection), _listener);");
            // A null listener throws here, reaches the last catch, and is logged and rethrown out
            // of the callback, so no further accept is scheduled.
            if (listenerSocket == null)
                throw new System.NullReferenceException("_listener == null");

            // OnAccept passes itself and the listener again, and that callback chain is how
            // accepting continues.
            listenerSocket.BeginAccept(new AsyncCallback(OnAccept), listenerSocket);
        }
        catch (SocketException ex)
        {
            ExternalApplicationUtilLogger.WriteLog("Error SocketExceptionr: " + ex.ToString());

            // sock is still null when EndAccept itself threw, and then there is no connection to
            // tear down.
            if (sock != null)
            {
                // A broken connection makes Shutdown throw, so it must not skip Close or escape
                // this callback.
                try
                {
                    sock.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                }
                catch (SocketException ex2)
                {
                    ExternalApplicationUtilLogger.WriteLog("Error SocketException : " + ex2.ToString());
                }
                sock.Close();
            }

            // The session may already be in the list, so it is removed to keep a dead socket out
            // of Send and Stop.
            if (client != null)
            {
                System.Threading.Monitor.Enter(clients);
                try
                {
                    clients.Remove(client);
                }
                catch (Exception ex2)
                {
                    Trace.WriteLine("ExtendedTrackingAppL1 error" + ex2);
                    throw ex2;
                }
                finally
                {
                    System.Threading.Monitor.Exit(clients);
                }
            }

            // An exception here can skip the BeginAccept call above, so Start is called whenever a
            // listener is still set.
            if (listenerSocket != null)
            {
                Start();
            }
        }
        catch (ObjectDisposedException ex)
        {
            // EndAccept throws ObjectDisposedException when the listening socket has been closed.
            // This path only drops the session and does not call Start, so accepting ends here.
            ExternalApplicationUtilLogger.WriteLog("Two Error ObjectDisposedException (one is due perhaps having just paused/resumed): " + ex.ToString());

            if (client != null)
            {
                System.Threading.Monitor.Enter(clients);
                try
                {
                    clients.Remove(client);
                }
                catch (Exception ex2)
                {
                    Trace.WriteLine("ExtendedTrackingAppL1 error" + ex2);
                    throw ex2;
                }
                finally
                {
                    System.Threading.Monitor.Exit(clients);
                }
            }
        }
        catch (Exception ex)
        {
            ExternalApplicationUtilLogger.WriteLog("Logical error out of a try-catch(int id): " + ex.ToString());
            Trace.WriteLine("ExtendedTrackingAppL1 error" + ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sends data to every session whose UtilId equals id. Returns true when at least one
    /// session matched, and false for an empty list or no match.
    /// </summary>
    public bool Send(byte[] data, int size, int id)
    {
        ExternalApplicationUtilLogger.WriteLog("entering Send");

        ClientSession client;
        // Stays false unless some session has a matching UtilId, which makes an empty list or no
        // match return false.
        bool retVal = false;

        ExternalApplicationUtilLogger.WriteLog("\n\nIn Send +++++++");

        System.Threading.Monitor.Enter(clients);
        try
        {
            ExternalApplicationUtilLogger.WriteLog("In send sending to ExtUtiliD=" + clients.Count);

            // Walks backwards so a failed session can be removed with RemoveAt while the loop
            // keeps valid indices.
            for (int i = clients.Count - 1; i >= 0; i--)
            {
                ExternalApplicationUtilLogger.WriteLog("\nClient #" + i + " in send");
                client = (ClientSession)clients[i];
                if (client != null && client.UtilId == id)
                {
                    try
                    {
                        // Set before the send, so a match counts even though a send that fails
                        // throws instead of returning.
                        retVal = true;
                        // Synchronously sends the first size bytes of data while still holding the
                        // lock, so other users of the list wait until it finishes.
                        client.ClientSocket.Send(data, size, SocketFlags.None);
                    }
                    catch (SocketException ex)
                    {
                        // The first failing session is closed and removed, and the thrown
                        // ApplicationException ends the loop. Matching sessions at lower indices
                        // then receive nothing.
                        if (client.ClientSocket != null)
                            client.ClientSocket.Close();

                        if (client != null)
                            clients.RemoveAt(i);
                        throw new System.ApplicationException("Send failed to connectionId", ex);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        // A disposed socket is only removed from the list, not closed again.
                        if (client != null)
                            clients.RemoveAt(i);
                        throw new System.ApplicationException("Send failed to connectionId", ex);
                    }
                }
                else
                {
                    if (client == null)
                    {
                        ExternalApplicationUtilLogger.WriteLog("CorneaPCToCorneaClientSocket is null");
                    }
                    else if (client.UtilId != id)
                    {
                        ExternalApplicationUtilLogger.WriteLog("Client id" + client.UtilId + " does not match known id" + id);
                    }
                }
            }
            return retVal;
        }
        catch (Exception ex)
        {
            // This also catches the ApplicationException thrown above and rethrows it after
            // logging, while the finally still releases the lock.
            ExternalApplicationUtilLogger.WriteLog("Logical error out of a try-catch: " + ex.ToString());
            Trace.WriteLine("ExtendedTrackingAppL1 error" + ex);
            throw ex;
        }
        finally
        {
            System.Threading.Monitor.Exit(clients);
        }
    }
}
