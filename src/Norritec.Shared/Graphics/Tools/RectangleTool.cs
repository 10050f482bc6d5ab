/*
 * Rubber-band rectangle tool. It previews an outline between the two corner points, converted to
 * canvas pixels, and creates a Rectangle graphic from a property list on commit.
 */
using Android.Graphics;

using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    public class RectangleTool : BaseTool
    {
        public RectangleTool() : base()
        {
        }


        public override string ObjType
        {
            get { return "RectangleTool"; }
        }

        // Tool specific methods
        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)c;
            // This is the shared foreground paint, so colour and width are applied again on every
            // draw.
            Paint paint = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(paint, this.StrokeColor, this.StrokeWidth); 
            // Arguments are left, top, right, bottom, taken straight from the first and second
            // corner.
            canvas.DrawRect(mbGraphics.ToCanvasX(x1), mbGraphics.ToCanvasY(y1), mbGraphics.ToCanvasX(x2), mbGraphics.ToCanvasY(y2), paint);
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return new Shared.Graphics.Rectangle(properties);
        }
    }


}
