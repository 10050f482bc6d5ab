/*
 * Turns a freehand stroke into a shape. While the pointer drags, the tool records page-space
 * segments, draws them as a preview and sends each one as a MultiLine1 message. It also collects
 * canvas-space points for the PDollar point-cloud classifier. On pointer up, if the stroke's
 * bounding box exceeds the minimum size, the cloud is classified against the session's training
 * set. A rectangle, line, ellipse or triangle result is added to the page, and MultiLineClear is
 * sent before the new shape. Snap-to spacing is switched off at pointer down and restored at
 * pointer up, so these handlers must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Graphics;

using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    public class FreehandToObjectTool : BaseTool
    {
        /// <summary>
        /// Holds the segments drawn since pointer down. It is emptied on both pointer down and
        /// pointer up.
        /// </summary>
        private List<LineSegment> currentPoints = new List<LineSegment>();
        /// <summary>
        /// Bounding box of the whole stroke in page coordinates. It is used for the minimum-size
        /// test and as the corners of any box-shaped result.
        /// </summary>
        private Rect rect = new Rect();
        /// <summary>
        /// Set to 0 at pointer down and never changed here, so every gesture point belongs to one
        /// stroke.
        /// </summary>
        private int gestureStrokeID;
        private List<PDollarGestureRecognizer.Point> gesturePoints = new List<PDollarGestureRecognizer.Point>();
        /// <summary>
        /// Holds the value SetSnapToSpacing returned when snapping was turned off. That value is
        /// handed back on pointer up.
        /// </summary>
        private float SnapToFactor;


        public FreehandToObjectTool() : base()
        {
        }


        public override string ObjType
        {
            get { return "FreehandToObjectTool"; }
        }

        // Tool specific methods
        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)c;
            if (currentPoints.Count > 0)
            {
                Paint paint = mbGraphics.platfromGraphics.fgPaint;
                mbGraphics.SetPaintAttributes(paint, this.StrokeColor, this.StrokeWidth); 
                paint.StrokeCap = Paint.Cap.Round;

                // Each segment is drawn on its own with its own width, so pen pressure can vary
                // along the stroke. Round caps let neighbouring segments meet without visible
                // gaps.
                for (int i = 0; i < currentPoints.Count; i++)
                {
                    var x1 = mbGraphics.ToCanvasX(currentPoints[i].x1);
                    var y1 = mbGraphics.ToCanvasY(currentPoints[i].y1);
                    var x2 = mbGraphics.ToCanvasX(currentPoints[i].x2);
                    var y2 = mbGraphics.ToCanvasY(currentPoints[i].y2);
                    paint.StrokeWidth = currentPoints[i].stroke;
                    canvas.DrawLine(x1, y1, x2, y2, paint);
                }
            }
        }

        #region "Event Handling"

        // Handle Mouse/Touch Input
        public override bool OnPointerDown(PointerEventsArg e)
        {
            this.currentPoints.Clear();

            // The stroke start is kept in page coordinates, while the gesture points below are in
            // canvas coordinates.
            this.x1 = e.x; this.y1 = e.y;
            this.rect.Clear(); this.rect.Set(e.x, e.y, e.x, e.y);
            // Snapping is turned off so freehand points land exactly where the pointer is.
            this.SnapToFactor = session.SetSnapToSpacing(0f);

            gesturePoints.Clear();
            gestureStrokeID = 0;
            gesturePoints.Add(new PDollarGestureRecognizer.Point(session.ToCanvasX(e.x), session.ToCanvasY(e.y), gestureStrokeID));

            return true;
        }

        public override bool OnPointerMove(PointerEventsArg e)
        {
            // Grows the bounding box to include the new point.
            this.rect.Union(e.x, e.y);

            LineSegment newPoint = new LineSegment();
            
            // Each segment runs from the previous end point to the current pointer position.
            newPoint.x1 = x1; newPoint.y1 = y1; newPoint.x2 = e.x; newPoint.y2 = e.y;
            if(e.deviceType == PointerDeviceType.Pen)
            {
                // Calculate line width according to pen pressure
                newPoint.stroke = Math.Max(1, (int) (e.pressure * 10)); // Cannot have a line width smaller than 1, and will define a max as 10
            }
            else
            {
                // Actually, lets use the line draw width for ALL line drawing tools - tahts going to be more consistent for the audience!!!!!!
                newPoint.stroke = mbGraphics.StrokeWidth;
            }



            // The segment is stored before transmission, so the local preview and the remote
            // stream carry the same data.
            this.currentPoints.Add(newPoint);
            this.x2 = e.x; this.y2 = e.y;

            // Send this new point to the other side
            this.TransmitGraphicData(GraphicType.MultiLine1,
                NWProperties.X1, newPoint.x1,
                NWProperties.Y1, newPoint.y1,
                NWProperties.X2, newPoint.x2,
                NWProperties.Y2, newPoint.y2,
                NWProperties.StrokeColor, mbGraphics.StrokeColor,
                NWProperties.StrokeWidth, newPoint.stroke,
                NWProperties.Key, 0u); // Indicates no key - i.e. not an exisiting receipt.

            // Convert x2 and y2 to x1 and y1 for the next time
            this.x1 = this.x2;  this.y1 = this.y2;

            // PDollar gesture recognition
            gesturePoints.Add(new PDollarGestureRecognizer.Point(session.ToCanvasX(e.x), session.ToCanvasY(e.y), gestureStrokeID));

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            return true; // Need to refresh
        }

        public override bool OnPointerUp(PointerEventsArg e)
        {
            // Includes the release point, which may differ from the last move.
            this.rect.Union(e.x, e.y);
            bool recognised = false;

            // A tap with no move leaves currentPoints empty. In that case nothing is classified
            // and false is returned.
            if (gesturePoints.Count > 0 &&
                currentPoints.Count > 0)
            {
                // Either dimension is enough. For example, a long horizontal stroke with almost no
                // height still passes.
                if (this.rect.Height > session.ToPagePoint(MinSize) || this.rect.Width > session.ToPagePoint(MinSize))
                {
                    PDollarGestureRecognizer.Gesture gesture = new PDollarGestureRecognizer.Gesture(gesturePoints.ToArray());
                    string recognisedGesture = string.Empty;
                    // Any classifier exception becomes an empty name, which matches no case below.
                    try
                    {
                        recognisedGesture = PDollarGestureRecognizer.PointCloudRecognizer.Classify(gesture, session.TrainingSet);
                    }
                    catch(Exception)
                    {
                        recognisedGesture = string.Empty; // Try and suppress null reference exceptions to cause application crashes!
                    }

                    BaseGraphics graphicAdded = null;
                    // Box shapes use the stroke's bounding box. A line uses the first segment's
                    // start and the last segment's end, so a wavy stroke becomes a straight chord.
                    // An unknown name leaves graphicAdded null.
                    switch (recognisedGesture)
                    {
                        case "HRectangle":
                        case "Rectangle":
                            graphicAdded = new Rectangle(rect.X1, rect.Y1, rect.X2, rect.Y2, this.mbGraphics.StrokeColor, this.mbGraphics.StrokeWidth);
                            break;

                        case "Line":
                        case "VLine":
                            graphicAdded = new Line(currentPoints[0].x1, currentPoints[0].y1, currentPoints.Last().x2, currentPoints.Last().y2, this.mbGraphics.StrokeColor, this.mbGraphics.StrokeWidth);
                            break;

                        case "Ellipse":
                        case "Ellipse2":
                            graphicAdded = new Ellipse(rect.X1, rect.Y1, rect.X2, rect.Y2, this.mbGraphics.StrokeColor, this.mbGraphics.StrokeWidth);
                            break;

                        case "Triangle":
                            graphicAdded = new Triangle(rect.X1, rect.Y1, rect.X2, rect.Y2, this.mbGraphics.StrokeColor, this.mbGraphics.StrokeWidth);
                            break;
                    }

                    if (graphicAdded != null)
                    {
                        this.AddGraphicsToPage(graphicAdded);
                        // The clear message is sent before the shape's own message, which carries
                        // ReceivedKey.
                        TransmitGraphicData(GraphicType.MultiLineClear);
                        TransmitGraphicData(NWProperties.MapGraphicsType(graphicAdded), NWProperties.X1, graphicAdded.X, NWProperties.Y1, graphicAdded.Y, NWProperties.X2, graphicAdded.X2, NWProperties.Y2, graphicAdded.Y2, NWProperties.StrokeColor, this.mbGraphics.StrokeColor, NWProperties.StrokeWidth, this.mbGraphics.StrokeWidth, NWProperties.Key, this.ReceivedKey);
                    }
                    // Reset even when no shape was added.
                    this.ReceivedKey = 0;

                    recognised = true;
                }
            }

            // Runs after every pointer up, recognised or not, so the raw stroke never stays and
            // snapping is always restored.
            this.currentPoints.Clear();
            this.session.SetSnapToSpacing(SnapToFactor);

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);

            // Clear the gesture overlay
            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            // True whenever classification was attempted, even if the name matched no shape.
            return recognised; 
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
            // Resize handles are swallowed without changing anything. Only Move reaches the base
            // handler, and None or any other handle returns false.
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

        #endregion "Pointer Event Handling"
    }
}
