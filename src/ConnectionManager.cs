/*
 * Tracks accepted client connections in a shared list and sends to or closes them by destination
 * address. OnAccept completes an asynchronous accept, adds a new ClientConnection to the list,
 * starts an asynchronous receive that calls OnReceive, and then starts the next accept on ln, so
 * accepts keep chaining. Send and Stop walk the same list under a lock on it and drop entries
 * whose socket fails or is closed. The ln listener must not be null when an accept completes, or
 * the chain stops with an exception.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Pridelio.ExternalApplicationUtil;

sealed partial class ConnectionManager:IExtUtilSocketInterface 
{
    /// <summary>
    /// Closes every entry whose address equals destinationAddress, not just the first, because the
    /// loop keeps going after a match; unexpected exceptions are logged and rethrown once the lock
    /// is released.
    /// </summary>
    public void Stop(int destinationAddress)
    {
        Monitor.Enter(sockets);
        try
        {
            // Walking backward keeps RemoveAt safe: with Count 3, removing index 2 and then index
            // 1 leaves index 0 still unvisited and in place.
            for (int a = sockets.Count - 1; a >= 0; a--)
            {
                Socket s;

                ClientConnection d = (ClientConnection)sockets[a];

                if (d.address == destinationAddress)
                {
                    s = d.socket;

                    if (s != null)
                        try
                        {
                            // Shutting down both directions before Close ends pending sends and
                            // receives on the peer's side too.
                            s.Shutdown(SocketShutdown.Both);
                            s.Close();
                        }
                        catch (SocketException ex)
                        {
                            ExternalApplicationUtilLogger.WriteLog("Socket Exception: " + ex.ToString());
                        }
                        catch (ObjectDisposedException ex)
                        {
                            ExternalApplicationUtilLogger.WriteLog("Object disposed Exception: " + ex.ToString());
                        }
                        finally
                        {
                            // The socket is closed and the entry dropped even when Shutdown or
                            // Close threw, so a failed close never leaves it open or in the list.
                            // Entries with a null socket are kept.
                            s.Close();
                            sockets.RemoveAt(a);
                        }
                }
            }
        }
        catch (Exception ex)
        {
            ExternalApplicationUtilLogger.WriteLog("Exception: " + ex.ToString());
            System.Diagnostics.Trace.WriteLine("Exception=" + ex);
            throw ex;
        }
        finally
        {
            // Releasing the lock in finally means a rethrown exception never leaves the list
            // locked for Send, Stop or OnAccept.
            Monitor.Exit(sockets);
        }
    }

    /// <summary>
    /// Returns true if at least one entry has a matching address and false if none do. It sends the
    /// first length bytes to each match, starting from the end of the list. On a send failure it
    /// removes that entry, wraps the error in an ApplicationException, and stops, so lower-index
    /// matches are not tried.
    /// </summary>
    public bool Send(byte[] bytes, int length, int destinationAddress)
    {
        ExternalApplicationUtilLogger.WriteLog("Send.");

        ClientConnection d;

        int index;

        bool result = false;

        ExternalApplicationUtilLogger.WriteLog("Monitor.Enter(sockets);");
        Monitor.Enter(sockets);
        try
        {
            ExternalApplicationUtilLogger.WriteLog("sockets.Count =" + sockets.Count);
            // Iterates from the end for the same reason as Stop: RemoveAt in the catch blocks must
            // not shift entries that have not been visited yet.
            for (index = sockets.Count - 1; index >= 0; index--)
            {
                ExternalApplicationUtilLogger.WriteLog("index =" + index + " =======================");
                d = (ClientConnection)sockets[index];

                // found the socket linked to the destination address
                if (d != null && d.address == destinationAddress)
                    try
                    {
                        // Set before Send, so a match counts as found even when the send then
                        // throws.
                        result = true;//( the destinationAddress was found)
                        d.socket.Send(bytes, length, SocketFlags.None);
                    }
                    catch (SocketException ex)
                    {
                        if (d.socket != null)
                            d.socket.Close();

                        if (d != null)
                            sockets.RemoveAt(index);
                        // The outer catch below logs this wrapped exception and rethrows it to the
                        // caller.
                        throw new ApplicationException("Send data to destination error", ex);
                       
                    }
                    catch (ObjectDisposedException ex)
                    {
                        if (d != null)
                            sockets.RemoveAt(index);
                        throw new ApplicationException("Send data to destination error", ex);
                    }
                else
                    if (d == null)
                        ExternalApplicationUtilLogger.WriteLog("Destination found = null");
                    else
                        if (d.address != destinationAddress)
                            ExternalApplicationUtilLogger.WriteLog("d.address=" + d.address + " destinationAddress=" + destinationAddress);
            }

        }
        catch (Exception ex)
        {
            ExternalApplicationUtilLogger.WriteLog("Exception:" + ex.ToString());
            System.Diagnostics.Trace.WriteLine("Exception=" + ex);
            throw ex;
        }
        finally
        {
            Monitor.Exit(sockets);
        }

        return result;
    }
    /// <summary>
    /// Accept callback. ar.AsyncState must be the listening socket, which the BeginAccept call at
    /// the end of this method supplies as ln.
    /// </summary>
    public void OnAccept(IAsyncResult ar)
    {
        Socket sck = null;
        ClientConnection ad = null;

        try
        {
            ExternalApplicationUtilLogger.WriteLog("OnAccept.");
            sck = ((Socket)ar.AsyncState).EndAccept(ar);

            // Only socket is assigned here; address is not set by this method.
            ad = new ClientConnection();

            ad.socket = sck;
            // The list is shared with Send and Stop, so adding to it takes the same lock.
            Monitor.Enter(sockets);
            try
            {
                ExternalApplicationUtilLogger.WriteLog("Monitor.Enter(sockets);");
                sockets.Add(ad);
            }
            catch (Exception ex)
            {
                ExternalApplicationUtilLogger.WriteLog("Exception: " + ex.ToString());
                System.Diagnostics.Trace.WriteLine("Exception=" + ex);
                throw ex;
            }
            finally
            {
                Monitor.Exit(sockets);
            }

            ExternalApplicationUtilLogger.WriteLog("Create a new class");
            // The state object carries the socket and the buffer that BeginReceive fills for
            // OnReceive.
            ExtUtilConnectionCommons.StateObject infos = new ExtUtilConnectionCommons.StateObject(sck);


            // Requests up to 131072 bytes, so infos.buffer must be at least that long.
            sck.BeginReceive(infos.buffer, 0, 131072, SocketFlags.Partial, new AsyncCallback(OnReceive), infos);

            ExternalApplicationUtilLogger.WriteLog("Waiting for other clients");
            // Wait for another client.  
            if (ln == null)
                throw new NullReferenceException("SocketListenear must not be null");

            // Passing ln as the state is what lets the cast at the top of this method recover the
            // listener on the next accept.
            ln.BeginAccept(new AsyncCallback(OnAccept), ln);
        }
        catch (SocketException ex)
        {
            // On a socket failure, the accepted socket is shut down and closed, its entry is taken
            // out of the list, and Start is called again when a listener exists.
            ExternalApplicationUtilLogger.WriteLog("SocketException: " + ex.ToString());
            if (sck != null)
            {
                // A broken connection makes Shutdown throw, so it must not skip Close or escape
                // this callback.
                try
                {
                    sck.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException xcpt)
                {
                    ExternalApplicationUtilLogger.WriteLog("SocketException: " + xcpt.ToString());
                }
                sck.Close();
            }

            if (ad != null)
            {
                Monitor.Enter(sockets);
                try
                {
                    sockets.Remove(ad);
                }
                catch (Exception xcpt)
                {
                    System.Diagnostics.Trace.WriteLine("Exception=" + xcpt);
                    throw xcpt;
                }
                finally
                {
                    Monitor.Exit(sockets);
                }

            }

            if (ln != null)
                Start();
        }
        catch (ObjectDisposedException ex)
        {
            // A disposed object removes the pending entry but does not call Start, so no further
            // accepts are started from here.
            ExternalApplicationUtilLogger.WriteLog("ObjectDisposedException : " + ex.ToString());
            if (ad != null)
            {
                Monitor.Enter(sockets);
                try
                {
                    sockets.Remove(ad);
                }
                catch (Exception xcpt)
                {
                    System.Diagnostics.Trace.WriteLine("Exception=" + xcpt);
                    throw xcpt;
                }
                finally
                {
                    Monitor.Exit(sockets);
                }

            }


        }
        catch (Exception ex)
        {
            // Any other failure is logged and rethrown out of the callback, and the accept chain
            // is not re-armed.
            ExternalApplicationUtilLogger.WriteLog("Exception: " + ex.ToString());
            System.Diagnostics.Trace.WriteLine("Exception=" + ex);
            throw ex;

        }
    }

}
