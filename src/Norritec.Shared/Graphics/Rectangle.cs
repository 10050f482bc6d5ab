/*
 * Draws an axis-aligned rectangle between (X,Y) and (X2,Y2) with the shared foreground paint,
 * whose style and colour come from the graphic's draw mode, so the rectangle can be outlined,
 * filled or both.
 */
using System;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Simple representation of a rectangle.
    /// </summary>
    public class Rectangle : BaseGraphics
    {
        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Android.Graphics.Canvas canvas = (Android.Graphics.Canvas)context;
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(p, this);
            // Both corners are mapped to canvas coordinates separately, so the drawn size follows
            // the transform's scale.
            canvas.DrawRect(mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y), mbGraphics.ToCanvasX(X2), mbGraphics.ToCanvasY(Y2), p);
        }

        /// <summary>
        /// Return the obj type as a string
        /// </summary>
        public override string ObjType
        {
            get { return "Rectangle"; }
        }

        public Rectangle()
        {
        }
        public Rectangle(params object[] properties) : base(properties)
        {
        }
        public Rectangle(float x1, float y1, float x2, float y2) : base(x1, y1, x2, y2)
        {
        }
        public Rectangle(float x1, float y1, float x2, float y2, UInt32 strokeColor) : this(x1, y1, x2, y2)
        {
            StrokeColor = strokeColor;
        }
        public Rectangle(float x1, float y1, float x2, float y2, UInt32 strokeColor, int strokeWidth) : this(x1, y1, x2, y2, strokeColor)
        {
            StrokeWidth = strokeWidth;
        }

        public override Capability Capabilities
        {
            // Enables editing, corner, edge and rotation handles; Draw itself applies no rotation,
            // so any rotation has to be on the canvas already.
            get { return Capability.EditHandlesActive | Capability.CornerHandlesActive | Capability.EdgeHandlesActive | Capability.RotateHandleActive; }
        }

        public override BaseTool GetTool()
        {
            return new RectangleTool();
        }

    }
}
