using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.Graphics;

using Norritec.Shared.Network;
using Norritec.Shared.Pointer;


namespace Norritec.Shared.Graphics.Tools
{
    public class PathTool : BaseTool
    {
        private List<float> currentPoints = new List<float>();
        private Rect rect = new Rect();
        private StringBuilder data;
        float SnapToFactor;
        private bool PathStarted = false;
        private uint pathKey;


        public PathTool() : base()
        {
        }


        public override string ObjType
        {
            get { return "PathTool"; }
        }


        // Tool specific methods
        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)c;
            if (this.currentPoints.Count > 6)
            {
                float[] points = new float[((currentPoints.Count - 4) * 2) + 4];
                points[0] = mbGraphics.ToCanvasX(this.currentPoints[0]);
                points[1] = mbGraphics.ToCanvasY(this.currentPoints[1]);
                int i = 2;
                int j = 2;
                while (i < this.currentPoints.Count - 2)
                {
                    points[j] = mbGraphics.ToCanvasX(this.currentPoints[i]);
                    points[j + 1] = mbGraphics.ToCanvasY(this.currentPoints[i + 1]);
                    points[j + 2] = points[j];
                    points[j + 3] = points[j + 1];
                    i += 2;
                    j += 4;
                }
                points[j] = mbGraphics.ToCanvasX(this.currentPoints[i]);
                points[j + 1] = mbGraphics.ToCanvasY(this.currentPoints[i + 1]);
                Paint paint = mbGraphics.platfromGraphics.fgPaint;
                mbGraphics.SetPaintAttributes(paint, this.StrokeColor, this.StrokeWidth); 
                canvas.DrawLines(points, paint);
            }
        }

        #region "Event Handling"

        // Handle Mouse/Touch Input
        public override bool OnPointerDown(PointerEventsArg e)
        {
            this.currentPoints.Clear();
            this.currentPoints.Add(e.x); this.currentPoints.Add(e.y);
            this.x1 = e.x; this.y1 = e.y;
            this.rect.Clear(); this.rect.Set(e.x, e.y, e.x, e.y);
            this.data = new StringBuilder("M " + e.x.ToString() + " " + e.y.ToString());
            this.SnapToFactor = session.SetSnapToSpacing(0f);

            return true;
        }

        public override bool OnPointerMove(PointerEventsArg e)
        {
            this.rect.Union(e.x, e.y);
            this.currentPoints.Add(e.x); this.currentPoints.Add(e.y);
            this.data.Append(" L " + e.x.ToString() + " " + e.y.ToString());
            this.x2 = e.x; this.y2 = e.y;

            this.x1 = this.x2;
            this.y1 = this.y2;

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            return true; // Need to refresh
        }

        public override bool OnPointerUp(PointerEventsArg e)
        {
            bool needsRefresh = false;
            this.rect.Union(e.x, e.y);
            if (this.data != null)
            {
                if (this.rect.Height > session.ToPagePoint(MinSize) || this.rect.Width > session.ToPagePoint(MinSize))
                {

                    // Note: by creating a Graphics object this also adds it to the ServerList of Graphics and assigns a local key
                    AddGraphicsToPage(NWProperties.X1, this.rect.X1,
                        NWProperties.Y1, this.rect.Y1,
                        NWProperties.X2, this.rect.X2,
                        NWProperties.Y2, this.rect.Y2,
                        NWProperties.Value, this.data.ToString(),
                        NWProperties.StrokeColor, this.mbGraphics.StrokeColor,
                        NWProperties.StrokeWidth, this.mbGraphics.StrokeWidth);

                    this.x2 = e.x; this.y2 = e.y;

                    this.ReceivedKey = 0;

                    // No need to send path to server as still local - will be sent as a reference by RefreshGraphicsList()
                    needsRefresh = true;
                }
            }
            this.data = null;
            this.currentPoints.Clear();
            this.session.SetSnapToSpacing(SnapToFactor);

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive); // Turn off the temporary rectangle invert

            return needsRefresh;
        }

        /// <summary>
        /// We override the edit pointer move handler as if the target is a line a PointerMove will actually
        /// cause movement as the means of moving, as such here were a override the base to return true and do
        /// not attempt to task the code path down the tool.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnEditPointerMove(PointerEventsArg e)
        {
            switch (this.ActiveHandle)
            {
                case HandleType.UpAndLeft:
                case HandleType.DownAndRight:
                case HandleType.DownAndLeft:
                case HandleType.UpAndRight:
                case HandleType.UpAndMiddle:
                case HandleType.DownAndMiddle:
                case HandleType.LeftAndMiddle:
                case HandleType.RightAndMiddle:
                    return true;

                case HandleType.Move:
                    return base.OnEditPointerMove(e);

                case HandleType.None:
                default:
                    break;
            }

            return false;
        }

        #endregion "Event Handling"

        #region "Network In"

        public override bool ReceiveGraphicObject(DataBuffer graphicObjectData, GraphicType graphicType)
        {
            bool msgPartConsumed = false;

            switch ((GraphicType)graphicObjectData.DecodeInt16(ByteOrder.LittleEndian))
            {
                case GraphicType.MultiLine0: // Received as last message if now true path
                    // Begin receiving lines
                    if (!this.DecodeReceviedPropertiesMessage(graphicObjectData))
                    {
                        return true; // Consumed; handling error
                    }

                    // Note: by creating a Graphics object this also adds it to the ServerList of Graphics and assigns a local key
                    if (this.ReceivedKey != 0)
                    {
                        // Normal data
                        rect.Union(x2, y2);
                        this.currentPoints.Add(x2); this.currentPoints.Add(y2);
                        this.data.Append(" L " + x2.ToString() + " " + y2.ToString());
                    }
                    else if (this.pathKey != 0)
                    {
                        // This can occur if the sender entered edit mode or closed this page before we were able to respond to the
                        // final path stroke message which could have an unknown key (just before decode this.ReceivedKey should be set to 0)
                        this.ReceivedKey = this.pathKey; // Keep key the same
                    }
                    else
                    {
                        throw new ArgumentException("ReceivedKey: The received key value is 0, which is not allowed.");
                    }

                    AddGraphicsToPage(NWProperties.X1, this.rect.X1,
                               NWProperties.Y1, this.rect.Y1,
                               NWProperties.X2, this.rect.X2,
                               NWProperties.Y2, this.rect.Y2,
                               NWProperties.Value, this.data.ToString(),
                               NWProperties.StrokeColor, this.receivedData.StrokeColor,
                               NWProperties.StrokeWidth, this.receivedData.StrokeWidth);
                    this.currentPoints.Clear();

                    this.PathStarted = false;
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive); // Clear the overlay for the tool under construction

                    msgPartConsumed = false;
                    break;

                case GraphicType.MultiLine1: // Received as a stream for all but last line
                    if (!this.DecodeReceviedPropertiesMessage(graphicObjectData))
                    {
                        return true; // Consume msg as failed to decode
                    }

                    if (!PathStarted)
                    {
                        PathStarted = true;
                        currentPoints.Clear(); currentPoints.Add(x1); currentPoints.Add(y1);
                        rect.Clear(); rect.Set(x1, y1, x1, y1);
                        data = new StringBuilder("M " + x1.ToString() + " " + y1.ToString());
                    }

                    rect.Union(x2, y2);
                    this.currentPoints.Add(x2); this.currentPoints.Add(y2);
                    this.data.Append(" L " + x2.ToString() + " " + y2.ToString());

                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

                    this.pathKey = ReceivedKey; // Save in case sender enters edit mode before we finish the stream and switch back to MultiLine0

                    msgPartConsumed = true;
                    break;

                case GraphicType.MultiLine: // Received as a path if previously (and currently) open (e.g. cand be from page refresh)
                default:
                    break; // Consumed not
            }

            return msgPartConsumed;
        }

        #endregion "Network In"
    }


}
