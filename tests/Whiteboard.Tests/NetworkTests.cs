using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Norritec.Shared.Network;
using Xunit;

namespace Whiteboard.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void DataBufferWritesLittleEndianInTheSizesItsCallersCompute()
        {
            string name = "Zoë";
            // ConnectionManager.JoinSessionWorker: Int16, UInt64, Int16, string = 16 + 2n bytes
            DataBuffer join = DataBuffer.CreateBuffer(16 + name.Length * 2, (short)102, 123456789UL, (short)1, name);
            Assert.Equal(16 + name.Length * 2, join.EndPosition);
            // WhiteboardApp's touch indicator: Int16, float, float, string = 14 + 2n; a too small capacity grows
            DataBuffer touch = DataBuffer.CreateBuffer(1, (short)50, 1.5f, -2.25f, name, 0x01020304, 7u, new byte[] { 9, 8 });
            Assert.Equal(14 + name.Length * 2 + 4 + 4 + 6, touch.EndPosition);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, DataBuffer.CreateBuffer(4, 0x01020304).ToArray());

            DataBuffer received = new DataBuffer(touch.ToArray());
            Assert.Equal(50, received.DecodeInt16());
            Assert.Equal(1.5f, received.DecodeFloat(ByteOrder.LittleEndian));
            Assert.Equal(-2.25f, received.DecodeFloat());
            Assert.Equal(name, received.DecodeString(DataBuffer.StringEncoding.UNICODE, ByteOrder.LittleEndian));
            Assert.Equal(0x01020304, received.DecodeInt32());
            Assert.Equal(7u, received.DecodeUInt32());
            Assert.Equal(new byte[] { 9, 8 }, received.GetBytes(received.DecodeInt32()));
            Assert.Equal(0, received.Length);
            Assert.Throws<InvalidOperationException>(() => received.DecodeInt16());

            DataBuffer props = new DataBuffer(2);
            props.EncodeUInt8(7, ByteOrder.LittleEndian);
            props.EncodeBool(true, ByteOrder.LittleEndian);
            props.EncodeString("ab", true, DataBuffer.StringEncoding.UNICODE, ByteOrder.LittleEndian);
            props.Rewind();
            Assert.Equal(7, props.DecodeUInt8());
            Assert.True(props.DecodeBool());
            Assert.Equal(8, props.Length);
            Assert.Equal("ab", props.DecodeString());
        }

        [Fact]
        public void SharedProtocolFramesMessagesExchangesTheVersionAndTimesOut()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using TcpClient client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            using TcpClient accepted = listener.AcceptTcpClient();
            listener.Stop();
            NetProtocol a = new NetProtocol(WebSocket.CreateFromStream(client.GetStream(), new WebSocketCreationOptions()));
            NetProtocol b = new NetProtocol(WebSocket.CreateFromStream(accepted.GetStream(), new WebSocketCreationOptions { IsServer = true }));

            Assert.True(SharedProtocol.SendProtocolVersion(a, 1));
            Assert.True(SharedProtocol.ValidateProtocolVersion(b, 1));
            SharedProtocol.SendProtocolVersion(b, 2);
            Assert.False(SharedProtocol.ValidateProtocolVersion(a, 1));

            byte[] picture = new byte[200000];
            new Random(1).NextBytes(picture);
            SharedProtocol.SendDataWithHeader(a, DataBuffer.CreateBuffer(10, (short)0, (short)208, picture));
            SharedProtocol.SendDataWithHeader(a, new DataBuffer(10));
            DataBuffer first = SharedProtocol.ReadMessage(b);
            Assert.Equal(0, first.DecodeInt16());
            Assert.Equal(208, first.DecodeInt16());
            Assert.Equal(picture, first.GetBytes(first.DecodeInt32()));
            Assert.Equal(0, SharedProtocol.ReadMessage(b, 5000).EndPosition);

            Assert.Null(SharedProtocol.ReadMessage(b, 200));
            a.Close();
            Assert.Null(SharedProtocol.ReadMessage(a));
        }
    }
}
