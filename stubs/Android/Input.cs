// Stand-in for the touch input of Android.Views (Mono.Android): MotionEvent, and GestureDetector and
// ScaleGestureDetector recognising down, show-press, scroll, single tap (confirmed after the double-tap
// timeout), fling and pinch on the events given, with Android's timeouts and slops.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;

namespace Android.Views
{
    public enum MotionEventActions
    {
        Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, PointerDown = 5, PointerUp = 6,
        Pointer2Down = 261, Pointer2Up = 262, Mask = 255, PointerIndexMask = 65280, PointerIndexShift = 8
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        float[] xs, ys;

        MotionEvent() { }

        /// <summary>Stand-in: an event with one coordinate pair per pointer; a PointerDown/PointerUp action carries
        /// the pointer's index in bits 8-15 (e.g. Pointer2Down).</summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float[] x, float[] y) =>
            new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, xs = (float[])x.Clone(), ys = (float[])y.Clone() };

        public static MotionEvent Obtain(MotionEvent other) => Obtain(other.DownTime, other.EventTime, other.Action, other.xs, other.ys);

        public MotionEventActions Action { get; private set; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public int ActionIndex => (int)(Action & MotionEventActions.PointerIndexMask) >> (int)MotionEventActions.PointerIndexShift;
        public long DownTime { get; private set; }
        public long EventTime { get; private set; }
        public int PointerCount => xs.Length;
        public float GetX() => xs[0];
        public float GetY() => ys[0];
        public float GetX(int pointerIndex) => xs[pointerIndex];
        public float GetY(int pointerIndex) => ys[pointerIndex];

        public void OffsetLocation(float deltaX, float deltaY)
        {
            for (int i = 0; i < xs.Length; i++) { xs[i] += deltaX; ys[i] += deltaY; }
        }

        // the focal point of the pointers, leaving out one that is going up
        internal (float x, float y) Focus()
        {
            int skip = ActionMasked == MotionEventActions.PointerUp ? ActionIndex : -1;
            float sx = 0, sy = 0; int n = 0;
            for (int i = 0; i < xs.Length; i++) if (i != skip) { sx += xs[i]; sy += ys[i]; n++; }
            return n == 0 ? (0, 0) : (sx / n, sy / n);
        }
    }

    /// <summary>Android's ViewConfiguration values, in dp and milliseconds.</summary>
    static class Config
    {
        public const int TapTimeout = 100, DoubleTapTimeout = 300, DoubleTapMinTime = 40, LongPressTimeout = 500;
        public static float Px(float dp) => dp * Device.Density;
        public static float TouchSlop => Px(8);
        public static float DoubleTapSlop => Px(100);
        public static float MinFlingVelocity => Px(50);
        public static float MaxFlingVelocity => Px(8000);
    }

    public class GestureDetector : Java.Lang.Object
    {
        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public interface IOnDoubleTapListener
        {
            bool OnDoubleTap(MotionEvent e);
            bool OnDoubleTapEvent(MotionEvent e);
            bool OnSingleTapConfirmed(MotionEvent e);
        }

        enum Msg { ShowPress, LongPress, Tap }

        readonly IOnGestureListener listener;
        IOnDoubleTapListener doubleTapListener;
        readonly Dictionary<Msg, long> pending = new Dictionary<Msg, long>();
        readonly List<(long t, float x, float y)> track = new List<(long, float, float)>();
        MotionEvent currentDown, previousUp;
        float downFocusX, downFocusY, lastFocusX, lastFocusY;
        bool stillDown, inLongPress, alwaysInTapRegion, alwaysInBiggerTapRegion, isDoubleTapping, deferConfirmSingleTap;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            this.listener = listener;
            doubleTapListener = listener as IOnDoubleTapListener;
        }

        public bool IsLongpressEnabled { get; set; } = true;

        public void SetOnDoubleTapListener(IOnDoubleTapListener onDoubleTapListener) { doubleTapListener = onDoubleTapListener; }

        void Send(Msg m, long at)
        {
            pending[m] = at;
            UiQueue.Post(() => { if (pending.TryGetValue(m, out long due) && due == at) { pending.Remove(m); Handle(m); } }, at - UiQueue.Now);
        }

        void Handle(Msg m)
        {
            switch (m)
            {
                case Msg.ShowPress: listener.OnShowPress(currentDown); break;
                case Msg.LongPress: pending.Remove(Msg.Tap); deferConfirmSingleTap = false; inLongPress = true; listener.OnLongPress(currentDown); break;
                case Msg.Tap:
                    if (doubleTapListener == null) break;
                    if (!stillDown) doubleTapListener.OnSingleTapConfirmed(currentDown);
                    else deferConfirmSingleTap = true;
                    break;
            }
        }

        // what the UI thread's handler would have run before this event arrived
        void RunDue(long time)
        {
            foreach (var m in pending.Where(p => p.Value <= time).OrderBy(p => p.Value).Select(p => p.Key).ToList())
            {
                pending.Remove(m);
                Handle(m);
            }
        }

        void CancelTaps()
        {
            pending.Remove(Msg.ShowPress); pending.Remove(Msg.LongPress); pending.Remove(Msg.Tap);
            isDoubleTapping = false; alwaysInTapRegion = false; alwaysInBiggerTapRegion = false;
            deferConfirmSingleTap = false; inLongPress = false;
        }

        public bool OnTouchEvent(MotionEvent ev)
        {
            RunDue(ev.EventTime);
            var action = ev.ActionMasked;
            var (focusX, focusY) = ev.Focus();
            if (action == MotionEventActions.Down) track.Clear();
            track.Add((ev.EventTime, focusX, focusY));
            bool handled = false;

            switch (action)
            {
                case MotionEventActions.PointerDown:
                case MotionEventActions.PointerUp:
                    downFocusX = lastFocusX = focusX;
                    downFocusY = lastFocusY = focusY;
                    track.Clear();
                    if (action == MotionEventActions.PointerDown) CancelTaps();
                    break;

                case MotionEventActions.Down:
                    if (doubleTapListener != null)
                    {
                        bool hadTap = pending.Remove(Msg.Tap);
                        if (currentDown != null && previousUp != null && hadTap && IsConsideredDoubleTap(currentDown, previousUp, ev))
                        {
                            isDoubleTapping = true;
                            handled |= doubleTapListener.OnDoubleTap(currentDown);
                            handled |= doubleTapListener.OnDoubleTapEvent(ev);
                        }
                        else Send(Msg.Tap, ev.EventTime + Config.DoubleTapTimeout);
                    }
                    downFocusX = lastFocusX = focusX;
                    downFocusY = lastFocusY = focusY;
                    currentDown = MotionEvent.Obtain(ev);
                    alwaysInTapRegion = alwaysInBiggerTapRegion = stillDown = true;
                    inLongPress = deferConfirmSingleTap = false;
                    if (IsLongpressEnabled) Send(Msg.LongPress, ev.DownTime + Config.TapTimeout + Config.LongPressTimeout);
                    Send(Msg.ShowPress, ev.DownTime + Config.TapTimeout);
                    handled |= listener.OnDown(ev);
                    break;

                case MotionEventActions.Move:
                    if (inLongPress || currentDown == null) break;
                    float scrollX = lastFocusX - focusX, scrollY = lastFocusY - focusY;
                    if (isDoubleTapping) handled |= doubleTapListener.OnDoubleTapEvent(ev);
                    else if (alwaysInTapRegion)
                    {
                        float dx = focusX - downFocusX, dy = focusY - downFocusY, dist = dx * dx + dy * dy;
                        if (dist > Config.TouchSlop * Config.TouchSlop)
                        {
                            handled = listener.OnScroll(currentDown, ev, scrollX, scrollY);
                            lastFocusX = focusX; lastFocusY = focusY;
                            alwaysInTapRegion = false;
                            pending.Remove(Msg.Tap); pending.Remove(Msg.ShowPress); pending.Remove(Msg.LongPress);
                        }
                        if (dist > Config.TouchSlop * Config.TouchSlop) alwaysInBiggerTapRegion = false;
                    }
                    else if (Math.Abs(scrollX) >= 1 || Math.Abs(scrollY) >= 1)
                    {
                        handled = listener.OnScroll(currentDown, ev, scrollX, scrollY);
                        lastFocusX = focusX; lastFocusY = focusY;
                    }
                    break;

                case MotionEventActions.Up:
                    stillDown = false;
                    var up = MotionEvent.Obtain(ev);
                    if (isDoubleTapping) handled |= doubleTapListener.OnDoubleTapEvent(ev);
                    else if (inLongPress) { pending.Remove(Msg.Tap); inLongPress = false; }
                    else if (alwaysInTapRegion)
                    {
                        handled = listener.OnSingleTapUp(ev);
                        if (deferConfirmSingleTap && doubleTapListener != null) doubleTapListener.OnSingleTapConfirmed(ev);
                    }
                    else if (currentDown != null)
                    {
                        var (vx, vy) = Velocity();
                        if (Math.Abs(vx) > Config.MinFlingVelocity || Math.Abs(vy) > Config.MinFlingVelocity)
                            handled = listener.OnFling(currentDown, ev, vx, vy);
                    }
                    previousUp = up;
                    isDoubleTapping = deferConfirmSingleTap = false;
                    pending.Remove(Msg.ShowPress); pending.Remove(Msg.LongPress);
                    break;

                case MotionEventActions.Cancel:
                    CancelTaps();
                    stillDown = false;
                    break;
            }
            return handled;
        }

        // pixels per second over the last 100 ms of the gesture, capped like Android's
        (float, float) Velocity()
        {
            var last = track[track.Count - 1];
            var first = track.FirstOrDefault(p => last.t - p.t <= 100);
            long dt = last.t - first.t;
            if (dt <= 0) return (0, 0);
            float cap(float v) => Math.Max(-Config.MaxFlingVelocity, Math.Min(Config.MaxFlingVelocity, v));
            return (cap((last.x - first.x) * 1000f / dt), cap((last.y - first.y) * 1000f / dt));
        }

        bool IsConsideredDoubleTap(MotionEvent firstDown, MotionEvent firstUp, MotionEvent secondDown)
        {
            if (!alwaysInBiggerTapRegion) return false;
            long dt = secondDown.EventTime - firstUp.EventTime;
            if (dt > Config.DoubleTapTimeout || dt < Config.DoubleTapMinTime) return false;
            float dx = firstDown.GetX() - secondDown.GetX(), dy = firstDown.GetY() - secondDown.GetY();
            return dx * dx + dy * dy < Config.DoubleTapSlop * Config.DoubleTapSlop;
        }
    }

    public class ScaleGestureDetector : Java.Lang.Object
    {
        public interface IOnScaleGestureListener
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }

        readonly IOnScaleGestureListener listener;
        float initialSpan, prevSpan, currSpan;

        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { this.listener = listener; }

        public bool IsInProgress { get; private set; }
        public float ScaleFactor => prevSpan > 0 ? currSpan / prevSpan : 1f;

        // Android: config_minScalingSpan is 27 mm; span slop is twice the touch slop
        static float MinSpan => 27f / 25.4f * 160f * Device.Density;

        public bool OnTouchEvent(MotionEvent ev)
        {
            var action = ev.ActionMasked;
            bool streamComplete = action == MotionEventActions.Up || action == MotionEventActions.Cancel;
            if (action == MotionEventActions.Down || streamComplete)
            {
                if (IsInProgress) { listener.OnScaleEnd(this); IsInProgress = false; initialSpan = 0; }
                if (streamComplete) return true;
            }
            bool configChanged = action == MotionEventActions.Down || action == MotionEventActions.PointerUp || action == MotionEventActions.PointerDown;
            int skip = action == MotionEventActions.PointerUp ? ev.ActionIndex : -1;
            var (fx, fy) = ev.Focus();
            float devX = 0, devY = 0; int n = 0;
            for (int i = 0; i < ev.PointerCount; i++)
                if (i != skip) { devX += Math.Abs(ev.GetX(i) - fx); devY += Math.Abs(ev.GetY(i) - fy); n++; }
            float spanX = n == 0 ? 0 : devX / n * 2, spanY = n == 0 ? 0 : devY / n * 2;
            float span = (float)Math.Sqrt(spanX * spanX + spanY * spanY);
            bool wasInProgress = IsInProgress;
            if (IsInProgress && (span < MinSpan || configChanged))
            {
                listener.OnScaleEnd(this);
                IsInProgress = false;
                initialSpan = span;
            }
            if (configChanged) initialSpan = prevSpan = currSpan = span;
            if (!IsInProgress && span >= MinSpan && (wasInProgress || Math.Abs(span - initialSpan) > Config.TouchSlop * 2))
            {
                prevSpan = currSpan = span;
                IsInProgress = listener.OnScaleBegin(this);
            }
            if (action == MotionEventActions.Move)
            {
                currSpan = span;
                bool updatePrev = true;
                if (IsInProgress) updatePrev = listener.OnScale(this);
                if (updatePrev) prevSpan = currSpan;
            }
            return true;
        }
    }
}
