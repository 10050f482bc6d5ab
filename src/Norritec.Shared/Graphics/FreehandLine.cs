/*
 * Stores a freehand stroke as a path-data string and turns it into a list of separate line
 * segments, each with its own stroke width, which Draw paints onto an Android canvas. Parse walks
 * the string through SVGCommandSimple and fills currentPoints. Draw calls Parse when the list is
 * missing or parsePoints is set, then maps each segment from page to canvas coordinates as it
 * paints. EditMove shifts the stored string by the move offset in ParseMove and sets parsePoints,
 * so the next Draw rebuilds the segments from the new data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Parse path data as string into SVG compatible commands and execute them.
    /// </summary>
    class FreehandLine : BaseGraphics
    {
        /// <summary>
        /// Segments in page coordinates; null until the first Parse, which creates the list or
        /// empties it.
        /// </summary>
        List<LineSegment> currentPoints = null;
        public const string objType = "FreehandLine";
        /// <summary>
        /// When true, Draw reparses the stored path data before painting; ParseMove sets it after
        /// rewriting the data.
        /// </summary>
        bool parsePoints = true;


        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)context;
            // Segments are kept in page coordinates and mapped at draw time, so unlike a
            // canvas-space cache they need no rebuild when the view pans or zooms.
            if (currentPoints == null || parsePoints)
                Parse(PropGetAsString(PropS_Value), mbGraphics);
            if (currentPoints != null && currentPoints.Count > 0)
            {
                Paint p = mbGraphics.platfromGraphics.fgPaint;
                mbGraphics.SetPaintAttributes(p, this);
                // Round caps hide the joints where consecutive segments of different widths meet.
                p.StrokeCap = Paint.Cap.Round;
                for (int i = 0; i < currentPoints.Count; i++)
                {
                    // The shared paint's width is overwritten for each segment, so each segment is
                    // drawn with the width stored with it.
                    p.StrokeWidth = currentPoints[i].stroke;
                    canvas.DrawLine(mbGraphics.ToCanvasX(currentPoints[i].x1), mbGraphics.ToCanvasY(currentPoints[i].y1), mbGraphics.ToCanvasX(currentPoints[i].x2), mbGraphics.ToCanvasY(currentPoints[i].y2), p);
                }
            }
        }

        private void CmdPathNew(MBGraphics mbGraphics)
        {
            if (currentPoints == null)
                currentPoints = new List<LineSegment>();
            currentPoints.Clear();
        }
        /// <summary>
        /// Move commands produce no segment, since each L command already carries both of its
        /// endpoints.
        /// </summary>
        private void CmdMoveTo(float x, float y, MBGraphics mbGraphics)
        {
        }
        /// <summary>
        /// Stroke arrives as a float argument and is truncated, so 2.9 becomes width 2.
        /// </summary>
        private void CmdLineTo(float x1, float y1, float x2, float y2, float stroke, MBGraphics mbGraphics)
        {
            LineSegment ls  = new LineSegment();
            ls.x1 = x1; ls.y1 = y1; ls.x2 = x2; ls.y2 = y2; ls.stroke = (int) stroke;
            currentPoints.Add(ls);
        }
        /// <summary>
        /// Closing has no effect on a list of unconnected segments; the call keeps the parse
        /// sequence the same as in Path.
        /// </summary>
        private void CmdPathClose(bool shouldClosePath, MBGraphics mbGraphics)
        {
        }


        public FreehandLine() {}
        public FreehandLine(MBGraphics mbGraphics, params object[] properties) : base(properties)
        {
            SetData(PropGetAsString(BaseGraphics.PropS_Value), mbGraphics);
        }
        public FreehandLine(String data, MBGraphics mbGraphics)
        {
            SetData(data, mbGraphics);
        }
        public FreehandLine(float x1, float y1, float x2, float y2, String data, MBGraphics mbGraphics)
        {
            PropAdd(Prop_X1, x1, Prop_Y1, y1);
            PropAdd(Prop_X2, x2, Prop_Y2, y2);
            SetData(data, mbGraphics);
        }
        public void SetData(String data, MBGraphics mbGraphics)
        {
            PropSet(PropS_Value, data);
            Parse(data, mbGraphics);
        }



        public override void EditMove(float x1, float y1, float x2, float y2, bool inMove = false, MBGraphics mbGraphics = null)
        {
            // The offset is the old origin minus the new one, and ParseMove subtracts it from
            // every point: moving X from 10 to 30 gives an offset of -20, so a stored x of 15
            // becomes 35.
            float xOffset = X - x1;
            float yOffset = Y - y1;
            // The offset must be taken before the base call updates X and Y.
            base.EditMove(x1, y1, x2, y2);
            ParseMove(xOffset, yOffset);
        }

        private void Parse(String pathData, MBGraphics mbGraphics)
        {
            bool closePath = false;
            CmdPathNew(mbGraphics);

            SVGCommandSimple svgCommand = new SVGCommandSimple(pathData);
            foreach (string s in svgCommand.GetCommands())
            {
                switch (svgCommand.command)
                {
                    case 'M':
                    case 'm':
                        CmdMoveTo(svgCommand.arguments[0], svgCommand.arguments[1], mbGraphics);
                        break;
                    case 'L':
                    case 'l':
                        // Each L command carries five arguments: start x, start y, end x, end y
                        // and stroke width.
                        CmdLineTo(svgCommand.arguments[0], svgCommand.arguments[1], svgCommand.arguments[2], svgCommand.arguments[3], svgCommand.arguments[4], mbGraphics);
                        break;
                    case 'Z':
                    case 'z':
                        CmdPathClose(true, mbGraphics);
                        closePath = true;
                        break;
                    default:
                        Utilities.TraceLog.WriteLine(" Unknown command in Path Data : " + svgCommand);
                        break;
                }
            }

            if (closePath == false)
                CmdPathClose(false, mbGraphics);
        }

        private void ParseMove(float xOffset, float yOffset)
        {
            StringBuilder sb = new StringBuilder();
            String pathData = PropGetAsString(PropS_Value);

            bool closePath = false;
            SVGCommandSimple svgCommand = new SVGCommandSimple(pathData);
            // Rebuilds the path string command by command rather than patching numbers in place,
            // so the output uses the spacing written here, not the spacing of the input.
            foreach (string s in svgCommand.GetCommands())
            {
                switch (svgCommand.command)
                {
                    case 'M':
                    case 'm':
                        float x = svgCommand.arguments[0] - xOffset;
                        float y = svgCommand.arguments[1] - yOffset;
                        sb.Append("M " + x.ToString() + " " + y.ToString());
                        break;
                    case 'L':
                    case 'l':
                        float x1 = svgCommand.arguments[0] - xOffset;
                        float y1 = svgCommand.arguments[1] - yOffset;
                        float x2 = svgCommand.arguments[2] - xOffset;
                        float y2 = svgCommand.arguments[3] - yOffset;
                        // Only the four coordinates are shifted; the fifth argument, the stroke
                        // width, is written back unchanged.
                        sb.Append("L " + x1.ToString() + " " + y1.ToString() + " " + x2.ToString() + " " + y2.ToString() + " " + svgCommand.arguments[4].ToString() + " ");
                        break;
                    case 'Z':
                    case 'z':
                        closePath = true;
                        break;
                    default:
                        Utilities.TraceLog.WriteLine(" Unknown command in ParseMove Data : " + svgCommand);
                        break;
                }
            }
            // Z is appended once at the end, however many Z commands the input held.
            if (closePath)
                sb.Append(" Z ");
            PropSet(PropS_Value, sb.ToString());
            parsePoints = true;
        }


        public override BaseTool GetTool()
        {
            return new FreehandLineTool();
        }

        public override string ObjType
        {
            get { return objType; }
        }
    }
}
