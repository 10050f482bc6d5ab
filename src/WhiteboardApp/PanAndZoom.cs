/*
 * Turns pointer gestures into changes of the session's local viewport. PointerEvents hides the
 * presenter viewport for each gesture it handles and routes it: StartPan records an anchor point,
 * Pan moves the page center by the offset from that anchor, and Scale applies a new scale factor.
 * Both movements then recalculate the grid, send the viewport and redraw the background,
 * whiteboard and interactive layers. SetSession must be called before any event arrives.
 */
using System;
using Norritec.WhiteboardApp.Project;
using Norritec.Shared.Graphics;
using Norritec.Shared.Pointer;

namespace Norritec.WhiteboardApp
{
    public class PanAndZoom
    {
        protected Session session;

        // Constructor
        public PanAndZoom()
        {
        }

        public void SetSession(Session session)
        {
            this.session = session;
        }
        // Convert to command and send error message for unknown/unprocessed command.
        public bool PointerEvents(PointerEventsArg e)
        {
            // Other actions return false and leave the presenter viewport setting untouched.
            switch (e.action)
            {
                case PointerActions.StartPan:
                    session.ShowPresenterViewport = false;
                    return OnStartPan(e);
                case PointerActions.Pan:
                    session.ShowPresenterViewport = false;
                    return OnPan(e);
                case PointerActions.Scale:
                    session.ShowPresenterViewport = false;
                    return OnScale(e);
                default:
                    return false;
            }
        }

        private float CenterX;
        private float CenterY;

        bool OnStartPan(PointerEventsArg e)
        {
            // Get the current center.
            CenterX = e.x;
            CenterY = e.y;

            return true;
        }

        bool OnPan(PointerEventsArg e)
        {
            float newCenterX = e.x;
            float newCenterY = e.y;

            // Changes considered update? Use SQRT of distance.
            // We need to have functions to convert canvas coord to pixel coord based on current size.
            float xDiff = Math.Abs(CenterX - newCenterX);
            float yDiff = Math.Abs(CenterY - newCenterY);
            // The distance on either axis, converted to canvas units, must exceed 1.0 before the
            // page moves, which filters out small jitter.
            if (session.ToCanvasX(xDiff) > 1.0 || session.ToCanvasY(yDiff) > 1.0)
            {
                // CenterX and CenterY stay at the StartPan point, so the offset is measured from
                // the anchor, not from the previous Pan event. Example: an anchor at x 200 and a
                // pointer at x 180 add 20 to the current center.
                session.SetPageCenter(
                    session.LocalViewportCenterX + (CenterX - newCenterX),
                    session.LocalViewportCenterY + (CenterY - newCenterY));
                session.GridRecalculate();
                session.SendViewport();

                session.RefreshGraphics(DrawInvalidateType.drawtype_background);
                session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            }
            return true;
        }

        /// <summary>
        /// Reference value for the change test in OnScale; it starts at 1, so a factor within 0.01
        /// of 1 is ignored.
        /// </summary>
        float lastScaleFactor = 1f;

        bool OnScale(PointerEventsArg e)
        {
            // Calculate change since last and send factor
            float diff = Math.Abs(lastScaleFactor - e.scaleFactor);
            // Example: a factor of 1.005 differs by 0.005 and is ignored; 1.2 differs by 0.2 and
            // is applied.
            if (diff > 0.01f)
            {
                session.ChangeScale(e.scaleFactor);
                session.GridRecalculate(); // re-calc width and height based on new scale.
                session.SendViewport();

                session.RefreshGraphics(DrawInvalidateType.drawtype_background);
                session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            }
            return true;
        }
    }
}
