/*
 * Rubber-band ellipse tool. It previews an oval fitted to the box between the tool's two corner
 * points, converted from page to canvas coordinates. When the base tool commits, it builds an
 * Ellipse graphic from the supplied property list.
 */
using System;

using Android.Graphics;

using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    public class EllipseTool : BaseTool
    {

        public EllipseTool() : base()
        {
        }


        public override string ObjType
        {
            get { return "EllipseTool"; }
        }

        // Tool specific methods
        public override void DrawTool(Object c, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)c;
            // This is the shared foreground paint, so its colour and width are reset on every draw
            // rather than kept from the last user.
            Paint paint = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(paint, this.StrokeColor, this.StrokeWidth); 
            RectF rect = new RectF(mbGraphics.ToCanvasX(x1), mbGraphics.ToCanvasY(y1), mbGraphics.ToCanvasX(x2), mbGraphics.ToCanvasY(y2));
            canvas.DrawOval(rect, paint);
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return new Shared.Graphics.Ellipse(properties);
        }
    }


}
