// Stand-in for Android.Content, Android.Content.PM, Android.Content.Res, Android.Net, Android.Manifest and
// Android.Resource (Mono.Android): contexts, intents, file: content streams, resources and permissions.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Host;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ManageDocuments = "android.permission.MANAGE_DOCUMENTS";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    /// <summary>The framework's own resources (android.R).</summary>
    public static class Resource
    {
        public static class Id { public const int Content = 0x01020002; }
        public static class Layout { public const int SimpleListItem1 = 0x01090003; }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string ConnectivityService = "connectivity";

        public virtual Context ApplicationContext => App.Application.Context;
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public Res.Resources Resources { get; } = new Res.Resources();

        public object GetSystemService(string name) =>
            name == InputMethodService ? new Views.InputMethods.InputMethodManager()
            : name == ConnectivityService ? new Net.ConnectivityManager() : (object)null;

        /// <summary>Intents given to StartActivity, newest last (the stand-in starts no other app).</summary>
        public List<Intent> StartedActivities { get; } = new List<Intent>();

        public virtual void StartActivity(Intent intent) { StartedActivities.Add(intent); }
    }

    /// <summary>Opens the streams behind file: URIs (and plain paths); content: URIs name a path the same way.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Net.Uri uri) => File.OpenRead(uri.Path);
        public Stream OpenOutputStream(Net.Uri uri) =>
            Device.StorageFull ? new FullStream() : new FileStream(uri.Path, FileMode.Create, FileAccess.Write);

        class FullStream : MemoryStream
        {
            public override void Write(byte[] buffer, int offset, int count) => throw new IOException("No space left on device");
            public override void Write(ReadOnlySpan<byte> buffer) => throw new IOException("No space left on device");
            public override void WriteByte(byte value) => throw new IOException("No space left on device");
        }
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor
    {
        void Apply();
        bool Commit();
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutString(string key, string value);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }

        public string Action { get; set; }
        public Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public List<string> Categories { get; } = new List<string>();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser).PutExtra(ExtraTitle, title);
            chooser.extras[ExtraIntent] = target;
            return chooser;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Keyboard = 0x10, Orientation = 0x80, ScreenSize = 0x400 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Device.Width > Device.Height ? Orientation.Landscape : Orientation.Portrait;
    }

    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception { public NotFoundException(string message) : base(message) { } }

        public string GetString(int id) => AppResources.GetString(id);
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        readonly System.Uri parsed;

        Uri(string text)
        {
            this.text = text;
            System.Uri.TryCreate(text, UriKind.Absolute, out parsed);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Path => parsed == null ? text : System.Uri.UnescapeDataString(parsed.AbsolutePath);
        public string LastPathSegment => System.IO.Path.GetFileName(Path);
        public override string ToString() => text;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => true;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => new NetworkInfo();
    }
}
