/*
 * Turns a stream of touch-gesture notifications into pointer actions (Down, Move, Up, SingleTap,
 * Fling, StartPan, Pan, Scale) sent to an InteractiveLayer, using a state machine. Each state is a
 * lazily created singleton shared by every parser, so states keep no data of their own; the
 * current state, the first touch point and the pan-and-zoom flag live on the GestureParser passed
 * in as context. Event forwards each notification to the current state, and a transition runs Exit
 * on the old state, assigns the new one, then runs Enter on it. A gesture begins with PointerDown
 * in NotActive. A long one-finger scroll becomes a drawn stroke, several fingers or pan mode lead
 * to panning and scaling, and taps and flings send one action and return to NotActive.
 */
using System.Linq;

using Norritec.Shared.Pointer;

namespace WhiteboardAndroid.WhiteboardView
{
    /// <summary>
    /// Carries one gesture notification. Each constructor sets only some fields; pressure, size,
    /// x2, y2 and ActionDuration stay 0 unless the caller assigns them afterwards. This matters
    /// because a one-finger scroll whose ActionDuration is still 0 never starts a stroke, since
    /// that check needs more than 100.
    /// </summary>
    public class GestureEventArgs
    {
        public GestureEvents Event;
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public float pressure;
        public float size;
        public float scaleFactor;
        public int PointerCount;
        public int ActionDuration;

        /// <summary>
        /// Single-pointer event at (x1, y1); PointerCount is fixed at 1.
        /// </summary>
        public GestureEventArgs(GestureEvents e, float x1, float y1)
        {
            Event = e;
            this.x1 = x1;
            this.y1 = y1;
            PointerCount = 1;
        }

        /// <summary>
        /// Used when the number of fingers matters, as it does for PointerScroll, where a count
        /// above 1 routes to pan and scale.
        /// </summary>
        public GestureEventArgs(GestureEvents e, float x1, float y1, int PointerCount)
        {
            Event = e;
            this.x1 = x1;
            this.y1 = y1;
            this.PointerCount = PointerCount;
        }

        /// <summary>
        /// Used for PointerScale; x1 and y1 stay 0 and PointerCount is 1, so only scaleFactor is
        /// meaningful.
        /// </summary>
        public GestureEventArgs(GestureEvents e, float scaleFactor)
        {
            Event = e;
            this.scaleFactor = scaleFactor;
            PointerCount = 1;
        }
    }

    /// <summary>
    ///  The GestureParser transforms gesture-based user interactions into PointerEvent objects.
    /// </summary>
    public class GestureParser
    {
        /// <summary>
        /// The current state; starts as NotActive and is replaced only by the states themselves.
        /// </summary>
        private GestureState state;
        private InteractiveLayer interactiveLayer;

        // used to capture the initial coordinates of a drawn object
        private float x0;
        /// <summary>
        /// x0 and y0 hold where the finger went down, recorded by GestureStarted.Enter and read by
        /// GraphicObjectStarted.Enter to begin the stroke there.
        /// </summary>
        private float y0;
        /// <summary>
        /// Set by every GestureStarted.Enter and cleared only when a stroke starts, so a tap or
        /// fling leaves it set until the next PointerDown overwrites the point.
        /// </summary>
        private bool HaveInitialPoint;

        /// <summary>
        /// When true, a one-finger scroll pans instead of drawing, and PanAndScale keeps panning
        /// whatever the pointer count.
        /// </summary>
        private bool PanAndZoomMode;

        public GestureParser(InteractiveLayer iLayer)
        {
            state = GestureParser.NotActive.Instance;

            interactiveLayer = iLayer;
        }

        /// <summary>
        /// Read at each routing decision, so a change mid-gesture affects the next scroll event,
        /// including whether an ongoing pan continues.
        /// </summary>
        public void SetPanAndZoomMode(bool panAndZoomMode)
        {
            PanAndZoomMode = panAndZoomMode;
        }

        /// <summary>
        /// Returns true when the current state handled the event and false when it ignored it or
        /// abandoned the gesture.
        /// </summary>
        public bool Event(GestureEventArgs e)
        {
            return state.Event(this, e);
        }

        /// <summary>
        /// Subclasses must keep per-gesture data on the context and not in fields, because one
        /// instance of each state is shared by all parsers.
        /// </summary>
        private abstract class GestureState
        {
            public abstract string Name { get; }

            /// <summary>
            /// Message received from the gesture detector.
            /// </summary>
            public abstract bool Event(GestureParser context, GestureEventArgs e);

            /// <summary>
            /// Called after the state changes to this one.
            /// </summary>
            public abstract void Enter(GestureParser context, GestureEventArgs e);

            /// <summary>
            /// Called before the state changes from this one.
            /// </summary>
            public abstract void Exit(GestureParser context, GestureEventArgs e);


            public GestureState() { }
        }

        //-------------------------------------------------------------------------

        private class NotActive : GestureState
        {
            public const string name = "NotActive";

            private static NotActive instance;

            /// <summary>
            /// Created on first access and reused afterwards; the same pattern is used by every
            /// state below.
            /// </summary>
            public static NotActive Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new NotActive();
                    }

                    return instance;
                }
            }

            private NotActive() { }

            public override string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Only PointerDown starts a gesture; any other event arriving while idle is ignored
            /// and reported as unhandled.
            /// </summary>
            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                if (e.Event == GestureEvents.PointerDown)
                {
                    context.state.Exit(context, e);
                    context.state = GestureStarted.Instance;
                    context.state.Enter(context, e);

                    return true;
                }

                return false;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {

            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Indicates that the user has started a gesture on the device, but is yet to show any intent.
        /// </summary>
        private class GestureStarted : GestureState
        {
            public const string name = "GestureStarted";

            private static GestureStarted instance;

            public static GestureStarted Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new GestureStarted();
                    }

                    return instance;
                }
            }

            public GestureStarted() { }

            public override string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Only these five events are handled here; any other event returns false and leaves
            /// the parser in GestureStarted.
            /// </summary>
            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                if (e.Event == GestureEvents.ShowPress ||
                    e.Event == GestureEvents.PointerScroll ||
                    e.Event == GestureEvents.Fling ||
                    e.Event == GestureEvents.PointerUp ||
                    e.Event == GestureEvents.SingleTap)
                {
                    Exit(context, e);
                }
                else
                {
                    return false;
                }

                // ShowPress, SingleTap, Fling and PointerUp just pick the next state here; it is
                // entered after the switch.
                switch (e.Event)
                {
                    case GestureEvents.ShowPress:
                        context.state = ShowPressWaiting.Instance;
                        break;
                    case GestureEvents.PointerScroll:
                        // One finger must have been moving for more than 100 before a scroll
                        // counts as intent. For example, ActionDuration 150 starts a stroke (or a
                        // pan in pan mode), while 80 matches neither branch, so the parser stays
                        // in GestureStarted and still returns true.
                        if (e.PointerCount == 1 && e.ActionDuration > 100)
                        {
                            Exit(context, e);
                            if (context.PanAndZoomMode)
                                context.state = PanAndScale.Instance;
                            else
                                context.state = GraphicObjectStarted.Instance;
                            context.state.Enter(context, e);
                        }
                        else if (e.PointerCount > 1)
                        {
                            // Two or more fingers always go to pan and scale, whether or not pan
                            // mode is on.
                            Exit(context, e);
                            context.state = PanAndScale.Instance;
                            context.state.Enter(context, e);
                        }
                        break;
                    case GestureEvents.SingleTap:
                        context.state = SingleTap.Instance;
                        break;
                    case GestureEvents.Fling:
                        context.state = Fling.Instance;
                        break;
                    case GestureEvents.PointerUp:
                        context.state = NotActive.Instance;
                        break;
                }

                // The scroll branch has already entered its new state, so Enter runs here only for
                // the other four. SingleTap and Fling send their action and drop straight back to
                // NotActive inside their Enter.
                if (e.Event == GestureEvents.Fling ||
                    e.Event == GestureEvents.ShowPress ||
                    e.Event == GestureEvents.PointerUp ||
                    e.Event == GestureEvents.SingleTap)
                {
                    context.state.Enter(context, e);
                }

                return true;
            }

            /// <summary>
            /// Runs on the PointerDown that started the gesture, saving its point so a later stroke
            /// can begin where the finger landed.
            /// </summary>
            public override void Enter(GestureParser context, GestureEventArgs e)
            {
                // capture the initial point
                context.x0 = e.x1;
                context.y0 = e.y1;
                context.HaveInitialPoint = true;
            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        private class SingleTap : GestureState
        {
            public const string name = "SingleTap";

            private static SingleTap instance;

            public static SingleTap Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new SingleTap();
                    }

                    return instance;
                }
            }

            public SingleTap() { }

            public override string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Never receives events, because its Enter returns the parser to NotActive at once.
            /// </summary>
            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                return false;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {
                // Uses the tap event's own coordinates; pressure is whatever the caller set, 0 by
                // default.
                context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.SingleTap, e.x1, e.y1, e.pressure, PointerDeviceType.Touch));

                Exit(context, e);
                context.state = NotActive.Instance;
                context.state.Enter(context, e);
            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        private class Fling : GestureState
        {
            public const string name = "Fling";

            private static Fling instance;

            public static Fling Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new Fling();
                    }

                    return instance;
                }
            }

            public Fling() { }

            public override string Name
            {
                get { return name; }
            }

            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                return false;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {
                // Sent at the fling event's coordinates; when the fling ends a stroke, no Up is
                // sent for that stroke.
                context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Fling, e.x1, e.y1, e.pressure, PointerDeviceType.Touch));

                Exit(context, e);
                context.state = NotActive.Instance;
                context.state.Enter(context, e);
            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Indicates that a ShowPress event has happenned
        /// </summary>
        private class ShowPressWaiting : GestureState
        {
            public const string name = "ShowPressWaiting";

            private static ShowPressWaiting instance;

            public static ShowPressWaiting Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new ShowPressWaiting();
                    }

                    return instance;
                }
            }

            public ShowPressWaiting() { }

            public override string Name
            {
                get { return name; }
            }

            /// <summary>
            /// A scroll here skips the pointer-count and duration checks GestureStarted applies and
            /// goes straight to drawing or panning according to the mode. Anything other than a
            /// scroll or tap, such as PointerUp, resets to NotActive and returns false even though
            /// the state changed.
            /// </summary>
            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                switch (e.Event)
                {
                    case GestureEvents.PointerScroll:
                        Exit(context, e);
                        context.state = context.PanAndZoomMode ? (GestureState)PanAndScale.Instance : GraphicObjectStarted.Instance;
                        context.state.Enter(context, e);
                        break;
                    case GestureEvents.SingleTap:
                        Exit(context, e);
                        context.state = SingleTap.Instance;
                        context.state.Enter(context, e);
                        break;

                    default:
                        Exit(context, e);
                        context.state = NotActive.Instance;
                        context.state.Enter(context, e);

                        return false;
                }

                return true;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {

            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        private class GraphicObjectStarted : GestureState
        {
            public const string name = "GraphicObjectStarted";

            private static GraphicObjectStarted instance;

            public static GraphicObjectStarted Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new GraphicObjectStarted();
                    }

                    return instance;
                }
            }

            public GraphicObjectStarted() { }

            public override string Name
            {
                get { return name; }
            }

            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                return false;
            }

            /// <summary>
            /// Replays the saved down point before the current one, so the stroke starts where the
            /// finger landed and not where the scroll was recognised. For example, a down at (10,
            /// 20) and a first scroll at (40, 60) send Down(10, 20) then Move(40, 60).
            /// </summary>
            public override void Enter(GestureParser context, GestureEventArgs e)
            {
                if (context.HaveInitialPoint)
                {
                    context.HaveInitialPoint = false;
                    context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Down, context.x0, context.y0, e.pressure, PointerDeviceType.Touch));
                    context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Move, e.x1, e.y1, e.pressure, PointerDeviceType.Touch));
                }
                else
                {
                    context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Down, e.x1, e.y1, e.pressure, PointerDeviceType.Touch));
                }

                // Transient: it moves on at once, so later scroll events go to
                // GraphicObjectComplete.
                Exit(context, e);
                context.state = GraphicObjectComplete.Instance;
                context.state.Enter(context, e);
            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        private class GraphicObjectComplete : GestureState
        {
            public const string name = "GraphicObjectComplete";

            private static GraphicObjectComplete instance;

            public static GraphicObjectComplete Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new GraphicObjectComplete();
                    }

                    return instance;
                }
            }

            public GraphicObjectComplete() { }

            public override string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Each scroll extends the stroke with a Move. PointerUp ends it through
            /// GraphicObjectAccepted, and Fling leaves through the Fling state. Other events return
            /// false and keep the stroke open.
            /// </summary>
            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                switch (e.Event)
                {
                    case GestureEvents.PointerScroll:
                        context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Move, e.x1, e.y1, e.pressure, PointerDeviceType.Touch));
                        break;
                    case GestureEvents.Fling:
                        Exit(context, e);
                        context.state = Fling.Instance;
                        context.state.Enter(context, e);
                        break;
                    case GestureEvents.PointerUp:
                        Exit(context, e);
                        context.state = GraphicObjectAccepted.Instance;
                        context.state.Enter(context, e);
                        break;

                    default:
                        return false;
                }

                return true;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {

            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------

        private class GraphicObjectAccepted : GestureState
        {
            public const string name = "GraphicObjectAccepted";

            private static GraphicObjectAccepted instance;

            public static GraphicObjectAccepted Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new GraphicObjectAccepted();
                    }

                    return instance;
                }
            }

            public GraphicObjectAccepted() { }

            public override string Name
            {
                get { return name; }
            }

            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                return false;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {
                // Sends Up at the lift-off coordinates, then returns to NotActive in the same
                // call, so this state never receives events.
                context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Up, e.x1, e.y1, e.pressure, PointerDeviceType.Touch));

                Exit(context, e);
                context.state = NotActive.Instance;
                context.state.Enter(context, e);
            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

        //-------------------------------------------------------------------------
        private class PanAndScale : GestureState
        {
            public const string name = "PanAndScale";

            private static PanAndScale instance;

            public static PanAndScale Instance
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new PanAndScale();
                    }

                    return instance;
                }
            }

            private PanAndScale() { }

            public override string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Scale events pass the factor through and keep the state. A scroll keeps panning only
            /// with exactly two pointers or in pan mode; for example, one or three fingers outside
            /// pan mode end the gesture, and the rest of that touch is ignored until the next
            /// PointerDown. PointerUp also returns to NotActive. Every path except Scale and a
            /// continued Pan returns false.
            /// </summary>
            public override bool Event(GestureParser context, GestureEventArgs e)
            {
                switch (e.Event)
                {
                    case GestureEvents.PointerScale:
                        context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Scale, e.scaleFactor));
                        return true;
                    case GestureEvents.PointerScroll:
                        if (e.PointerCount == 2 || context.PanAndZoomMode)
                        {
                            // Pan actions always carry pressure 0 and the event's first
                            // coordinates only.
                            context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.Pan, e.x1, e.y1, 0, PointerDeviceType.Touch));
                            return true;
                        }
                        else
                        {
                            context.state.Exit(context, e);
                            context.state = NotActive.Instance;
                            context.state.Enter(context, e);
                        }
                        break;
                    case GestureEvents.PointerUp:
                        context.state.Exit(context, e);
                        context.state = NotActive.Instance;
                        context.state.Enter(context, e);
                        break;
                }

                return false;
            }

            public override void Enter(GestureParser context, GestureEventArgs e)
            {
                // Sends StartPan at the coordinates of the event that caused entry, before any Pan
                // or Scale from this gesture.
                context.interactiveLayer.SendPointerEvent(new PointerEventsArg(PointerActions.StartPan, e.x1, e.y1, 0, PointerDeviceType.Touch));
            }

            public override void Exit(GestureParser context, GestureEventArgs e)
            {

            }

        }

    }
}
