namespace TcpipCommunication
{
    /// <summary>
    /// The 8-byte header in front of every PETP message: destination, session, message type,
    /// status, the body length in network byte order, then two zero bytes.
    /// </summary>
    internal class PetpHeader
    {
        public const int Size = 8;

        public byte DestinationId;
        public byte SessionId;
        public byte MessageType;
        public byte Status;
        /// <summary>
        /// Length of the body that follows the header.
        /// </summary>
        public ushort MessageLength;

        public void Parse(byte[] data)
        {
            DestinationId = data[0];
            SessionId = data[1];
            MessageType = data[2];
            Status = data[3];
            MessageLength = (ushort)((data[4] << 8) | data[5]);
        }

        public byte[] ToByteArray()
        {
            byte[] header = new byte[Size];
            header[0] = DestinationId;
            header[1] = SessionId;
            header[2] = MessageType;
            header[3] = Status;
            header[4] = (byte)(MessageLength >> 8);
            header[5] = (byte)MessageLength;
            return header;
        }
    }
}
