using System;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Ellipse inside the rectangle X,Y - X2,Y2.
    /// </summary>
    public class Ellipse : BaseGraphics
    {
        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Android.Graphics.Canvas canvas = (Android.Graphics.Canvas)context;
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(p, this);
            canvas.DrawOval(new RectF(mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y), mbGraphics.ToCanvasX(X2), mbGraphics.ToCanvasY(Y2)), p);
        }

        public override string ObjType
        {
            get { return "Ellipse"; }
        }

        public Ellipse()
        {
        }
        public Ellipse(params object[] properties) : base(properties)
        {
        }
        public Ellipse(float x1, float y1, float x2, float y2) : base(x1, y1, x2, y2)
        {
        }
        public Ellipse(float x1, float y1, float x2, float y2, UInt32 strokeColor, int strokeWidth) : this(x1, y1, x2, y2)
        {
            StrokeColor = strokeColor;
            StrokeWidth = strokeWidth;
        }

        public override Capability Capabilities
        {
            get { return Capability.EditHandlesActive | Capability.CornerHandlesActive | Capability.EdgeHandlesActive | Capability.RotateHandleActive; }
        }

        public override BaseTool GetTool()
        {
            return new EllipseTool();
        }
    }
}
