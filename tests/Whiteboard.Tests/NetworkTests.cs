using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using Bitmap = Android.Graphics.Bitmap;
using Canvas = Android.Graphics.Canvas;
using Norritec.Shared.Graphics;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.WhiteboardApp;
using WhiteboardServer;
using Xunit;

namespace Whiteboard.Tests
{
    /// <summary>
    /// The display side of a session member: also keeps the user count the server pushes.
    /// </summary>
    class SessionUserIO : TestUserIO, IUserIO
    {
        public int Users;
        public bool? Ads;

        void IUserIO.UpdateUserList(int count, string jsonData) { Users = count; }
        void IUserIO.ShowAds() { Ads = true; }
        void IUserIO.DisableAds() { Ads = false; }
    }

    public class NetworkTests
    {
        private const string PaidSession = "{\"ProductID\":\"norritecwhiteboard.30min.p2.1\",\"MaxParticipants\":2}";
        private const string FreeSession = "{\"ProductID\":\"Free\",\"MaxParticipants\":1}";

        // The stand-in server with the certificate stubs/WhiteboardServer/setup-host.sh made and this machine trusts.
        private static SessionServer StartServer(int port = 0, string host = "localhost")
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "WhiteboardServer")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            string certDir = Path.Combine(dir, "stubs", "WhiteboardServer", "cert");
            Assert.True(File.Exists(Path.Combine(certDir, "server.crt")), "run stubs/WhiteboardServer/setup-host.sh first");
            return new SessionServer(port, SessionServer.LoadCertificate(certDir), host);
        }

        private static WhiteboardApp NewMember(SessionUserIO io)
        {
            WhiteboardApp app = new WhiteboardApp(io);
            app.NewProject();
            app.SetDPIScaling(1);
            Bitmap bitmap = Bitmap.CreateBitmap(800, 600, Bitmap.Config.Argb8888);
            app.WhiteboardLayerOnDraw(null, new LayerOnDrawEventArg(new Canvas(bitmap), 800, 600));
            return app;
        }

        private static void Drag(WhiteboardApp app, GraphicType tool)
        {
            app.ChangeTool(tool);
            app.PointerEvents(null, new PointerEventsArg(PointerActions.Down, 200, 150, 0, PointerDeviceType.Touch));
            app.PointerEvents(null, new PointerEventsArg(PointerActions.Move, 300, 250, 0, PointerDeviceType.Touch));
            app.PointerEvents(null, new PointerEventsArg(PointerActions.Up, 400, 300, 0, PointerDeviceType.Touch));
        }

        // Pixels of the touch-here indicator's red rings on the member's interactive layer.
        private static int RedPixels(WhiteboardApp app)
        {
            Bitmap bitmap = Bitmap.CreateBitmap(800, 600, Bitmap.Config.Argb8888);
            app.InteractiveLayerOnDraw(null, new LayerOnDrawEventArg(new Canvas(bitmap), 800, 600));
            int red = 0;
            for (int y = 0; y < 600; y += 2)
            {
                for (int x = 0; x < 800; x += 2)
                {
                    red += (uint)bitmap.GetPixel(x, y) == 0xFFE60000 ? 1 : 0;
                }
            }
            return red;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out waiting for: " + what);
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void MembersCreateJoinRelayDrawingsPassThePenAndEndWithTheOrganizer()
        {
            using SessionServer server = StartServer();
            string url = "localhost:" + server.Port;
            SessionUserIO aliceIO = new SessionUserIO(), bobIO = new SessionUserIO(), carolIO = new SessionUserIO();
            WhiteboardApp alice = NewMember(aliceIO), bob = NewMember(bobIO), carol = NewMember(carolIO);

            alice.Connect_CreateSession("", "", "Alice", url, PaidSession);
            Assert.Equal(CustomerConnectionState.Connected, alice.ConnectionState);
            Assert.InRange(alice.sessInfo.ParticipantKey, 100000000UL, 999999999UL);
            bob.Connect_JoinSession(alice.UserReadableParticipantKey(alice.sessInfo.ParticipantKey), "Bob", url);
            Assert.Equal(CustomerConnectionState.Connected, bob.ConnectionState);
            Assert.False(bob.PenAvailable);
            Assert.False(bobIO.Ads);   // the paid session's SubscriptionID is not 2
            WaitFor(() => aliceIO.Users == 2, "user list after Bob joined");

            Drag(alice, GraphicType.Line);
            WaitFor(() => bob.HasDrawing(), "Alice's line on Bob's page");
            alice.ClearPage();
            WaitFor(() => !bob.HasDrawing(), "Alice's clear page on Bob's page");

            bob.PenRequest();
            WaitFor(() => bob.PenAvailable && !alice.PenAvailable, "the pen moved to Bob");
            Drag(bob, GraphicType.Rectangle);
            WaitFor(() => alice.HasDrawing(), "Bob's rectangle on Alice's page");
            alice.PointerEvents(null, new PointerEventsArg(PointerActions.SingleTap, 600, 100, 0, PointerDeviceType.Touch));
            WaitFor(() => RedPixels(bob) > 0, "Alice's touch-here indicator on Bob's screen");

            carol.Connect_JoinSession(alice.UserReadableParticipantKey(alice.sessInfo.ParticipantKey), "Carol", url);
            WaitFor(() => carol.HasDrawing() && aliceIO.Users == 3, "the page and user list for Carol");

            bob.PenRequest();
            WaitFor(() => !bob.PenAvailable, "Bob released the pen");
            alice.Disconnect_CloseSession();
            WaitFor(() => bob.ConnectionState == CustomerConnectionState.NotConnected
                && carol.ConnectionState == CustomerConnectionState.NotConnected, "the session ended for Bob and Carol");
        }

        [Fact]
        public void JoiningAnUnknownOrFullSessionIsRefused()
        {
            using SessionServer server = StartServer();
            string url = "localhost:" + server.Port;
            SessionUserIO aliceIO = new SessionUserIO(), bobIO = new SessionUserIO(), carolIO = new SessionUserIO();
            WhiteboardApp alice = NewMember(aliceIO), bob = NewMember(bobIO), carol = NewMember(carolIO);
            alice.Connect_CreateSession("", "", "Alice", url, FreeSession);
            string sessionID = alice.UserReadableParticipantKey(alice.sessInfo.ParticipantKey);

            carol.Connect_JoinSession(sessionID == "100-000-000" ? "100-000-001" : "100-000-000", "Carol", url);
            Assert.Equal(CustomerConnectionState.NotConnected, carol.ConnectionState);
            Assert.StartsWith("Unable to join the session.", carolIO.Messages[^1]);
            Assert.Contains("No such Session exists.", carolIO.Messages[^1]);

            bob.Connect_JoinSession(sessionID, "Bob", url);
            Assert.Equal(CustomerConnectionState.Connected, bob.ConnectionState);
            Assert.True(bobIO.Ads);   // a free session's SubscriptionID is 2
            carol.Connect_JoinSession(sessionID, "Carol", url);
            Assert.Equal(CustomerConnectionState.NotConnected, carol.ConnectionState);
            Assert.Contains("Max participants reached.", carolIO.Messages[^1]);
        }

        [Fact]
        public void ThePaidProductAnsweredUnpaidCreatesNoSession()
        {
            SessionServer server = null;
            try
            {
                server = StartServer(443, "whiteboard-server.example");
            }
            catch (SocketException)
            {
                // the stand-in server is already running on whiteboard-server.example:443
            }
            using (server)
            {
                SessionUserIO io = new SessionUserIO();
                WhiteboardApp app = NewMember(io);
                app.PurchaseConsumableItem("Alice", "norritecwhiteboard.30min.p2.1");
                WaitFor(() => io.Messages.Count > 0, "the purchase's answer");
                Assert.Equal("Can not purchase item at this time. Try again later.", io.Messages[0]);
                Assert.Equal(CustomerConnectionState.NotConnected, app.ConnectionState);
            }
        }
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
