/*
 * Builds and caches the on-screen rulers and background grid lines for the whiteboard page, as two
 * containers of drawable shapes placed in page coordinates derived from the session's viewport and
 * scale. GridRecalculate only marks the cache dirty. DrawRuler and DrawGrid rebuild it through
 * GridCalculate on their next call, then draw their container. A rebuild needs a non-null drawing
 * context, because label sizes are measured with it; without one the dirty flag stays set and
 * nothing is drawn. A rebuild also has side effects on the session: it can re-center the page when
 * the visible span is too large, and it sets the snap-to spacing from the chosen tick distance.
 */
using System;

using Android.Graphics;

using Norritec.WhiteboardApp.Project;

namespace Norritec.Shared.Graphics
{
    public class Grid : BaseGraphics
    {
        /// <summary>
        /// Type name returned by ObjType.
        /// </summary>
        public const string objType = "Grid";

        /// <summary>
        /// Ruler thickness in canvas pixels after display scaling, recomputed on each rebuild.
        /// </summary>
        public int ScaledRulerThickness { get { return scaledRulerThickness; } }

        public override string ObjType { get { return objType; } }

        private Norritec.WhiteboardApp.Project.Session session;

        private BaseContainer rulerContainer;
        private BaseContainer gridContainer;
        
        /// <summary>
        /// Starts unscaled; GridCalculate multiplies rulerThickness by the display scale factor.
        /// </summary>
        private int scaledRulerThickness = 20;
        private const int rulerThickness = 20;
        private const int TicMarkThickness = 10;

        private const int CrossHairLength = 25; // in pixels.
        /// <summary>
        /// Colors are 32-bit ARGB values; the reduced-alpha ruler color shares RulerColor's RGB
        /// with a lower alpha byte.
        /// </summary>
        private const UInt32 GridColor = 0xFFF0F0F0;
        private const int GrideStrokeWidth = 2;
        private const UInt32 RulerColor = 0xFFF1F3F8;
        private const UInt32 RulerColorReducedAlpha = 0x8FF1F3F8;
        private const int RulerStrokeWidth = 2;
        private const UInt32 RulerBorderColor = 0xFF5A5A5A;
        private const int RulerBorderStrokeWidth = 2;
        private const UInt32 RulerMarkerColorSmallTic = 0xFF8E9CAF;
        private const UInt32 RulerMarkerColorLargeTic = 0xFF8E9CAF;
        private const int RulerMarkerStrokeWidth = 1;
        private const UInt32 CrossHairColor = 0x3FF40000;
        private const int CrossHairStrokeWidth = 2;
        private const UInt32 TextColor = 0xFF33486A; 

        // Here we specify the minimum and maximum coordinates for both
        // x and y.  The viewport will not scale beyond these extents.
        //
        // These extents can be adjusted dynamically during a presentation.
        private float minimumViewportDimension;
        private float maximumViewportDimension;

        /// <summary>
        /// The two extents bound the visible span that GridCalculate allows before it forces the
        /// page back to center.
        /// </summary>
        public Grid(Norritec.WhiteboardApp.Project.Session session, float minDimension, float maxDimension)
        {
            this.session = session;

            // In addition to the dimension restrictions, we could also
            // restrict the viewport from wandering too far apart, hence
            // losing all the slides.
            this.minimumViewportDimension = minDimension;
            this.maximumViewportDimension = maxDimension;

            // Until the first rebuild the ruler is assumed to be unscaled.
            this.scaledRulerThickness = rulerThickness;
        }

        // The grid of the page will recalculate the next time it is needed.
        // Perhaps because the virtual coordinates were changed.
        public void GridRecalculate()
        {
            // Only sets the flag; the containers are rebuilt lazily by the next DrawRuler or
            // DrawGrid call.
            recalculate = true;
        }

        //
        // Calculate the page grid, with dimensions so that we completed cover the page.
        // This function needs to be called once, just before the first page rendering.
        public void GridCalculate(object context = null)
        {
            // Nothing to do when the cached shapes are still current.
            if (!recalculate)
                return;

            // The flag stays true here, so the next draw call with a real context retries the
            // rebuild.
            if(context == null)
                return;     // Abort this operation.


            // Containers are reused but emptied, so every rebuild replaces the previous shapes
            // instead of adding to them.
            if(rulerContainer == null)
                rulerContainer = new BaseContainer();
            else
                rulerContainer.RemoveAllChildren();

            if(gridContainer == null)
                gridContainer = new BaseContainer();
            else
                gridContainer.RemoveAllChildren();

            // Example: a display scale factor of 2 gives 20 * 2 = 40 canvas pixels.
            scaledRulerThickness = (int)(rulerThickness * session.mbGraphics.DisplayScaleFactor); // Allow some space for the measurement

            float width, height;
            int textCenterHeight = TicMarkThickness;
            session.mbGraphics.GetTextBounds(context, "-00", textCenterHeight, out width, out height);

            // Visible page span beside the ruler: half the usable canvas width times the scale, on
            // either side of the center. Example: center 0, canvas width 1000, ruler 20, scale 2
            // gives (980 / 2) * 2 = 980, so the span runs from -980 to 980.
            float viewportRight = session.LocalViewportCenterX + (session.viewport.CanvasWidth - scaledRulerThickness) / 2 * session.Scale;
            float viewportLeft = session.LocalViewportCenterX - (session.viewport.CanvasWidth - scaledRulerThickness) / 2 * session.Scale;
            // When the span is wider than the allowed extents, the tick range is limited to those
            // extents and the page is moved back to horizontal center 0.
            if (viewportRight - viewportLeft > Math.Abs(minimumViewportDimension) + maximumViewportDimension)
            {
                // The viewport is to long.  Shorten it!
                viewportLeft = minimumViewportDimension;
                viewportRight = maximumViewportDimension;

                session.SetPageCenter(0, session.LocalViewportCenterY);
            }

            // Same calculation as for X, using the canvas height and the vertical center.
            float viewportTop = session.LocalViewportCenterY - (session.viewport.CanvasHeight - scaledRulerThickness) / 2 * session.Scale;
            float viewportBottom = session.LocalViewportCenterY + (session.viewport.CanvasHeight - scaledRulerThickness) / 2 * session.Scale;
            if (viewportBottom - viewportTop > Math.Abs(minimumViewportDimension) + maximumViewportDimension)
            {
                // The viewport is to high.  Make it shorter!
                viewportTop = minimumViewportDimension;
                viewportBottom = maximumViewportDimension;

                session.SetPageCenter(session.LocalViewportCenterX, 0);
            }

            // One hundredth of the larger visible span is rounded to a step from the series 1, 2,
            // 5, 10, 25, 50, 100, 250, 500, 1000. Example: a span of 1960 gives 19.6, which falls
            // below 37.5 and becomes 25.
            float majorDistance = Math.Max(viewportRight - viewportLeft, viewportBottom - viewportTop) / 100;
            if (majorDistance < 1.75)
            {
                majorDistance = 1;
            }
            else if (majorDistance < 3.5)
            {
                majorDistance = 2;
            }
            else if (majorDistance < 7.5)
            {
                majorDistance = 5;
            }
            else if (majorDistance < 17.5)
            {
                majorDistance = 10;
            }
            else if (majorDistance < 37.5)
            {
                majorDistance = 25;
            }
            else if (majorDistance < 75)
            {
                majorDistance = 50;
            }
            else if (majorDistance < 175)
            {
                majorDistance = 100;
            }
            else if (majorDistance < 375)
            {
                majorDistance = 250;
            }
            else if (majorDistance < 750)
            {
                majorDistance = 500;
            }
            else
            {
                majorDistance = 1000;
            }

            // Ruler.
            rulerContainer.AddChild(
                new Rectangle(
                    session.ToPageX(0),
                    session.ToPageY(0),
                    session.ToPageX(session.viewport.CanvasWidth) - session.ToPageX(2),
                    session.ToPageY(scaledRulerThickness),
                    RulerBorderColor, RulerBorderStrokeWidth));
            // Left ruler strip border, running down from the top-left corner of the canvas. Both
            // borders are given in canvas pixels converted to page units, so they stay fixed on
            // screen only until the viewport changes and a rebuild is requested.
            rulerContainer.AddChild(
                new Rectangle(
                    session.ToPageX(0),
                    session.ToPageY(0),
                    session.ToPageX(scaledRulerThickness),
                    session.ToPageY(session.viewport.CanvasHeight) - session.ToPageY(2),
                    RulerBorderColor, RulerBorderStrokeWidth));

            // Filled inner area of the top ruler, drawn after the border and inset by a couple of
            // pixels so the border stays visible.
            BaseGraphics r = new Rectangle(
                    session.ToPageX(0),
                    session.ToPageY(0),
                    session.ToPageX(session.viewport.CanvasWidth) - session.ToPageX(4),
                    session.ToPageY(scaledRulerThickness - 2),
                RulerColor, RulerStrokeWidth);
            r.DrawMode = BaseGraphics.DrawModes.FillAndStroke;
            r.FillColor = RulerColor;

            rulerContainer.AddChild(r);

            // Filled inner area of the left ruler, inset in the same way.
            r = new Rectangle(
                    session.ToPageX(0),
                    session.ToPageY(0),
                    session.ToPageX(scaledRulerThickness - 2),
                    session.ToPageY(session.viewport.CanvasHeight) - session.ToPageY(4),
                RulerColor, RulerStrokeWidth);
            r.DrawMode = BaseGraphics.DrawModes.FillAndStroke;
            r.FillColor = RulerColor;

            rulerContainer.AddChild(r);

            //
            // Ruler Markers
            //
            float firstMarkX = (int)(viewportLeft / (majorDistance)) * (majorDistance);
            float firstMarkY = (int)(viewportTop / (majorDistance)) * (majorDistance);

            // With snapping on, drawings snap to the small tick spacing; otherwise the spacing is
            // set to 0.
            if (session.SnapToGrid == true)
                session.SetSnapToSpacing(majorDistance);
            else
                session.SetSnapToSpacing(0);

            // Keeps tick marks and grid lines from running past the maximum extent.
            if (viewportRight > maximumViewportDimension)
                viewportRight = maximumViewportDimension;
            if (viewportBottom > maximumViewportDimension)
                viewportBottom = maximumViewportDimension;

            // Grid lines and labels use a step ten times the small tick distance, aligned by the
            // same truncation. Example: left -1510 with step 250 gives -6 * 250 = -1500.
            float firstMajorMarkX = (int)(viewportLeft / (majorDistance * 10)) * (majorDistance * 10);
            float firstMajorMarkY = (int)(viewportTop / (majorDistance * 10)) * (majorDistance * 10);

            // Markers for X.
            float nextLargeTic = firstMajorMarkX;
            // A tick gets the longer large-tick shape only when x exactly equals nextLargeTic,
            // which then moves on by five small steps.
            for (var x = firstMarkX; x <= viewportRight; x += majorDistance)
            {
                if(x == nextLargeTic)
                    r = new Line(
                        x,
                        session.ToPageY(scaledRulerThickness - TicMarkThickness - 4),
                        x,
                        session.ToPageY(scaledRulerThickness - 2),
                        RulerMarkerColorLargeTic,
                        RulerMarkerStrokeWidth);
                else
                    r = new Line(
                        x,
                        session.ToPageY(scaledRulerThickness - TicMarkThickness),
                        x,
                        session.ToPageY(scaledRulerThickness - 2),
                        RulerMarkerColorSmallTic,
                        RulerMarkerStrokeWidth);

                rulerContainer.AddChild(r);

                if (x == nextLargeTic)
                    nextLargeTic += majorDistance * 5;
            }
            // Restarts the large-tick tracking for the vertical ruler.
            nextLargeTic = firstMajorMarkY;
            // Markers for Y.
            for (var y = firstMarkY; y <= viewportBottom; y += majorDistance)
            {
                if (y == nextLargeTic)
                    r = new Line(
                        session.ToPageX(scaledRulerThickness - TicMarkThickness - 4),
                        y,
                        session.ToPageX(scaledRulerThickness - 2),
                        y,
                        RulerMarkerColorLargeTic,
                        RulerMarkerStrokeWidth);
                else
                    r = new Line(
                        session.ToPageX(scaledRulerThickness - TicMarkThickness),
                        y,
                        session.ToPageX(scaledRulerThickness - 2),
                        y,
                        RulerMarkerColorSmallTic,
                        RulerMarkerStrokeWidth);
                rulerContainer.AddChild(r);

                if (y == nextLargeTic)
                    nextLargeTic += majorDistance * 5;
            }

            //
            // Grid
            //

            float rulerText;
            string rulerTextString;
            // Runs every ten small steps. Gridlines are added only when the session shows them,
            // but the ruler labels are always added.
            for (var x = firstMajorMarkX; x <= viewportRight; x += (majorDistance * 10))
            {
                if (session.ShowGridlines)
                {
                    gridContainer.AddChild(new Line(x, viewportTop, x, viewportBottom, GridColor, GrideStrokeWidth));
                }
                // Labels are in thousands of page units. Example: x = 2500 is shown as "2.5".
                rulerText = x / 1000;
                rulerTextString = String.Format("{0}", rulerText);

                // center text on mark.
                session.mbGraphics.GetTextBounds(context, rulerTextString, textCenterHeight, out width, out height); 

                // Background for ruler markings.
                r = new Rectangle(
                        x - session.ToPagePoint(width / 2),
                        session.ToPageY(scaledRulerThickness - height - 4),
                        x - session.ToPagePoint(width / 2 - width),
                        session.ToPageY(scaledRulerThickness - height - 4 + height),
                    RulerColor,
                    1);
                r.DrawMode = BaseGraphics.DrawModes.FillAndStroke;
                r.FillColor = RulerColor;
                rulerContainer.AddChild(r);

                // Draw the measurement
                rulerContainer.AddChild(
                    new Text(
                        rulerTextString,
                        x - session.ToPagePoint(width / 2),
                        session.ToPageY(scaledRulerThickness - height - 4),
                        textCenterHeight,
                        TextColor));

            }

            // Width and height were overwritten by the label measurements in the X loop. Vertical
            // labels are placed using the width of this fixed sample string instead of each
            // label's own width.
            session.mbGraphics.GetTextBounds(context, "-00", textCenterHeight, out width, out height);
            // Vertical labels sit just left of the ruler's inner edge, starting at y. Their
            // background uses the reduced-alpha ruler color.
            for (var y = firstMajorMarkY; y <= viewportBottom; y += (majorDistance * 10))
            {
                if (session.ShowGridlines)
                {
                    gridContainer.AddChild(new Line(viewportLeft, y, viewportRight, y, GridColor, GrideStrokeWidth));
                }
                rulerText = y / 1000;
                rulerTextString = String.Format("{0}", rulerText);

                // Background for ruler markings.
                r = new Rectangle(
                        session.ToPageX(scaledRulerThickness - width),
                        y,
                        session.ToPageX(scaledRulerThickness - width + width - 2),
                        y + session.ToPagePoint(height),
                    RulerColorReducedAlpha,
                    1);
                r.DrawMode = BaseGraphics.DrawModes.FillAndStroke;
                r.FillColor = RulerColorReducedAlpha;
                rulerContainer.AddChild(r);

                // Draw the measurement
                rulerContainer.AddChild(
                    new Text(
                        rulerTextString,
                        session.ToPageX(scaledRulerThickness - width),
                        y,
                        textCenterHeight,
                        TextColor));
            }

            // Cover upper left corner.
            r = new Rectangle(
                    session.ToPageX(4),
                    session.ToPageY(4),
                    session.ToPageX(scaledRulerThickness),
                    session.ToPageY(scaledRulerThickness),
                RulerColor,
                RulerStrokeWidth);
            // The filled square over the corner where the two rulers meet hides tick marks and
            // labels drawn into it.
            r.DrawMode = BaseGraphics.DrawModes.FillAndStroke;
            r.FillColor = RulerColor;
            rulerContainer.AddChild(r);

            // Cleared only after a full rebuild, so an early return leaves the rebuild pending.
            recalculate = false;
        }
        /// <summary>
        /// Starts true, so the first draw call builds the shapes.
        /// </summary>
        private bool recalculate = true;

        /// <summary>
        /// Intentionally empty; the grid is drawn only through DrawRuler and DrawGrid.
        /// </summary>
        public override void Draw(object context, MBGraphics mbGraphics)
        {
        }

        /// <summary>
        /// Rebuilds first if needed. The null check covers the case where no rebuild has succeeded
        /// yet because no context was available.
        /// </summary>
        public void DrawRuler(object context, MBGraphics mbGraphics)
        {
            if (recalculate)
                GridCalculate(context);

            if (rulerContainer != null)
                rulerContainer.Draw(context, mbGraphics);
        }

        /// <summary>
        /// Same lazy rebuild as DrawRuler, but draws only the gridlines container.
        /// </summary>
        public void DrawGrid(object context, MBGraphics mbGraphics)
        {
            if (recalculate)
                GridCalculate(context);

            if (gridContainer != null)
                gridContainer.Draw(context, mbGraphics);
        }
    }
}
