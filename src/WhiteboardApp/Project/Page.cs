/*
 * Holds one whiteboard page: a tree of graphics, an optional background image, the local drawing
 * and edit tools, and a set of tools that replay drawing messages received from peers. Local
 * pointer input is routed to the edit tool, the current draw tool or pan and zoom, and tool output
 * is encoded as VgmGraphicObject messages sent through the session. Incoming messages go the other
 * way: a graphic type is decoded, then either a command runs directly or a lazily created receive
 * tool consumes the rest. The page also draws three layers and saves itself as JSON plus zip
 * entries. Plain objects and the edit tool itself serve as Monitor locks between the input,
 * network and drawing paths.
 */
namespace Norritec.WhiteboardApp.Project
{
    using System;
    using System.Threading;
    using Norritec.Shared.Core;
    using static Norritec.Shared.Core.Properties;
    using Norritec.Shared.Graphics;
    using Norritec.Shared.Graphics.Tools;
    using Norritec.Shared.Network;
    using Norritec.Shared.Pointer;
    using Norritec.Shared.Utilities;
    using Norritec.VgmMessage;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Page keeps its ID in the property store inherited from CoreObject, so the ID flows into JSON
    /// export and into the background image source name.
    /// </summary>
    internal class Page : CoreObject
    {
        /// <summary>
        /// Property name of the page ID.
        /// </summary>
        private const string PageID = "ID";

        /// <summary>
        /// Session object.
        /// </summary>
        private Session session;

        /// <summary>
        /// Container for all graphics for this Page.
        /// </summary>
        private BaseContainer graphicsContainer;

        /// <summary>
        /// The background image.
        /// </summary>
        private BackgroundImage backgroundImage;

        /// <summary>
        /// The pan and zoom controller.
        /// </summary>
        private PanAndZoom panAndZoom;

        /// <summary>
        /// The animation player.
        /// </summary>
        private AnimationPlayer animationPlayer;

        /// <summary>
        /// reference to the current drawing tool.
        /// </summary>
        private BaseTool drawTool;

        /// <summary>
        /// Semaphore to sync the drawTool between draw and transmit.
        /// </summary>
        private object drawToolSemaphore;

        /// <summary>
        /// The edit tool.
        /// </summary>
        private EditTool editTool;

        /// <summary>
        /// The rulerSemaphore.
        /// </summary>
        private object rulerSemaphore;

        /// <summary>
        /// The line tool.
        /// </summary>
        private LineTool lineTool;

        /// <summary>
        /// The rectangle tool.
        /// </summary>
        private RectangleTool rectangleTool;

        /// <summary>
        /// The ellipse tool.
        /// </summary>
        private EllipseTool ellipseTool;

        /// <summary>
        /// The triangle tool.
        /// </summary>
        private TriangleTool triangleTool;

        /// <summary>
        /// The freehand line tool.
        /// </summary>
        private FreehandLineTool freehandLineTool;

        /// <summary>
        /// The text tool.
        /// </summary>
        private TextTool textTool;

        /// <summary>
        /// The background image tool.
        /// </summary>
        private BackgroundImageTool backgroundImageTool;

        /// <summary>
        /// The viewport tool.
        /// </summary>
        private ViewportTool viewportTool;

        /// <summary>
        /// reference to the current receive drawing tool.
        /// </summary>
        private BaseTool receiveTool;

        /// <summary>
        /// Semaphore to sync the receivetool between Transmit and Draw.
        /// </summary>
        private object receiveToolSemaphore;

        /// <summary>
        /// PropertyList.
        /// </summary>
        private PropertyList propertylist;

        /// <summary>
        /// Background layer canvas for future display.
        /// </summary>
        private object backgroundLayerCanvas;

        /// <summary>
        /// trace level.
        /// </summary>
        private int level;

        /// <summary>
        /// Initializes a new instance of the Page class.
        /// </summary>
        /// <param name="session">Session object.</param>
        internal Page(Session session)
        {
            // The animation player is created before the lock, yet DrawInteractiveLayer still
            // null-checks it before drawing.
            this.animationPlayer = new AnimationPlayer();

            // These three objects are used only as Monitor targets: drawToolSemaphore guards
            // drawTool, rulerSemaphore is held while the whiteboard layer draws, and
            // receiveToolSemaphore guards receiveTool. They must exist before ChangeTool below,
            // which enters drawToolSemaphore.
            this.drawToolSemaphore = new object();
            this.rulerSemaphore = new object();
            this.receiveToolSemaphore = new object();

            // Property list that ImportPropertiesJson reads against: the ID as Int32, and Content
            // typed None so it is not decoded as a plain value.
            this.propertylist = new PropertyList()
            {
                { PageID, PropertyType.Int32 },
                { "Content", PropertyType.None },
            };

            lock (this.PropertyValueLock)
            {
                // The session must be set before ChangeTool, because the new tool is handed
                // this.session. editTool is still null at this point, so the ClearEditState inside
                // ChangeTool does nothing and no refresh is requested.
                this.session = session;
                this.graphicsContainer = new BaseContainer();
                // A new page starts with the freehand tool, since MultiLine maps to
                // FreehandLineTool.
                this.ChangeTool(GraphicType.MultiLine);

                // Pan and zoom is the last handler tried for non-tap pointer events.
                this.panAndZoom = new PanAndZoom();
                this.panAndZoom.SetSession(this.session);

                this.editTool = new EditTool();
                this.editTool.SetSession(this.session);
                // Edit tool output reaches the network through TransmitGraphicDataCallback, the
                // same path the drawing tools use.
                this.editTool.SetEventHandlers(this.TransmitGraphicDataCallback);
                this.editTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
            }
        }

        /// <summary>
        /// Writes one JSON object for this page into the array: the page properties, then a Content
        /// object that holds the graphics and, when present, the background image. Always returns
        /// true.
        /// </summary>
        internal bool ExportJson(JArray node)
        {
            JObject nodePage = new JObject();
            this.ExportPropertiesJson(nodePage);
            JObject nodePageContents = new JObject();
            // The graphics container and the background image write into the same Content object.
            this.graphicsContainer.ExportJson(nodePageContents);
            if (this.backgroundImage != null)
            {
                this.backgroundImage.ExportJson(nodePageContents);
            }

            // Content is the key that ImportJson reads back.
            nodePage.Add("Content", nodePageContents);
            node.Add(nodePage);

            return true;
        }

        /// <summary>
        /// Reads the description of a page in JSON format.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>success.</returns>
        internal bool ImportJson(JObject node)
        {
            // Properties come first so the page ID is available when the background image source
            // name is built later.
            this.ImportPropertiesJson(node, this.propertylist);
            // The cast assumes Content was written as a JSON object, as ExportJson does.
            JObject content = (JObject)node["Content"];
            this.graphicsContainer.ImportJson(content);

            // The background image is replaced by whatever BackgroundImage.ImportJson returns from
            // the Content object. Its bytes arrive later through ImportBinary, which does nothing
            // unless this call produced an image, so ImportJson must run before ImportBinary.
            this.backgroundImage = BackgroundImage.ImportJson(content, this.session, true);

            return true;
        }

        /// <summary>
        /// Builds the name under which the background image is stored and referenced, from the ID
        /// property; for example, page ID 3 gives "Page_3_BackgroundImage".
        /// </summary>
        private string ImageSourceName()
        {
            return "Page_" + (PropGetAsInt(Page.PageID)).ToString() + "_BackgroundImage";
        }

        /// <summary>
        /// Only the background image goes into the zip archive; the graphics live in the JSON.
        /// Returns true whether or not an image exists.
        /// </summary>
        internal bool ExportBinary(System.IO.Compression.ZipArchive archive)
        {
            if (this.backgroundImage != null)
            {
                this.backgroundImage.ExportImage(archive);
            }

            return true;
        }

        /// <summary>
        /// Reads the binary data of a page in application/octet-stream format.
        /// </summary>
        /// <param name="archive">The archive.</param>
        /// <returns>true on success.</returns>
        internal bool ImportBinary(System.IO.Compression.ZipArchive archive)
        {
            // Depends on ImportJson having created backgroundImage first; with no image, nothing
            // is read from the archive.
            if (this.backgroundImage != null)
            {
                this.backgroundImage.ImportImage(archive);
            }

            return true;
        }

        /// <summary>
        /// Sets the file bytes.
        /// </summary>
        /// <param name="fileBytes">The file bytes.</param>
        public void SetBackgroundFileBytes(byte[] fileBytes)
        {
            // Null bytes mean remove the background: the edit state is cleared, the image is
            // dropped, and a Delete carrying key 0xFFFFFFFF is broadcast, the key that
            // DeleteObjectByKey on a receiving page treats as the background image.
            if (fileBytes == null)
            {
                this.ClearEditState();
                this.backgroundImage = null;
                this.session.SendGraphic(Norritec.Shared.Network.DataBuffer.CreateBuffer(50, (short)VgmMessageType.VgmGraphicObject, (short)GraphicType.Delete, 0xFFFFFFFF));
                return;
            }

            // The edit state is cleared only when the old image is selected, so the edit tool does
            // not keep hold of an image that is about to be replaced; other selections survive.
            if (this.backgroundImage != null && this.backgroundImage.IsSelected)
            {
                this.ClearEditState();
            }

            // The replacement image gets this page's source name before its bytes and session are
            // set.
            this.backgroundImage = new BackgroundImage();
            this.backgroundImage.Source = ImageSourceName();
            this.backgroundImage.SetFileBytes(fileBytes, false);
            this.backgroundImage.SetSession(this.session, true);
        }

        /// <summary>
        /// Toggles selection of the background image; it does nothing when there is none. Selecting
        /// it refreshes the whiteboard and background layers, while deselecting refreshes only the
        /// whiteboard layer.
        /// </summary>
        internal void EditBackgroundImage()
        {
            if (this.backgroundImage == null)
            {
                return;
            }

            if (this.backgroundImage.IsSelected == false)
            {
                // Any other selection is dropped first, so only the background image ends up
                // selected.
                this.ClearEditState();
                this.editTool?.SelectObject(this.backgroundImage);
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
            }
            else
            {
                this.ClearEditState();
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
            }
        }

        /// <summary>
        /// The ID is stored as a property, so it also reaches JSON export and ImageSourceName.
        /// </summary>
        public void SetPageID(int ID)
        {
            this.PropSet(Page.PageID, ID);
        }

        /// <summary>
        /// Changes of the current drawing tool.
        /// </summary>
        /// <param name="index">The index.</param>
        public void ChangeTool(GraphicType index)
        {
            // The whole swap runs under drawToolSemaphore, so DrawInteractiveLayer, PointerEvents
            // and TextReadyForTextTool never see a tool that is only half wired.
            Monitor.Enter(this.drawToolSemaphore);
            // Switching tools ends any edit; the whiteboard is redrawn only if something was
            // actually being edited.
            bool editDidChange = this.ClearEditState();
            if (editDidChange)
            {
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
            }

            // Every call builds a new tool instance. GraphicType.none leaves no draw tool, and any
            // type not listed, such as Triangle, falls to the default and gets a RectangleTool.
            switch (index)
            {
                case GraphicType.none:
                    this.drawTool = null;
                    break;

                case GraphicType.Line:
                    this.drawTool = new LineTool();
                    break;

                case GraphicType.MultiLine:
                    this.drawTool = new FreehandLineTool();
                    break;

                case GraphicType.FreehandToObject:
                    this.drawTool = new FreehandToObjectTool();
                    break;

                case GraphicType.Rectangle:
                    this.drawTool = new RectangleTool();
                    break;

                case GraphicType.Ellipse:
                    this.drawTool = new EllipseTool();
                    break;

                case GraphicType.SetViewport:
                    this.drawTool = new ViewportTool();
                    break;

                case GraphicType.Text:
                    this.drawTool = new TextTool();
                    break;

                case GraphicType.Pan:
                    this.drawTool = new PanZoomTool();
                    break;

                default:
                    this.drawTool = new RectangleTool();
                    break;
            }

            // The new tool is wired like the receive tools: finished shapes go to
            // BaseGraphicsEmitCallback and network data goes to TransmitGraphicDataCallback.
            if (this.drawTool != null)
            {
                this.drawTool.SetSession(this.session);
                this.drawTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                this.drawTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
            }

            Monitor.Exit(this.drawToolSemaphore);
        }

        /// <summary>
        /// Shows the touch here indicator.
        /// </summary>
        /// <param name="x">The X.</param>
        /// <param name="y">The Y.</param>
        internal void ShowTouchHereIndicator(float x, float y, string name)
        {
            // Queued into the animation player; it is drawn in DrawInteractiveLayer, which keeps
            // asking for callbacks until the animations finish.
            this.animationPlayer.AddAnimation(new AnimationTouchHereIndicator(x, y, name));
        }

        /// <summary>
        /// Shows the message on page at given coordinates for given time duration.
        /// </summary>
        /// <param name="x">The X.</param>
        /// <param name="y">The Y.</param>
        /// <param name="message">The message.</param>
        /// <param name="timeInSeconds">The time in seconds.</param>
        internal void ShowMessageOnPage(float x, float y, string message, float timeInSeconds = 0f, int fontSize = 0)
        {
            // A time of 0 and a font size of 0 are passed through unchanged to the animation.
            this.animationPlayer.AddAnimation(new AnimationMessageIndicator(x, y, message, timeInSeconds, fontSize));
        }

        /// <summary>
        /// Shows the progress indicator.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <param name="y">The y position.</param>
        /// <param name="message">The message.</param>
        /// <param name="widthScale">The width scale.</param>
        internal void ShowProgressIndicator(float x, float y, string message, float widthScale = 1, int timeInSeconds = 0)
        {
            // With the defaults, the width scale is 1 and the time is 0.
            this.animationPlayer.AddAnimation(new AnimationProgressIndicator(x, y, message, widthScale, timeInSeconds, 18));
        }

        /// <summary>
        /// Stops the animation.
        /// </summary>
        internal void StopAnimation()
        {
            // Stops the animation player; DrawInteractiveLayer consults IsFinished to decide
            // whether to keep requesting frames.
            this.animationPlayer.StopAnimation();
        }

        /// <summary>
        /// Only the graphics container counts, so a page with just a background image reports no
        /// drawing.
        /// </summary>
        internal bool HasDrawing()
        {
            return this.graphicsContainer.HasChildren();
        }

        /// <summary>
        /// The edit state is cleared before the children are removed. The background image is kept,
        /// and nothing is sent or refreshed here.
        /// </summary>
        internal void ClearPage()
        {
            this.ClearEditState();
            this.graphicsContainer.RemoveAllChildren();
        }

        /// <summary>
        /// Removes the last child in the container, then drops any selection. The background image
        /// is untouched, and nothing is sent or refreshed here.
        /// </summary>
        internal void Undo()
        {
            this.graphicsContainer.RemoveLastChild();
            this.ClearEditState();
        }

        /// <summary>
        /// Clears the state of the edit.
        /// </summary>
        internal bool ClearEditState()
        {
            // Returns true only if the edit tool was editing. Clear(true) runs even when it was
            // not, so the tool is always reset.
            bool didChange = false;
            if (this.editTool != null)
            {
                if (this.editTool.IsEditing)
                {
                    didChange = true;
                }

                this.editTool.Clear(true);
            }

            return didChange;
        }

        /// <summary>
        /// Deletes the selected object.
        /// </summary>
        internal void DeleteSelectedObject()
        {
            // A selected background image takes priority over a selected graphic. Both cases end
            // the same way: the edit state is cleared and a Delete is broadcast with the key,
            // which peers apply through DeleteObjectByKey.
            uint key;

            if (this.backgroundImage != null && this.backgroundImage.IsSelected)
            {
                this.backgroundImage = null;
                // 0xFFFFFFFF is the key reserved for the background image in Delete messages, and
                // DeleteObjectByKey checks for it.
                key = 0xFFFFFFFF;                       // Client will use this as identification of background image.
            }
            else
            {
                // The container deletes its selected graphic and returns the key that is broadcast
                // below.
                key = this.graphicsContainer.DeleteSelectedGraphic();
            }

            this.ClearEditState();
            this.session.SendGraphic(Norritec.Shared.Network.DataBuffer.CreateBuffer(10, (short)VgmMessageType.VgmGraphicObject, (short)GraphicType.Delete, key));
        }

        /// <summary>
        /// Deletes the object associated with the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        internal void DeleteObjectByKey(uint key)
        {
            // Handles deletes from peers. The reserved key drops the background image and redraws
            // the background layer; any other key is looked up in the graphics container. The
            // caller in ReceiveGraphicObject refreshes the other layers.
            if (key == 0xFFFFFFFF)
            {
                this.backgroundImage = null;
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
            }
            else
            {
                this.graphicsContainer.DeleteGraphicByKey(key);
            }

            this.ClearEditState();
        }

        /// <summary>
        /// Uploads the underlying events and graphics in this page to a new receiver.
        /// </summary>
        /// <returns>success.</returns>
        internal bool Upload()
        {
            // send the viewport to update for new screen size.
            this.session.SendViewport();

            // uploads the current Page graphics to the clients.
            if (this.graphicsContainer.Count() == 0)
            {
                // An empty page stops here, after the viewport but before any edit selection is
                // sent; the background image is not uploaded by this method.
                return true;
            }

            // Walks the whole graphics tree and sends each supported graphic to the receiver.
            if (!this.UploadGraphics(this.graphicsContainer))
            {
                return false;
            }

            if (this.editTool.IsEditing)
            {
                // An edit key of 0 is treated as a failure, and the Select message is not sent.
                if (this.editTool.GetEditObjectKey() == 0)
                {
                    return false;
                }

                // The Select message carries the edited object's key, so the receiver's edit tool
                // selects the same object.
                this.TransmitGraphicData(GraphicType.Select, NWProperties.Key, this.editTool.GetEditObjectKey());
            }

            return true;
        }

        /// <summary>
        /// Event triggered with a drawing tool.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event paramater.</param>
        internal void BaseGraphicsEmitCallback(object sender, BaseGraphicsEmitEventArg e)
        {
            // Viewports are not stored on the page; they go to the session, which draws them as a
            // border in DrawWhiteboardLayer.
            if (e.BaseGraphicsToEmit.ObjType == "Viewport")
            {
                this.session.AddViewportBorder((Viewport)e.BaseGraphicsToEmit);
                return;
            }

            // The container returns the key it actually stored the graphic under, and that key is
            // pushed back to the emitting tool, so the tool's later messages refer to the stored
            // object.
            uint key = this.graphicsContainer.AddChildByKey(e.Key, e.BaseGraphicsToEmit);

            if (sender is BaseTool)
            {
                ((BaseTool)sender).SetKey(key);
            }
        }

        /// <summary>
        /// BackgroundImages the emit callback.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event paramater.</param>
        internal void BackgroundImageEmitCallback(object sender, BaseGraphicsEmitEventArg e)
        {
            // The received image replaces the current one, and its source is renamed to this
            // page's name whatever name it arrived with.
            this.backgroundImage = (BackgroundImage)e.BaseGraphicsToEmit;
            this.backgroundImage.Source = ImageSourceName();
            this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
        }

        /// <summary>
        /// DatabufferEmitCallback.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event paramater.</param>
        internal void DataBufferEmitCallback(object sender, DataBufferEmitEventArg e)
        {
            // Rewinds the buffer and writes the VgmGraphicObject message type before the buffer is
            // sent. The zero-length check below only logs; the buffer is sent anyway.
            e.DataBufferToEmit.Rewind();
            e.DataBufferToEmit.EncodeInt16((short)VgmMessageType.VgmGraphicObject, ByteOrder.LittleEndian);
            if (e.DataBufferToEmit.Length == 0)
            {
                Shared.Utilities.TraceLog.WriteLineThr("Sending zero-length VgmGraphicObject message.");
            }

            this.session.SendGraphic(e.DataBufferToEmit);
        }

        /// <summary>
        /// Tools raise two kinds of event: one carries a prepared buffer that needs only its
        /// properties appended, and the other carries a graphic type, from which a new message is
        /// built.
        /// </summary>
        internal void TransmitGraphicDataCallback(object sender, TransmitGraphicDataEventArg e)
        {
            if (e.IsDataBufferProvided)
            {
                this.TransmitGraphicDataBufferProvided(e.Buffer, e.Properties);
                return;
            }

            this.TransmitGraphicData(e.Type, e.Properties);
        }

        /// <summary>
        /// The caller has already written the header and payload; only the property pairs are
        /// appended before sending.
        /// </summary>
        internal void TransmitGraphicDataBufferProvided(DataBuffer db, params object[] properties)
        {
            this.EncodeGraphicsParams(db, properties);
            this.session.SendGraphic(db);
        }

        /// <summary>
        /// Transmits the graphic data.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="properties">The properties.</param>
        internal void TransmitGraphicData(GraphicType type, params object[] properties)
        {
            // Message layout: Int16 message type, Int16 graphic type, then property id and value
            // pairs, all little-endian, in a buffer with an initial size of 1024.
            DataBuffer db = new DataBuffer(1024);

            db.EncodeInt16((short)VgmMessageType.VgmGraphicObject, ByteOrder.LittleEndian);
            db.EncodeInt16((short)type, ByteOrder.LittleEndian);

            this.EncodeGraphicsParams(db, properties);

            this.session.SendGraphic(db);
        }

        /// <summary>
        /// Properties come as flat pairs of id and value, for example (NWProperties.Key, 42u),
        /// which writes the Key id byte followed by the UInt32 42. A null array writes nothing.
        /// </summary>
        internal void EncodeGraphicsParams(DataBuffer db, params object[] properties)
        {
            if (properties != null)
            {
                // An odd count means a value is missing, and the whole call fails before anything
                // is written.
                if ((properties.Length % 2) != 0)
                {
                    throw new ArgumentException("Wrong number of properties : " + properties.Length);
                }

                for (int i = 0; i < properties.Length; i += 2)
                {
                    // Each id is unboxed as a byte, so ids must be passed as byte values; any
                    // other boxed type throws here, outside the try below. The id byte is written
                    // before its value type is looked up.
                    db.EncodeUInt8((byte)properties[i], ByteOrder.LittleEndian);

                    PropertyType type;
                    // Ids missing from NWProperties.propertyList are written without their values,
                    // and the loop moves on to the next pair.
                    if (NWProperties.propertyList.TryGetValue((byte)properties[i], out type))
                    {
                        try
                        {
                            // If the value cannot be encoded, for example when its boxed type does
                            // not match the property type, the exception is swallowed after the id
                            // byte has already been written.
                            this.EncodeProperty(db, type, properties[i + 1]);
                        }
                        catch (Exception) // Ignore properties whose value cannot be encoded.
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends an already encoded message unchanged.
        /// </summary>
        internal void TransmitData(DataBuffer message)
        {
            this.session.SendGraphic(message);
        }

        /// <summary>
        /// Sets the color of the stroke on selected object.
        /// </summary>
        /// <param name="color">The color.</param>
        internal void SetStrokeColor(uint color)
        {
            // Changes only the selected graphic; nothing is sent or refreshed here, and the caller
            // in ReceiveGraphicObject redraws afterwards.
            this.graphicsContainer.SetStrokeColorOnSelectedGraphic(color);
        }

        /// <summary>
        /// Sets the color of the fill on selected object.
        /// </summary>
        /// <param name="color">The color.</param>
        internal void SetFillColor(uint color)
        {
            // Like SetStrokeColor, this changes only the selected graphic and leaves sending and
            // redrawing to the caller.
            this.graphicsContainer.SetFillColorOnSelectedGraphic(color);
        }

        /// <summary>
        /// Sets the width of the stroke on selected object.
        /// </summary>
        /// <param name="strokeWidth">Width of the stroke.</param>
        internal void SetStrokeWidth(int strokeWidth)
        {
            // The width is used as given; ReceiveGraphicObject has already turned the received
            // index into a scaled width.
            this.graphicsContainer.SetStrokeWidthOnSelectedGraphic(strokeWidth);
        }

        /// <summary>
        /// Draws the interactive layer.
        /// </summary>
        /// <param name="e">The e.</param>
        internal bool DrawInteractiveLayer(LayerOnDrawEventArg e)
        {
            // Draws in this order: animations, the local draw tool, the edit tool's overlay, then
            // the remote receive tool. Returns true while any animation is still running, so the
            // caller keeps scheduling frames.
            bool continueCallback = false;

            // The animations and the draw tool are drawn under drawToolSemaphore, so ChangeTool
            // cannot swap the tool in the middle of a draw.
            Monitor.Enter(this.drawToolSemaphore);
            if (this.animationPlayer != null)
            {
                this.animationPlayer.Draw(e.LayerCanvas, this.session.mbGraphics);
            }

            if (this.drawTool != null)
            {
                this.drawTool.Draw(e.LayerCanvas, this.session.mbGraphics);
            }

            Monitor.Exit(this.drawToolSemaphore);

            // TryEnter skips the edit overlay for this frame when a pointer or network handler
            // holds the edit tool, instead of blocking the draw.
            if (this.editTool != null && Monitor.TryEnter(this.editTool))
            {
                this.editTool.Draw(e.LayerCanvas, this.session.mbGraphics);
                Monitor.Exit(this.editTool);
            }

            // In the same way, the receive tool is skipped for this frame while
            // ReceiveGraphicObject holds its lock.
            if (Monitor.TryEnter(this.receiveToolSemaphore))
            {
                if (this.receiveTool != null)
                {
                    this.receiveTool.Draw(e.LayerCanvas, this.session.mbGraphics);
                }

                Monitor.Exit(this.receiveToolSemaphore);
            }

            if (this.animationPlayer != null && !this.animationPlayer.IsFinished())
            {
                continueCallback = true;
            }

            return continueCallback;
        }

        /// <summary>
        /// Draws the whiteboard layer.
        /// </summary>
        /// <param name="e">The e.</param>
        internal void DrawWhiteboardLayer(LayerOnDrawEventArg e)
        {
            // Grid, viewport border, graphics and ruler are painted in that order, so the ruler
            // ends up on top. rulerSemaphore is held throughout, and a SetViewport message
            // arriving meanwhile is refused by ReceiveGraphicObject.
            Monitor.Enter(this.rulerSemaphore);
            this.session.DrawGrid(e.LayerCanvas, this.session.mbGraphics);
            this.session.DrawViewportBorder(e.LayerCanvas, this.session.mbGraphics);
            this.graphicsContainer.Draw(e.LayerCanvas, this.session.mbGraphics);
            this.session.DrawRuler(e.LayerCanvas, this.session.mbGraphics);
            Monitor.Exit(this.rulerSemaphore);
        }

        /// <summary>
        /// Draws the background layer.
        /// </summary>
        /// <param name="e">The e.</param>
        internal void DrawBackgroundLayer(LayerOnDrawEventArg e)
        {
            // The canvas is kept in a field, and the grid is calculated during the background
            // pass, while DrawGrid itself runs in DrawWhiteboardLayer.
            this.backgroundLayerCanvas = e.LayerCanvas;
            this.session.CalculateGrid(e.LayerCanvas);

            if (this.backgroundImage != null)
            {
                this.backgroundImage.Draw(e.LayerCanvas, this.session.mbGraphics);
            }
        }

        /// <summary>
        /// Routes one pointer event and returns true once a handler has consumed it. A single tap
        /// goes first to the edit tool for selection, then to the draw tool. Other actions go to
        /// the edit tool while an edit is active, otherwise to the draw tool and then to pan and
        /// zoom. Unhandled events redraw the interactive layer and return false.
        /// </summary>
        internal bool PointerEvents(PointerEventsArg e)
        {
            if (e.action == PointerActions.SingleTap)
            {
                // called for select/remove of the graphics
                Monitor.Enter(this.editTool);
                // In the tap path the edit tool's monitor is held around both the edit tool and
                // the draw tool calls, and drawToolSemaphore is not taken.
                if (this.editTool.PointerEvents(this.graphicsContainer, null, e))
                {
                    Monitor.Exit(this.editTool);
                    // A tap the edit tool handled can change selection on the graphics or on the
                    // background image, so all three layers are redrawn.
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
                    return true;
                }
                else
                {
                    // Called when we want to create a new graphics object
                    if (this.drawTool != null)
                    {
                        // Taps that were not used for selection can start a new graphic with the
                        // current tool.
                        if (this.drawTool.PointerEvents(e))
                        {
                            Monitor.Exit(this.editTool);
                            return true;
                        }
                        else
                        {
                            Monitor.Exit(this.editTool);
                        }
                    }
                    else
                    {
                        Monitor.Exit(this.editTool);
                    }
                }
            }
            else
            {
                // While an object is being edited, drags and other gestures go only to the edit
                // tool; the draw tool is skipped.
                if (this.editTool.IsEditing)
                {
                    Monitor.Enter(this.editTool);
                    if (this.editTool.PointerEvents(this.graphicsContainer, null, e))
                    {
                        Monitor.Exit(this.editTool);
                        this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                        this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                        this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
                        return true;
                    }
                    else
                    {
                        Monitor.Exit(this.editTool);
                    }
                }
                else
                {
                    // drawToolSemaphore is held around the draw tool call, so ChangeTool cannot
                    // replace the tool during it.
                    Monitor.Enter(this.drawToolSemaphore);
                    if (this.drawTool != null)
                    {
                        if (this.drawTool.PointerEvents(e))
                        {
                            Monitor.Exit(this.drawToolSemaphore);
                            return true;
                        }
                        else
                        {
                            Monitor.Exit(this.drawToolSemaphore);
                        }
                    }
                    else
                    {
                        Monitor.Exit(this.drawToolSemaphore);
                    }
                }

                // Only gestures that neither the edit tool nor the draw tool consumed reach pan
                // and zoom; taps never do.
                if (this.panAndZoom.PointerEvents(e))
                {
                    return true;
                }
            }

            // The interactive layer is redrawn for unhandled events, for example to show a tool's
            // partial state.
            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            return false;
        }

        private bool EnterEditMode()
        {
            return true;
        }

        /// <summary>
        /// Hit testing covers only the graphics container; the background image is not considered.
        /// </summary>
        public BaseGraphics GetContains(float x, float y)
        {
            return this.graphicsContainer.GetContains(x, y);
        }

        /// <summary>
        /// Receives the graphic object from external event or function.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>success.</returns>
        internal bool ReceiveGraphicObject(DataBuffer message)
        {
            // Reads the graphic type from the message. Drawing types select a lazily created
            // receive tool and fall through to the shared dispatch at the end, while command types
            // act and return at once. Unknown types return true without reading further.
            GraphicType type = (GraphicType)message.DecodeInt16(ByteOrder.LittleEndian);

            bool continueProcessing;

            switch (type)
            {
                case GraphicType.Line:
                    // Receive tools are separate instances from drawTool, so remote strokes do not
                    // disturb the local user's tool. Each type's tool is created once and then
                    // reused.
                    if (this.lineTool == null)
                    {
                        this.lineTool = new LineTool();
                        this.lineTool.SetSession(this.session);
                        this.lineTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                        this.lineTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    // The receive tool is swapped under receiveToolSemaphore, so
                    // DrawInteractiveLayer does not draw a tool mid-swap.
                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.lineTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                // All four multi-line variants share one freehand tool; the type passed on at the
                // end lets it tell them apart.
                case GraphicType.MultiLine:
                case GraphicType.MultiLine1:
                case GraphicType.MultiLine0:
                case GraphicType.MultiLineClear:
                    if (this.freehandLineTool == null)
                    {
                        this.freehandLineTool = new FreehandLineTool();
                        this.freehandLineTool.SetSession(this.session);
                        this.freehandLineTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                        this.freehandLineTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.freehandLineTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                case GraphicType.SetViewport:
                    // When the whiteboard layer is drawing and holds rulerSemaphore, the message
                    // is refused with false and not consumed.
                    if (Monitor.TryEnter(this.rulerSemaphore))
                    {
                        if (this.viewportTool == null)
                        {
                            this.viewportTool = new ViewportTool();
                            this.viewportTool.SetSession(this.session);
                            this.viewportTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                            this.viewportTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                        }

                        Monitor.Enter(this.receiveToolSemaphore);
                        this.receiveTool = this.viewportTool;
                        Monitor.Exit(this.receiveToolSemaphore);
                        Monitor.Exit(this.rulerSemaphore);
                    }
                    else
                    {
                        return false;
                    }

                    break;

                case GraphicType.Ellipse:
                    if (this.ellipseTool == null)
                    {
                        this.ellipseTool = new EllipseTool();
                        this.ellipseTool.SetSession(this.session);
                        this.ellipseTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                        this.ellipseTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.ellipseTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                case GraphicType.Rectangle:
                    if (this.rectangleTool == null)
                    {
                        this.rectangleTool = new RectangleTool();
                        this.rectangleTool.SetSession(this.session);
                        this.rectangleTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                        this.rectangleTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.rectangleTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                case GraphicType.Triangle:
                    if (this.triangleTool == null)
                    {
                        this.triangleTool = new TriangleTool();
                        this.triangleTool.SetSession(this.session);
                        this.triangleTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                        this.triangleTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.triangleTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                case GraphicType.Text:
                    if (this.textTool == null)
                    {
                        this.textTool = new TextTool();
                        this.textTool.SetSession(this.session);
                        this.textTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BaseGraphicsEmitCallback);
                        this.textTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.textTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                case GraphicType.BackgroundImage:
                    if (this.backgroundImageTool == null)
                    {
                        this.backgroundImageTool = new BackgroundImageTool();
                        this.backgroundImageTool.SetSession(this.session);
                        // Background image output goes to BackgroundImageEmitCallback, which
                        // replaces the page background, rather than into the graphics container.
                        this.backgroundImageTool.AddGraphicsToPageEvent += new BaseTool.BaseGraphicsToAddEvent(this.BackgroundImageEmitCallback);
                        this.backgroundImageTool.TransmitGraphicDataCB += new BaseTool.TransmitGraphicDataEvent(this.TransmitGraphicDataCallback);
                    }

                    Monitor.Enter(this.receiveToolSemaphore);
                    this.receiveTool = this.backgroundImageTool;
                    Monitor.Exit(this.receiveToolSemaphore);
                    break;

                case GraphicType.Select:
                    Monitor.Enter(this.editTool);
                    // Select messages go straight to the edit tool, together with the current
                    // background image, so a peer's selection is mirrored here.
                    this.editTool.ReceiveGraphicObject(this.graphicsContainer, this.backgroundImage, message, type);
                    Monitor.Exit(this.editTool);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
                    return true;

                case GraphicType.StrokeColor:
                    // The Int32 is reinterpreted as an unsigned color, so -1 becomes 0xFFFFFFFF.
                    // The color becomes the session's current color and is also applied to the
                    // selected graphic.
                    this.session.StrokeColor = (uint)message.DecodeInt32(ByteOrder.LittleEndian);
                    this.SetStrokeColor(this.session.StrokeColor);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    return true;

                case GraphicType.FillColor:
                    this.session.FillColor = (uint)message.DecodeInt32(ByteOrder.LittleEndian);
                    this.SetFillColor(this.session.FillColor);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    return true;

                case GraphicType.StrokeWidth:
                    // The message carries an index into session.thickness, not a width; an index
                    // outside the array is ignored.
                    int strokeWidthIndex = message.DecodeInt32(ByteOrder.LittleEndian);
                    if (strokeWidthIndex < 0 || strokeWidthIndex >= this.session.thickness.Length)
                    {
                        return true;
                    }

                    // The width is the table entry times the display scale, truncated; for
                    // example, an entry of 4 with a scale of 1.5 gives 6.
                    this.session.StrokeWidth = (int)(this.session.thickness[strokeWidthIndex] * this.session.mbGraphics.DisplayScaleFactor);
                    this.SetStrokeWidth(this.session.StrokeWidth);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    return true;

                case GraphicType.Undo:
                    // Undo and ClearPage change only local state; neither sends anything nor
                    // refreshes a layer here.
                    this.Undo();
                    return false;

                case GraphicType.ClearPage:
                    this.ClearPage();
                    return false;

                case GraphicType.Delete:
                    // A key of 0xFFFFFFFF removes the background image, and any other key removes
                    // a graphic.
                    this.DeleteObjectByKey((uint)message.DecodeInt32(ByteOrder.LittleEndian));
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                    this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
                    return false;

                default:
                    return true;
            }

            // While an object is being edited, drawing messages go to the edit tool instead of the
            // receive tool.
            if (this.editTool.IsEditing)
            {
                Monitor.Enter(this.editTool);
                continueProcessing = this.editTool.ReceiveGraphicObject(this.graphicsContainer, this.backgroundImage, message, type);
                Monitor.Exit(this.editTool);
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                this.session.RefreshGraphics(DrawInvalidateType.drawtype_background);
            }
            else
            {
                // receiveTool is non-null here, because every case that breaks out of the switch
                // assigns it.
                Monitor.Enter(this.receiveToolSemaphore);
                continueProcessing = this.receiveTool.ReceiveGraphicObject(message, type);
                Monitor.Exit(this.receiveToolSemaphore);
            }

            return continueProcessing;
        }

        /// <summary>
        /// Typed text goes to the edit tool's text tool when a text object is being edited,
        /// otherwise to the draw tool if it is a TextTool; in any other case it is dropped.
        /// </summary>
        internal void TextReadyForTextTool(string text, int fontSize)
        {
            Monitor.Enter(this.drawToolSemaphore);
            if (this.editTool.IsEditing && this.editTool.tool is TextTool)
            {
                this.editTool.tool.TextReadyForTextTool(text, fontSize);
            }
            else if (this.drawTool is TextTool)
            {
                this.drawTool.TextReadyForTextTool(text, fontSize);
            }

            Monitor.Exit(this.drawToolSemaphore);
        }

        #region Graphics transmission

        /// <summary>
        /// Transmits the graphic.
        /// </summary>
        /// <param name="graphic">The graphic.</param>
        internal void TransmitGraphic(BaseGraphics graphic)
        {
            // Message layout: Int16 message type, Int16 mapped graphic type, the Key id with a
            // UInt32 key, then an id byte and value for each property with a network id.
            DataBuffer db = new DataBuffer(1024);

            TraceLog.WriteLineThr(" Object : " + graphic.ObjType);

            db.EncodeInt16((short)VgmMessageType.VgmGraphicObject, ByteOrder.LittleEndian);
            db.EncodeInt16((short)NWProperties.MapGraphicsType(graphic), ByteOrder.LittleEndian);

            // Property ID of the object key.
            db.EncodeUInt8(NWProperties.Key, ByteOrder.LittleEndian);

            db.EncodeUInt32(graphic.Key, ByteOrder.LittleEndian);

            // Property names without a network id are skipped entirely.
            foreach (string name in graphic.GetPropertiesAsArray())
            {
                TraceLog.WriteLineThr("   PropertyName : " + name);

                byte nwPropertyName;
                if (NWProperties.MapPropertyNameToPropertyID.TryGetValue(name, out nwPropertyName))
                {
                    db.EncodeUInt8(nwPropertyName, ByteOrder.LittleEndian);
                    // Unlike EncodeGraphicsParams, this call is not wrapped, so an encoding
                    // failure propagates to the caller.
                    this.EncodeProperty(db, graphic.GetPropertyType(name), graphic.PropGetAsObject(name));
                }
            }

            // The finished message is sent as built.
            this.TransmitData(db);
        }

        internal void TransmitFreehandLineGraphic(BaseGraphics graphic)
        {
            TraceLog.WriteLineThr(">");

            // The path string is compressed, and the buffer is sized to the compressed length plus
            // 100 bytes for the headers and property pairs.
            byte[] svgPathBuffer = Shared.Utilities.CompressString.Zip(graphic.PropGetAsString(BaseGraphics.PropS_Value));
            DataBuffer db = new DataBuffer(100 + svgPathBuffer.Length);

            db.EncodeInt16((short)VgmMessageType.VgmGraphicObject, ByteOrder.LittleEndian);
            db.EncodeInt16((short)GraphicType.MultiLine, ByteOrder.LittleEndian);

            // The compressed path is written with an Int32 length prefix before its bytes.
            db.EncodeInt32(svgPathBuffer.Length, ByteOrder.LittleEndian);
            db.SetBytes(svgPathBuffer);

            // The extents, stroke and key follow as id and value pairs; each value is encoded only
            // if its boxed type matches the type registered for its id.
            this.TransmitGraphicDataBufferProvided(
                db,
                NWProperties.X1, graphic.X,
                NWProperties.Y1, graphic.Y,
                NWProperties.X2, graphic.X2,
                NWProperties.Y2, graphic.Y2,
                NWProperties.StrokeColor, graphic.StrokeColor,
                NWProperties.StrokeWidth, graphic.StrokeWidth,
                NWProperties.Key, graphic.Key);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Encodes a property to send a databuffer.
        /// </summary>
        /// <param name="db">The databuffer.</param>
        /// <param name="propertyType">Type of the property.</param>
        /// <param name="propertyValue">The property value.</param>
        internal void EncodeProperty(DataBuffer db, PropertyType propertyType, object propertyValue)
        {
            // Values are unboxed, so each boxed value must match its property type exactly; for
            // example, an int passed as Float throws. None writes nothing, and any unlisted type
            // throws NotSupportedException.
            switch (propertyType)
            {
                case PropertyType.Bool:
                    db.EncodeBool((bool)propertyValue, ByteOrder.LittleEndian);
                    break;

                case PropertyType.Float:
                    db.EncodeFloat((float)propertyValue, ByteOrder.LittleEndian);
                    break;

                case PropertyType.Int32:
                    db.EncodeInt32((int)propertyValue, ByteOrder.LittleEndian);
                    break;

                case PropertyType.UInt32:
                    db.EncodeUInt32((uint)propertyValue, ByteOrder.LittleEndian);
                    break;

                case PropertyType.String:
                    // Strings are written as Unicode, little-endian.
                    db.EncodeString((string)propertyValue, true, DataBuffer.StringEncoding.UNICODE, ByteOrder.LittleEndian);
                    break;

                case PropertyType.None:
                    break;

                default:
                    throw new NotSupportedException();
            }
        }
        #endregion

        #region Upload
        /// <summary>
        /// Walks the tree from the given root; the root itself is never transmitted, only its
        /// descendants.
        /// </summary>
        public bool UploadGraphics(BaseGraphics graphicsDB)
        {
            return this.ProcessNode(graphicsDB);
        }

        /// <summary>
        /// Depth-first: a child's own children are sent before the child. Only the listed object
        /// types are transmitted, and all others are skipped silently. level tracks the recursion
        /// depth, the result of nested calls is ignored, and the method always returns true.
        /// </summary>
        private bool ProcessNode(BaseGraphics graphicsDB)
        {
            this.level++;
            for (int nodeId = 0; nodeId < graphicsDB.Childrens.Count; nodeId++)
            {
                var childNode = graphicsDB.Childrens[nodeId];

                if (childNode.HasChildren())
                {
                    this.ProcessNode(childNode);
                }

                switch (childNode.ObjType)
                {
                    case "Line":
                    case "Ellipse":
                    case "Rectangle":
                    case "Triangle":
                    case "Text":
                        this.TransmitGraphic(childNode);
                        break;

                    // Freehand lines need their own encoding because their path travels as a
                    // compressed byte block.
                    case "FreehandLine":
                        this.TransmitFreehandLineGraphic(childNode);
                        break;
                }
            }

            this.level--;
            return true;
        }
        #endregion
    }
}
