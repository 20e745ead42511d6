/*
 * Talks to a card reader over a socket using PETP messages: a fixed-size header with destination,
 * session ID, message type, status and payload length, then any payload. Connect opens a session
 * with ESTABLISH and keeps the returned session ID, which SendMessage then writes into each
 * outgoing header. Disconnect sends CLOSE and blocks the next Connect for three seconds through
 * ConnectAllowedEvent and a one-shot timer. CCID commands travel inside TRANSFER_DEVICE messages
 * with a 0xA5 lead byte and an XOR checksum, and ReceiveCcidMessage unpacks the reply. Receive
 * either reads straight from the socket or, while Listening, waits for ProcessMessage to hand a
 * reply over through Response and ResponseReceived; card events go to an installed delegate
 * instead.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Logging;

namespace TcpipCommunication
{
    // TCP/IP based reader communication
    internal class PetpReader : SocketReader
    {
        /// <summary>
        /// Session state. SessionId goes into every header built by SendMessage, and these fields
        /// are cleared together whenever the session or connection is dropped.
        /// </summary>
        private bool SessionActive;
        private byte SessionId;

        /// <summary>
        /// When set, the next Connect discards the current session state before it checks whether a
        /// session is active.
        /// </summary>
        private bool bSuspending;

        /// <summary>
        /// Starts signaled, so the first Connect does not block; Disconnect resets it and
        /// SetEventTimer sets it again three seconds later.
        /// </summary>
        protected ManualResetEvent ConnectAllowedEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set by ProcessMessage when a reply arrives; SendMessage resets it before each send while
        /// listening, so Receive waits for the reply to that send.
        /// </summary>
        protected ManualResetEvent ResponseReceived = new ManualResetEvent(false);
        private TimerCallback SetEventDelegate;
        /// <summary>
        /// Created with infinite due time and period, so it stays idle until Disconnect arms it for
        /// a single firing.
        /// </summary>
        protected Timer SetEventTimer;

        /// <summary>
        /// Last non-card-event message, header included, stored by ProcessMessage and copied out by
        /// Receive in listening mode.
        /// </summary>
        private byte[] Response;

        private CardEventDelegate ProcessCardEventDelegate;
        /// <summary>
        /// Written into every outgoing header; ReceiveCcidMessage also compares a byte against it
        /// to spot an embedded PETP header between CCID frames.
        /// </summary>
        private byte DestinationId = (byte) Destination.CONTACTLESS;

        private enum Destination
        {
            CONTACTLESS = 0x8a,
            HIDPROX_RDR = 0x8b,
            CONTACT = 0x8c,
            HIDPROX_ENC = 0x8d,
            CUSTOM_DEV_1 = 0x8e,
            CUSTOM_DEV_2 = 0x8f
        }

        private enum MsgType
        {
            ESTABLISH = 0x10,
            CLOSE = 0x11,
            KEEP_ALIVE = 0x12,
            TRANSFER_DEVICE = 0x23,
            TRANSFER_HOST = 0x32,
            CARD_EVENT = 0xCC,
            RESET = 0xE0,
            GET_SERIAL_NUM = 0xE1,
            GET_CARD_STAT = 0xE2,
            SET_CONFIG = 0xEE,
            CUSTOM = 0xFF,
            STREAM = 0x40,
            RECV_BYTE = 0x41,
            CALLBACK = 0x42,
            ABORT = 0x43,
            LOOPBACK_DIRECT = 0x44,
            LOOPBACK_XFER = 0x45,
            RECV_BLOCK = 0x46
        }

        /// <summary>
        /// Connect treats SUCCESS, CARD_NOT_PRESENT and CARD_PRESENT as a successful ESTABLISH; the
        /// other status checks in this class accept only SUCCESS.
        /// </summary>
        public enum Status
        {
            SUCCESS = 0x00,
            CARD_NOT_PRESENT = 0xC0,
            CARD_PRESENT = 0xC1,
            FAIL_SESSION_NOT_EST = 0xDE,
            FAIL_SESSION_IN_PROG = 0xDF,
            ERR_UNKOWN_REQUEST = 0xE0,
            ERR_BAD_DESTINATION = 0xE1,
            ERR_VER_UNSUPPORTED = 0xE2,
            ERR_INVALID_SESS_ID = 0xE3,
            ERR_BAD_LENGTH = 0xE4,
            ERR_CMD_FAILURE = 0xE5,
            ERR_INTERNAL_XMIT = 0xEE,
            ERR_BAD_BAUD_RATE = 0xF0,
            ERR_BAD_PARITY = 0xF1,
            ERR_BAD_STOP_BIT = 0xF2
        }

        /// <summary>
        /// Passes the PETP header size to the base and binds the timer to ConnectAllowedEvent,
        /// which the callback receives as its state object.
        /// </summary>
        public PetpReader()
            : base(PetpHeader.Size)
        {
            SetEventDelegate = SetEventByTimer;
            SetEventTimer = new Timer(SetEventDelegate, ConnectAllowedEvent, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// When run by SetEventTimer the state is ConnectAllowedEvent, and setting it releases any
        /// Connect waiting in WaitOne.
        /// </summary>
        public void SetEventByTimer(object stateInfo)
        {
            Log.Entry();

            var allowedEvent = (ManualResetEvent) stateInfo;
            allowedEvent.Set();

            Log.Exit();
        }

        /// <summary>
        /// Returns the status byte of the ESTABLISH reply, or 0 when a session is already active
        /// and the base is listening, in which case nothing is sent. Throws ApplicationException on
        /// any status outside the three accepted ones, and on send or receive failures.
        /// </summary>
        public override byte Connect()
        {
            Log.Entry();

            byte status = 0;

            if (bSuspending)
            {
                /* Old petp pipe still being flushed
		         * Will be ready to use again soon, but
		         * we cannot transmit new data
		         */
                this.SessionId = 0;
                this.SessionActive = false;
                this.bSuspending = false;
            }

            if (!SessionActive)
            {
                // Blocks while the three-second pause after a Disconnect is still running.
                ConnectAllowedEvent.WaitOne();
                if (!Connected)
                    base.Connect();

                SendMessage((byte) MsgType.ESTABLISH, null);

                // Receive throws if the ESTABLISH reply does not fit in these 64 bytes.
                byte[] data = new byte[64];
                Receive(ref data);

                PetpHeader petpHeader = new PetpHeader();
                petpHeader.Parse(data);

                // A session already in progress gets its own exception message, apart from other
                // ESTABLISH failures.
                if (petpHeader.Status == (byte) Status.FAIL_SESSION_IN_PROG)
                {
                    Log.Critical("ESTABLISH failed: " + petpHeader.Status);
                    throw new ApplicationException("Session already in porogess");
                }

                    // Print may already have been in a session established by another program
                else if (petpHeader.Status != (byte) Status.SUCCESS &&
                         petpHeader.Status != (byte) Status.CARD_NOT_PRESENT &&
                         petpHeader.Status != (byte) Status.CARD_PRESENT)
                {
                    Log.Critical("ESTABLISH failed: " + petpHeader.Status);
                    throw new ApplicationException("ESTABLISH failed");
                }

                // The accepted status is passed back as is; for example a CARD_PRESENT reply makes
                // Connect return 0xC1.
                status = petpHeader.Status;
                Log.Info("Session Established - Session ID: {0:X2}", petpHeader.SessionId);
                SessionId = petpHeader.SessionId;
                SessionActive = true;
            }
            else
            {
                // With an active session and a listening base, the existing connection and session
                // are reused unchanged.
                if (Listening)
                {
                    Log.Info("Already connected - Session active");
                }
                else
                {
                    // Start new connection with session establish
                    this.SessionId = 0;
                    this.SessionActive = false;
                    this.bSuspending = false;

                    // Same handshake as the first branch, run because the base is not listening
                    // even though a session was marked active.
                    ConnectAllowedEvent.WaitOne();
                    if (!Connected)
                        base.Connect();

                    SendMessage((byte) MsgType.ESTABLISH, null);

                    byte[] data = new byte[64];
                    Receive(ref data);

                    PetpHeader petpHeader = new PetpHeader();
                    petpHeader.Parse(data);

                    if (petpHeader.Status == (byte) Status.FAIL_SESSION_IN_PROG)
                    {
                        Log.Critical("ESTABLISH failed: " + petpHeader.Status);
                        throw new ApplicationException("Session already in porogess");
                    }

                        // Print may already have been in a session established by another program
                    else if (petpHeader.Status != (byte) Status.SUCCESS &&
                             petpHeader.Status != (byte) Status.CARD_NOT_PRESENT &&
                             petpHeader.Status != (byte) Status.CARD_PRESENT)
                    {
                        Log.Critical("ESTABLISH failed: " + petpHeader.Status);
                        throw new ApplicationException("ESTABLISH failed");
                    }

                    status = petpHeader.Status;
                    Log.Info("Session Established - Session ID: {0:X2}", petpHeader.SessionId);
                    SessionId = petpHeader.SessionId;
                    SessionActive = true;
                }
            }

            Log.Exit();

            return status;
        }

        /// <summary>
        /// Sends CLOSE only when a session is active and logs a failed CLOSE without throwing; the
        /// base connection is closed whenever it was connected.
        /// </summary>
        public override void Disconnect()
        {
            Log.Entry();

            if (Connected)
            {
                if (SessionActive)
                {
                    SendMessage((byte) MsgType.CLOSE, null);

                    byte[] data = new byte[64];
                    Receive(ref data);

                    PetpHeader petpHeader = new PetpHeader();
                    petpHeader.Parse(data);

                    if (petpHeader.Status != (byte) Status.SUCCESS)
                    {
                        Log.Critical("CLOSE failed: " + petpHeader.Status);
                        // Don't throw error here. If close fails the session will time out on its own.
                    }
                    else
                        Log.Info("Session closed successfully");

                    SessionId = 0;
                    SessionActive = false;
                    bSuspending = false;

                    // Reset before the timer is armed, so any Connect in the following three
                    // seconds blocks in WaitOne.
                    ConnectAllowedEvent.Reset();

                    // Set event after 3 seconds to give Device time to close connection on its own
                    SetEventTimer.Change(3000, Timeout.Infinite);
                }
                base.Disconnect();
            }
            else
            {
                Log.Info("Not connected - Session not active");
            }

            Log.Exit();
        }

        /// <summary>
        /// Returns true only when a KEEP_ALIVE reply with SUCCESS arrives. A receive timeout
        /// (length 0) or a closed connection clears the session and disconnects; any other
        /// exception, including a non-SUCCESS status, leads to a RESET whose result is only logged.
        /// An exception from that RESET send or receive leaves the method.
        /// </summary>
        public bool KeepAlive()
        {
            bool keepAlive = true;
            byte[] data = new byte[64];
            int length = 0;

            try
            {
                SetTimeout(5000);

                SendMessage((byte) MsgType.KEEP_ALIVE, null);

                length = Receive(ref data);

                if (length > 0)
                {
                    PetpHeader petpHeader = new PetpHeader();
                    petpHeader.Parse(data);

                    if (petpHeader.Status != (byte)Status.SUCCESS)
                    {
                        Log.Critical("KEEP_ALIVE failed: " + petpHeader.Status);
                        throw new ApplicationException("KEEP_ALIVE failed");
                    }

                    Log.Info("KEEP_ALIVE succeeded");
                }
                else
                {
                    Log.Info("Timeout during KEEP_ALIVE receive, Disconnect");

                    SessionId = 0;
                    SessionActive = false;
                    bSuspending = false;

                    base.Disconnect();

                    keepAlive = false;

                }


            }
            catch (Exception exception)
            {
                keepAlive = false;

                Log.Critical("Caught exception: {0}", exception.ToString());

                // Matches the exact text Receive throws when the connection-closed handle fires;
                // an exception with any other message falls through to the RESET branch.
                if (exception.Message == "Connection closed")
                {

                    Log.Info("Device not connected, Disconnect");

                    SessionId = 0;
                    SessionActive = false;
                    bSuspending = false;

                    base.Disconnect();

                    keepAlive = false;

                }
                else
                {

                    Log.Critical("Reseting reader");

                    SendMessage((byte)MsgType.RESET, null);

                    length = Receive(ref data);

                    PetpHeader petpHeader = new PetpHeader();
                    petpHeader.Parse(data);
                    if (petpHeader.Status != (byte)Status.SUCCESS)
                    {
                        Log.Critical("RESET failed: " + petpHeader.Status);
                    }

                }
            }

            return keepAlive;
        }

        /// <summary>
        /// Sends a CCID escape command and then SET_CONFIG; returns false and tries a RESET if
        /// either step fails.
        /// </summary>
        public bool SetMaxBaudrate()
        {
            bool retVal = true;
            byte[] data = new byte[64];
            int length = 0;

            try
            {
                SetTimeout(3000);

                byte[] cmd =
                {
                    0x18, 0x50, 0xF3, 0x80, 0x1F, 0x01
                };
                // TransceiveCcidEscapeCmd returns 0 for a reply that is too short, too large for
                // data, or flagged by bit 0x40 of header byte 7.
                length = TransceiveCcidEscapeCmd(cmd, ref data);
                if (length == 0)
                {
                    Log.Critical("Reader SetSerialRegisters failed");
                    throw new ApplicationException("Reader SetSerialRegisters failed");
                }

                byte[] cmdData =
                {
                    0xB5, 0x00, 0x01
                };
                SendMessage((byte) MsgType.SET_CONFIG, cmdData);
                length = Receive(ref data);

                PetpHeader petpHeader = new PetpHeader();
                petpHeader.Parse(data);
                if (petpHeader.Status != (byte) Status.SUCCESS)
                {
                    Log.Critical("SET_CONFIG failed: " + petpHeader.Status);
                    throw new ApplicationException("SET_CONFIG failed");
                }

                Log.Info("SetMaxBaudrate (115.200) succeeded");
            }
            catch (Exception exception)
            {
                retVal = false;

                Log.Critical("Caught exception: {0}", exception.ToString());
                Log.Critical("Reseting reader");

                // A RESET is sent after any failure and its own failure is only logged; an
                // exception from this send or receive leaves the method.
                SendMessage((byte) MsgType.RESET, null);

                length = Receive(ref data);

                PetpHeader petpHeader = new PetpHeader();
                petpHeader.Parse(data);
                if (petpHeader.Status != (byte) Status.SUCCESS)
                {
                    Log.Critical("RESET failed: " + petpHeader.Status);
                }
            }

            return retVal;
        }

        /// <summary>
        /// XOR of length bytes starting at offset, and 0 for length 0. Example: 0x01, 0x02, 0x04
        /// give 0x07. XORing a frame with its own LRC therefore yields 0.
        /// </summary>
        protected byte CalcLrc(byte[] data, int offset, int length)
        {
            byte lrc = 0x00;

            for (int i = offset; i < offset + length; i++)
            {
                lrc ^= data[i];
            }

            return lrc;
        }

        /// <summary>
        /// Puts a 10-byte command header in front of the request, sends it through SendCcidMessage
        /// and returns the number of data bytes copied into reply, or 0 on a short, oversized or
        /// flagged reply. Example: a 6-byte request becomes a 16-byte message, and a 12-byte reply
        /// yields 2 data bytes in reply[0..1].
        /// </summary>
        public override int TransceiveCcidEscapeCmd(byte[] request, ref byte[] reply)
        {
            byte[] message = new byte[request.Length + 10];
            message[0] = 0x6B;
            // Bytes 1 to 4 hold the request length in the host byte order produced by
            // BitConverter.
            BitConverter.GetBytes(request.Length).CopyTo(message, 1);
            message[5] = 0x00;
            message[6] = 0x00;
            message[7] = 0x00;
            message[8] = 0x00;
            message[9] = 0x00;
            request.CopyTo(message, 10);

            SendCcidMessage(message);
            byte[] buffer = new byte[MAX_MESSAGE_SIZE];
            int length = ReceiveCcidMessage(ref buffer);

            // buffer starts at the 10-byte header because ReceiveCcidMessage strips the lead byte
            // and LRC; the reply is kept only if data follows the header, fits in reply, and bit
            // 0x40 of header byte 7 is clear.
            if (length > 10 && length - 10 <= reply.Length && (buffer[7] & 0x40) == 0x00)
            {
                length -= 10;
                Array.Copy(buffer, 10, reply, 0, length);

            }
            else
                length = 0;

            return length;
        }

        /// <summary>
        /// Sends a raw CCID message and returns the reply length from ReceiveCcidMessage. For one
        /// specific 11-byte request answered with 15 bytes, it also asks for GET_SERIAL_NUM over
        /// PETP and writes that number into reply bytes 11 to 14, over what the device returned
        /// there.
        /// </summary>
        public int TransceiveCcidMessage(byte[] request, ref byte[] reply)
        {
            SendCcidMessage(request);
            int length = ReceiveCcidMessage(ref reply);

            if (request.Length == 11 && request[0] == 0x6B && request[10] == 0xC4 && length == 15)
            {
                SendMessage((byte) MsgType.GET_SERIAL_NUM, null);
                byte[] buffer = new byte[64];
                Receive(ref buffer);

                PetpHeader petpHeader = new PetpHeader();
                petpHeader.Parse(buffer);

                if (petpHeader.Status != (byte) Status.SUCCESS)
                {
                    Log.Info("PETP GET_SERIAL_NUM failed: " + petpHeader.Status);
                    // Continue anyway
                }
                else
                {
                    // Eight bytes starting at byte 8 of the PETP reply are taken as hex
                    // characters; uint.Parse throws FormatException if any of them is not a hex
                    // digit.
                    StringBuilder str = new StringBuilder(8);
                    for (int i = 0; i < 8; i++)
                    {
                        str.Append((char) buffer[8 + i]);
                    }

                    Log.Info("Received printer serial number: {0}", str.ToString());
                    uint serialNum = uint.Parse(str.ToString(), System.Globalization.NumberStyles.HexNumber);
                    // HostToNetworkOrder makes the bytes big-endian on any host. Example:
                    // "0012ABCD" parses to 0x0012ABCD and is stored as 00 12 AB CD in
                    // reply[11..14], so reply must hold at least 15 bytes.
                    BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) serialNum)).CopyTo(reply, 11);
                    Log.Info("Reply", reply, length);
                }
            }

            return length;
        }

        /// <summary>
        /// Frames data as 0xA5, the data, then an LRC over the data alone, not the lead byte,
        /// inside a TRANSFER_DEVICE message. Example: 16 data bytes become an 18-byte payload.
        /// Empty data sends TRANSFER_DEVICE with no payload.
        /// </summary>
        public void SendCcidMessage(byte[] data)
        {
            Log.Entry();

            if (data.Length > 0)
            {
                byte[] buffer = new byte[data.Length + 2];
                buffer[0] = 0xA5;
                data.CopyTo(buffer, 1);
                buffer[data.Length + 1] = CalcLrc(data, 0, data.Length);

                SendMessage((byte) MsgType.TRANSFER_DEVICE, buffer);
            }
            else
                SendMessage((byte) MsgType.TRANSFER_DEVICE, null);

            Log.Exit();
        }

        /// <summary>
        /// Receives one PETP message and takes out a CCID frame: one lead byte, a 10-byte header
        /// whose bytes 1 to 4 hold the data length, the data, and one LRC byte. Copies the header
        /// plus data (10 + dataLength bytes) to buffer and returns that count. Any framing, length
        /// or checksum mismatch throws ApplicationException.
        /// </summary>
        public int ReceiveCcidMessage(ref byte[] buffer)
        {
            Log.Entry();

            byte[] data = new byte[MAX_MESSAGE_SIZE];
            int length = Receive(ref data);

            // Needs at least the PETP header, the lead byte, the 10-byte header and the LRC before
            // the length field can be read.
            if (length < PetpHeader.Size + 2 + 10)
            {
                Log.Critical("Received no full CcidResponse header");
                Log.Critical("Data received", data, length);
                throw new ApplicationException("Error receiving CcidResponse");
            }

            int offset = PetpHeader.Size;
            // The length follows the lead byte and the first header byte and is read in host byte
            // order.
            int dataLength = BitConverter.ToInt32(data, offset + 1 + 1);
            if (dataLength < 0 || dataLength > length)
            {
                Log.Critical("Invalid ccid data length: {0}", dataLength);
                Log.Critical("Data received", data, length);
                throw new ApplicationException("Error receiving CcidResponse");
            }

            // When one PETP reply carries several CCID frames, the earlier ones are skipped and
            // only the last frame is returned to the caller. A later frame may come under its own
            // PETP header.
            while (offset + 1 + 10 + dataLength + 1 < length)
            {
                Log.Info("More than one ccid response in one PETP message response");
                // Each frame spans 1 + 10 + dataLength + 1 bytes. Example: with dataLength 5 a
                // frame takes 17 bytes, so when more than 17 bytes follow offset, offset jumps 17
                // bytes to the next frame.
                offset += 1 + 10 + dataLength + 1;
                if (data[offset] == DestinationId)
                {
                // Be safe and only eat up petp headers, in case the dest spec is not followed
                offset += PetpHeader.Size;
                }

                // Checks that the next frame's lead byte, first header byte and 4-byte length
                // field all lie inside the received data.
                if (offset + 1 + 1 + 4 > length)
                {
                    Log.Critical("Received no full CcidResponse header");
                    Log.Critical("Data received", data, length);
                    throw new ApplicationException("Error receiving CcidResponse");
                }
                dataLength = BitConverter.ToInt32(data, offset + 1 + 1);
                if (dataLength < 0 || dataLength > length)
                {
                    Log.Critical("Invalid ccid data length: {0}", dataLength);
                    Log.Critical("Data received", data, length);
                    throw new ApplicationException("Error receiving CcidResponse");
                }
            }

            // The last frame must end exactly at the end of the message. Example: a single frame
            // with dataLength 5 needs length equal to PetpHeader.Size + 17.
            if (length != offset + 1 + 10 + dataLength + 1)
            {
                Log.Critical("Last message not a full ccid message");
                Log.Critical("Data received", data, length);
                throw new ApplicationException("Error receiving CcidResponse");
            }

            // The LRC covers the 10-byte header and the data, from just after the lead byte up to
            // but not including the LRC byte.
            if (data[length - 1] != CalcLrc(data, offset + 1, length - offset - 2))
            {
                Log.Critical("Wrong LRC");
                Log.Critical("Data received", data, length);
                throw new ApplicationException("Wrong LRC");
            }

            // Drops everything before the lead byte, the lead byte itself and the LRC; with
            // dataLength 5 this leaves 15 bytes.
            length = length - offset - 2;
            if (length > buffer.Length)
            {
                Log.Critical("CcidResponse does not fit into receive buffer");
                throw new ApplicationException("Error receiving CcidResponse");
            }
            Array.Copy(data, offset + 1, buffer, 0, length);

            Log.Exit();
            return length;
        }

        /// <summary>
        /// Builds a header from DestinationId, the current SessionId, the message type and the
        /// payload length, adds any payload and sends it. Throws ApplicationException when not
        /// connected; a null or empty payload sends the header alone.
        /// </summary>
        public void SendMessage(byte messageType, byte[] data)
        {
            Log.Entry();

            if (Connected)
            {
                Log.Info("MessageType {0}", messageType);
                Log.Info("Destination {0}", DestinationId);
                if (data != null)
                    Log.Info("Data", data);

                // Reset before sending so that Receive cannot pick up a signal left from an
                // earlier reply.
                if (Listening)
                    ResponseReceived.Reset();

                PetpHeader header = new PetpHeader();
                header.DestinationId = DestinationId;
                header.SessionId = SessionId;
                header.MessageType = messageType;
                if (data != null)
                    header.MessageLength = (ushort) data.Length;

                byte[] message = header.ToByteArray();
                if (header.MessageLength > 0)
                {
                    Array.Resize(ref message, PetpHeader.Size + data.Length);
                    data.CopyTo(message, PetpHeader.Size);
                }

                base.Send(message);
            }
            else
                throw new ApplicationException("Not connected");

            Log.Exit();
        }

        /// <summary>
        /// Returns the number of bytes placed in buffer, header included. In listening mode it
        /// returns 0 on timeout, and clears the session and throws "Connection closed" when the
        /// connection-closed handle fires. Otherwise it reads the header and then exactly
        /// MessageLength payload bytes from the socket, throwing on short reads or when the message
        /// does not fit.
        /// </summary>
        public int Receive(ref byte[] buffer)
        {
            Log.Entry();

            int length = 0;

            if (Connected)
            {
                if (Listening)
                {
                    int timeout = ReceiveTimeout;
                    // A receive timeout of 0 is taken as no limit, since WaitAny treats -1 as
                    // infinite.
                    if (timeout == 0)
                        timeout = -1;

                    WaitHandle[] handles = {ResponseReceived, ConnectionClosed};
                    // Index 0 means a reply arrived, 1 means the connection closed, and
                    // WaitTimeout means neither fired in time; if both are signaled WaitAny
                    // reports the lower index, so a waiting reply wins.
                    int signal = WaitHandle.WaitAny(handles, timeout, false);
                    if (signal == 0)
                    {
                        // Response holds the whole message, header included, as stored by
                        // ProcessMessage.
                        length = Response.Length;
                        if (length > buffer.Length)
                        {
                            Log.Critical("Response does not fit into receive buffer");
                            throw new ApplicationException("Error receiving PETP message");
                        }
                        Array.Copy(Response, buffer, length);

                        Log.Info("Asynchronously received data", buffer, length);
                    }
                    else if (signal == 1)
                    {
                        SessionId = 0;
                        SessionActive = false;
                        bSuspending = false;
                        base.Disconnect();

                        Log.Critical("Connection has been closed");
                        throw new ApplicationException("Connection closed");
                    }
                    else
                        Log.Critical("Timeout ({0}ms) while receiving response asynchronously", timeout);
                }
                else
                {
                    PetpHeader petpHeader = new PetpHeader();

                    // Reads the header first so the payload length is known before the rest is
                    // read.
                    length = base.Receive(buffer, 0, PetpHeader.Size);
                    if (length != PetpHeader.Size)
                    {
                        Log.Critical("Received no full PETP header");
                        Log.Critical("Data received", buffer, length);
                        throw new ApplicationException("Error receiving PETP header");
                    }
                    petpHeader.Parse(buffer);

                    Log.Info("MessageType {0}", petpHeader.MessageType);
                    Log.Info("MessageLength {0}", petpHeader.MessageLength);

                    if (petpHeader.MessageLength > 0)
                    {
                        if (PetpHeader.Size + petpHeader.MessageLength > buffer.Length)
                        {
                            Log.Critical("PETP message does not fit into receive buffer");
                            throw new ApplicationException("Error receiving PETP message");
                        }
                        length += base.Receive(buffer, PetpHeader.Size, petpHeader.MessageLength);
                        if (length != petpHeader.MessageLength + PetpHeader.Size)
                        {
                            Log.Critical("Received not full PETP message");
                            Log.Critical("Data received", buffer, length);
                            throw new ApplicationException("Error receiving PETP message");
                        }
                    }
                }
            }
            else
                throw new ApplicationException("Not connected");

            Log.Exit();

            return length;
        }

        /// <summary>
        /// Gives the base the payload length stored in a PETP header.
        /// </summary>
        protected override int GetMessageLength(byte[] protocolHeader)
        {
            var petpHeader = new PetpHeader();
            petpHeader.Parse(protocolHeader);

            return petpHeader.MessageLength;
        }

        /// <summary>
        /// Card-event messages go to the installed delegate with their status byte and never reach
        /// Response, so they cannot be taken for a command reply; every other message becomes the
        /// pending reply and wakes Receive.
        /// </summary>
        protected override void ProcessMessage(byte[] message)
        {
            var petpHeader = new PetpHeader();
            petpHeader.Parse(message);

            if (petpHeader.MessageType == (int) MsgType.CARD_EVENT)
            {
                Log.Info("Card event notification received:", message);
                if (ProcessCardEventDelegate != null)
                    ProcessCardEventDelegate(petpHeader.Status);
                else
                    Log.Critical("No card event delegate installed");
            }
            else
            {
                // Response is written before the event is set, so Receive never sees the signal
                // ahead of the data.
                Response = message;
                ResponseReceived.Set();
            }
        }

        /// <summary>
        /// Replaces any earlier delegate; with null, card events are only logged.
        /// </summary>
        public void InstallCardEventDelegate(CardEventDelegate eventDelegate)
        {
            ProcessCardEventDelegate = eventDelegate;
        }
    }
}
