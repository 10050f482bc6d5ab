/*
 * Draws a polyline or polygon described by SVG-style path data made of M, L and Z commands. Parse
 * turns the stored string into an Android Path whose points are already in canvas coordinates.
 * Draw therefore rebuilds the path whenever the canvas position of the page origin or the scale
 * differs from the values it was built for. EditMove rewrites the stored string with every point
 * shifted and drops the built path, so the next Draw parses the new data.
 */
using System;
using System.Text;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Parse path data as string into SVG compatible commands and execute them.
    /// </summary>
    class Path : BaseGraphics
    {
        /// <summary>
        /// Built in canvas pixels, not page units; null until parsed and again after a move.
        /// </summary>
        private Android.Graphics.Path androidPath;
        private (float, float, float) androidPathView;  // canvas position of the page origin and scale androidPath was built for
        public const string objType = "Path";

        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Android.Graphics.Canvas canvas = (Android.Graphics.Canvas)context;
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(p, this);

            // The canvas position of page point (0,0) plus the scale; any pan or zoom changes at
            // least one of these.
            var view = (mbGraphics.ToCanvasX(0), mbGraphics.ToCanvasY(0), mbGraphics.CurrentScale());
            if (androidPath == null || view != androidPathView)
                Parse(PropGetAsString(PropS_Value), mbGraphics);
            // Recorded after the check, so the next Draw compares against the view that the
            // current path matches.
            androidPathView = view;
            if (androidPath != null)
                canvas.DrawPath(androidPath, p);
        }

        private void CmdPathNew(MBGraphics mbGraphics)
        {
            androidPath = new Android.Graphics.Path();
        }
        private void CmdMoveTo(float x, float y, MBGraphics mbGraphics)
        {
            // Points are mapped to canvas coordinates while the path is built, which is why the
            // built path goes stale when the view changes.
            androidPath.MoveTo(mbGraphics.ToCanvasX(x), mbGraphics.ToCanvasY(y));
        }
        private void CmdLineTo(float x, float y, MBGraphics mbGraphics)
        {
            androidPath.LineTo(mbGraphics.ToCanvasX(x), mbGraphics.ToCanvasY(y));
        }
        private void CmdPathClose(bool shouldClosePath, MBGraphics mbGraphics)
        {
            // Only an explicit Z closes the figure; the call with false after parsing leaves an
            // open path open.
            if (shouldClosePath)
                androidPath.Close();
        }


        public Path() {}
        public Path(String data, MBGraphics mbGraphics)
        {
            SetData(data, mbGraphics);
        }

        public void SetData(String data, MBGraphics mbGraphics)
        {
            // The data is parsed at once with the transform current at this moment; Draw rebuilds
            // the path if the view later differs.
            PropAdd(PropS_Value, data);
            Parse(data, mbGraphics);
        }

        public override void EditMove(float x1, float y1, float x2, float y2, bool inMove = false, MBGraphics mbGraphics = null)
        {
            // The offset is the old origin minus the new one: with X=10 and x1=30 it is -20, so a
            // stored point at 15 moves to 35.
            float xOffset = X - x1;
            float yOffset = Y - y1;
            // The offset must be read before the base call updates X and Y.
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
                        CmdLineTo(svgCommand.arguments[0], svgCommand.arguments[1], mbGraphics);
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
                        // Each L point is written with a leading space so it stays separate from
                        // the previous command.
                        sb.Append(" L " + x1.ToString() + " " + y1.ToString());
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
            if (closePath)
                sb.Append(" Z ");
            PropSet(PropS_Value, sb.ToString());
            // Forces Draw to rebuild the Android path from the shifted data.
            androidPath = null;
        }


        public override BaseTool GetTool()
        {
            return new PathTool();
        }

        public override string ObjType
        {
            get { return Path.objType; }
        }

    }
}
