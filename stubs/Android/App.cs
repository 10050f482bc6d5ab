// Stand-in for Android.App (Mono.Android): the activity with its lifecycle (driven by a host through the
// Perform*/Dispatch* calls), Dialog and AlertDialog (buttons and items a host can press), and the manifest
// attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataMimeType { get; set; }
        public string[] DataPathPatterns { get; set; }
        public string[] DataSchemes { get; set; }
        public string Label { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
        public override Context ApplicationContext => this;
    }

    public class Activity : Context
    {
        readonly ViewGroup content;

        public Activity()
        {
            content = new ViewGroup(this) { Id = Resource.Id.Content };
        }

        /// <summary>Stand-in: creates the activity as Android starts it (create, start, resume), with an intent.</summary>
        public static T Start<T>(Intent intent = null) where T : Activity, new()
        {
            var activity = new T { Intent = intent ?? new Intent("android.intent.action.MAIN") };
            activity.PerformCreate(null);
            activity.PerformResume();
            return activity;
        }

        public Intent Intent { get; set; } = new Intent("android.intent.action.MAIN");
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new Views.WindowManager();

        /// <summary>Stand-in: the window's content frame (for screenshots and touches).</summary>
        public View ContentView => content;

        /// <summary>Stand-in: StartActivityForResult requests not yet answered, oldest first.</summary>
        public List<(Intent Intent, int RequestCode)> PendingRequests { get; } = new List<(Intent, int)>();

        public View FindViewById(int id) => content.FindViewById(id);
        public bool RequestWindowFeature(WindowFeatures featureId) => true;
        public void RequestPermissions(string[] permissions, int requestCode) { }
        public void StartActivityForResult(Intent intent, int requestCode) { PendingRequests.Add((intent, requestCode)); }

        public void SetContentView(View view)
        {
            content.RemoveAllViews();
            content.AddView(view);
        }

        /// <summary>Runs the action now when called on the UI thread, else queues it for the UI thread.</summary>
        public void RunOnUiThread(Action action)
        {
            if (UiQueue.IsUiThread) action();
            else UiQueue.Post(action);
        }

        public virtual bool DispatchTouchEvent(MotionEvent ev) => content.DispatchTouchEvent(ev);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnConfigurationChanged(Content.Res.Configuration newConfig) { }

        /// <summary>Stand-in: what Android does to create the activity; its views are laid out on the next frame.</summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            UiQueue.Thread = System.Threading.Thread.CurrentThread;
            AppResources.LoadFor(this);
            lock (View.Roots) View.Roots.Add(content);
            OnCreate(savedInstanceState);
            View.RequestLayoutAll();
        }

        public void PerformResume() { OnResume(); }
        public void PerformPause() { OnPause(); }

        public void PerformDestroy()
        {
            OnDestroy();
            lock (View.Roots) View.Roots.Remove(content);
        }

        /// <summary>Stand-in: answers a StartActivityForResult request (removing it from PendingRequests).</summary>
        public void DispatchActivityResult(int requestCode, Result resultCode, Intent data)
        {
            PendingRequests.RemoveAll(r => r.RequestCode == requestCode);
            OnActivityResult(requestCode, resultCode, data);
        }
    }

    public class Dialog : Java.Lang.Object
    {
        static readonly List<Dialog> showing = new List<Dialog>();
        protected readonly ViewGroup Content;

        public Dialog(Context context)
        {
            Context = context;
            Content = new ViewGroup(context);
        }

        /// <summary>Stand-in: the dialogs on screen, oldest first.</summary>
        public static Dialog[] Showing { get { lock (showing) return showing.ToArray(); } }

        public Context Context { get; }
        public Window Window { get; } = new Window();
        public string Title { get; private set; }

        /// <summary>The first text field of the dialog (the one with the keyboard's focus).</summary>
        public View CurrentFocus => Content.Descendants().OfType<EditText>().FirstOrDefault();

        /// <summary>Stand-in: the dialog's content.</summary>
        public View ContentView => Content;

        public bool RequestWindowFeature(int featureId) => true;
        public virtual void SetTitle(string title) { Title = title; }
        public View FindViewById(int id) => Content.FindViewById(id);

        public void SetContentView(View view)
        {
            Content.RemoveAllViews();
            Content.AddView(view);
        }

        public void SetContentView(int layoutResID) { SetContentView(AppResources.Inflate(layoutResID, Context)); }

        public virtual void Show()
        {
            lock (showing) if (!showing.Contains(this)) showing.Add(this);
        }

        public void Dismiss()
        {
            lock (showing) showing.Remove(this);
        }
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            string title, message;
            View view;
            IListAdapter adapter;
            EventHandler<DialogClickEventArgs> itemClick;
            readonly Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)> buttons = new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context) { this.context = context; }

            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetMessage(string message) { this.message = message; return this; }
            public Builder SetView(View view) { this.view = view; return this; }
            public Builder SetCancelable(bool cancelable) { return this; }
            public Builder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler) { this.adapter = adapter; itemClick = handler; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons[DialogButtonType.Positive] = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons[DialogButtonType.Negative] = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons[DialogButtonType.Neutral] = (text, handler); return this; }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(context) { Message = message, ListAdapter = adapter, itemClick = itemClick };
                dialog.SetTitle(title);
                var box = new LinearLayout(context) { Orientation = Orientation.Vertical };
                if (view != null) box.AddView(view);
                foreach (var entry in buttons)
                {
                    var which = entry.Key;
                    var handler = entry.Value.Item2;
                    var button = new Button(context) { Text = entry.Value.Item1 };
                    button.Click += (s, e) => { handler?.Invoke(dialog, new DialogClickEventArgs((int)which)); dialog.Dismiss(); };
                    dialog.buttonViews[(int)which] = button;
                    box.AddView(button);
                }
                dialog.SetContentView(box);
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }

        readonly Dictionary<int, Button> buttonViews = new Dictionary<int, Button>();
        EventHandler<DialogClickEventArgs> itemClick;

        AlertDialog(Context context) : base(context) { }

        public string Message { get; private set; }

        /// <summary>Stand-in: the list given to SetAdapter, or null.</summary>
        public IListAdapter ListAdapter { get; private set; }

        /// <summary>The button for a DialogButtonType value (-1 positive, -2 negative, -3 neutral), or null.</summary>
        public Button GetButton(int whichButton) => buttonViews.TryGetValue(whichButton, out var b) ? b : null;

        /// <summary>Stand-in: picks list item `position` as a tap on it would, and closes the dialog.</summary>
        public void ClickItem(int position)
        {
            itemClick?.Invoke(this, new DialogClickEventArgs(position));
            Dismiss();
        }
    }
}
