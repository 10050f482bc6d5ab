using System;
using System.Threading;

namespace Norritec.Shared.Network
{
    /// <summary>
    /// Message framing shared by the client and the server: each message is an Int32 (little-endian) byte count
    /// followed by the DataBuffer's written bytes. The protocol version message is an Int32 version alone.
    /// </summary>
    public static class SharedProtocol
    {
        private const int VersionTimeout = 15000; // ms
        private const int MaxMessageLength = 64 * 1024 * 1024; // bytes: the largest message is a background picture's file

        public static bool SendDataWithHeader(NetProtocol net, DataBuffer message)
        {
            byte[] body = message.ToArray();
            DataBuffer framed = new DataBuffer(body.Length + 4);
            framed.EncodeInt32(body.Length);
            framed.SetBytes(body);
            return net.Send(framed.ToArray());
        }

        /// <summary>
        /// Blocks until one whole message has arrived. Null when the channel is closed or the header's length is bad.
        /// </summary>
        public static DataBuffer ReadMessage(NetProtocol net)
        {
            return ReadMessage(net, CancellationToken.None);
        }

        /// <summary>
        /// Null when the channel is closed or no whole message arrives in time (the channel is then aborted).
        /// </summary>
        public static DataBuffer ReadMessage(NetProtocol net, int timeout)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            {
                return ReadMessage(net, cts.Token);
            }
        }

        private static DataBuffer ReadMessage(NetProtocol net, CancellationToken token)
        {
            byte[] header = new byte[4];
            if (!ReadExactly(net, header, token))
            {
                return null;
            }
            int length = new DataBuffer(header).DecodeInt32();
            if (length < 0 || length > MaxMessageLength)
            {
                return null;
            }
            byte[] body = new byte[length];
            return ReadExactly(net, body, token) ? new DataBuffer(body) : null;
        }

        private static bool ReadExactly(NetProtocol net, byte[] buffer, CancellationToken token)
        {
            for (int read = 0; read < buffer.Length; )
            {
                int count = net.Receive(buffer, read, buffer.Length - read, token);
                if (count < 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        public static bool SendProtocolVersion(NetProtocol net, int version)
        {
            return SendDataWithHeader(net, DataBuffer.CreateBuffer(4, version));
        }

        /// <summary>
        /// Reads the peer's version message; true if it carries the given version.
        /// </summary>
        public static bool ValidateProtocolVersion(NetProtocol net, int version)
        {
            DataBuffer message = ReadMessage(net, VersionTimeout);
            return message != null && message.EndPosition == 4 && message.DecodeInt32() == version;
        }
    }
}
