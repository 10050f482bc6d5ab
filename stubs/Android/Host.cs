// Stand-in for what an Android device does around an app (no Android type): the UI thread's message queue and
// clock, the screen, the app's data folders and its packaged resources. A host driver or test uses these.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace Android.Host
{
    /// <summary>The UI thread's queue. Whoever pumps it (RunPending, Advance, Pump) is the UI thread.</summary>
    public static class UiQueue
    {
        class Item { public long Due; public long Seq; public Action Run; }

        static readonly List<Item> items = new List<Item>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly SemaphoreSlim posted = new SemaphoreSlim(0);
        static long skipped, seq;

        public static Thread Thread { get; set; }
        public static bool IsUiThread => Thread == null || Thread == Thread.CurrentThread;

        /// <summary>SystemClock.UptimeMillis: real time since start plus what Advance skipped.</summary>
        public static long Now => clock.ElapsedMilliseconds + Interlocked.Read(ref skipped);

        public static void Post(Action action, long delayMillis = 0)
        {
            lock (items) items.Add(new Item { Due = Now + Math.Max(0, delayMillis), Seq = seq++, Run = action });
            posted.Release();
        }

        /// <summary>Runs the items due now, in order; what they post runs on a later call. Returns how many ran.</summary>
        public static int RunPending()
        {
            Thread = Thread.CurrentThread;
            List<Item> due;
            long now = Now;
            lock (items)
            {
                due = items.Where(i => i.Due <= now).OrderBy(i => i.Due).ThenBy(i => i.Seq).ToList();
                foreach (var i in due) items.Remove(i);
            }
            foreach (var i in due) i.Run();
            return due.Count;
        }

        /// <summary>Runs rounds of RunPending until nothing is due (at most maxRounds).</summary>
        public static void RunUntilIdle(int maxRounds = 100)
        {
            for (int n = 0; n < maxRounds && RunPending() > 0; n++) { }
        }

        /// <summary>Lets `millis` of device time pass at once: the clock jumps in steps, running what comes due.</summary>
        public static void Advance(long millis)
        {
            long end = Now + millis;
            while (true)
            {
                RunUntilIdle();
                long next;
                lock (items) next = items.Count == 0 ? long.MaxValue : items.Min(i => i.Due);
                long step = Math.Min(next, end) - Now;
                if (step > 0) Interlocked.Add(ref skipped, step);
                if (next > end) break;
            }
            RunUntilIdle();
        }

        /// <summary>Runs the queue for `millis` of real time, waking as work is posted (for other threads' work).</summary>
        public static void Pump(int millis)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                RunUntilIdle();
                long left = millis - sw.ElapsedMilliseconds;
                if (left <= 0) break;
                posted.Wait((int)Math.Min(left, 10));
            }
        }
    }

    /// <summary>The device: screen size and density, the app's data folder, Pictures folder and permissions.</summary>
    public static class Device
    {
        static int width = 1280, height = 800;
        static string dataDir, picturesDir;

        public static int Width => width;
        public static int Height => height;
        public static float Density { get; private set; } = 1f;

        /// <summary>Sets the screen; the activity's views are laid out again on the next frame.</summary>
        public static void SetScreen(int widthPixels, int heightPixels, float density)
        {
            width = widthPixels; height = heightPixels; Density = density;
            Views.View.RequestLayoutAll();
        }

        public static string DataDir
        {
            get => dataDir ??= System.IO.Path.Combine(System.IO.Path.GetTempPath(), "android-stand-in");
            set => dataDir = value;
        }

        public static string PicturesDir
        {
            get => picturesDir ?? System.IO.Path.Combine(DataDir, "Pictures");
            set => picturesDir = value;
        }

        /// <summary>When set, the storage is full: documents open for writing but take no bytes.</summary>
        public static bool StorageFull { get; set; }

        /// <summary>A picture of a laid-out view tree: background colours, TextureView surfaces, the frames that
        /// views' OnDraw drew and image bitmaps, each with its alpha (texts and resource icons are not drawn).</summary>
        public static Graphics.Bitmap Capture(Views.View root)
        {
            var bmp = Graphics.Bitmap.CreateBitmap(Math.Max(1, root.Width), Math.Max(1, root.Height), Graphics.Bitmap.Config.Argb8888);
            using (var c = new Graphics.Canvas(bmp)) Paint(root, c, 0, 0, 1f);
            return bmp;
        }

        static void Paint(Views.View v, Graphics.Canvas c, int x, int y, float alpha)
        {
            if (v.Visibility != Views.ViewStates.Visible || v.Width <= 0 || v.Height <= 0) return;
            x += v.Left; y += v.Top; alpha *= v.Alpha;
            var p = new Graphics.Paint { Color = Graphics.Color.Argb((int)(alpha * 255), 255, 255, 255) };
            if (v.BackgroundColor is Graphics.Color bg)
                c.DrawRect(x, y, x + v.Width, y + v.Height, new Graphics.Paint { Color = Graphics.Color.Argb((int)(alpha * bg.A), bg.R, bg.G, bg.B) });
            var picture = (v as Views.TextureView)?.GetBitmap() ?? (v as Widget.ImageView)?.ImageBitmap ?? v.LastFrame;
            if (picture != null) c.DrawBitmap(picture, x + (v is Widget.ImageView ? v.PaddingLeft : 0), y + (v is Widget.ImageView ? v.PaddingTop : 0), p);
            if (v is Views.ViewGroup g)
                for (int i = 0; i < g.ChildCount; i++) Paint(g.GetChildAt(i), c, x, y, alpha);
        }
    }

    /// <summary>The app's packaged resources: strings and layouts read from its Resources folder.</summary>
    public static class AppResources
    {
        static readonly Dictionary<int, string> strings = new Dictionary<int, string>();
        static readonly Dictionary<int, XElement> layouts = new Dictionary<int, XElement>();
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        static Type resourceType;

        public static bool Loaded => resourceType != null;

        /// <summary>
        /// Reads values/*.xml strings and layout/*.xml (or .axml) from resourcesDir; names become ids through the
        /// app's generated Resource class (its nested String, Layout and Id classes).
        /// </summary>
        public static void Load(string resourcesDir, Type resourceClass)
        {
            resourceType = resourceClass;
            string valuesDir = System.IO.Path.Combine(resourcesDir, "values");
            if (Directory.Exists(valuesDir))
                foreach (var file in Directory.GetFiles(valuesDir, "*.xml"))
                    foreach (var s in XDocument.Load(file).Root.Elements("string"))
                    {
                        int? id = IdOf("String", (string)s.Attribute("name"));
                        if (id.HasValue) strings[id.Value] = s.Value;
                    }
            string layoutDir = System.IO.Path.Combine(resourcesDir, "layout");
            if (Directory.Exists(layoutDir))
                foreach (var file in Directory.GetFiles(layoutDir))
                {
                    int? id = IdOf("Layout", System.IO.Path.GetFileNameWithoutExtension(file));
                    if (id.HasValue) layouts[id.Value] = XDocument.Load(file).Root;
                }
        }

        /// <summary>Finds the app's Resource class and Resources folder beside the assembly of `activity`, once.</summary>
        internal static void LoadFor(object activity)
        {
            if (Loaded) return;
            var asm = activity.GetType().Assembly;
            var res = asm.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(asm.Location) ?? "", "Resources");
            if (res != null) Load(dir, res);
        }

        public static string GetString(int id) =>
            strings.TryGetValue(id, out var s) ? s : throw new Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));

        internal static int? IdOf(string kind, string name)
        {
            var f = resourceType?.GetNestedType(kind)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return f == null ? (int?)null : (int)f.GetValue(null);
        }

        internal static Views.View Inflate(int layoutId, Content.Context context)
        {
            if (!layouts.TryGetValue(layoutId, out var root))
                throw new Content.Res.Resources.NotFoundException("Layout resource ID #0x" + layoutId.ToString("x"));
            return Build(root, context);
        }

        static Views.View Build(XElement e, Content.Context context)
        {
            string name = e.Name.LocalName;
            Type t = Type.GetType("Android.Widget." + name) ?? Type.GetType("Android.Views." + name) ?? Type.GetType(name)
                ?? throw new InvalidOperationException("No view class " + name);
            var v = (Views.View)Activator.CreateInstance(t, context);
            string attribute(string name) => (string)e.Attribute(android + name);
            string id = attribute("id");
            if (id != null) v.Id = IdOf("Id", id.Substring(id.IndexOf('/') + 1)) ?? Views.View.NoId;
            v.LayoutParameters = new Views.ViewGroup.LayoutParams(Dim(attribute("layout_width")), Dim(attribute("layout_height")));
            if (attribute("enabled") == "false") v.Enabled = false;
            if (attribute("visibility") == "gone") v.Visibility = Views.ViewStates.Gone;
            else if (attribute("visibility") == "invisible") v.Visibility = Views.ViewStates.Invisible;
            if (v is Widget.TextView tv && attribute("text") != null) tv.Text = Text(attribute("text"));
            if (v is Widget.CompoundButton cb) cb.Checked = attribute("checked") == "true";
            if (v is Widget.LinearLayout ll) ll.Orientation = attribute("orientation") == "horizontal" ? Widget.Orientation.Horizontal : Widget.Orientation.Vertical;
            if (v is Views.ViewGroup g)
                foreach (var c in e.Elements()) g.AddView(Build(c, context));
            return v;
        }

        static string Text(string s)
        {
            if (s.StartsWith("@string/")) { int? id = IdOf("String", s.Substring(8)); return id.HasValue && strings.ContainsKey(id.Value) ? strings[id.Value] : s; }
            return s;
        }

        static int Dim(string s)
        {
            if (s == null || s == "wrap_content") return Views.ViewGroup.LayoutParams.WrapContent;
            if (s == "match_parent" || s == "fill_parent") return Views.ViewGroup.LayoutParams.MatchParent;
            float n = float.Parse(new string(s.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), System.Globalization.CultureInfo.InvariantCulture);
            return (int)(s.EndsWith("px") ? n : n * Device.Density);
        }
    }
}
