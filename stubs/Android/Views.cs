// Stand-in for Android.Views (Mono.Android): views with a small measure/layout pass at the device's screen size,
// click and layout-change events, touch dispatch, frames drawn from a queue (never re-entrant), TextureView
// surfaces backed by SkiaSharp bitmaps, windows, the display and the layout inflater.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Host;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17, Top = 48, Bottom = 80 }

    public enum TextAlignment { Inherit, Gravity, TextStart, TextEnd, Center, ViewStart, ViewEnd }

    public enum FocusSearchDirection { Up = 33, Down = 130 }

    public enum WindowFeatures { NoTitle = 1 }

    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400, HardwareAccelerated = 0x1000000 }

    enum Spec { Exactly, AtMost, Unspecified }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        public class LayoutChangeEventArgs : EventArgs
        {
            public LayoutChangeEventArgs(int l, int t, int r, int b)
            {
                Left = l; Top = t; Right = r; Bottom = b;
            }
            public int Left { get; } public int Top { get; } public int Right { get; } public int Bottom { get; }
        }

        // ---- the frame loop shared by all windows -------------------------------------------------------------
        internal static readonly List<View> Roots = new List<View>();
        static readonly HashSet<View> dirty = new HashSet<View>();
        static readonly object frameLock = new object();
        static bool frameScheduled, layoutRequested;

        static void ScheduleFrame()
        {
            lock (frameLock)
            {
                if (frameScheduled) return;
                frameScheduled = true;
            }
            UiQueue.Post(Frame, 16);
        }

        internal static void RequestLayoutAll()
        {
            lock (frameLock) layoutRequested = true;
            ScheduleFrame();
        }

        static void Frame()
        {
            bool layout;
            View[] toDraw;
            lock (frameLock)
            {
                frameScheduled = false;
                layout = layoutRequested;
                layoutRequested = false;
                toDraw = dirty.ToArray();
                dirty.Clear();
            }
            if (layout)
            {
                var changed = new List<Action>();
                foreach (var root in Roots.ToArray())
                {
                    root.Measure(Device.Width, Spec.Exactly, Device.Height, Spec.Exactly);
                    root.Layout(0, 0, changed);
                }
                foreach (var a in changed) a();
                foreach (var root in Roots.ToArray())
                    foreach (var tv in root.Descendants().OfType<TextureView>()) tv.UpdateSurface();
            }
            foreach (var v in toDraw)
                if (v.IsAttached && v.Width > 0 && v.Height > 0)
                {
                    if (v.frame == null || v.frame.Width != v.Width || v.frame.Height != v.Height) v.frame = Bitmap.CreateBitmap(v.Width, v.Height, Bitmap.Config.Argb8888);
                    using (var c = new Canvas(v.frame))
                    {
                        c.DrawColor(Color.Transparent, PorterDuff.Mode.Clear);
                        v.Draw(c);
                    }
                }
        }

        // ---- the view itself -------------------------------------------------------------------------------------
        ViewGroup.LayoutParams layoutParams;
        ViewStates visibility;
        Bitmap frame;
        int paddingLeft, paddingTop, paddingRight, paddingBottom;
        View touchTarget;
        internal int MeasuredWidth, MeasuredHeight;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public float Alpha { get; set; } = 1f;
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public OS.IBinder WindowToken => IsAttached ? new OS.Binder() : null;
        public ViewGroup Parent { get; internal set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>The colour given to SetBackgroundColor (stand-in: readable for hosts and tests).</summary>
        public Color? BackgroundColor { get; private set; }

        /// <summary>The picture of the last frame OnDraw drew (stand-in: for screenshots).</summary>
        public Bitmap LastFrame => frame;

        public ViewStates Visibility
        {
            get => visibility;
            set { visibility = value; RequestLayout(); }
        }

        public ViewGroup.LayoutParams LayoutParameters
        {
            get => layoutParams;
            set { layoutParams = value; RequestLayout(); }
        }

        public int PaddingLeft => paddingLeft;
        public int PaddingTop => paddingTop;
        public int PaddingRight => paddingRight;
        public int PaddingBottom => paddingBottom;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            paddingLeft = left; paddingTop = top; paddingRight = right; paddingBottom = bottom;
            RequestLayout();
        }

        public void SetBackgroundColor(Color color) { BackgroundColor = color; Invalidate(); }
        public void SetWillNotDraw(bool willNotDraw) { }

        EventHandler click;
        public event EventHandler Click
        {
            add { click += value; Clickable = true; }
            remove { click -= value; }
        }

        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        public virtual bool PerformClick()
        {
            if (click == null) return false;
            click(this, EventArgs.Empty);
            return true;
        }

        internal bool IsAttached
        {
            get
            {
                View v = this;
                while (v.Parent != null) v = v.Parent;
                return Roots.Contains(v);
            }
        }

        public void RequestLayout() { RequestLayoutAll(); }

        public void Invalidate()
        {
            if (this is TextureView) return;
            lock (frameLock) dirty.Add(this);
            ScheduleFrame();
        }

        public void PostInvalidate() { Invalidate(); }
        public bool PostDelayed(Action action, long delayMillis) { UiQueue.Post(action, delayMillis); return true; }

        /// <summary>Draws the view into the canvas (its OnDraw).</summary>
        public void Draw(Canvas canvas) { OnDraw(canvas); }

        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable || !Enabled) return false;
            if (e.ActionMasked == MotionEventActions.Up && e.GetX() >= 0 && e.GetY() >= 0 && e.GetX() < Width && e.GetY() < Height)
                PerformClick();
            return true;
        }

        /// <summary>Hands the touch to the topmost child under it (kept until the gesture ends), else to OnTouchEvent.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (e.ActionMasked == MotionEventActions.Down)
            {
                touchTarget = null;
                if (this is ViewGroup g)
                    for (int i = g.ChildCount - 1; i >= 0 && touchTarget == null; i--)
                    {
                        var c = g.GetChildAt(i);
                        if (c.Visibility == ViewStates.Visible && e.GetX() >= c.Left && e.GetX() < c.Left + c.Width && e.GetY() >= c.Top && e.GetY() < c.Top + c.Height
                            && c.DispatchTouchEvent(Offset(e, c))) touchTarget = c;
                    }
                if (touchTarget == null && OnTouchEvent(e)) touchTarget = this;
                return touchTarget != null;
            }
            bool handled = touchTarget == this ? OnTouchEvent(e) : touchTarget != null && touchTarget.DispatchTouchEvent(Offset(e, touchTarget));
            if (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.Cancel) touchTarget = null;
            return handled;
        }

        static MotionEvent Offset(MotionEvent e, View child)
        {
            var copy = MotionEvent.Obtain(e);
            copy.OffsetLocation(-child.Left, -child.Top);
            return copy;
        }

        public View FindViewById(int id) => id == NoId ? null : Descendants().FirstOrDefault(v => v.Id == id);

        internal IEnumerable<View> Descendants()
        {
            yield return this;
            if (this is ViewGroup g)
                for (int i = 0; i < g.ChildCount; i++)
                    foreach (var v in g.GetChildAt(i).Descendants()) yield return v;
        }

        public void GetLocationOnScreen(int[] location)
        {
            int x = 0, y = 0;
            for (View v = this; v != null; v = v.Parent) { x += v.Left; y += v.Top; }
            location[0] = x; location[1] = y;
        }

        // ---- measure and layout ------------------------------------------------------------------------------------
        /// <summary>Size of the content with padding, or null for a view that takes the room it is offered.</summary>
        internal virtual (int w, int h)? ContentSize() => null;

        internal virtual void Measure(int w, Spec wm, int h, Spec hm)
        {
            var c = ContentSize();
            MeasuredWidth = c == null ? (wm == Spec.Unspecified ? 0 : w) : Resolve(c.Value.w, w, wm);
            MeasuredHeight = c == null ? (hm == Spec.Unspecified ? 0 : h) : Resolve(c.Value.h, h, hm);
        }

        internal static int Resolve(int content, int size, Spec mode) =>
            mode == Spec.Exactly ? size : mode == Spec.AtMost ? Math.Min(content, size) : content;

        internal void Layout(int left, int top, List<Action> changed)
        {
            int ol = Left, ot = Top, ow = Width, oh = Height;
            Left = left; Top = top; Width = MeasuredWidth; Height = MeasuredHeight;
            if (ow != Width || oh != Height)
            {
                OnSizeChanged(Width, Height, ow, oh);
                if (!(this is TextureView)) Invalidate();
            }
            LayoutChildren(changed);
            if (ol != Left || ot != Top || ow != Width || oh != Height)
                changed.Add(() => LayoutChange?.Invoke(this, new LayoutChangeEventArgs(Left, Top, Left + Width, Top + Height)));
        }

        internal virtual void LayoutChildren(List<Action> changed) { }
    }

    public class ViewGroup : View
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }

            public int Width;
            public int Height;
        }

        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public virtual void AddView(View child)
        {
            if (child.Parent != null) throw new InvalidOperationException("The specified child already has a parent.");
            child.Parent = this;
            children.Add(child);
            RequestLayout();
        }

        public void RemoveAllViews()
        {
            foreach (var c in children) c.Parent = null;
            children.Clear();
            RequestLayout();
        }

        internal IEnumerable<View> Shown => children.Where(c => c.Visibility != ViewStates.Gone);

        internal static LayoutParams ParamsOf(View v) => v.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

        internal static (int, Spec) ChildSpec(int size, Spec mode, int want)
        {
            if (want >= 0) return (want, Spec.Exactly);
            if (mode == Spec.Unspecified) return (0, Spec.Unspecified);
            return (Math.Max(0, size), want == LayoutParams.MatchParent ? mode : Spec.AtMost);
        }

        // Frame-like measuring: every child gets the whole inner room; the group wraps the largest.
        internal override void Measure(int w, Spec wm, int h, Spec hm)
        {
            int padW = PaddingLeft + PaddingRight, padH = PaddingTop + PaddingBottom, maxW = 0, maxH = 0;
            foreach (var c in Shown)
            {
                var lp = ParamsOf(c);
                var (cw, cwm) = ChildSpec(w - padW, wm, lp.Width);
                var (ch, chm) = ChildSpec(h - padH, hm, lp.Height);
                c.Measure(cw, cwm, ch, chm);
                maxW = Math.Max(maxW, c.MeasuredWidth);
                maxH = Math.Max(maxH, c.MeasuredHeight);
            }
            var own = ContentSize();
            MeasuredWidth = Resolve(Math.Max(maxW + padW, own?.w ?? 0), w, wm);
            MeasuredHeight = Resolve(Math.Max(maxH + padH, own?.h ?? 0), h, hm);
        }

        internal override void LayoutChildren(List<Action> changed)
        {
            foreach (var c in Shown) c.Layout(PaddingLeft, PaddingTop, changed);
        }
    }

    public class TextureView : View
    {
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }

        readonly SurfaceTexture surface = new SurfaceTexture();
        readonly object surfaceLock = new object();
        Bitmap buffer;
        bool locked;

        public TextureView(Context context) : base(context) { }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }
        public void SetOpaque(bool opaque) { }

        internal void UpdateSurface()
        {
            if (Width <= 0 || Height <= 0) return;
            if (buffer != null && buffer.Width == Width && buffer.Height == Height) return;
            bool first = buffer == null;
            lock (surfaceLock) buffer = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888);
            if (first) SurfaceTextureListener?.OnSurfaceTextureAvailable(surface, Width, Height);
            else SurfaceTextureListener?.OnSurfaceTextureSizeChanged(surface, Width, Height);
        }

        /// <summary>A canvas over the surface (the view's size); null before the surface exists or while this
        /// thread already holds it locked, as on Android. Another thread waits for the unlock.</summary>
        public Canvas LockCanvas()
        {
            System.Threading.Monitor.Enter(surfaceLock);
            if (buffer == null || locked) { System.Threading.Monitor.Exit(surfaceLock); return null; }
            locked = true;
            return new Canvas(buffer);
        }

        public void UnlockCanvasAndPost(Canvas canvas)
        {
            canvas.Dispose();
            locked = false;
            System.Threading.Monitor.Exit(surfaceLock);
            SurfaceTextureListener?.OnSurfaceTextureUpdated(surface);
        }

        /// <summary>A copy of what was last posted to the surface.</summary>
        public Bitmap GetBitmap()
        {
            lock (surfaceLock)
            {
                if (buffer == null) return null;
                var copy = Bitmap.CreateBitmap(buffer.Width, buffer.Height, Bitmap.Config.Argb8888);
                using (var c = new Canvas(copy)) c.DrawBitmap(buffer, 0, 0, null);
                return copy;
            }
        }
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }

        public GravityFlags Gravity;
        public int X;
        public int Y;
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
        public WindowManagerFlags Flags { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { Flags = (Flags & ~mask) | (flags & mask); }
        public void SetLayout(int width, int height) { Attributes.Width = width; Attributes.Height = height; }
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(Util.DisplayMetrics outMetrics)
        {
            outMetrics.Density = Device.Density;
            outMetrics.WidthPixels = Device.Width;
            outMetrics.HeightPixels = Device.Height;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;

        internal LayoutInflater(Context context) { this.context = context; }

        /// <summary>Builds the layout resource (read by Android.Host.AppResources) as a view tree.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            var v = AppResources.Inflate(resource, context);
            root?.AddView(v);
            return root ?? v;
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(OS.IBinder windowToken, HideSoftInputFlags flags) => windowToken != null;
    }
}
