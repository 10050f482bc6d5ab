// Stand-in for the Android device around the Norritec Whiteboard: starts WhiteboardActivity as the launcher (or
// with an ACTION_VIEW intent for a .mbw file), gives the screen a size and density, runs the UI queue and takes
// the user's part from stdin, one command a line (see Usage). Touch points are pixels of the drawing area.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Views;
using Android.Widget;
using WhiteboardAndroid;
using WhiteboardAndroid.WhiteboardView;

static class Program
{
    const string Usage = @"usage: AndroidHost [--screen WxH@DENSITY] [--data DIR] [FILE.mbw] < commands
  down|move|up X Y           one finger on the drawing area
  drag X1 Y1 X2 Y2 [HOLD]    press, hold HOLD ms (150), move at 1 px/ms, lift
  tap X Y
  pinch X1 Y1 X2 Y2 S1 S2    two fingers S1 px apart at X1,Y1 move to X2,Y2, S2 px apart (pan and zoom)
  click ID|NAME              a view of the newest dialog, else of the window: by id, Resource.Id or drawable name
  type NAME TEXT             into an EditText of the newest dialog
  button positive|negative|neutral    of the newest alert dialog
  item N                     list or grid item N of the newest dialog
  pick PATH                  answers the oldest file-picker request with that file
  wait MS                    lets MS ms pass while the UI queue runs
  wait-for TEXT              runs the UI queue until a toast since the last wait-for or the status bar holds TEXT (20 s)
  status                     selected tool, colour swatch, thickness icon, status texts
  shot FILE.png              the three drawing layers; screen FILE.png: the whole window";

    static WhiteboardActivity activity;
    static readonly Dictionary<Dialog, string> shown = new Dictionary<Dialog, string>();
    static int toasts, requests, waited, started;
    static Xamarin.Essentials.ShareTextRequest shared;
    static long downTime;

    static int Main(string[] args)
    {
        string file = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--screen")
            {
                var p = args[++i].Split('x', '@');
                Device.SetScreen(int.Parse(p[0]), int.Parse(p[1]), p.Length > 2 ? ParseFloat(p[2]) : 1f);
            }
            else if (args[i] == "--data") Device.DataDir = System.IO.Path.GetFullPath(args[++i]);
            else if (args[i].StartsWith("-")) { Console.Error.WriteLine(Usage); return 2; }
            else file = System.IO.Path.GetFullPath(args[i]);
        }
        var intent = file == null ? null : new Intent(Intent.ActionView, Android.Net.Uri.Parse(new Uri(file).AbsoluteUri));
        activity = Activity.Start<WhiteboardActivity>(intent);
        UiQueue.Advance(100);
        Console.WriteLine($"started {Device.Width}x{Device.Height}@{Device.Density}, drawing area {Layer<InteractiveLayer>().Width}x{Layer<InteractiveLayer>().Height}");
        Report();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            try { Run(w, line.Trim()); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
            UiQueue.Advance(50);
            Report();
        }
        activity.PerformPause();
        activity.PerformDestroy();
        return 0;
    }

    static void Run(string[] w, string line)
    {
        float[] n = w.Skip(1).Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
        var dialog = Dialog.Showing.LastOrDefault();
        switch (w[0])
        {
            case "down": Touch(MotionEventActions.Down, n[0], n[1]); break;
            case "move": Touch(MotionEventActions.Move, n[0], n[1]); break;
            case "up": Touch(MotionEventActions.Up, n[0], n[1]); break;
            case "tap": Touch(MotionEventActions.Down, n[0], n[1]); Touch(MotionEventActions.Up, n[0], n[1]); UiQueue.Advance(400); break;
            case "drag":
                Touch(MotionEventActions.Down, n[0], n[1]);
                UiQueue.Advance(n.Length > 4 ? (long)n[4] : 150);
                int steps = Math.Max(3, (int)(Math.Sqrt((n[2] - n[0]) * (n[2] - n[0]) + (n[3] - n[1]) * (n[3] - n[1])) / 20));
                for (int i = 1; i <= steps; i++) Touch(MotionEventActions.Move, n[0] + (n[2] - n[0]) * i / steps, n[1] + (n[3] - n[1]) * i / steps);
                Touch(MotionEventActions.Up, n[2], n[3]);
                break;
            case "pinch":
                Touch(MotionEventActions.Down, n[0] - n[4] / 2, n[1]);
                Touch(MotionEventActions.Pointer2Down, n[0] - n[4] / 2, n[1], n[0] + n[4] / 2, n[1]);
                float x = 0, y = 0, s = 0;
                for (int i = 1; i <= 10; i++)
                {
                    x = n[0] + (n[2] - n[0]) * i / 10; y = n[1] + (n[3] - n[1]) * i / 10; s = n[4] + (n[5] - n[4]) * i / 10;
                    Touch(MotionEventActions.Move, x - s / 2, y, x + s / 2, y);
                }
                Touch(MotionEventActions.Pointer2Up, x - s / 2, y, x + s / 2, y);
                Touch(MotionEventActions.Up, x - s / 2, y);
                break;
            case "click":
                var v = (dialog == null ? null : Find(dialog.ContentView, w[1])) ?? Find(activity.ContentView, w[1]) ?? throw new Exception("no view " + w[1]);
                v.PerformClick();
                break;
            case "type": ((EditText)Find(dialog.ContentView, w[1])).Text = line.Substring(line.IndexOf(w[1]) + w[1].Length).Trim(); break;
            case "button": ((dialog as AlertDialog)?.GetButton((int)Enum.Parse<DialogButtonType>(w[1], true)) ?? throw new Exception("no button " + w[1])).PerformClick(); break;
            case "item":
                if (dialog is AlertDialog alert) alert.ClickItem((int)n[0]);
                else All(dialog.ContentView).OfType<AdapterView>().First().PerformItemClick(null, (int)n[0], (int)n[0]);
                break;
            case "pick":
                var request = activity.PendingRequests.First();
                activity.DispatchActivityResult(request.RequestCode, Result.Ok, new Intent { Data = Android.Net.Uri.Parse(new Uri(System.IO.Path.GetFullPath(w[1])).AbsoluteUri) });
                break;
            case "wait": UiQueue.Pump((int)n[0]); break;
            case "wait-for":
                string want = line.Substring(w[0].Length).Trim();
                for (var clock = System.Diagnostics.Stopwatch.StartNew(); !Toast.Texts.Skip(waited).Append(StatusBar()).Any(t => t.Contains(want)); UiQueue.Pump(50))
                    if (clock.ElapsedMilliseconds > 20000) throw new Exception("not seen: " + want);
                waited = Toast.Texts.Length;
                break;
            case "status": Status(); break;
            case "shot": Save(Shot(), w[1]); break;
            case "screen": Save(Device.Capture(activity.ContentView), w[1]); break;
            default: throw new Exception("unknown command\n" + Usage);
        }
    }

    static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static T Layer<T>() where T : View => All(activity.ContentView).OfType<T>().First();

    // a touch at points of the drawing area, 20 ms after the last one (pointers as x, y pairs)
    static void Touch(MotionEventActions action, params float[] xy)
    {
        int[] at = new int[2];
        Layer<InteractiveLayer>().GetLocationOnScreen(at);
        UiQueue.Advance(action == MotionEventActions.Down ? 0 : 20);
        if (action == MotionEventActions.Down) downTime = UiQueue.Now;
        float[] xs = xy.Where((c, i) => i % 2 == 0).Select(c => c + at[0]).ToArray(), ys = xy.Where((c, i) => i % 2 == 1).Select(c => c + at[1]).ToArray();
        activity.DispatchTouchEvent(MotionEvent.Obtain(downTime, UiQueue.Now, action, xs, ys));
    }

    static IEnumerable<View> All(View v) =>
        new[] { v }.Concat(v is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => All(g.GetChildAt(i))) : Enumerable.Empty<View>());

    static int? ResourceId(string kind, string name) => (int?)typeof(Resource).GetNestedType(kind).GetField(name)?.GetValue(null);

    static string ResourceName(string kind, int id) => typeof(Resource).GetNestedType(kind).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id)?.Name ?? id.ToString();

    static View Find(View root, string name)
    {
        int? id = int.TryParse(name, out int n) ? n : ResourceId("Id", name), drawable = ResourceId("Drawable", name);
        if (id != null) return root.FindViewById(id.Value);
        return All(root).OfType<ImageView>().FirstOrDefault(v => v.ImageResource == drawable);
    }

    // what the user would now see: toasts, dialogs that opened, pickers that were asked for, links opened and shared
    static void Report()
    {
        foreach (var t in Toast.Texts.Skip(toasts)) Console.WriteLine("toast: " + t);
        toasts = Toast.Texts.Length;
        foreach (var d in shown.Keys.Except(Dialog.Showing).ToList()) { Console.WriteLine("closed: " + shown[d]); shown.Remove(d); }
        foreach (var d in Dialog.Showing)
        {
            var parts = All(d.ContentView).Select(v => v is CheckBox c ? $"[{(c.Checked ? "x" : " ")}] {Name(v)}" : v is EditText e ? $"{Name(v)}='{e.Text}'"
                : v is Button b ? $"<{b.Text}>" : v is TextView t && t.Text != "" ? $"\"{t.Text}\"" : v is AdapterView a ? $"{a.Adapter.Count} cells"
                : v is ImageView i && i.ImageResource != 0 ? $"({ResourceName("Drawable", i.ImageResource)})" : null).Where(p => p != null);
            var list = (d as AlertDialog)?.ListAdapter as ArrayAdapter;
            string text = string.Join(" ", new[] { d.Title, (d as AlertDialog)?.Message, list == null ? null : string.Join(" | ", Enumerable.Range(0, list.Count).Select(list.GetItemText)) }
                .Concat(parts).Where(p => !string.IsNullOrEmpty(p)));
            if (!shown.TryGetValue(d, out var before) || before != text) Console.WriteLine("dialog: " + text);
            shown[d] = text;
        }
        foreach (var r in activity.PendingRequests.Skip(requests))
        {
            var inner = (Intent)r.Intent.GetParcelableExtra(Intent.ExtraIntent) ?? r.Intent;
            Console.WriteLine($"request {r.RequestCode}: {inner.Action} {inner.Type} {inner.GetStringExtra(Intent.ExtraTitle)}");
        }
        requests = activity.PendingRequests.Count;
        foreach (var i in activity.StartedActivities.Skip(started)) Console.WriteLine($"started: {i.Action} {i.Data}");
        started = activity.StartedActivities.Count;
        if (Xamarin.Essentials.Share.LastRequest != shared)
        {
            shared = Xamarin.Essentials.Share.LastRequest;
            Console.WriteLine($"share: {shared.Title} | {shared.Subject} | {shared.Uri}");
        }
    }

    static string Name(View v) => v.Id > 0 ? ResourceName("Id", v.Id) : "?";

    static void Status()
    {
        var selected = All(activity.ContentView).Where(v => Equals(v.BackgroundColor, Color.LightSkyBlue)).SelectMany(All).OfType<ImageView>().Where(v => v.Id > 0);
        var swatch = All(activity.ContentView).OfType<ImageView>().First(v => v.ImageBitmap != null).ImageBitmap;
        Console.WriteLine($"tools: {string.Join(" ", All(activity.ContentView).OfType<ImageView>().Where(v => v.Id > 0).Select(v => v.Id + (v.Parent.Alpha * v.Alpha < 1 ? "(dim)" : "")))}");
        Console.WriteLine($"selected: {string.Join(" ", selected.Select(v => v.Id + " " + ResourceName("Drawable", v.ImageResource)))}");
        Console.WriteLine($"colour: #{swatch.GetPixel(swatch.Width / 2, swatch.Height / 2):X8}  thickness: {ResourceName("Drawable", ((ImageView)activity.FindViewById(12)).ImageResource)}");
        Console.WriteLine($"status bar: {StatusBar()}");
        var ad = All(activity.ContentView).OfType<Android.Gms.Ads.AdView>().First();
        Console.WriteLine($"banner ad: {(ad.Parent.Visibility == ViewStates.Visible && ad.LoadCount > 0 ? "shown" : "hidden")}");
    }

    static string StatusBar() => string.Join(" | ", All(activity.ContentView).OfType<TextView>().Where(t => t.Visibility == ViewStates.Visible && t.Text != "").Select(t => t.Text.Trim()));

    // the background, whiteboard and interactive layers over white, as the drawing area shows them
    static Bitmap Shot()
    {
        var il = Layer<InteractiveLayer>();
        var bmp = Bitmap.CreateBitmap(il.Width, il.Height, Bitmap.Config.Argb8888);
        using (var c = new Canvas(bmp))
        {
            c.DrawColor(Color.White);
            foreach (var layer in new[] { Layer<BackgroundLayer>().GetBitmap(), Layer<WhiteboardLayer>().GetBitmap(), il.LastFrame })
                if (layer != null) c.DrawBitmap(layer, 0, 0, null);
        }
        return bmp;
    }

    static void Save(Bitmap bmp, string path)
    {
        using (var f = File.Create(path)) bmp.Compress(Bitmap.CompressFormat.Png, 100, f);
        Console.WriteLine("wrote " + path);
    }
}
