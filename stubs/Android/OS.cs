// Stand-in for Android.OS, Android.Util, Android.Runtime, Android.Hardware and Android.Preferences (Mono.Android):
// bundles, the external Pictures folder, display metrics and the default shared preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Android.Host;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public static class Environment
    {
        public static string DirectoryPictures => "Pictures";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(type == DirectoryPictures ? Device.PicturesDir : System.IO.Path.Combine(Device.DataDir, type));
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density;
        public int WidthPixels;
        public int HeightPixels;
    }
}

namespace Android.Runtime
{
    public static class JNIEnv { }
}

namespace Android.Hardware
{
    public class SensorManager : Java.Lang.Object { }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static Content.ISharedPreferences GetDefaultSharedPreferences(Content.Context context) =>
            new SharedPreferences(System.IO.Path.Combine(Device.DataDir, "shared_prefs", "default_preferences.json"));
    }

    /// <summary>Preferences kept as a JSON object in a file under the data folder.</summary>
    class SharedPreferences : Content.ISharedPreferences, Content.ISharedPreferencesEditor
    {
        static readonly object fileLock = new object();
        readonly string file;
        readonly Dictionary<string, JsonElement> values;
        readonly Dictionary<string, object> edits = new Dictionary<string, object>();

        public SharedPreferences(string file)
        {
            this.file = file;
            lock (fileLock)
                values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) : new Dictionary<string, JsonElement>();
        }

        public bool Contains(string key) => values.ContainsKey(key);
        public bool GetBoolean(string key, bool defValue) => values.TryGetValue(key, out var v) ? v.GetBoolean() : defValue;
        public int GetInt(string key, int defValue) => values.TryGetValue(key, out var v) ? v.GetInt32() : defValue;
        public string GetString(string key, string defValue) => values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defValue;
        public Content.ISharedPreferencesEditor Edit() => this;

        public Content.ISharedPreferencesEditor PutBoolean(string key, bool value) { edits[key] = value; return this; }
        public Content.ISharedPreferencesEditor PutInt(string key, int value) { edits[key] = value; return this; }
        public Content.ISharedPreferencesEditor PutString(string key, string value) { edits[key] = value; return this; }

        public bool Commit()
        {
            lock (fileLock)
            {
                foreach (var e in edits) values[e.Key] = JsonSerializer.SerializeToElement(e.Value);
                edits.Clear();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonSerializer.Serialize(values));
            }
            return true;
        }

        public void Apply() { Commit(); }
    }
}
