using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Android.Graphics;
using Newtonsoft.Json.Linq;
using Norritec.Shared.Graphics;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.WhiteboardApp;
using WhiteboardServer;
using Xunit;

namespace Whiteboard.Tests
{
    /// <summary>
    /// The display side as WhiteboardApp sees it.
    /// </summary>
    class TestUserIO : IUserIO
    {
        public readonly List<string> Messages = new List<string>();

        public void RedrawLayer(int layer) { }
        public void ExecuteRedraw() { }
        public void EnableTools() { }
        public void DisableTools() { }
        public void DisplayMessageDialog(string msg) { Messages.Add(msg); }
        public void ShowConnectionState() { }
        public void closeConnectionPopup_Click() { }
        public void SetBackgroundImageIconState() { }
        public void ShowAds() { }
        public void DisableAds() { }
        public void ShowPenRequest(int state) { }
        public void ChooseTool(GraphicType newTool, GraphicType oldTool) { }
        public void SetWidthToolRect(int thicknessIndex) { }
        public void SetColorToolRect(uint color) { }
        public void UpdateUserList(int count, string jsonData) { }
        public void UpdateCountdownTimer(int secondsToGo) { }
    }

    public class WhiteboardTests
    {
        private const int Width = 800, Height = 600;
        private readonly TestUserIO io = new TestUserIO();
        private readonly WhiteboardApp app;

        public WhiteboardTests()
        {
            app = new WhiteboardApp(io);
            app.NewProject();
            app.SetDPIScaling(1);
            Render();
        }

        // Draws the whiteboard layer (grid, graphics, ruler) as the activity's layer does.
        private Bitmap Render()
        {
            Bitmap bitmap = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888);
            app.BackgroundLayerOnDraw(this, new LayerOnDrawEventArg(new Canvas(bitmap), Width, Height));
            app.WhiteboardLayerOnDraw(this, new LayerOnDrawEventArg(new Canvas(bitmap), Width, Height));
            return bitmap;
        }

        // Pixels of the stroke colour (blue) inside the box, in canvas pixels.
        private static int BluePixels(Bitmap bitmap, int left, int top, int right, int bottom)
        {
            int count = 0;
            for (int x = left; x < right; x++)
                for (int y = top; y < bottom; y++)
                {
                    Color c = new Color(bitmap.GetPixel(x, y));
                    if (c.A > 200 && c.B > 200 && c.R < 80 && c.G < 80)
                        count++;
                }
            return count;
        }

        private void Pointer(PointerActions action, float x, float y)
        {
            app.PointerEvents(this, new PointerEventsArg(action, x, y, 0, PointerDeviceType.Touch));
        }

        private void Drag(params float[] xy)
        {
            Pointer(PointerActions.Down, xy[0], xy[1]);
            for (int i = 2; i < xy.Length; i += 2)
                Pointer(PointerActions.Move, xy[i], xy[i + 1]);
            Pointer(PointerActions.Up, xy[xy.Length - 2], xy[xy.Length - 1]);
        }

        // A freehand line message as another device sends it: corners, colour, width and key.
        private void Receive(GraphicType type, float x1, float y1, float x2, float y2, uint key = 0)
        {
            DataBuffer db = new DataBuffer(64);
            db.EncodeInt16((short)type);
            db.EncodeUInt8(1); db.EncodeFloat(x1); db.EncodeUInt8(2); db.EncodeFloat(y1);
            db.EncodeUInt8(3); db.EncodeFloat(x2); db.EncodeUInt8(4); db.EncodeFloat(y2);
            db.EncodeUInt8(7); db.EncodeUInt32(0xFF0000FF); db.EncodeUInt8(6); db.EncodeInt32(3); db.EncodeUInt8(5); db.EncodeUInt32(key);
            app.ReceiveGraphicObject(new DataBuffer(db.ToArray()));
        }

        private byte[] Save()
        {
            MemoryStream stream = new MemoryStream();
            Assert.True(app.Save(stream));
            return stream.ToArray();
        }

        private static JObject ProjectJson(byte[] mbw)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(mbw), ZipArchiveMode.Read))
            using (StreamReader reader = new StreamReader(archive.GetEntry("project.json").Open()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        [Fact]
        public void LoadedTextIsDrawnAsItWasPlaced()
        {
            app.ChangeTool(GraphicType.Text);
            Pointer(PointerActions.SingleTap, 500, 400);
            app.TextReadyForTextTool("Saved", 30);
            byte[] saved = Save();
            int drawn = BluePixels(Render(), 0, 0, Width, Height);

            // Loaded back, the text draws as it was drawn (filled, not outlined).
            Assert.True(app.Load(new MemoryStream(saved)));
            Assert.True(drawn > 50);
            Assert.Equal(drawn, BluePixels(Render(), 0, 0, Width, Height));
        }

        [Fact]
        public void LoadedBackgroundImageKeepsItsSavedPositionAndSize()
        {
            Bitmap picture = Bitmap.CreateBitmap(40, 20, Bitmap.Config.Argb8888);
            new Canvas(picture).DrawColor(Color.Blue);
            MemoryStream png = new MemoryStream();
            picture.Compress(Bitmap.CompressFormat.Png, 100, png);
            // A file whose picture was moved and resized before it was saved.
            JObject project = ProjectJson(Save());
            JObject placed = new JObject { ["X1"] = -100f, ["Y1"] = -50f, ["X2"] = 20f, ["Y2"] = 10f, ["Source"] = "Picture", ["Value"] = ".png" };
            project["Pages"][0]["Content"]["BackgroundImage"] = placed;
            MemoryStream file = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Create, true))
            {
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("project.json").Open()))
                    writer.Write(project.ToString());
                using (Stream image = archive.CreateEntry("Picture.png").Open())
                {
                    image.Write(BitConverter.GetBytes((int)png.Length));
                    image.Write(png.ToArray());
                }
            }

            Assert.True(app.Load(new MemoryStream(file.ToArray())));
            Render();

            JObject loaded = (JObject)ProjectJson(Save())["Pages"][0]["Content"]["BackgroundImage"];
            foreach (string corner in new[] { "X1", "Y1", "X2", "Y2" })
                Assert.Equal((float)placed[corner], (float)loaded[corner]);
        }

        [Fact]
        public void CentreOfAShapeDrawnRightToLeft()
        {
            Point centre = new Rectangle(300, 100, 100, 200).Center();
            Assert.Equal(200f, centre.X);
            Assert.Equal(150f, centre.Y);
        }

        [Fact]
        public void ASideDraggedPastTheOtherMovesWhereItIsGrabbed()
        {
            app.ChangeTool(GraphicType.Rectangle);
            Drag(300, 200, 500, 400);
            Pointer(PointerActions.SingleTap, 400, 300);
            Drag(500, 300, 200, 300);   // the right side past the left one
            Drag(200, 300, 150, 300);   // the side now on the left, further left
            Assert.True(BluePixels(Render(), 145, 0, 155, Height) > 50);
        }

        [Fact]
        public void LoadedPathFollowsAZoom()
        {
            JObject project = ProjectJson(Save());
            project["Pages"][0]["Content"]["Graphics"] = JArray.Parse("[{'Path':{'StrokeWidth':'3','StrokeColor':'4278190335','Value':'M -1000 0 L 1000 0'}}]");
            MemoryStream file = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("project.json").Open()))
                writer.Write(project.ToString());
            Assert.True(app.Load(new MemoryStream(file.ToArray())));
            int before = BluePixels(Render(), 0, 0, Width, Height);

            app.PointerEvents(this, new PointerEventsArg(PointerActions.Scale, 2f));
            Assert.True(BluePixels(Render(), 0, 0, Width, Height) > before * 3 / 2);
        }

        [Fact]
        public void RemoteFreehandLineIsBuiltFromItsOwnSegmentsOnly()
        {
            app.ChangeTool(GraphicType.MultiLine);   // a local line drawn after the received ones takes a key of its own
            Receive(GraphicType.MultiLine0, 100, 100, 200, 200, 7);   // an end whose start was never received
            Assert.False(app.HasDrawing());

            Receive(GraphicType.MultiLine1, 1000, 1000, 1100, 1100);
            app.ReceiveGraphicObject(new DataBuffer(BitConverter.GetBytes((short)GraphicType.MultiLineClear)));
            Receive(GraphicType.MultiLine1, 2000, 2000, 2100, 2100);
            Receive(GraphicType.MultiLine0, 2100, 2100, 2100, 2100, 8);
            Assert.Equal(2000f, (float)ProjectJson(Save())["Pages"][0]["Content"]["Graphics"][0]["FreehandLine"]["X1"]);

            Drag(100, 100, 200, 150, 300, 200);
            Assert.Equal(2, ProjectJson(Save())["Pages"][0]["Content"]["Graphics"].Count());
        }

        [Fact]
        public void FreehandLineDrawnBeforeTheSessionReachesWhoJoinsIt()
        {
            app.ChangeTool(GraphicType.MultiLine);
            Drag(200, 150, 260, 190, 330, 250);
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(System.IO.Path.Combine(dir, "stubs", "WhiteboardServer")))
                dir = System.IO.Path.GetDirectoryName(dir);
            using (SessionServer server = new SessionServer(0, SessionServer.LoadCertificate(System.IO.Path.Combine(dir, "stubs", "WhiteboardServer", "cert")), "localhost"))
            {
                string url = "localhost:" + server.Port;
                app.Connect_CreateSession("", "", "Alice", url, "{\"ProductID\":\"Free\",\"MaxParticipants\":1}");
                WhiteboardApp bob = new WhiteboardApp(new TestUserIO());
                bob.NewProject();
                bob.Connect_JoinSession(app.UserReadableParticipantKey(app.sessInfo.ParticipantKey), "Bob", url);

                Assert.True(SpinWait.SpinUntil(bob.HasDrawing, 10000), "Alice's freehand line on Bob's page");
                app.Disconnect_CloseSession();
            }
        }
    }
}
