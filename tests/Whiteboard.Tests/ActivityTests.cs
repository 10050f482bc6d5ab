using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using WhiteboardAndroid;
using WhiteboardAndroid.WhiteboardView;
using Xunit;

namespace Whiteboard.Tests
{
    // The UI queue, the screen and the activity's statics are shared: these tests run one at a time.
    [CollectionDefinition("Activity", DisableParallelization = true)]
    public class ActivityCollection
    {
    }

    /// <summary>WhiteboardActivity started and driven as the host does it: touches, clicks, dialogs, pickers.</summary>
    [Collection("Activity")]
    public class ActivityTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("wb-activity").FullName;
        private WhiteboardActivity activity;
        private long downTime;

        public ActivityTests()
        {
            Device.SetScreen(1280, 800, 1f);
            Device.DataDir = dir;
            Device.StorageFull = false;
        }

        public void Dispose()
        {
            foreach (var d in Dialog.Showing) d.Dismiss();
            activity?.PerformPause();
            activity?.PerformDestroy();
            Directory.Delete(dir, true);
        }

        private void Start(bool whatsNew = false, Intent intent = null)
        {
            if (!whatsNew) PreferenceManager.GetDefaultSharedPreferences(Application.Context).Edit().PutInt("WhatsNewCount", 3).Apply();
            activity = Activity.Start<WhiteboardActivity>(intent);
            UiQueue.Advance(100);
        }

        private T Layer<T>() where T : View => Views(activity.ContentView).OfType<T>().First();

        private static View[] Views(View v) =>
            new[] { v }.Concat(v is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Views(g.GetChildAt(i))) : new View[0]).ToArray();

        private void Touch(MotionEventActions action, params float[] xy)
        {
            int[] at = new int[2];
            Layer<InteractiveLayer>().GetLocationOnScreen(at);
            UiQueue.Advance(action == MotionEventActions.Down ? 0 : 20);
            if (action == MotionEventActions.Down) downTime = UiQueue.Now;
            activity.DispatchTouchEvent(MotionEvent.Obtain(downTime, UiQueue.Now, action,
                xy.Where((c, i) => i % 2 == 0).Select(c => c + at[0]).ToArray(), xy.Where((c, i) => i % 2 == 1).Select(c => c + at[1]).ToArray()));
        }

        private void Drag(float x1, float y1, float x2, float y2)
        {
            Touch(MotionEventActions.Down, x1, y1);
            UiQueue.Advance(150);
            for (int i = 1; i <= 10; i++) Touch(MotionEventActions.Move, x1 + (x2 - x1) * i / 10, y1 + (y2 - y1) * i / 10);
            Touch(MotionEventActions.Up, x2, y2);
            UiQueue.Advance(50);
        }

        private void Tap(float x, float y)
        {
            Touch(MotionEventActions.Down, x, y);
            Touch(MotionEventActions.Up, x, y);
            UiQueue.Advance(400);
        }

        private void Click(int id)
        {
            (Dialog.Showing.LastOrDefault()?.FindViewById(id) ?? activity.FindViewById(id)).PerformClick();
            UiQueue.Advance(50);
        }

        private void ClickIcon(int drawable) => Views(Dialog.Showing.Last().ContentView).OfType<ImageView>().First(v => v.ImageResource == drawable).PerformClick();

        private void Button(DialogButtonType which) => ((AlertDialog)Dialog.Showing.Last()).GetButton((int)which).PerformClick();

        private EditText Edit(int id) => (EditText)Dialog.Showing.Last().FindViewById(id);

        private void Pick(string path) =>
            activity.DispatchActivityResult(activity.PendingRequests.Last().RequestCode, Result.Ok, new Intent { Data = Android.Net.Uri.Parse(new Uri(path).AbsoluteUri) });

        // the drawing as the app saves it: its graphics, e.g. {"Rectangle":{"X1":...}}
        private JObject[] Graphics()
        {
            var ms = new MemoryStream();
            var whiteboard = (Norritec.WhiteboardApp.WhiteboardApp)typeof(WhiteboardActivity).GetField("whiteboard", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(activity);
            whiteboard.Save(ms);
            using (var zip = new ZipArchive(new MemoryStream(ms.ToArray())))
            using (var json = new StreamReader(zip.GetEntry("project.json").Open()))
                return JObject.Parse(json.ReadToEnd())["Pages"][0]["Content"]["Graphics"].Cast<JObject>().ToArray();
        }

        private string[] Types() => Graphics().Select(g => g.Properties().First().Name).ToArray();

        private static float Value(JObject g, string name) => (float)g.Properties().First().Value[name];

        private static int Count(Bitmap b, Func<Color, bool> match)
        {
            int n = 0;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                    if (match(new Color(b.GetPixel(x, y)))) n++;
            return n;
        }

        private static bool Blue(Color c) => c.A > 200 && c.B > 160 && c.R < 100 && c.G < 100;

        [Fact]
        public void StartShowsToolsStatusBarAndWhatsNewNotes()
        {
            Start(whatsNew: true);
            Assert.Equal(new[] { 1, 16, 2, 3, 4, 5, 17, 6, 7, 8, 9, 10, 12, 13, 14, 15 },
                Views(activity.ContentView).OfType<ImageView>().Select(v => v.Id).Where(id => id > 0));
            Assert.Contains(Views(activity.ContentView).OfType<TextView>(), t => t.Text == "Not Connected ");
            Assert.Equal(Color.LightSkyBlue, activity.FindViewById(5).Parent.BackgroundColor.Value);
            Assert.True(Layer<InteractiveLayer>().Width > 1000 && Layer<WhiteboardLayer>().GetBitmap() != null);

            UiQueue.Pump(2400);
            Assert.True(Count(Layer<InteractiveLayer>().LastFrame, c => c.A > 200) > 5000);
        }

        [Theory]
        [InlineData(5, "FreehandLine")]
        [InlineData(6, "Line")]
        [InlineData(7, "Ellipse")]
        [InlineData(8, "Rectangle")]
        public void ToolDrawsItsShape(int tool, string type)
        {
            Start();
            Click(tool);
            Drag(100, 100, 400, 300);

            Assert.Equal(new[] { type }, Types());
            Assert.True(Count(Layer<WhiteboardLayer>().GetBitmap(), Blue) > 100);
        }

        [Fact]
        public void StrokeToShapeTurnsARoughBoxIntoARectangle()
        {
            Start();
            Click(17);
            Touch(MotionEventActions.Down, 350, 100);
            UiQueue.Advance(150);
            foreach (var (x, y) in new[] { (400, 102), (450, 99), (500, 100), (501, 150), (500, 200), (450, 201), (400, 199), (350, 200), (349, 150), (350, 103) })
                Touch(MotionEventActions.Move, x, y);
            Touch(MotionEventActions.Up, 350, 103);
            UiQueue.Advance(50);

            Assert.Equal(new[] { "Rectangle" }, Types());
            Assert.True(Count(Layer<WhiteboardLayer>().GetBitmap(), Blue) > 100);
        }

        [Fact]
        public void TextDialogRefusesABadFontSizeAndPlacesTheText()
        {
            Start();
            Click(9);
            Tap(300, 300);
            Edit(Resource.Id.txtText).Text = "Hello";
            Edit(Resource.Id.txtFontSize).Text = "big";
            Click(Resource.Id.okTextBtn);
            Assert.Equal("28", Edit(Resource.Id.txtFontSize).Text);
            Assert.Empty(Types());

            Edit(Resource.Id.txtFontSize).Text = "30";
            Click(Resource.Id.okTextBtn);
            Assert.Empty(Dialog.Showing);
            var text = Graphics().Single()["Text"];
            Assert.Equal("Hello", (string)text["Value"]);
            Assert.Equal(30, (int)text["FontSize"]);
            UiQueue.Advance(50);
            Assert.True(Count(Layer<WhiteboardLayer>().GetBitmap(), Blue) > 50);
        }

        [Fact]
        public void TapSelectsAShapeDragMovesItAndATapOnItsXDeletesIt()
        {
            Start();
            Click(8);
            Drag(100, 100, 300, 250);
            float x1 = Value(Graphics()[0], "X1");
            Tap(200, 100);
            Drag(200, 175, 400, 475);

            Assert.Equal(new[] { "Rectangle" }, Types());
            Assert.True(Value(Graphics()[0], "X1") > x1);
            Tap(522, 380);
            Assert.Empty(Types());
        }

        [Fact]
        public void UndoTakesBackTheLastShape()
        {
            Start();
            Click(8);
            Drag(100, 100, 300, 250);
            Click(7);
            Drag(500, 100, 700, 250);
            Click(14);

            Assert.Equal(new[] { "Rectangle" }, Types());
        }

        [Fact]
        public void ClearPageAsksFirst()
        {
            Start();
            Drag(100, 100, 300, 250);
            Click(2);
            Button(DialogButtonType.Negative);
            Assert.Single(Types());

            Click(2);
            Assert.Equal("Clear Page?", ((AlertDialog)Dialog.Showing.Last()).Message);
            Button(DialogButtonType.Positive);
            Assert.Empty(Types());
        }

        [Fact]
        public void ColourAndThicknessPickersSetThePenAndTheIcons()
        {
            Start();
            Click(10);
            Views(Dialog.Showing.Last().ContentView).OfType<GridView>().Single().PerformItemClick(null, 0, 0);
            Click(12);
            Views(Dialog.Showing.Last().ContentView).OfType<GridView>().Single().PerformItemClick(null, 3, 3);
            UiQueue.Advance(50);
            Click(6);
            Drag(100, 100, 400, 300);

            var swatch = Views(activity.ContentView).OfType<ImageView>().First(v => v.ImageBitmap != null).ImageBitmap;
            Assert.Equal(Color.Argb(255, 255, 0, 0), new Color(swatch.GetPixel(5, 5)));
            Assert.Equal(Resource.Drawable.ic_brush_black_48dp5, ((ImageView)activity.FindViewById(12)).ImageResource);
            Assert.Equal(0xFFFF0000, (uint)Graphics()[0]["Line"]["StrokeColor"]);
            Assert.True(Value(Graphics()[0], "StrokeWidth") > 2);
        }

        [Fact]
        public void PanMovesThePageAndPinchZooms()
        {
            Start();
            Click(8);
            Drag(500, 300, 700, 450);
            Click(13);
            Drag(600, 400, 400, 300);
            Click(8);
            Drag(500, 300, 700, 450);
            Touch(MotionEventActions.Down, 500, 375);
            Touch(MotionEventActions.Pointer2Down, 500, 375, 700, 375);
            for (int i = 1; i <= 10; i++) Touch(MotionEventActions.Move, 500 - 6 * i, 375, 700 + 14 * i, 375);
            Touch(MotionEventActions.Pointer2Up, 440, 375, 840, 375);
            Touch(MotionEventActions.Up, 440, 375);
            Drag(500, 300, 700, 450);

            var g = Graphics();
            Assert.True(Value(g[1], "X1") > Value(g[0], "X1") && Value(g[1], "Y1") > Value(g[0], "Y1"));
            float zoom = (Value(g[1], "X2") - Value(g[1], "X1")) / (Value(g[2], "X2") - Value(g[2], "X1"));
            Assert.InRange(zoom, 1.5f, 2.5f);
        }

        [Fact]
        public void SettingsAreKeptAcrossARestart()
        {
            Start();
            int withGrid = Count(Layer<WhiteboardLayer>().GetBitmap(), c => c.A > 0);
            Click(15);
            Click(Resource.Id.cbShowGridLines);
            Click(Resource.Id.cbSnapToGrid);
            Button(DialogButtonType.Positive);
            UiQueue.Advance(50);
            Assert.True(Count(Layer<WhiteboardLayer>().GetBitmap(), c => c.A > 0) < withGrid);

            activity.PerformPause();
            activity.PerformDestroy();
            Start();
            Click(15);
            Assert.False(((CheckBox)Dialog.Showing.Last().FindViewById(Resource.Id.cbShowGridLines)).Checked);
            Assert.False(((CheckBox)Dialog.Showing.Last().FindViewById(Resource.Id.cbSnapToGrid)).Checked);
        }

        [Fact]
        public void SaveThenOpenAgainAndOpenFromAnotherApp()
        {
            string file = System.IO.Path.Combine(dir, "drawing.mbw");
            Start();
            Click(8);
            Drag(100, 100, 300, 250);
            Click(16);
            ClickIcon(Resource.Drawable.ic_save_black_48dp);
            Assert.Equal("whiteboard.mbw", activity.PendingRequests.Last().Intent.GetParcelableExtra(Intent.ExtraIntent) is Intent i ? i.GetStringExtra(Intent.ExtraTitle) : null);
            Pick(file);
            UiQueue.Advance(50);
            Assert.Equal("File saved", Toast.LastText);

            Click(2);
            Button(DialogButtonType.Positive);
            Click(16);
            ClickIcon(Resource.Drawable.ic_folder_open_black_48dp);
            Pick(file);
            UiQueue.Advance(50);
            Assert.Equal("File loaded", Toast.LastText);
            Assert.Equal(new[] { "Rectangle" }, Types());

            activity.PerformPause();
            activity.PerformDestroy();
            Start(intent: new Intent(Intent.ActionView, Android.Net.Uri.Parse(new Uri(file).AbsoluteUri)));
            Assert.Equal(new[] { "Rectangle" }, Types());
        }

        [Fact]
        public void FailedSaveKeepsTheDrawing()
        {
            Start();
            Drag(100, 100, 300, 250);
            int toasts = Toast.Texts.Length;
            Device.StorageFull = true;
            Click(16);
            ClickIcon(Resource.Drawable.ic_save_black_48dp);
            Pick(System.IO.Path.Combine(dir, "full.mbw"));
            UiQueue.Advance(50);

            Assert.DoesNotContain("File saved", Toast.Texts.Skip(toasts));
            Assert.Single(Types());
        }

        [Fact]
        public void ExportWritesAJpgAndAsksBeforeOverwriting()
        {
            Device.PicturesDir = System.IO.Path.Combine(dir, "Pictures");
            Start();
            Drag(100, 100, 300, 250);
            for (int n = 0; n < 2; n++)
            {
                Click(16);
                ClickIcon(Resource.Drawable.ic_image_black_48dp);
                Edit(Resource.Id.exportTxtFilename).Text = "board";
                Click(Resource.Id.okTextBtn);
            }
            string jpg = System.IO.Path.Combine(Device.PicturesDir, "board.jpg");
            var written = File.GetLastWriteTimeUtc(jpg);
            Assert.Equal("A file with this name exists. Overwrite it?", ((AlertDialog)Dialog.Showing.Last()).Message);
            Button(DialogButtonType.Negative);

            var bmp = BitmapFactory.DecodeByteArray(File.ReadAllBytes(jpg), 0, (int)new FileInfo(jpg).Length);
            Assert.Equal(Layer<WhiteboardLayer>().Width, bmp.Width);
            Assert.True(Count(bmp, Blue) > 100);
            Assert.Equal(written, File.GetLastWriteTimeUtc(jpg));
        }

        [Fact]
        public void BackgroundImagePickedFromAFile()
        {
            string png = System.IO.Path.Combine(dir, "photo.png");
            var photo = Bitmap.CreateBitmap(300, 200, Bitmap.Config.Argb8888);
            new Canvas(photo).DrawColor(Color.Argb(255, 255, 128, 0));
            using (var f = File.Create(png)) photo.Compress(Bitmap.CompressFormat.Png, 100, f);
            Start();
            Click(3);
            ClickIcon(Resource.Drawable.ic_insert_photo_black_48dp);
            Assert.Equal(Intent.ActionGetContent, ((Intent)activity.PendingRequests.Last().Intent.GetParcelableExtra(Intent.ExtraIntent)).Action);
            Pick(png);
            UiQueue.Advance(50);

            Assert.True(Count(Layer<BackgroundLayer>().GetBitmap(), c => c.A > 200 && c.R > 200 && c.G > 100 && c.G < 160 && c.B < 50) > 10000);
        }
    }
}
