using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using Bitmap = Android.Graphics.Bitmap;
using Canvas = Android.Graphics.Canvas;
using Path = System.IO.Path;
using Norritec.Shared.Graphics;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.VgmMessage;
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
            SessionUserIO aliceIO = new SessionUserIO(), bobIO = new SessionUserIO();
            WhiteboardApp alice = NewMember(aliceIO), bob = NewMember(bobIO);

            alice.Connect_CreateSession("", "", "Alice", url, FreeSession);
            Assert.Equal(CustomerConnectionState.Connected, alice.ConnectionState);
            Assert.InRange(alice.sessInfo.ParticipantKey, 100000000UL, 999999999UL);
            bob.Connect_JoinSession(alice.UserReadableParticipantKey(alice.sessInfo.ParticipantKey), "Bob", url);
            Assert.Equal(CustomerConnectionState.Connected, bob.ConnectionState);
            Assert.False(bob.PenAvailable);
            Assert.True(bobIO.Ads);   // a free session's SubscriptionID is 2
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

            bob.PenRequest();
            WaitFor(() => !bob.PenAvailable, "Bob released the pen");
            alice.Disconnect_CloseSession();
            WaitFor(() => bob.ConnectionState == CustomerConnectionState.NotConnected, "the session ended for Bob");
        }

        [Fact]
        public void TheServerTakingThePenAwayStopsDrawingAndAJoinedMemberReconnects()
        {
            using SessionServer server = StartServer();
            string url = "localhost:" + server.Port;
            WhiteboardApp alice = NewMember(new SessionUserIO()), bob = NewMember(new SessionUserIO());
            alice.Connect_CreateSession("", "", "Alice", url, FreeSession);
            bob.Connect_JoinSession(alice.UserReadableParticipantKey(alice.sessInfo.ParticipantKey), "Bob", url);
            Assert.True(bob.RecoverCustomerSession());
            Assert.Equal(CustomerConnectionState.Connected, bob.ConnectionState);
            Drag(alice, GraphicType.Line);
            WaitFor(() => bob.HasDrawing(), "Alice's line on Bob's page after his reconnect");

            Assert.True(alice.PenAvailable);
            DataBuffer rejected = DataBuffer.CreateBuffer(4, (short)VgmMessageType.VgmPenControl, (short)Defines.PenMsg.ControlRejected);
            rejected.Rewind();
            alice.session.Vgm.NetworkReceiveMessages(rejected);   // as the message queue hands it on
            Assert.False(alice.PenAvailable);
        }

        [Fact]
        public void AHeaderAnnouncingMoreThanAMessageHoldsReadsAsNoMessage()
        {
            // one WebSocket frame from the peer holding just a header: a length of int.MaxValue
            MemoryStream stream = new MemoryStream(new byte[] { 0x82, 4, 0xFF, 0xFF, 0xFF, 0x7F });
            NetProtocol net = new NetProtocol(WebSocket.CreateFromStream(stream, false, null, TimeSpan.Zero));
            Assert.Null(SharedProtocol.ReadMessage(net, 5000));
        }

        [Fact]
        public void JoiningAnUnknownOrFullSessionIsRefused()
        {
            using SessionServer server = StartServer();
            server.FreeSubscriptionID = 1;   // WB_FREE_SUBSCRIPTION=1: free sessions without ads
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
            Assert.False(bobIO.Ads);
            carol.Connect_JoinSession(sessionID, "Carol", url);
            Assert.Equal(CustomerConnectionState.NotConnected, carol.ConnectionState);
            Assert.Contains("Max participants reached.", carolIO.Messages[^1]);
        }

        [Fact]
        public void ThePaidProductAnsweredUnpaidCreatesNoSession()
        {
            using SessionServer server = StartServer(443, "whiteboard-server.example");
            SessionUserIO io = new SessionUserIO();
            WhiteboardApp app = NewMember(io);
            app.PurchaseConsumableItem("Alice", "norritecwhiteboard.30min.p2.1");
            WaitFor(() => io.Messages.Count > 0, "the purchase's answer");
            Assert.Equal("Can not purchase item at this time. Try again later.", io.Messages[0]);
            Assert.Equal(CustomerConnectionState.NotConnected, app.ConnectionState);
        }
    }
}
