// Stand-in for the card encoder in a printer, which is not here: a PETP server on 127.0.0.1 that
// computes each answer from the message it receives, as the service's PetpReader expects.
// Arguments: [port, default 22222] [serial number as 8 hex characters, default 00000001].
// Standard input, one command a line: insert and remove change its card and send a CARD_EVENT
// to the session's connection (with "late", right behind its next answer, in the same write);
// expire ends the session, as its own session timeout would; extend puts a time extension frame
// before the next TRANSFER answer, in the same message; close closes the session's connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EncoderStandin
{
    /// <summary>
    /// The stand-in encoder: one session at a time, held by one connection.
    /// </summary>
    public class Encoder
    {
        private const int HeaderSize = 8;

        private const byte ESTABLISH = 0x10;
        private const byte CLOSE = 0x11;
        private const byte KEEP_ALIVE = 0x12;
        private const byte TRANSFER_DEVICE = 0x23;
        private const byte TRANSFER_HOST = 0x32;
        private const byte CARD_EVENT = 0xCC;
        private const byte RESET = 0xE0;
        private const byte GET_SERIAL_NUM = 0xE1;
        private const byte SET_CONFIG = 0xEE;

        private const byte SUCCESS = 0x00;
        private const byte CARD_NOT_PRESENT = 0xC0;
        private const byte CARD_PRESENT = 0xC1;
        private const byte FAIL_SESSION_IN_PROG = 0xDF;
        private const byte ERR_UNKOWN_REQUEST = 0xE0;
        private const byte ERR_INVALID_SESS_ID = 0xE3;
        private const byte ERR_CMD_FAILURE = 0xE5;

        /// <summary>
        /// The answer to reset of its contactless card.
        /// </summary>
        private static readonly byte[] Atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };

        private readonly TcpListener Listener;
        private readonly string SerialNumber;
        private readonly object StateLock = new object();
        private readonly List<TcpClient> Clients = new List<TcpClient>();
        private bool CardPresent;
        private byte SessionId;
        private byte LastSessionId;
        private byte SessionDestination;
        private NetworkStream SessionStream;
        private byte[] PendingCardEvent;
        private bool ExtendNextTransfer;

        public Encoder(int port, string serialNumber)
        {
            if (serialNumber.Length != 8)
            {
                throw new ArgumentException("The serial number must be 8 hex characters");
            }
            uint.Parse(serialNumber, System.Globalization.NumberStyles.HexNumber);
            SerialNumber = serialNumber;
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public static void Main(string[] args)
        {
            Encoder encoder = new Encoder(args.Length > 0 ? int.Parse(args[0]) : 22222, args.Length > 1 ? args[1] : "00000001");
            encoder.Start();
            Console.WriteLine("Encoder stand-in listening on {0}", encoder.Listener.LocalEndpoint);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                encoder.Command(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Listener.Start();
            Thread acceptor = new Thread(Accept);
            acceptor.IsBackground = true;
            acceptor.Start();
        }

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public void Stop()
        {
            Listener.Stop();
            lock (StateLock)
            {
                Clients.ForEach(client => client.Close());
            }
        }

        public void Command(string line)
        {
            string[] words = line.Trim().Split(' ');
            bool late = words.Length == 2 && words[1] == "late";
            switch (words[0])
            {
                case "insert":
                    ChangeCard(true, late);
                    break;
                case "remove":
                    ChangeCard(false, late);
                    break;
                case "expire":
                    lock (StateLock)
                    {
                        EndSession();
                    }
                    break;
                case "extend":
                    lock (StateLock)
                    {
                        ExtendNextTransfer = true;
                    }
                    break;
                case "close":
                    CloseSession();
                    break;
                default:
                    Console.Error.WriteLine("Unknown command {0}; the commands are insert, remove, expire, extend and close", line);
                    break;
            }
        }

        private void ChangeCard(bool present, bool late)
        {
            NetworkStream stream;
            byte[] cardEvent;
            lock (StateLock)
            {
                CardPresent = present;
                stream = SessionStream;
                cardEvent = Message(SessionDestination, SessionId, CARD_EVENT, CardStatus(), null);
                if (late)
                {
                    PendingCardEvent = cardEvent;
                    stream = null;
                }
            }
            if (stream != null)
            {
                Write(stream, cardEvent);
            }
        }

        private byte CardStatus()
        {
            return CardPresent ? CARD_PRESENT : CARD_NOT_PRESENT;
        }

        /// <summary>
        /// Closes the connection that holds the session.
        /// </summary>
        private void CloseSession()
        {
            lock (StateLock)
            {
                Clients.FindAll(client => client.Connected && client.GetStream() == SessionStream).ForEach(client => client.Close());
            }
        }

        private void EndSession()
        {
            SessionId = 0;
            SessionStream = null;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    lock (StateLock)
                    {
                        Clients.Add(client);
                    }
                    Thread connection = new Thread(() => Serve(client));
                    connection.IsBackground = true;
                    connection.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                byte[] header;
                while ((header = ReadExactly(stream, HeaderSize)) != null)
                {
                    byte[] body = ReadExactly(stream, (header[4] << 8) | header[5]);
                    if (body == null)
                    {
                        break;
                    }
                    byte[] answer = Answer(stream, header, body);
                    lock (StateLock)
                    {
                        if (PendingCardEvent != null && stream == SessionStream)
                        {
                            answer = Concat(answer, PendingCardEvent);
                            PendingCardEvent = null;
                        }
                    }
                    Write(stream, answer);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The connection is gone.
            }
            lock (StateLock)
            {
                if (SessionStream == stream)
                {
                    EndSession();
                }
                Clients.Remove(client);
            }
            client.Close();
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count; )
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    return null;
                }
                offset += read;
            }
            return buffer;
        }

        private static void Write(NetworkStream stream, byte[] message)
        {
            lock (stream)
            {
                stream.Write(message, 0, message.Length);
            }
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            return both;
        }

        private static byte[] Message(byte destination, byte session, byte type, byte status, byte[] body)
        {
            body = body ?? new byte[0];
            byte[] message = new byte[HeaderSize + body.Length];
            message[0] = destination;
            message[1] = session;
            message[2] = type;
            message[3] = status;
            message[4] = (byte)(body.Length >> 8);
            message[5] = (byte)body.Length;
            body.CopyTo(message, HeaderSize);
            return message;
        }

        private byte[] Answer(NetworkStream stream, byte[] header, byte[] body)
        {
            byte destination = header[0];
            byte session = header[1];
            byte type = header[2];
            lock (StateLock)
            {
                if (type == ESTABLISH)
                {
                    if (SessionId != 0 && SessionStream != stream)
                    {
                        return Message(destination, 0, type, FAIL_SESSION_IN_PROG, null);
                    }
                    LastSessionId = (byte)(LastSessionId % 255 + 1);
                    SessionId = LastSessionId;
                    SessionStream = stream;
                    SessionDestination = destination;
                    return Message(destination, SessionId, type, CardStatus(), null);
                }
                if (SessionId == 0 || session != SessionId)
                {
                    return Message(destination, session, type, ERR_INVALID_SESS_ID, null);
                }
                switch (type)
                {
                    case CLOSE:
                        EndSession();
                        return Message(destination, session, type, SUCCESS, null);
                    case KEEP_ALIVE:
                    case SET_CONFIG:
                    case RESET:
                        return Message(destination, session, type, SUCCESS, null);
                    case GET_SERIAL_NUM:
                        return Message(destination, session, type, SUCCESS, Encoding.ASCII.GetBytes(SerialNumber));
                    case TRANSFER_DEVICE:
                        byte[] frame = CcidReplyFrame(body);
                        if (frame != null && ExtendNextTransfer)
                        {
                            // A time extension frame (status 0x80) first, then the reply under a
                            // PETP header of its own.
                            ExtendNextTransfer = false;
                            byte[] extension = { 0xA5, frame[1], 0, 0, 0, 0, frame[6], frame[7], 0x80, 0x01, 0x00, 0 };
                            extension[11] = Lrc(extension, 1, 10);
                            frame = Concat(extension, Message(destination, session, TRANSFER_HOST, SUCCESS, frame));
                        }
                        return Message(destination, session, frame == null ? type : TRANSFER_HOST, frame == null ? ERR_CMD_FAILURE : SUCCESS, frame);
                    default:
                        return Message(destination, session, type, ERR_UNKOWN_REQUEST, null);
                }
            }
        }

        private static byte Lrc(byte[] data, int offset, int count)
        {
            byte lrc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                lrc ^= data[i];
            }
            return lrc;
        }

        /// <summary>
        /// The reply frame (0xA5, CCID reply, LRC) to a CCID command frame; null when the frame
        /// is not whole or its LRC is wrong.
        /// </summary>
        private byte[] CcidReplyFrame(byte[] frame)
        {
            if (frame.Length < 12 || frame[0] != 0xA5 || Lrc(frame, 1, frame.Length - 2) != frame[frame.Length - 1]
                || BitConverter.ToInt32(frame, 2) != frame.Length - 12)
            {
                return null;
            }
            byte[] data = new byte[frame.Length - 12];
            Array.Copy(frame, 11, data, 0, data.Length);

            byte replyType = 0x81;
            byte status = 0x00;
            byte[] payload = new byte[0];
            switch (frame[1])
            {
                case 0x6B:
                    replyType = 0x83;
                    payload = (data.Length == 1 && data[0] == 0xC4) ? new byte[] { 0xC4, 0, 0, 0, 0 } : data;
                    break;
                case 0x62:
                case 0x6F:
                    replyType = 0x80;
                    if (!CardPresent)
                    {
                        status = 0x42;
                    }
                    else if (frame[1] == 0x62)
                    {
                        payload = Atr;
                    }
                    else
                    {
                        payload = new byte[data.Length + 2];
                        data.CopyTo(payload, 0);
                        payload[data.Length] = 0x90;
                        payload[data.Length + 1] = 0x00;
                    }
                    break;
            }

            byte[] reply = new byte[1 + 10 + payload.Length + 1];
            reply[0] = 0xA5;
            reply[1] = replyType;
            BitConverter.GetBytes(payload.Length).CopyTo(reply, 2);
            reply[6] = frame[6];
            reply[7] = frame[7];
            reply[8] = status;
            payload.CopyTo(reply, 11);
            reply[reply.Length - 1] = Lrc(reply, 1, reply.Length - 2);
            return reply;
        }
    }
}
