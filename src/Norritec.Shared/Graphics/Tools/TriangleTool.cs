using Android.Graphics;

namespace Norritec.Shared.Graphics.Tools
{
    public class TriangleTool : BaseTool
    {
        public TriangleTool() : base()
        {
        }

        public override string ObjType
        {
            get { return "TriangleTool"; }
        }

        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)c;
            Paint paint = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(paint, this.StrokeColor, this.StrokeWidth);
            float left = mbGraphics.ToCanvasX(x1), top = mbGraphics.ToCanvasY(y1), right = mbGraphics.ToCanvasX(x2), bottom = mbGraphics.ToCanvasY(y2);
            float middle = (left + right) / 2;
            canvas.DrawLine(middle, top, right, bottom, paint);
            canvas.DrawLine(right, bottom, left, bottom, paint);
            canvas.DrawLine(left, bottom, middle, top, paint);
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return new Shared.Graphics.Triangle(properties);
        }
    }
}
