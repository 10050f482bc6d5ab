/*
 * Represents a straight segment between (X,Y) and (X2,Y2) that draws itself onto an Android canvas
 * and answers hit tests. Contains first checks a padded bounding box and then the perpendicular
 * distance to the line, caching the segment length until EditMove calls ResetLength. When an
 * arrowhead style is set, CalculateArrowheadInfo stores the line's unit direction in arrowVX and
 * arrowVY, and it runs again after each move.
 */
using System;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    class Line : BaseGraphics
    {
        private const float ArrowHeadLength = 15.0f;
        private const float HitTestAdjustment = 5.0f;
        private float arrowVX;
        private float arrowVY;
        /// <summary>
        /// Cached line length for Contains; -1 means not yet computed.
        /// </summary>
        private float length = -1;

        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Android.Graphics.Canvas canvas = (Android.Graphics.Canvas)context;
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(p, this);
            canvas.DrawLine(mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y), mbGraphics.ToCanvasX(X2), mbGraphics.ToCanvasY(Y2), p);
        }

        public override string ObjType
        {
            get { return "Line"; }
        }

        /// <summary>
        /// Bit flags: two position bits, then three style bits for the start and three for the end;
        /// Filled is the Line and Fletching bits together, and each mask covers all three bits of
        /// its end.
        /// </summary>
        public enum Arrowhead
        {
            PositionStart = (1 << 0),
            PositionEnd = (1 << 1),
            StyleStartLine = (1 << 2),
            StyleStartFletching = (1 << 3),
            StyleStartFilled = (1 << 2) | (1 << 3), //StyleStartLine | StyleStartFletching
            StyleStartMask = (1 << 2) | (1 << 3) | (1 << 4),
            StyleEndLine = (1 << 5),
            StyleEndFletching = (1 << 6),
            StyleEndFilled = (1 << 5) | (1 << 6), //StyleEndLine | StyleEndFletching
            StyleEndMask = (1 << 5) | (1 << 6) | (1 << 7)
        }
        public Line()
        {
        }
        public Line(params object[] properties) : base(properties)
        {
            CalculateArrowheadInfo();
        }
        public Line(float x1, float y1, float x2, float y2)
            : base(x1, y1, x2, y2)
        {
        }
        public Line(float x1, float y1, float x2, float y2, UInt32 strokeColor)
            : this(x1, y1, x2, y2)
        {
            StrokeColor = strokeColor;
        }
        public Line(float x1, float y1, float x2, float y2, UInt32 strokeColor, int strokeWidth)
            : this(x1, y1, x2, y2, strokeColor)
        {
            StrokeWidth = strokeWidth;
        }
        public Line(float x1, float y1, float x2, float y2, UInt32 strokeColor, int strokeWidth, Arrowhead arrowhead)
            : this(x1, y1, x2, y2, strokeColor)
        {
            StrokeWidth = strokeWidth;
            Style = (UInt32) arrowhead;
            CalculateArrowheadInfo();
        }

        public override Capability Capabilities
        {
            get { return Capability.EditHandlesActive; }
        }

        override public void EditMove(float x1, float y1, float x2, float y2, bool inMove = false, MBGraphics mbGraphics = null)
        {
            base.EditMove(x1, y1, x2, y2);
            // The endpoints have changed, so the cached length and the arrow direction must both
            // be recomputed.
            ResetLength();
            CalculateArrowheadInfo();
        }

        public void ResetLength()
        {
            length = -1;
        }

        /// <summary>
        /// Checks whether a point (x,y) lies near the line: inside its padded bounding box
        /// and close enough to the line itself.
        /// </summary>
        /// <param name="x">X coordinate of the point.</param>
        /// <param name="y">Y coordinate of the point.</param>
        /// <returns>Boolean (True or False)</returns>
        public override bool Contains(float x, float y)
        {
            float left, right;
            if (X < X2)
            {
                left = X;
                right = X2;
            }
            else
            {
                left = X2;
                right = X;
            }
            float top, bottom;
            if (Y < Y2)
            {
                top = Y;
                bottom = Y2;
            }
            else
            {
                top = Y2;
                bottom = Y;
            }
            // The 75-unit padding lets a tap near a horizontal or vertical line, whose box has no
            // height or no width, still pass this first check.
            if (left - 75f < x &&
                x < right + 75f &&
                top - 75f < y &&
                y < bottom + 75f)
            {
                if (length < 0)
                {
                    // Computed once and reused until ResetLength; zero when both endpoints
                    // coincide.
                    length = (float)Math.Sqrt(Math.Pow((X - X2), 2) + Math.Pow((Y - Y2), 2));
                }
                // Distance from the point to the infinite line through both ends: for the line
                // (0,0)-(100,0) and the point (50,40) it is |0*50 - 100*40 + 0 - 0| / 100 = 40,
                // under 75, so the point hits. A zero-length line counts as hit anywhere inside
                // the box.
                return length == 0 || Math.Abs((Y2 - Y) * x - (X2 - X) * y + X2 * Y - Y2 * X) / length < 75f;
            }
            return false;
        }

        private void CalculateArrowheadInfo()
        {
            // Style zero means no arrowhead, so the direction is not needed.
            if (Style == 0)
                return;
            // Calculate the unit direction vector of the line.
            arrowVX = X2 - X;
            arrowVY = Y2 - Y;
            float mag = (float)Math.Sqrt(arrowVX * arrowVX + arrowVY * arrowVY);
            arrowVX /= mag;
            arrowVY /= mag;
        }

        public override BaseTool GetTool()
        {
            return new LineTool();
        }

    }
}
