/*
 * Abstract TCP client for a protocol whose messages start with a fixed-size header that gives the
 * body length. Connect starts an asynchronous connect on HostSocket and waits, bounded by
 * ConnectTimeout unless it is 0, for ConnectCallback to signal; Send and Receive then work
 * synchronously on the same socket. StartListening runs a thread that posts a receive for one
 * header at a time and waits until either the stop event or the receive callback fires. The
 * callback reads the rest of the header and the body synchronously, trims the buffer and hands it
 * to the subclass's ProcessMessage before the next receive is posted. On disconnect, a lost
 * connection or a connect timeout HostSocket is closed and replaced with a fresh unconnected
 * socket, so the object can connect again.
 */
using System;

using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Linq;

namespace TcpipCommunication
{
    /// <summary>
    /// Subclasses pass the header size to the constructor and implement GetMessageLength and
    /// ProcessMessage, which ListenerCallback calls for each received message.
    /// </summary>
    abstract class SocketReader
    {
        /// <summary>
        /// Every message, header included, must fit this size; a header announcing a longer body
        /// makes the follow-up Receive throw ArgumentOutOfRangeException, which the callback logs
        /// in its ArgumentException branch, and that message is not processed.
        /// </summary>
        public const int MAX_MESSAGE_SIZE               = 512;

        /// <summary>
        /// Replaced by a new unconnected socket after a disconnect, a lost connection or a failed
        /// connect, because a closed Socket cannot be reused.
        /// </summary>
        private Socket HostSocket                       = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
        private ushort Port                             = 22222;
        private string IpAddress                        = "192.168.150.219";
        /// <summary>
        /// Connect timeout in milliseconds; 0 makes Connect wait without limit.
        /// </summary>
        public int AsyncConnectTimeout                  = 0;

        private int ProtocolHeaderSize;
        /// <summary>
        /// True from StartListening until StopListening or a lost connection; Disconnect uses it to
        /// decide whether to stop the thread.
        /// </summary>
        protected bool Listening                        = false;
        /// <summary>
        /// Index 0 of the listening thread's wait set; setting it ends the loop after the current
        /// wait.
        /// </summary>
        protected ManualResetEvent StopListeningEvent   = new ManualResetEvent(false);
        /// <summary>
        /// Set by ListenerCallback whatever its outcome, which lets the listening thread post the
        /// next receive.
        /// </summary>
        protected AutoResetEvent ReceiveCallbackFinished= new AutoResetEvent(false);
        protected AutoResetEvent ConnectCallbackFinished= new AutoResetEvent(false);
        /// <summary>
        /// Starts set because there is no connection; Connect resets it on success, and Disconnect
        /// or a lost connection sets it again.
        /// </summary>
        protected ManualResetEvent ConnectionClosed     = new ManualResetEvent(true);
        Thread ListeningThreadObject;

        /// <summary>
        /// reply is passed by ref, so an implementation may replace the array with one of a
        /// different size.
        /// </summary>
        public abstract int TransceiveCcidEscapeCmd(byte[] request, ref byte[] reply);

        /**
         * Constructor
         *
         * @param [in] protocolHeaderSize Size of a message header in bytes (protocol dependent)
         */
        public SocketReader(int protocolHeaderSize)
        {
            ProtocolHeaderSize = protocolHeaderSize;
        }

        /// <summary>
        /// Socket.Connected reports the state as of the last operation, so a peer that vanished
        /// silently still reads as connected until a send or receive fails.
        /// </summary>
        public bool Connected { get { return HostSocket.Connected; } }
        /// <summary>
        /// Send and receive timeouts are in milliseconds and affect only the synchronous Send and
        /// Receive, not BeginReceive or BeginConnect; they live on HostSocket, so a replacement
        /// socket starts again with the default 0 (no limit).
        /// </summary>
        public int SendTimeout { get { return HostSocket.SendTimeout; } set { HostSocket.SendTimeout = value; } }
        public int ReceiveTimeout { get { return HostSocket.ReceiveTimeout; } set { HostSocket.ReceiveTimeout = value; } }
        public int ConnectTimeout { get { return AsyncConnectTimeout; } set { AsyncConnectTimeout = value; } }

        public void SetPort(ushort port)
        {
            Logging.Log.Entry();
            // The endpoint can change only while disconnected; it takes effect at the next
            // Connect.
            if (Connected == false)
            {
                Port = port;
            }
            else
            {
                throw new ApplicationException("Unable to change port while connected");
            }
            Logging.Log.Exit();
        }

        public void SetIpAddr(string ipAddress)
        {
            Logging.Log.Entry();
            if (Connected == false)
            {
                /* Check validity of IP Address */
                IPAddress.Parse(ipAddress);
                // The parse result is discarded; the parse only makes an invalid or null string
                // throw before the field changes.
                IpAddress = ipAddress;
            }
            else
            {
                throw new ApplicationException("Unable to change IP address while connected");
            }
            Logging.Log.Exit();
        }

        /**
         * Connect to device
         */
        public virtual byte Connect()
        {
            Logging.Log.Entry();
            if (Connected == false)
            {
                // Cleared first so a signal left by an earlier or timed-out attempt cannot release
                // the wait below before this attempt completes.
                ConnectCallbackFinished.Reset();

                try
                {
                    HostSocket.BeginConnect(IpAddress, Port, new AsyncCallback(ConnectCallback), null);
                }
                catch (SocketException e)
                {
                    Logging.Log.Info("SocketException: ErrorCode = {0}, NativeErrorCode = {1}, SocketErrorCode = {2}", e.ErrorCode, e.NativeErrorCode, e.SocketErrorCode);

                    // When the socket reports itself already connected, it is torn down and
                    // replaced before the exception is rethrown, so the next Connect starts on a
                    // fresh socket.
                    if (e.SocketErrorCode == SocketError.IsConnected)
                    {
                        Logging.Log.Info("Already connected");

                        /* When socket is already connected, we have to reset it */

                        // Stop communication
                        HostSocket.Shutdown(SocketShutdown.Both);
                        HostSocket.Disconnect(false);

                        // Cleanup
                        HostSocket.Close();
                        HostSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    }

                    throw e;
                }

                int timeout = AsyncConnectTimeout;
                // e.g. ConnectTimeout 5000 waits up to five seconds, while 0 becomes
                // Timeout.Infinite and waits until the callback runs.
                if (timeout == 0)
                {
                    timeout = Timeout.Infinite;
                }

                if (ConnectCallbackFinished.WaitOne(timeout, false))
                {
                    // The callback signals even when EndConnect failed, so the signal alone does
                    // not mean success; Connected tells the two outcomes apart.
                    if (Connected == true)
                    {
                        Logging.Log.Info("Connected succesfully");
                    }
                    else
                    {
                        Logging.Log.Info("Error during connecting to printer");
                        throw new ApplicationException("Error during connecting to printer");
                    }
                }
                else
                {
                    Logging.Log.Info("Timeout ({0}ms) while trying to connect to printer", timeout);
                    // Closing the socket ends the pending BeginConnect, so it cannot connect later.
                    HostSocket.Close();
                    HostSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    throw new ApplicationException("Timeout while trying to connect to printer");
                }

                // Only a successful connect reaches this line, marking the connection as open.
                ConnectionClosed.Reset();
            }
            else
            {
                Logging.Log.Info("Already connected");
            }
            Logging.Log.Exit();

            // Returns 0 on every path that does not throw; failures are reported only by
            // exceptions.
            return 0;
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // The connect error surfaces here; it is logged rather than rethrown, and Connect
                // learns the outcome from Connected.
                HostSocket.EndConnect(ar);
            }
            catch (Exception e)
            {
                Logging.Log.Critical("Caught exception: {0}", e.ToString());
            }

            ConnectCallbackFinished.Set();
        }

        /**
         * Disconnect from device
         */
        public virtual void Disconnect()
        {
            Logging.Log.Entry();
            if (Connected == true)
            {
                // The closed state is signalled and the listening thread joined before the socket
                // is shut down; a receive still pending on the old socket then completes with an
                // error that ListenerCallback handles.
                ConnectionClosed.Set();
                if (Listening == true)
                {
                    StopListening();
                }

                // Stop communication
                HostSocket.Shutdown(SocketShutdown.Both);
                HostSocket.Disconnect(false);

                // Cleanup
                HostSocket.Close();
                HostSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);

            }
            else
            {
                Logging.Log.Info("Not connected");
            }
            Logging.Log.Exit();
        }

        /**
         * Send data
         *
         * @param [in] Data which should be sent
         */
        public virtual void Send(byte[] buffer)
        {
            Logging.Log.Entry();

            if (Connected == true)
            {
                Logging.Log.Info2("Data to send", buffer);
                // On a blocking socket Send returns once the whole buffer is handed to the network
                // stack, or throws when SendTimeout elapses.
                HostSocket.Send(buffer);
            }
            else
            {
                throw new ApplicationException("Not connected");
            }

            Logging.Log.Exit();
        }

        /**
         * Receive data
         *
         * @param [out] Buffer given data is put into
         * @param [in]  Index defines where the data should be inserted
         * @param [in]  Number of bytes to read
         *
         * @return Number of bytes received
         */
        public virtual int Receive(byte[] buffer, int index, int count)
        {
            Logging.Log.Entry();

            int bytesReceived;
            if (Connected == true)
            {
                // Returns as soon as any data is available, so it may deliver fewer than count
                // bytes, and 0 when the peer has closed; callers needing an exact amount loop, as
                // ListenerCallback does.
                bytesReceived = HostSocket.Receive(buffer, index, count, SocketFlags.None);
                Logging.Log.Info("Data received", buffer, index, bytesReceived);
            }
            else
            {
                throw new ApplicationException("Not connected");
            }
            Logging.Log.Exit();
            return bytesReceived;
        }

        /**
         * Receive data for the listener
         *
         * A peer that closed the connection gives 0 bytes; that ends the connection as a reset does.
         */
        private int ReceiveWhileConnected(byte[] buffer, int index, int count)
        {
            int bytesReceived = Receive(buffer, index, count);
            // Without this, the read loops in ListenerCallback would keep adding 0 to offset and
            // never finish.
            if (bytesReceived == 0)
            {
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            return bytesReceived;
        }

        /**
         * Set send and receive timeout
         *
         * @param [in] Timeout in ms
         */
        public void SetTimeout(int ms)
        {
            // 0 or -1 means no limit; e.g. SetTimeout(2000) makes each blocking Send or Receive
            // throw a SocketException after two seconds without progress.
            SendTimeout = ms;
            ReceiveTimeout = ms;
        }
        public void StartListening()
        {
            Logging.Log.Entry();
            if (Connected == true)
            {
                // Reset before the thread starts, otherwise a set left by an earlier StopListening
                // or lost connection would end the new loop after its first wait.
                StopListeningEvent.Reset();

                ListeningThreadObject = new Thread(new ThreadStart(ListeningThread));
                ListeningThreadObject.Start();
                Listening = true;
            }
            else
            {
                throw new ApplicationException("Not connected");
            }
            Logging.Log.Exit();
        }
        public void StopListening()
        {
            Logging.Log.Entry();
            // Needs an earlier StartListening, since ListeningThreadObject is null otherwise; Join
            // returns once the thread's WaitAny sees the stop event and does not wait for a
            // receive still pending on the socket.
            Listening = false;
            StopListeningEvent.Set();
            ListeningThreadObject.Join();
            Logging.Log.Exit();
        }

        /**
         * Listening thread
         */
        private void ListeningThread()
        {
            Logging.Log.Entry();

            // Drops a completion signal left from a previous listening session, so the first wait
            // reacts only to this session's receive.
            ReceiveCallbackFinished.Reset();
            // Order matters: WaitAny returns the lowest index among set handles, so when stop and
            // a finished receive are both set the loop still ends.
            WaitHandle[] wh = new WaitHandle[2] { StopListeningEvent, ReceiveCallbackFinished };

            int wr;
            do
            {
                // Create a holding buffer
                byte[] buffer = new byte[MAX_MESSAGE_SIZE];

                Logging.Log.Info2("Calling BeginReceive");
                try
                {
                    // Only the header is asked for, so the bytes of a following message are left
                    // for the next receive. The callback ends the receive on this very socket.
                    Socket socket = HostSocket;
                    // A fresh buffer travels as the async state, so each message is assembled in
                    // its own array.
                    socket.BeginReceive(buffer, 0, ProtocolHeaderSize, SocketFlags.None, new AsyncCallback(ar => ListenerCallback(socket, ar)), buffer);
                }
                catch (SocketException e)
                {
                    // A lost connection ends the loop: the stop event is set, so the WaitAny below
                    // returns 0, and HostSocket is replaced.
                    if (e.SocketErrorCode == SocketError.ConnectionAborted || e.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        Logging.Log.Info("SocketException: ErrorCode = {0}, NativeErrorCode = {1}, SocketErrorCode = {2}", e.ErrorCode, e.NativeErrorCode, e.SocketErrorCode);
                        Logging.Log.Info("Closing connection");

                        ConnectionClosed.Set();

                        try
                        {
                            Listening = false;
                            StopListeningEvent.Set();

                            HostSocket.Shutdown(SocketShutdown.Both);
                            HostSocket.Disconnect(false);
                        }
                        catch
                        {
                            /* Silently ignore */
                        }

                        // Cleanup, also when the reset connection could not be shut down
                        HostSocket.Close();
                        HostSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    }
                    else
                    {
                        Logging.Log.Critical("SocketException: ErrorCode = {0}, NativeErrorCode = {1}, SocketErrorCode = {2}", e.ErrorCode, e.NativeErrorCode, e.SocketErrorCode);
                        Logging.Log.Critical("Caught SocketException: {0}", e.ToString());
                    }
                }
                catch (Exception e)
                {
                    Logging.Log.Critical("Caught exception during BeginReceive: {0}", e.ToString());
                }

                // After a failed BeginReceive nothing sets ReceiveCallbackFinished, so the thread
                // stays here until the stop event is set.
                wr = WaitHandle.WaitAny(wh);
                Logging.Log.Info2("Event ({0}) occured", wr);
            }
            while (wr != 0);

            Logging.Log.Exit();
        }
        private void ListenerCallback(Socket socket, IAsyncResult ar)
        {
            Logging.Log.Entry();

            try
            {
                byte[] responseBuffer = (byte[])ar.AsyncState;

                // Read data received
                int offset = socket.EndReceive(ar);

                Logging.Log.Info2("Initial data received:", responseBuffer, offset);

                // Recive the entire protocol header
                while (offset < ProtocolHeaderSize)
                {
                    // EndReceive may deliver only part of the header, or 0 when the peer closed;
                    // each pass asks only for the missing bytes, e.g. header 6 with 4 read asks
                    // for 2.
                    offset += ReceiveWhileConnected(responseBuffer, offset, ProtocolHeaderSize - offset);
                }

                // Get length of message
                int length = GetMessageLength(responseBuffer);

                // Recive the entire message
                while (offset < ProtocolHeaderSize + length)
                {
                    // GetMessageLength gives the body length without the header, e.g. header 6 and
                    // length 20 read until offset 26, so the data ends exactly at the message end
                    // and no bytes of the next message are taken.
                    offset += ReceiveWhileConnected(responseBuffer, offset, (ProtocolHeaderSize + length) - offset);
                }

                Logging.Log.Info("Total data received:", responseBuffer, offset);

                // Convert to correct size
                Array.Resize(ref responseBuffer, offset);

                // Array.Resize trims the 512-byte buffer to header plus body; ProcessMessage runs
                // before ReceiveCallbackFinished is set, so messages are handled one at a time and
                // an exception from it lands in the catches below.
                ProcessMessage(responseBuffer);
            }
            catch (SocketException e)
            {
                // Same teardown as in ListeningThread; the stop event and ReceiveCallbackFinished
                // both end up set, and the loop still ends because the stop event has index 0.
                if (e.SocketErrorCode == SocketError.ConnectionAborted || e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    Logging.Log.Info("SocketException: ErrorCode = {0}, NativeErrorCode = {1}, SocketErrorCode = {2}", e.ErrorCode, e.NativeErrorCode, e.SocketErrorCode);
                    Logging.Log.Info("Closing connection");

                    ConnectionClosed.Set();

                    try
                    {
                        Listening = false;
                        StopListeningEvent.Set();

                        HostSocket.Shutdown(SocketShutdown.Both);
                        HostSocket.Disconnect(false);
                    }
                    catch
                    {
                        /* Silently ignore */
                    }

                    // Cleanup, also when the reset connection could not be shut down
                    HostSocket.Close();
                    HostSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                }
                else if (e.SocketErrorCode == SocketError.OperationAborted)
                {
                    // A receive aborted, e.g. by closing the socket while it was pending, is
                    // logged as information only.
                    Logging.Log.Info("SocketException: ErrorCode = {0}, NativeErrorCode = {1}, SocketErrorCode = {2}", e.ErrorCode, e.NativeErrorCode, e.SocketErrorCode);

                    Logging.Log.Info("Pos 1");

                    Logging.Log.Info("Caught SocketException: {0}", e.ToString());

                    Logging.Log.Info("Pos 2");
                }
                else
                {
                    // Any other socket error, including a receive timeout, is logged as critical
                    // and the partial message is dropped without closing the connection.
                    Logging.Log.Critical("SocketException: ErrorCode = {0}, NativeErrorCode = {1}, SocketErrorCode = {2}", e.ErrorCode, e.NativeErrorCode, e.SocketErrorCode);
                    Logging.Log.Critical("Caught SocketException: {0}", e.ToString());
                }
            }
            catch(ObjectDisposedException e)
            {
                // The socket was closed under the pending receive; listening stops as for a lost
                // connection, but HostSocket is left unchanged.
                Logging.Log.Info("Caught ObjectDisposedException: {0}", e.ToString());
                Logging.Log.Info("Stop listening");
                Listening = false;
                StopListeningEvent.Set();
            }
            catch (ArgumentException e)
            {
                // Covers a message longer than MAX_MESSAGE_SIZE, where Receive rejects the offset
                // and count.
                Logging.Log.Info("Caught ArgumentException: {0}", e.ToString());
            }
            catch(Exception e)
            {
                Logging.Log.Critical("Caught exception: {0}", e.ToString());
            }
            // Reached on every path, so the listening thread never waits forever after a completed
            // receive.
            ReceiveCallbackFinished.Set();

            Logging.Log.Exit();
        }

        /// <summary>
        /// Called with the whole 512-byte buffer whose first ProtocolHeaderSize bytes hold the
        /// header; must return the body length in bytes, not counting the header.
        /// </summary>
        protected abstract int GetMessageLength(byte[] protocolHeader);
        /// <summary>
        /// Receives an array sized to exactly one message, header included.
        /// </summary>
        protected abstract void ProcessMessage(byte[] message);
    }

}
