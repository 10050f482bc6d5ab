/*
 * Draws an isosceles triangle inscribed in the box from (X,Y) to (X2,Y2) as three separate lines,
 * with the apex at the middle of the top edge and the base along the bottom.
 */
using System;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Simple representation of a triangle.
    /// </summary>
    public class Triangle : BaseGraphics
    {
        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Android.Graphics.Canvas canvas = (Android.Graphics.Canvas)context;
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(p, this);
            // Apex x: for X=0 and X2=100 the corners are (50,Y), (100,Y2) and (0,Y2).
            float middle = (X + X2)/2;
            // The edges are drawn one line at a time, and Android ignores the paint's fill style
            // for lines, so the interior is never filled.
            canvas.DrawLine(mbGraphics.ToCanvasX(middle), mbGraphics.ToCanvasY(Y), mbGraphics.ToCanvasX(X2), mbGraphics.ToCanvasY(Y2), p);
            canvas.DrawLine(mbGraphics.ToCanvasX(X2), mbGraphics.ToCanvasY(Y2), mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y2), p);
            canvas.DrawLine(mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y2), mbGraphics.ToCanvasX(middle), mbGraphics.ToCanvasY(Y), p);
        }

        /// <summary>
        /// Return the obj type as a string
        /// </summary>
        public override string ObjType
        {
            get { return "Triangle"; }
        }

        public Triangle()
        {
        }
        public Triangle(params object[] properties) : base(properties)
        {
        }
        public Triangle(float x1, float y1, float x2, float y2) : base(x1, y1, x2, y2)
        {
        }
        public Triangle(float x1, float y1, float x2, float y2, UInt32 strokeColor) : this(x1, y1, x2, y2)
        {
            StrokeColor = strokeColor;
        }
        public Triangle(float x1, float y1, float x2, float y2, UInt32 strokeColor, int strokeWidth) : this(x1, y1, x2, y2, strokeColor)
        {
            StrokeWidth = strokeWidth;
        }

        public override Capability Capabilities
        {
            // Same handle set as Rectangle, since the triangle is defined by the same two corners.
            get { return Capability.EditHandlesActive | Capability.CornerHandlesActive | Capability.EdgeHandlesActive | Capability.RotateHandleActive; }
        }

        public override BaseTool GetTool()
        {
            return new TriangleTool();
        }

    }
}
