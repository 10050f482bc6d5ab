/*
 * Holds per-client whiteboard state: a graphics object carrying the current drawing attributes, a
 * viewport with its grid, the vector graphic manager used for networking, and flags for pen
 * ownership and participant role. Most members pass straight through to the viewport, grid,
 * graphics object, manager or host app. The constructor gives one viewport instance to the
 * manager, the graphics transform and the grid, so a scale or centre change is seen by all three.
 * Creating or joining a customer session sets the role and decides pen ownership, and pen
 * ownership gates SendViewport.
 */
using System;
using Norritec.Shared.Graphics;
using Norritec.Shared.Utilities;
using Norritec.Shared.Network;
using PDollarGestureRecognizer;
using Norritec.WhiteboardApp.ConnectionMgmt;

namespace Norritec.WhiteboardApp.Project
{
    /// <summary>
    /// Carries the number of the layer to redraw when GraphicsRefresh is raised.
    /// </summary>
    public class GraphicsRefreshEventArg : EventArgs
    {
        public GraphicsRefreshEventArg(int layer)
        {
            GraphicsLayerToRefresh = layer;
        }
        public int GraphicsLayerToRefresh { get; set; }
    }

    public class Session {

        public VectorGraphicManager Vgm;
        internal Project project;                  // one project can have multiple pages 
        /// <summary>
        /// Raised by RefreshGraphics with this session as sender; nothing happens if no handler is
        /// attached.
        /// </summary>
        public event GraphicsRefreshEvent GraphicsRefresh;
        public MBGraphics mbGraphics = new MBGraphics();

        /// <summary>
        /// The single viewport shared with Vgm, the graphics transform and the grid.
        /// </summary>
        public Viewport2D viewport = new Viewport2D();
        public Grid grid;
        private Viewport vpBorder;

        private WhiteboardApp whiteboardApp;
        private bool showGridlines = true;
        private bool snapToGrid = true;
        public Viewport VpBorder { get { return vpBorder; } }
        /// <summary>
        /// Set true by a valid CreateCustomerSession and false by a successful JoinCustomerSession;
        /// SendViewport sends only while it is true.
        /// </summary>
        private bool havePen;
        public bool HavePen { get { return havePen; } set { havePen = value; } }
        public Gesture[] TrainingSet { get; set; }
        private bool penLock;
        /// <summary>
        /// Set before the network call in create and join, so it reflects the role that was tried
        /// even if the call fails.
        /// </summary>
        public bool IsParticipant;

        public bool ShowGridlines {
            get { return showGridlines; }
            set { showGridlines = value; }
        }
        public bool SnapToGrid {
            get { return snapToGrid; }
            set { snapToGrid = value; }
        }

        public bool PenLock {
            get { return penLock;  }  set {  penLock = value; }
        }

        public int[] thickness = { 2, 4, 6, 8 };

        public Session(WhiteboardApp wbApp)
        {
            whiteboardApp = wbApp;

            // Graphics are initialised before the viewport is attached as their transform; Init
            // runs this again later.
            mbGraphics.Init();

            this.Vgm = new VectorGraphicManager(wbApp);
            Vgm.SetViewport(viewport);
            mbGraphics.SetTransform(viewport);     

            // The grid gets this session, and then the viewport receives the grid, so both
            // directions of the link exist before the constructor returns.
            grid = new Grid(this, -10000.0f, 10000.0f);
            viewport.SetGrid(grid);
        }

        public void DeleteBackgroundImage()
        {
            
           whiteboardApp.DeleteBackgroundImage();
        }

        public void AddViewportBorder(Viewport gObj)
        {
            vpBorder = gObj;
        }
        public void RefreshGraphics(int layer)
        {
            // Without subscribers the refresh request is dropped silently.
            if (GraphicsRefresh != null)
            {
                GraphicsRefresh(this, new GraphicsRefreshEventArg(layer));
            }
        }
        /// <summary>
        /// Re-initialises the graphics and then overrides the stroke colour, fill colour and a
        /// stroke width of 2 with fixed defaults.
        /// </summary>
        public void Init()
        {
            mbGraphics.Init();
            mbGraphics.StrokeColor = 0xFF000000;
            mbGraphics.FillColor = 0xFF070707;
            mbGraphics.StrokeWidth = 2;
        }
        /// <summary>
        /// The colour and width properties hold no state of their own; they read and write
        /// mbGraphics, so changes here apply to the shared drawing attributes.
        /// </summary>
        public uint StrokeColor
        {
            get { return mbGraphics.StrokeColor; }
            set { mbGraphics.StrokeColor = value; }
        }
        public uint StrokeColorAlpha
        {
            get { return mbGraphics.StrokeColorAlpha; }
        }
        public uint StrokeColorRed
        {
            get { return mbGraphics.StrokeColorRed; }
        }
        public uint StrokeColorGreen
        {
            get { return mbGraphics.StrokeColorGreen; }
        }
        public uint StrokeColorBlue
        {
            get { return mbGraphics.StrokeColorBlue; }
        }

        public uint FillColor
        {
            get { return mbGraphics.FillColor; }
            set { mbGraphics.FillColor = value; }
        }
        public uint FillColorAlpha
        {
            get { return mbGraphics.FillColorAlpha; }
        }
        public uint FillColorRed
        {
            get { return mbGraphics.FillColorRed; }
        }
        public uint FillColorGreen
        {
            get { return mbGraphics.FillColorGreen; }
        }
        public uint FillColorBlue
        {
            get { return mbGraphics.FillColorBlue; }
        }

        public int StrokeWidth
        {
            get { return mbGraphics.StrokeWidth; }
            set { mbGraphics.StrokeWidth = value; }
        }
        public int StrokeWidthIndex
        {
            get { return mbGraphics.StrokeWidthIndex; }
            set { mbGraphics.StrokeWidthIndex = value; }
        }

        public int RulerThickness
        {

            // Comes from the grid's scaled value, so it follows the current zoom as far as the
            // grid tracks it.
            get { return grid.ScaledRulerThickness; }
        }

        public void CalculateGrid(object context)
        {
            grid.GridCalculate(context);
        }
        public void DrawRuler(object context, MBGraphics mbGraphics)
        {           
                grid.DrawRuler(context, mbGraphics);           
        }
        public void DrawGrid(object context, MBGraphics mbGraphics)
        {
            grid.DrawGrid(context, mbGraphics);
        }

        public void GridRecalculate()
        {
            grid.GridRecalculate();
        }

        /// <summary>
        /// Presenter viewport flags and geometry live in the viewport; these properties only expose
        /// them.
        /// </summary>
        public bool PresenterViewportExists { get { return viewport.PresenterViewportExists; }   set { viewport.PresenterViewportExists = value; } }
        public bool ShowPresenterViewport { get { return viewport.ShowPresenterViewport; } set { viewport.ShowPresenterViewport = value; } }
        public float PresenterViewportCenterX            {            get { return viewport.PresenterViewportCenterX;            }        }

        public float PresenterViewportCenterY
        {
            get { return viewport.PresenterViewportCenterY; }
        }
        public float PresenterViewportWidth
        {
            get { return viewport.PresenterViewportWidth; }
        }
        public float PresenterViewportHeight
        {
            get { return viewport.PresenterViewportHeight; }
        }
        public float LocalViewportCenterX
        {
            get { return viewport.LocalViewportCenterX; }
        }
        public float LocalViewportCenterY
        {
            get { return viewport.LocalViewportCenterY; }
        }
        public float Scale
        {
            get { return viewport.Scale; }
        }
        public float LocalViewportLeft
        {
            get { return viewport.LocalViewportLeft; }
        }
        public float LocalViewportTop
        {
            get { return viewport.LocalViewportTop; }
        }
        public float LocalViewportRight
        {
            get { return viewport.LocalViewportRight; }
        }
        public float LocalViewportBottom
        {
            get { return viewport.LocalViewportBottom; }
        }
        public void DrawViewportBorder(object context, MBGraphics mbGraphics)
        {
            // The border is drawn only while the presenter viewport is shown and after
            // AddViewportBorder has supplied one.
            if (ShowPresenterViewport && vpBorder != null)
            {
                vpBorder.Draw(context, mbGraphics);
            }
        }
        public void InitializeLocalViewport(float canvasWidth, float canvasHeight)
        {
            viewport.InitializeLocalViewport(canvasWidth, canvasHeight);
        }
        public void SetPresenterViewport(float viewportWidth, float viewportHeight, float viewportCenterX, float viewportCenterY)
        {
            viewport.SetPresenterViewport(viewportWidth, viewportHeight, viewportCenterX, viewportCenterY);
        }
        public void  SetCanvasSize( float canvasWidth, float canvasHeight) 
        {
            viewport.SetCanvasSize(canvasWidth, canvasHeight);
        }
        public void SetPageCenter(float newCenterX, float newCenterY)
        {
            viewport.SetPageCenter(newCenterX, newCenterY);
        }
        public void ChangeScale (float ScaleFactor ) 
        {
            viewport.ChangeScale(ScaleFactor);
        }
        public void SetScale (float newScale)
        {
            viewport.SetScale(newScale);
        }

        public float ToCanvasX(float pageX)
        {
            return viewport.ToCanvasX(pageX);
        }
        public float ToCanvasY(float pageY)
        {
            return viewport.ToCanvasY(pageY);
        }

        /// <summary>
        /// Returns whatever the viewport returns for the new spacing; ResetSnapToSpacing does the
        /// same with a spacing of 0.
        /// </summary>
        public float SetSnapToSpacing(float SnapToSpacing)
        {
            return  viewport.SetSnapToSpacing(SnapToSpacing);
        }
        public float ResetSnapToSpacing()
        {
            return  viewport.SetSnapToSpacing(0.0f);
        }
        public float SnapTo(float value) {
            return viewport.SnapTo(value);
        }

        public float ToPageX(float canvasX)
        {
            return viewport.ToPageX(canvasX);
        }

        public float ToPageY(float canvasY)
        {
            return viewport.ToPageY(canvasY);
        }
        public float ToPagePoint(float canvasPoint)
        {
            return viewport.ToPagePoint(canvasPoint);
        }


        /// <summary>
        /// Only the pen holder broadcasts its viewport; participants without the pen do nothing
        /// here.
        /// </summary>
        public void SendViewport() { if (HavePen) { Vgm.SendViewport(); } }
        public Norritec.WhiteboardApp.ConnectionMgmt.SessionInfo CreateCustomerSession(string userID, string userPWD, string userName, string Url, string jsonData)
        {
            // Creating a session makes this client the non-participant side.
            IsParticipant = false;
            var sessionInfo = Vgm.CreateCustomerSession(userID, userPWD, userName, Url, jsonData);
            // Only a valid result grants the pen; an invalid one leaves havePen as it was.
            if (sessionInfo.Valid)
                havePen = true;
            return sessionInfo;
        }

        public string JoinCustomerSession(string name, ulong participantKey,string Url=null)
        {
            IsParticipant = true;
            var jsonString = Vgm.JoinCustomerSession( name,  participantKey, Url);
            // The pen is dropped only when the join returns non-empty JSON; a null or empty result
            // keeps the previous pen state.
            if (!string.IsNullOrEmpty(jsonString))
                havePen = false;
            return jsonString;
        }
        /// <summary>
        /// The graphic argument is not read; deletion goes through the app's DeleteKeyPressed path.
        /// </summary>
        internal void DeleteGraphicalObject(BaseGraphics graphic) 
        {
            whiteboardApp.DeleteKeyPressed();            
        }
        public bool ReconnectCustomerSession()
        {
            return Vgm.ReconnectCustomerSession();
        }
        public string GetLastCustomerSessionError()
        {
            return Vgm.GetLastCustomerSessionError();
        }

        public bool CloseCustomerSession() { return Vgm.CloseCustomerSession();}
        public void CancelCustomerOperation() { Vgm.CancelCustomerOperation();}
        public bool IsOrganizer() { return Vgm.IsOrganizer; }

        

        /// <summary>
        /// The SendGraphic overloads pass their arguments to Vgm and return its result unchanged.
        /// </summary>
        public bool SendGraphic(GraphicType type, int value)
        {
            return Vgm.SendGraphic(type,  value);
        }


      

        public bool SendGraphic(GraphicType type)
        {
            return Vgm.SendGraphic(type);
        }
        public bool SendGraphic(DataBuffer message)
        {
            return Vgm.SendGraphic(message);
        }

        /// <summary>
        /// Hands the text and font size to the app's GetTextforTextTool.
        /// </summary>
        public void GetTextForTextTool(string text, int fontSize)
        {
            whiteboardApp.GetTextforTextTool(text, fontSize);
        }
        /// <summary>
        /// These UI setters only notify the app; they do not change mbGraphics themselves.
        /// </summary>
        public void SetStrokeColorUI(uint strokeColor)
        {
            whiteboardApp.SetStrokeColorUI(strokeColor);
        }
        public void SetFillColorUI(uint fillColor)
        {
            whiteboardApp.SetFillColorUI(fillColor);
        }
        public void SetStrokeWidthUI(int strokeWidthIndex)
        {
            whiteboardApp.SetStrokeWidthUI(strokeWidthIndex);
        }

        /// <summary>
        /// Forwards a pen control message to Vgm; this call does not change havePen.
        /// </summary>
        internal void SendPenControl(Defines.PenMsg penControl)
        {
            Vgm.SendPenControl(penControl);
        }

        /// <summary>
        /// Returns Vgm's result for the given URL and JSON data without touching session state.
        /// </summary>
        internal bool TestServerConnection(string url, string jsonData)
        {
            return Vgm.TestServerConnection( url, jsonData);
        }
    }
}
