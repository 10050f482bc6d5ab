/*
 * Places and edits text. A single tap records the position and asks the session for text input
 * with an empty string and the default size. TextReadyForTextTool then either updates the graphic
 * being edited or adds a new Text graphic, and sends it with a key. Press, move and release events
 * are ignored, so only taps place text. Incoming messages with a nonzero key add text, and edit
 * messages may change font size and string.
 */
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    public class TextTool : BaseTool
    {
        
        // Constants
        private readonly int DefaultFontSize = 28;

        public TextTool() : base()
        {
        }


        public override string ObjType
        {
            get { return "TextTool"; }
        }

        #region "Tool Specific"

        /// <summary>
        /// Only requests the text. The text itself is not returned here, and the result is always
        /// true.
        /// </summary>
        private bool PlatformGetText(string text, int fontSize)
        {
            this.session.GetTextForTextTool(text, fontSize);

            return true;
        }

        /// <summary>
        /// Text has no drag preview.
        /// </summary>
        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            // No operation
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return new Shared.Graphics.Text(properties);
        }

        // Handle Mouse/Touch Input
        public override bool OnPointerDown(PointerEventsArg e)
        {
            // No operation
            return false;
        }

        /// <summary>
        /// Returning false reports that nothing changed, so dragging never places text.
        /// </summary>
        public override bool OnPointerMove(PointerEventsArg e)
        {
            // No operation
            return false;
        }

        public override bool OnPointerUp(PointerEventsArg e)
        {
            // No operation
            return false;
        }

        /// <summary>
        /// Stores the tap position in page coordinates, then starts input with an empty string and
        /// size 28.
        /// </summary>
        public override bool OnPointerSingleTap(PointerEventsArg e)
        {
            this.x1 = e.x; this.y1 = e.y;

            PlatformGetText(string.Empty, DefaultFontSize);

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            return true;
        }

        internal override void TextReadyForTextTool(string text, int fontSize)
        {
            // A non-null graphic means an existing text object is being edited, not created.
            if (this.graphic != null)
            {
                // In edit mode
                this.graphic.PropSet(BaseGraphics.PropS_Value, text);
                // The graphic is updated locally before the message is sent, so both sides end
                // with the same string and size.
                this.graphic.PropSet(BaseGraphics.PropI_FontSize, fontSize);

                // Send updated object
                this.TransmitGraphicData(GraphicType.Text,
                    NWProperties.X1, this.x1,
                    NWProperties.Y1, this.y1,
                    NWProperties.StrokeColor, this.mbGraphics.StrokeColor,
                    NWProperties.Value, text,
                    NWProperties.FontSize, fontSize,
                    NWProperties.Key, this.graphic.Key);
            }
            else
            {
                // New object
                AddGraphicsToPage(NWProperties.X1, this.x1,
                    NWProperties.Y1, this.y1,
                    NWProperties.Value, text,
                    NWProperties.FontSize, fontSize,
                    NWProperties.StrokeColor, this.mbGraphics.StrokeColor,
                    NWProperties.StrokeWidth, this.mbGraphics.StrokeWidth);

                // The new object is sent with the current ReceivedKey, which is then reset to 0.
                this.TransmitGraphicData(GraphicType.Text,
                    NWProperties.X1, this.x1,
                    NWProperties.Y1, this.y1,
                    NWProperties.StrokeColor, this.mbGraphics.StrokeColor,
                    NWProperties.Value, text,
                    NWProperties.FontSize, fontSize,
                    NWProperties.Key, this.ReceivedKey);

                this.ReceivedKey = 0;
               
                // Clears the tool state so the next tap starts fresh.
                this.Clear();
            }

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);

            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive); // Turn off the temporary Text icon bounding box
        }

        /// <summary>
        /// Input starts from the edited graphic's current string and size. The graphic must be
        /// non-null here.
        /// </summary>
        public override void EditAction()
        {
            // We're looking at an editable text box
            string value = graphic.PropGetAsString(BaseGraphics.PropS_Value);
            int fontSize = graphic.PropGetAsInt(BaseGraphics.PropI_FontSize);

            PlatformGetText(value, fontSize);
        }

        #endregion "Tool Specific"

        #region "Network In"

        /// <summary>
        /// If decoding fails, returns true, which marks the message consumed.
        /// </summary>
        public override bool ReceiveGraphicObject(DataBuffer message, GraphicType type)
        {
            if (!this.DecodeReceviedPropertiesMessage(message))
            {
                return true;
            }

            // Note: by creating a Graphics object this also adds it to the ServerList of Graphics and assigns a local key
            if (this.receivedData.Key != 0)
            {
                // Graphic is new
                this.AddGraphicsToPage(NWProperties.X1, this.receivedData.x1,
                               NWProperties.Y1, this.receivedData.y1,
                               NWProperties.StrokeColor, this.receivedData.StrokeColor,
                               NWProperties.Rotation, this.receivedData.Rotation,
                               NWProperties.FontSize, this.receivedData.FontSize,
                               NWProperties.Value, this.receivedData.Value);

                this.Clear();

                // False after a graphic is added. A zero key skips creation and returns true.
                return false;
            }

            return true; 
        }

        /// <summary>
        /// Only Text edits are handled. A size of 0 or less keeps the current size.
        /// </summary>
        public override void EditGraphicsObjectAdditionalProcessing(GraphicType graphicType)
        {
            if (graphicType == GraphicType.Text)
            {
                // This edit event requires modifications beyond just moving the
                // graphic around, in particular font size and string changes
                // need to be performed
                if (this.receivedData.FontSize > 0)
                {
                    this.graphic.FontSize = this.receivedData.FontSize;
                }

                // Set the string contents
                if (!string.IsNullOrEmpty(this.receivedData.Value))
                {
                    // A null or empty string is skipped, so an edit message cannot blank out
                    // existing text.
                    this.graphic.PropSet(BaseGraphics.PropS_Value, this.receivedData.Value);
                }
            }
        }

        #endregion "Network In"
    }


}
