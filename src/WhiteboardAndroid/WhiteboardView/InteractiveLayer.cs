/*
 * Turns raw touches on a custom View into GestureEventArgs for one shared GestureParser, and lets
 * subscribers draw on the view. OnTouchEvent feeds every MotionEvent to a scale detector, then to
 * a gesture detector, and its nested listener classes translate detector callbacks into parser
 * events. A lifted finger that the gesture detector did not consume becomes a PointerUp event.
 * Most paths request a static redraw on WhiteboardActivity. SendPointerEvent forwards pointer
 * events to OnPointerEvents, and OnDraw hands the canvas to OnDrawEvent.
 */
using System;
using Norritec.Shared.Pointer;
using Norritec.Shared.Graphics;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Text.Style;
using Java.Lang;

namespace WhiteboardAndroid.WhiteboardView
{
    public class InteractiveLayer : View
    {
        GestureDetector gestureDetector;
        DoubleTapListener doubleTapListener;
        ScaleGestureDetector scaleGestureDetector;
        GestureParser gestureParser;
        /// <summary>
        /// Holds the value returned by the most recent OnPointerEvents handler.
        /// </summary>
        bool ILayerInvalidate = false;
        /// <summary>
        /// While set, touches are claimed without reaching either detector.
        /// </summary>
        bool ignoreUserInput;

        public event LayerOnDrawEvent OnDrawEvent;
        public event PointerEvents OnPointerEvents;

        public InteractiveLayer(Context context)
            : base(context)
        {
            // A View without a background skips OnDraw by default, so clearing this flag keeps
            // OnDrawEvent firing.
            SetWillNotDraw(false);
            // The three listeners below get this same parser instance, so every gesture kind
            // reaches a single place.
            gestureParser = new GestureParser(this);

            gestureDetector = new GestureDetector(context, new GestureListener(gestureParser));
            doubleTapListener = new DoubleTapListener(gestureParser);
            gestureDetector.SetOnDoubleTapListener(doubleTapListener);
            // With long press off, a held finger does not stop later scroll callbacks.
            gestureDetector.IsLongpressEnabled = false;
            scaleGestureDetector = new ScaleGestureDetector(context, new ScaleListener(gestureParser));

        }

        public void SetPanAndZoomMode(bool panAndZoomMode)
        {
            if (gestureDetector != null)
                gestureParser.SetPanAndZoomMode(panAndZoomMode);
        }

        public void SendPointerEvent(PointerEventsArg e)
        {
            if (OnPointerEvents != null)
                ILayerInvalidate= OnPointerEvents(this, e);
        }

        public void IgnoreUserInput(bool flag)
        {
            ignoreUserInput = flag;
        }

        protected override void OnDraw(Canvas canvas)
        {
            if (OnDrawEvent != null)
            {
                OnDrawEvent(this, new LayerOnDrawEventArg(canvas, canvas.Width, canvas.Height));
            }
        }

        protected override void OnSizeChanged(int width, int height, int oldWidth, int oldHeight)
        {
            Invalidate();
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (ignoreUserInput) return true;

            // The scale detector sees every event first, so a pinch is tracked even when the
            // gesture detector consumes the event.
            scaleGestureDetector.OnTouchEvent(e);
            // This is true when a listener claimed the event: a scroll, a fast enough fling, a
            // tap-up or a double-tap callback.
            if (gestureDetector.OnTouchEvent(e))
            {
                WhiteboardActivity.ExecuteRedrawStatic();
                return true;
            }

            // An Up reaches this check only when unconsumed, for example at the end of a drag
            // whose fling speed stays at or below the threshold.
            if (e.ActionMasked == MotionEventActions.Up)
            {
                gestureParser.Event(new GestureEventArgs(GestureEvents.PointerUp, e.GetX(), e.GetY()));
                WhiteboardActivity.ExecuteRedrawStatic();
                return true;
            }

            // Any other event, such as a down, is still claimed and still redraws.
            WhiteboardActivity.ExecuteRedrawStatic();
            return true;

        }

        // same as: GestureDetector.SimpleOnGestureListener inheritance
        class GestureListener : Java.Lang.Object, GestureDetector.IOnGestureListener
        {
            GestureParser gestureParser;

            public GestureListener(GestureParser gp)
            {
                gestureParser = gp;
            }

            public bool OnDown(MotionEvent e)
            {
                gestureParser.Event(new GestureEventArgs(GestureEvents.PointerDown, e.GetX(), e.GetY(), e.PointerCount));
                // Returning false sends the down through the general path in OnTouchEvent, which
                // still redraws.
                return false;
            }

            public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                // The speeds are summed in pixels per second, so 2500 and -800 give 3300, which
                // counts as a fling; 2000 and 900 give 2900, which does not.
                if (System.Math.Abs(velocityX) + System.Math.Abs(velocityY) > 3000)
                {
                    // Uses the end position, with the pointer count of the gesture's first event.
                    gestureParser.Event(new GestureEventArgs(GestureEvents.Fling, e2.GetX(), e2.GetY(), e1.PointerCount));
                    return true;
                }
                return false;
            }

            public void OnLongPress(MotionEvent e)
            {
            }

            public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
            {
                GestureEventArgs ea = new GestureEventArgs(GestureEvents.PointerScroll, e2.GetX(), e2.GetY(), e2.PointerCount);
                // Milliseconds since the first down, so an event at 1450 with its down at 1200
                // gives 250.
                ea.ActionDuration = (int)(e2.EventTime - e2.DownTime);
                gestureParser.Event(ea);
                return true;
            }

            public void OnShowPress(MotionEvent e)
            {
                // Fires when a press is held briefly without moving, before the detector knows
                // whether it is a tap or a scroll.
                gestureParser.Event(new GestureEventArgs(GestureEvents.ShowPress, e.GetX(), e.GetY(), e.PointerCount));
            }

            public bool OnSingleTapUp(MotionEvent e)
            {
                // Claiming the tap-up makes OnTouchEvent return early, and the tap is reported
                // later through OnSingleTapConfirmed.
                return true;
            }
        }

        class DoubleTapListener : Java.Lang.Object, GestureDetector.IOnDoubleTapListener
        {
            GestureParser gestureParser;

            public DoubleTapListener(GestureParser gp)
            {
                gestureParser = gp;
            }

            public bool OnDoubleTap(MotionEvent e)
            {
                // Double taps are claimed, but no event reaches the parser.
                return true;
            }

            public bool OnDoubleTapEvent(MotionEvent e)
            {
                return true;
            }

            public bool OnSingleTapConfirmed(MotionEvent e)
            {
                // This arrives from a delayed callback once no second tap follows, outside
                // OnTouchEvent, so it triggers its own redraw.
                gestureParser.Event(new GestureEventArgs(GestureEvents.SingleTap, e.GetX(), e.GetY()));
                WhiteboardActivity.ExecuteRedrawStatic();
                return true;
            }
        }

        class ScaleListener : Java.Lang.Object, ScaleGestureDetector.IOnScaleGestureListener
        {
            GestureParser gestureParser;

            public ScaleListener(GestureParser gp)
            {
                gestureParser = gp;
            }

            public bool OnScale(ScaleGestureDetector d)
            {
                // ScaleFactor is the ratio of the current finger span to the previous one, so
                // fingers moving 5% apart since the last event give 1.05.
                gestureParser.Event(new GestureEventArgs(GestureEvents.PointerScale, d.ScaleFactor));
                return true;
            }

            public bool OnScaleBegin(ScaleGestureDetector d)
            {
                // Returning true lets the detector go on reporting this pinch.
                gestureParser.Event(new GestureEventArgs(GestureEvents.BeginScale, d.ScaleFactor));
                return true;
            }

            public void OnScaleEnd(ScaleGestureDetector d)
            {
                // Ends the scale sequence that BeginScale opened, passing the last factor.
                gestureParser.Event(new GestureEventArgs(GestureEvents.EndScale, d.ScaleFactor));
            }
        }

    }
}
