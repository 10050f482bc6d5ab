/*
 * Links a drawing surface to a shared whiteboard session. WhiteboardApp owns one Session and one
 * Project. User actions such as tools, colors, undo, clear and pointer input go to the Project,
 * are mirrored to the session through SendGraphic, and end with IUserIO marking layers and calling
 * ExecuteRedraw. The connect, join, recover and disconnect methods move connectionState between
 * NotConnected, Connecting, Connected and Disconnecting. PenAvailable combines that state with the
 * pen grant: drawing is always allowed while not Connected, but needs HavePen once connected, and
 * PenControlReceived grants or revokes it. Paid sessions run through the in-app purchase manager,
 * CreatePaidSession and a one-second countdown timer until expiry closes the session. Most
 * project-facing calls need NewProject or Load to have run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Norritec.Shared.Utilities;
using Norritec.Shared.Graphics;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.WhiteboardApp.Project;
using Norritec.WhiteboardApp.ConnectionMgmt;
using Norritec.VgmMessage;
using PDollarGestureRecognizer;
using Point = PDollarGestureRecognizer.Point;

using Plugin.InAppBilling;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


namespace Norritec.WhiteboardApp
{
    /// <summary>
    /// This is the interface for any application built on the Norritec whiteboard and sharing framework.
    /// This is the class that links the display/user interface and the session and drawing engine.
    ///
    /// Assumes no existing drawing surface
    ///
    /// </summary>
    public class WhiteboardApp
    {
        #region declarations

        /// <summary>
        /// Starting stroke and fill colors that the constructor applies through SetStrokeColor and
        /// SetFillColor. Colors travel as packed 32-bit uint values and are sent to the session
        /// cast to int.
        /// </summary>
        public const uint StartingStrokeColor = 0xFF0000FF;  
        public const uint StartingFillColor = 0xFF070707;
        public const uint WhiteboardLayerBackgroundColor = 0xFFFFFFFF;
        /// <summary>
        /// Used as an index into session.thickness, not as a pixel width: SetStrokeWidth looks up
        /// thickness[0] and scales it by the display factor.
        /// </summary>
        public const int StartingStrokeWidth = 0;  

        /// <summary>
        /// Input limits for the connect methods. The login ID is measured after trimming and the
        /// password as typed. MaxNameLength is enforced only on the join path, not when creating a
        /// session.
        /// </summary>
        private const int MaxLoginIDLength = 80;
        private const int MaxPasswordLength = 40;
        private const int MaxNameLength = 25;

        /// <summary>
        /// Stays null until NewProject or Load runs. Most drawing, message, pointer and connect
        /// methods call into it without a null check, so a project must exist before input and
        /// layer drawing are wired up. HasDrawing, SetDPIScaling, SetStrokeWidth and SetStrokeColor
        /// are the members that tolerate null.
        /// </summary>
        private Project.Project project;
        /// <summary>
        /// Created once in the constructor; holds pen, grid, stroke and viewport state, and carries
        /// all session traffic this class sends.
        /// </summary>
        public Project.Session session;            // session and communications state data 

        public IUserIO UserIO;  // provides interface to display and touch world
        /// <summary>
        /// Result of the last create-session request; JoinCustomerSession overwrites only its
        /// ParticipantKey.
        /// </summary>
        public SessionInfo sessInfo;
        /// <summary>
        /// User-editable options. SettingsChanged copies the grid, snap and pen-lock values into
        /// session, and a successful connect stores the login ID and user name here.
        /// </summary>
        public Settings settings;
        private InAppPurchaseMgr inAppPurchaseMgr = new InAppPurchaseMgr();

        /// <summary>
        /// Tool last passed to UserIO.ChooseTool, handed back as the previous tool on each change.
        /// GraphicType.none means no tool, and PenControlReceived replaces it with MultiLine when
        /// the pen is granted.
        /// </summary>
        private GraphicType CurrentTool = GraphicType.none;
        /// <summary>
        /// One-second countdown display timer for paid sessions. CreatePaidSession creates it;
        /// PurchasedSessionExpired and CancelCurrentPaidSession dispose it and set it to null.
        /// </summary>
        private System.Threading.Timer countDownUITimer;
        /// <summary>
        /// Connection lifecycle read by PenAvailable and by the guards in the connect, join,
        /// disconnect, recover and server-test methods; only this class assigns it.
        /// </summary>
        private CustomerConnectionState connectionState;
        /// <summary>
        /// When true, result and error messages from connect, join, disconnect and recover go to
        /// the trace log instead of a dialog. Input validation and purchase messages are still
        /// shown as dialogs.
        /// </summary>
        private bool SuppressDialogs;

        /// <summary>
        /// Raised by GetTextforTextTool so the host can collect text; the text then reaches the
        /// project through TextReadyForTextTool.
        /// </summary>
        public event GetTextforTextToolEvent OnGetTextforTextToolEvent;

        /// <summary>
        /// Trimmed display name from the last connect attempt that passed validation. It is sent
        /// with touch indicators and reused by PurchaseConsumableItem when an active paid session
        /// is re-created.
        /// </summary>
        public string nameOfUser = string.Empty;

        #endregion declarations

        #region constructor / destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public WhiteboardApp (IUserIO userIO)
        {
            UserIO = userIO;

            // The session is built and initialised before anything reads from it, because the
            // stroke setters below use session.thickness and session.mbGraphics.
            this.session = new Session(this);
            this.session.Init();
            // Refresh requests raised by the session only mark layers, through
            // GraphicsRefreshCallback.
            this.session.GraphicsRefresh += GraphicsRefreshCallback;
            // Installs the seven single-stroke templates from InitPDollarGestures as the session's
            // recognition set.
            this.session.TrainingSet = InitPDollarGestures();

            // Settings start as a copy of the session's grid, snap and pen-lock state, so the
            // settings UI first shows what the session uses.
            this.settings.showGridLines = this.session.ShowGridlines;
            this.settings.snapToGrid = this.session.SnapToGrid;
            this.settings.lockPen = this.session.PenLock;
            settings.loginID = string.Empty;
            settings.userName = string.Empty;
            settings.debugUseReleaseServer = false;
            // project is still null here, so these calls only set session state and send the
            // values through SendGraphic; no layer is redrawn. SetFillColor has an empty body.
            SetStrokeColor(StartingStrokeColor);
            SetFillColor(StartingFillColor);
            SetStrokeWidth(StartingStrokeWidth);

            // PopulateProductInfo is async void, so the constructor returns without waiting for
            // the product list. The expiry handler is attached after loading has started.
            PopulateProductInfo();
            inAppPurchaseMgr.OnPurchasedSessionTimeExpired += PurchasedSessionExpired;
        }
        #endregion // constructor / destructor

        #region Common user actions

        /// <summary>
        /// Forwards the delete key to the project, then marks both the interactive and whiteboard
        /// layers before a single repaint.
        /// </summary>
        internal void DeleteKeyPressed()
        {
            project.DeleteKeyPressed();

            UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            UserIO.ExecuteRedraw();
        }

        /// <summary>
        /// Data and control socket errors for the customer.
        /// </summary>
        public string GetLastCustomerSessionError()
        {
            return session.GetLastCustomerSessionError();
        }

        /// <summary>
        /// End current session.
        /// This is for customer; administrative application sessions are closed automatically when the app goes offline.
        /// </summary>
        public bool CloseCustomerSession()
        {
            // On success the presenter viewport is switched off and tools are re-enabled, undoing
            // what PenTimedOut or ControlRejected may have disabled. On failure the UI is left
            // unchanged and the caller gets false.
            bool returnValue = session.CloseCustomerSession();
            if (returnValue) {
                session.ShowPresenterViewport = false;
                this.UserIO.EnableTools();
                this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
                this.UserIO.ExecuteRedraw();
            }

            return returnValue;
        }

        /// <summary>
        /// Cancel the current operation being made to the customer session.
        /// </summary>
        public void CancelCustomerOperation()
        {
            session.CancelCustomerOperation();
        }

        #endregion // Common user actions

        #region Project 

        /// <summary>
        /// Create a new drawing page.
        /// </summary>
        public void NewProject() 
        {
            // Any existing project is dropped and replaced by a fresh one bound to the same
            // session; no drawing state carries over.
            if (project != null)
            {
                project = null;
            }
            project = new Project.Project(this.session);
            project.NewProject();
        }
        /// <summary>
        /// Save a drawing page.
        ///
        /// original ref http://msdn.microsoft.com/en-us/library/aa970289.aspx]
        /// asked had on xamarin forums
        /// </summary>
        public bool Save(Stream stream)
        {
            // Disposing the archive writes the zip directory and, with this constructor, also
            // closes the caller's stream. Exceptions from SaveProject propagate; otherwise the
            // method returns true.
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                project.SaveProject(archive);
            }
            return true;
        }
        
        /// <summary>
        /// Load a drawing page.
        ///
        /// original ref http://msdn.microsoft.com/en-us/library/aa970289.aspx]
        /// asked had on xamarin forums
        /// </summary>
        public bool Load(Stream stream)
        {
            // Loading always starts from a new empty project, so the previous drawing is discarded
            // even when LoadProject returns false.
            NewProject();
            bool loaded;
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                loaded = project.LoadProject(archive);
            }

            // Both layers are repainted whatever LoadProject returned.
            UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            UserIO.RedrawLayer(DisplayLayer.Background);
            UserIO.ExecuteRedraw();
            return loaded;
        }

        /// <summary>
        /// Create a new drawing page.
        /// </summary>
        public void NewPage()
        {

        }

        /// <summary>
        /// Clear drawing.
        /// </summary>
        public void ClearPage()
        {
            // Allowed only for the pen holder, or for anyone while not Connected. The page is
            // cleared locally first and then a ClearPage graphic is sent.
            if (PenAvailable) {
                project.ClearPage();
                session.SendGraphic(GraphicType.ClearPage);
            }
        }

        /// <summary>
        /// Check if the page has any drawing have any shapes been drawn on the whiteboard.
        /// </summary>
        public bool HasDrawing()
        {
            // Returns false while no project has been created.
            return project != null && project.HasDrawing();
        }

        /// <summary>
        /// Set screen DPI scaling factor. This is for mobile display scaling.
        /// </summary>
        public void SetDPIScaling(float deviceScale)
        {
            // Ignored until a project exists; the scale is not kept here for a later project.
            if (project != null)
            {
                project.SetDPIScaling(deviceScale);
            }
        }

        #endregion // Project

        #region Pen 
        public void LockPen()
        {
            // Pen lock is stored only in session. settings.lockPen is not updated, so the next
            // SettingsChanged call overwrites this with the settings value.
            session.PenLock = true;
        }
        public void UnlockPen()
        {
            session.PenLock = false;
        }

        /// <summary>
        /// Request control of pointer input devices
        /// </summary>
        public void PenRequest()
        {
            TraceLog.WriteLineThr(">");
            // Toggles between sending a release and a take request. The grant or refusal arrives
            // later through PenControlReceived, so HavePen does not change here.
            if (session.HavePen)
            {
                ReleasePen();
            }
            else
            {
                TakePen();
            }
        }

        /// <summary>
        /// Select the tool (freehand, line, rectangle, etc.)
        /// </summary>
        /// <param name="index">index of tool</param>
        public void ChangeTool(GraphicType index)
        {
            // The pen holder, or any user while not Connected, can pick any tool. Without the pen
            // only Pan is accepted and every other request is ignored. The Pan branch does not
            // call ExecuteRedraw.
            if (PenAvailable)
            {
                // The UI gets the new and the previous tool before CurrentTool is replaced, so the
                // order of these two lines matters.
                this.UserIO.ChooseTool(index, this.CurrentTool);
                this.CurrentTool = index;
                project.ChangeTool(index);
                this.UserIO.ExecuteRedraw();
            } else {
                if (index == GraphicType.Pan)
                {
                    this.UserIO.ChooseTool(index, this.CurrentTool);
                    this.CurrentTool = index;
                    project.ChangeTool(index);
                }
            }
        }

        /// <summary>
        /// Undo the last stroke, if any.
        /// </summary>
        public void Undo()
        {
            // Follows the ClearPage pattern: the project undoes locally, then an Undo graphic is
            // sent to the session.
            if (PenAvailable)
            {
                project.Undo();
                this.session.SendGraphic(GraphicType.Undo);
                this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
                this.UserIO.ExecuteRedraw();
            }
        }

        #endregion // Pen control

        #region Settings 

        /// <summary>
        /// Set stroke width for drawing tools
        /// </summary>
        /// <param name="thicknessIndex"></param>
        public void SetStrokeWidth(int thicknessIndex)
        {
            // Example: if thickness[thicknessIndex] were 3 and DisplayScaleFactor 1.5, the width
            // becomes (int)4.5 = 4, because the cast truncates. An index outside the thickness
            // table throws before any state changes. SendGraphic sends the index, not the scaled
            // width.
            session.StrokeWidth = (int)(session.thickness[thicknessIndex] * session.mbGraphics.DisplayScaleFactor);
            session.StrokeWidthIndex = thicknessIndex;
            session.SendGraphic(GraphicType.StrokeWidth, thicknessIndex);

            // Before a project exists only session state changes; after that the project gets the
            // scaled pixel width and both layers repaint.
            if (project != null)
            {
                project.SetStrokeWidth(session.StrokeWidth);
                this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
                this.UserIO.ExecuteRedraw();
            }
        }

        /// <summary>
        /// Set stroke width for drawing tools
        /// </summary>
        /// <param name="strokeWidthIndex"></param>
        public void SetStrokeWidthUI(int strokeWidthIndex)
        {
            // Set the button display on the right
            this.UserIO.SetWidthToolRect(strokeWidthIndex);

            // Only the tool button and a repaint happen here; session.StrokeWidth is changed
            // separately by SetStrokeWidth.
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            this.UserIO.ExecuteRedraw();
        }

        /// <summary>
        /// Set the stroke color of the pointer.
        /// </summary>
        /// <param name="color">The color of stroke.</param>
        public void SetStrokeColor(uint color)
        {
            // The color is stored and sent before the project check, so it goes out even when no
            // project exists yet. The cast keeps the bit pattern: in an unchecked context, colors
            // whose top byte is 0x80 or higher, such as StartingStrokeColor, become negative ints.
            this.session.StrokeColor = color;
            this.session.SendGraphic(GraphicType.StrokeColor, (int)color);
            
            if (project != null)
            {
                project.SetStrokeColor(color);
                this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
                this.UserIO.ExecuteRedraw();
            }
        }

        /// <summary>
        /// Set the stroke color of the pointer.
        /// </summary>
        /// <param name="color">The color of stroke.</param>
        public void SetStrokeColorUI(uint color)
        {
            // Set the button display on the right
            this.UserIO.SetColorToolRect(color);

            // As with SetStrokeWidthUI, only the button display is refreshed; session.StrokeColor
            // is not touched.
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            this.UserIO.ExecuteRedraw();
        }

        /// <summary>
        /// Set the background color of the pointer. This feature does nothing at this time.
        /// </summary>
        /// <param name="fillColor"></param>
        public void SetFillColor(uint fillColor)
        {
        }

        /// <summary>
        /// Set the fill color of the pointer. This feature does nothing at this time.
        /// </summary>
        /// <param name="fillColor"></param>
        public void SetFillColorUI(uint fillColor)
        {
        }

        public void SettingsChanged()
        {
            // The settings UI values are copied into session first, then the grid is recalculated
            // from them, then both layers repaint.
            this.session.SnapToGrid = this.settings.snapToGrid;
            this.session.ShowGridlines = this.settings.showGridLines;
            session.PenLock = this.settings.lockPen;
            this.session.GridRecalculate();

            this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.ExecuteRedraw();
        }

        #endregion // Settings

        #region User IO

        public bool PenAvailable
        {
            get
            {
                // Any state other than Connected, including Connecting and Disconnecting, counts
                // as local use and the pen is available. Example: before joining, drawing works
                // freely; after a successful join it needs HavePen to be true.
                if (connectionState != CustomerConnectionState.Connected)
                {
                    return true;
                }
                return this.session.HavePen;
            }
        }

        public bool IsOrganizer
        {
            get
            {
                return session.IsOrganizer();
            }
        }

        public CustomerConnectionState ConnectionState
        {
            get
            {
                return connectionState;
            }
        }

        public void SetSuppressDialogs(bool suppress)
        {
            SuppressDialogs = suppress;
        }
        #endregion // User IO

        #region Präsentateur


        /// <summary>
        /// Create or Join an existing session.
        /// </summary>
        public void Connect_CreateSession(string loginID, string pwd, string userName, string Url, string jsonData = null)
        {
            // Only a fully disconnected app may start a session; calls while Connecting, Connected
            // or Disconnecting return silently.
            if (connectionState != CustomerConnectionState.NotConnected)
            {
                return;
            }

            if (string.IsNullOrEmpty(userName))
            {
                UserIO.DisplayMessageDialog("Please fill in User Name.");
                return;
            }

            // A non-empty jsonData marks a purchased session, which carries no login credentials,
            // so the credential checks are skipped. CreatePaidSession relies on this when it
            // passes empty login and password strings.
            if (string.IsNullOrEmpty(jsonData))  // check for login / paid session
            {
                if (string.IsNullOrEmpty(loginID) || string.IsNullOrEmpty(pwd)) {
                    UserIO.DisplayMessageDialog("Please fill in Login ID and Password.");
                    return;
                }

                // Only the login ID is trimmed before its length check; the password is checked
                // and sent exactly as typed.
                loginID = loginID.Trim();

                if (loginID.Length > MaxLoginIDLength)
                {
                    UserIO.DisplayMessageDialog($"Maximum length for username field is {MaxLoginIDLength} characters. Please shorten.");
                    return;
                }

                if (pwd.Length > MaxPasswordLength)
                {
                    UserIO.DisplayMessageDialog($"Maximum length for password field is {MaxPasswordLength} characters. Please shorten.");
                    return;
                }
            }


            // The user name is trimmed after the empty check, and its length is not limited on
            // this path.
            userName = userName.Trim();

            nameOfUser = userName;

            // State goes to Connecting and is shown before the create call, then shown again
            // afterwards. CreateCustomerSession sets the final Connected or NotConnected state.
            connectionState = CustomerConnectionState.Connecting;
            UserIO.ShowConnectionState();

            CreateCustomerSession(loginID, pwd, userName, Url, jsonData);

            UserIO.ShowConnectionState();

            // Only a successful create stores the credentials, posts the notice on the page and
            // uploads the current project to the new session.
            if (connectionState == CustomerConnectionState.Connected)
            {
                settings.loginID = loginID;
                settings.userName = userName;
                this.project.ShowMessageOnPage(0, 0, "Service interruptions may occur.");
                this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                this.UserIO.ExecuteRedraw();
                this.project.Upload();
            }

            // The connection popup is closed and the background icon refreshed on both success and
            // failure.
            UserIO.closeConnectionPopup_Click();
            UserIO.SetBackgroundImageIconState();
        }

        /// <summary>
        /// Create or Join an existing session.
        /// </summary>
        public void Connect_JoinSession(string sessionID, string userName, string Url = null)
        {
            TraceLog.WriteLineThr(">");
            if (string.IsNullOrEmpty(userName))
            {
                UserIO.DisplayMessageDialog("Please enter a user name.");
                return;
            }

            userName = userName.Trim();

            if (string.IsNullOrEmpty(sessionID))
            {
                UserIO.DisplayMessageDialog("Please enter a Session ID to join a session.");
                return;
            }

            // Dashes are removed, so a key typed as 123-456-789, the form
            // UserReadableParticipantKey displays, parses as 123456789.
            sessionID = sessionID.Replace("-","");

            UInt64 participantKey;
            try
            {
                // Convert.ToUInt64 throws for letters, spaces inside the number or values above
                // UInt64.MaxValue. All of these lead to the invalid-ID message.
                participantKey = Convert.ToUInt64(sessionID);
            }
            catch (Exception)
            {
                UserIO.DisplayMessageDialog("Session ID is invalid. Only numeric characters are allowed");
                return;
            }

            if (userName.Length > MaxNameLength)
            {
                UserIO.DisplayMessageDialog($"Maximum length for name field is {MaxNameLength} characters. Please shorten.");
                return;
            }

            nameOfUser = userName;

            // Validation runs in any state, but the join itself starts only when disconnected;
            // otherwise the method just closes the popup. The local project is cleared before
            // joining.
            if (connectionState == CustomerConnectionState.NotConnected)
            {
                this.project.Clear();

                connectionState = CustomerConnectionState.Connecting;
                UserIO.ShowConnectionState();
                this.UserIO.RedrawLayer(DisplayLayer.Background);
                this.UserIO.ExecuteRedraw();

                JoinCustomerSession(userName, participantKey, Url);

                UserIO.ShowConnectionState();

                // On success the Vgm is refreshed, the name is saved and the presenter viewport is
                // shown. PenControlReceived hides the viewport again when the pen is granted.
                if (connectionState == CustomerConnectionState.Connected)
                {
                    session.Vgm.Refresh();
                    settings.userName = userName;  

                    session.ShowPresenterViewport = true;
                }
            }

            UserIO.closeConnectionPopup_Click();
            UserIO.SetBackgroundImageIconState();
        }

        /// <summary>
        /// Close current session.
        /// </summary>
        public void Disconnect_CloseSession()
        {
            // Only a Connected session is closed; in any other state the method only refreshes the
            // background icon.
            if (connectionState == CustomerConnectionState.Connected)
            {
                connectionState = CustomerConnectionState.Disconnecting;

                UserIO.ShowConnectionState();

                // A successful close returns to NotConnected and shows ads. A failed close puts
                // the state back to Connected, so the user stays in the session and can retry; the
                // server's error text is added to the message.
                if (CloseCustomerSession())
                {
                    connectionState = CustomerConnectionState.NotConnected;
                    UserIO.ShowConnectionState();
                    UserIO.ShowAds();
                }
                else
                {
                    connectionState = CustomerConnectionState.Connected;
                    UserIO.ShowConnectionState();

                    string serverMessage = GetLastCustomerSessionError();
                    string Msg = $"Unable to properly close the session.\r\n\r\n{serverMessage}";

                    if (SuppressDialogs)
                    {
                        TraceLog.WriteLineThr(Msg);
                    }
                    else
                    {
                        UserIO.DisplayMessageDialog(Msg);
                    }
                }
            }
            UserIO.SetBackgroundImageIconState();
        }

        /// <summary>
        /// Requests the server to check if this user is authorized to create and invites participants onto its private event session.
        /// </summary>
        private void CreateCustomerSession(string userID, string userPWD, string userName, string Url = null,  string jsonData = null)
        {
            // sessInfo.Valid decides the outcome, and this method sets connectionState from it.
            sessInfo = session.CreateCustomerSession(userID, userPWD, userName, Url, jsonData);

            if (sessInfo.Valid)
            {
                connectionState = CustomerConnectionState.Connected;
                // The returned JSON must contain SubscriptionID: the value 2 shows ads, and any
                // other value disables them.
                var parseData = JObject.Parse(sessInfo.JsonData);

                if ((int)(parseData["SubscriptionID"]) == 2) 
                {
                    UserIO.ShowAds();
                }
                else {
                    UserIO.DisableAds();
                }

                // The participant key is shown in dashed form; for example, 123456789 becomes
                // 123-456-789.
                string msg = $"Congratulations! You have successfully created a new session.\n\nYour Session ID is\r\n\r\n{UserReadableParticipantKey(sessInfo.ParticipantKey)}\r\n\r\nPlease distribute this to your session Participants. The Session ID is also displayed in the top status bar\n\nNote: Service & Data interruptions may occur.";

                if (SuppressDialogs)
                {
                    TraceLog.WriteLineThr(msg);
                }
                else
                {
                    UserIO.DisplayMessageDialog(msg);
                }
                // ShowPenRequest gets 0 here, the same value PenGranted uses.
                UserIO.ShowPenRequest(0);
            }
            else
            {
                // On failure the state falls back to NotConnected, so Connect_CreateSession skips
                // its success steps.
                connectionState = CustomerConnectionState.NotConnected;
                string errorMessage = GetLastCustomerSessionError();
                if (SuppressDialogs)
                {
                    TraceLog.WriteLineThr("Unable to create a new session.\r\n\r\n" + errorMessage);
                }
                else
                {
                    // An empty server error gets a hint about credentials or server availability;
                    // otherwise the server's text is shown after a short prefix.
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        UserIO.DisplayMessageDialog("Unable to create a new session. Check your Login ID and Password or server may be down.\r\n\r\n" + errorMessage);
                    }
                    else {
                        UserIO.DisplayMessageDialog("Unable to create a new session. \r\n" + errorMessage);
                    }
                }
            }
        }

        private void JoinCustomerSession(string name, ulong participantKey, string Url = null)
        {
            // A non-empty JSON reply means the join succeeded. A null or empty reply means
            // failure, and the reason comes from GetLastCustomerSessionError.
            string jsonString = session.JoinCustomerSession(name, participantKey, Url);
            if (!string.IsNullOrEmpty(jsonString))
            {
                connectionState = CustomerConnectionState.Connected;
                var parseData = JObject.Parse(jsonString);

                // Same ad rule as the create path: a SubscriptionID of 2 shows ads, and any other
                // value disables them.
                if ((int)(parseData["SubscriptionID"]) == 2) 
                {
                    UserIO.ShowAds();
                }
                else {
                    UserIO.DisableAds();
                }
               
                // Only the key is updated; the rest of sessInfo keeps what the last create attempt
                // stored.
                sessInfo.ParticipantKey = participantKey;

                string msg = "Congratulations! You have successfully joined the session.";
                
                if (SuppressDialogs)
                {
                    TraceLog.WriteLineThr(msg);
                }
                else
                {
                    UserIO.DisplayMessageDialog(msg);
                }
                // ShowPenRequest gets 1, the value also used when the pen times out or is revoked,
                // since a joiner starts without the pen.
                UserIO.ShowPenRequest(1);

                // initialize local client
                UserIO.ChooseTool(GraphicType.none, this.CurrentTool);
                // The joiner starts with no tool, matching the PenTimedOut state, until PenGranted
                // selects MultiLine.
                this.CurrentTool = GraphicType.none;
                project.ChangeTool(this.CurrentTool);
            }
            else
            {
                connectionState = CustomerConnectionState.NotConnected;
                string errorMessage = GetLastCustomerSessionError();
                string msg = $"Unable to join the session. Check the Session ID.\r\n\r\n{errorMessage}";
                if (SuppressDialogs)
                {
                    TraceLog.WriteLineThr(msg);
                }
                else
                {
                    UserIO.DisplayMessageDialog(msg);
                }
            }
        }

        /// <summary>
        /// Reconnect to an existing session.
        /// To recover a session in case of loss of network connection, all that needs to be done is to reconnect the TCP socket with the same ID.
        /// </summary>
        /// <returns>true is connection is open</returns>
        public bool RecoverCustomerSession()
        {
            TraceLog.WriteLineThr(">");
            // There is nothing to recover unless the state is Connected, and that case reports
            // true. Otherwise the state moves to Connecting while the session reconnects.
            if (connectionState != CustomerConnectionState.Connected)
            {
                return true;
            }
            TraceLog.WriteLineThr("connectionState != CustomerConnectionState.NotConnected");

            connectionState = CustomerConnectionState.Connecting;
            UserIO.ShowConnectionState();

            // A successful reconnect restores Connected without any dialog.
            if (session.ReconnectCustomerSession()) { 
                connectionState = CustomerConnectionState.Connected;
                UserIO.ShowConnectionState();
                return true;
            }

            string errorMessage = GetLastCustomerSessionError();
            string msg = $"You were unexpectedly disconnected and automatic reconnection has failed. \r\n\r\n{errorMessage}";
            if (SuppressDialogs)
            {
                TraceLog.WriteLineThr(msg);
            }
            else
            {
                UserIO.DisplayMessageDialog(msg);
            }
            // The state is set back to Connected because Disconnect_CloseSession acts only in that
            // state. This makes it run its close path, which ends in NotConnected, or in Connected
            // again if closing also fails.
            connectionState = CustomerConnectionState.Connected;
            Disconnect_CloseSession();   // user can retry from UI
            return false;
        }

        public void GraphicsRefreshCallback(object sender, GraphicsRefreshEventArg e)
        {
            // Only marks the requested layer; unlike most methods here, it does not call
            // ExecuteRedraw.
            UserIO.RedrawLayer(e.GraphicsLayerToRefresh);
        }

        /// <summary>
        /// onDraw from the interactive layer in iOS. This may misunderstand the difference between redraw and Must refresh
        /// </summary>
        /// <param name="sender"></param>
        public void InteractiveLayerOnDraw(object sender, LayerOnDrawEventArg e)
        {
            // Each layer draw first refreshes the viewport and canvas size from the surface's
            // dimensions. After a resize, whichever layer draws first updates the session before
            // anything is painted.
            session.InitializeLocalViewport(e.Width, e.Height);
            session.SetCanvasSize(e.Width, e.Height);
            // A true result queues another interactive redraw, so this layer keeps being redrawn
            // until DrawInteractiveLayer returns false.
            if (project.DrawInteractiveLayer(e))
            {
                UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                UserIO.ExecuteRedraw();
            }
        }

        /// <summary>
        /// onDraw from the whiteboard layer 
        /// </summary>
        /// <param name="sender"></param>
        public void WhiteboardLayerOnDraw(object sender, LayerOnDrawEventArg e)
        {
            // Same size refresh as the interactive layer, but no redraw is requested from here.
            session.InitializeLocalViewport(e.Width, e.Height);
            session.SetCanvasSize(e.Width, e.Height);
            project.DrawWhiteboardLayer(e);
        }

        /// <summary>
        /// onDraw from the background layer in iOS. This may misunderstand the difference between redraw and Must refresh
        /// </summary>
        /// <param name="sender"></param>
        public void BackgroundLayerOnDraw(object sender, LayerOnDrawEventArg e)
        {
            // Same size refresh as the other layer handlers before the background is drawn.
            session.InitializeLocalViewport(e.Width, e.Height);
            session.SetCanvasSize(e.Width, e.Height);
            project.DrawBackgroundLayer(e);
        }

        /// <summary>
        /// region onDraw methods for rendering UI updates
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public bool PointerEvents(object sender, PointerEventsArg e)
        {
            bool sendPointsToPage = false;
            // Coordinates are converted to page space in place on the event args, so the caller
            // also sees page coordinates after this call.
            e.x = session.ToPageX(e.x);
            e.y = session.ToPageY(e.y);
            // The pen holder, or anyone while not Connected, sends input to the project. Other
            // users can only mark a spot with a single tap.
            if (PenAvailable)
            {
                sendPointsToPage = project.PointerEvents(e);
            }
            else
            {
                if (e.action == PointerActions.SingleTap)
                {
                    // Buffer length is 14 fixed bytes plus 2 bytes per UTF-16 character of the
                    // name; a 4-character name gives 14 + 8 = 22 bytes. The fields are written as
                    // message type, x, y and name.
                    session.SendGraphic(DataBuffer.CreateBuffer(
                        4+4+4+2 + (nameOfUser.Length * 2),
                        (short)VgmMessageType.VgmTouchIndicator,
                        e.x,
                        e.y,
                        nameOfUser
                        ));
                    // The sender also shows its own indicator locally at the same page position.
                    project.ShowTouchHereIndicator(e.x, e.y, nameOfUser);
                    this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                    this.UserIO.ExecuteRedraw();
                }
            }

            // Only the project path can return true; taps and any other input from users without
            // the pen return false.
            return sendPointsToPage;
        }

        #endregion // onDraw

        public void ReceiveGraphicObject(DataBuffer message)
        {
            // When the project reports true, only the interactive layer is repainted; on false,
            // both the interactive and the whiteboard layers are.
            if (project.ReceiveGraphicObject(message))
            {
                this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            }
            else
            {
                this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            }
            UserIO.ExecuteRedraw();
        }

        internal void ReceiveTouchHereIndicator(DataBuffer message)
        {
            // Reads little-endian in the order PointerEvents writes after the message type: x, y,
            // then a UTF-16 name.
            float x = message.DecodeFloat(ByteOrder.LittleEndian);
            float y = message.DecodeFloat(ByteOrder.LittleEndian);
            string name = message.DecodeString(DataBuffer.StringEncoding.UNICODE, ByteOrder.LittleEndian);

            TraceLog.Write($" -- Received TOUCH Indicator x: {x}  y: {y}  Name: {name}");

            // Shown the same way as a local tap indicator, on the interactive layer only.
            project.ShowTouchHereIndicator(x, y, name);
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.ExecuteRedraw();
        }

        /// <summary>
        /// Place a persistent Message at x,y
        /// 
        /// </summary>
        /// <param name="message">The message to be displayed (from users to upper app layer, for example: "You do not have control", "Waiting"</param>
        /// <param name="x">x position</param>
        /// <param name="y">y position</param>
        public void ShowMessageOnPage(float x, float y, string message, float timeInSeconds = 0, int fontSize = 0)
        {
            // timeInSeconds and fontSize default to 0 and are passed unchanged to the project.
            project.ShowMessageOnPage(x, y, message, timeInSeconds, fontSize);
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.ExecuteRedraw();
        }
        /// <summary>
        /// Place a persistent Message at center of window
        /// </summary>
        public void ShowMessageOnPage(string message)
        {
            project.ShowMessageOnPage(0, 0, message);
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.ExecuteRedraw();
        }

        public void ShowProgressIndicator(string message, float widthScale = 1)
        {
            // Drawn at 0,0 like the centred messages; widthScale is passed straight to the
            // project.
            project.ShowProgressIndicator(0, 0, message, widthScale);
            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.ExecuteRedraw();
        }

        internal void StopAnimation()
        {
            project.StopAnimation();
        }

        /// <summary>
        /// Integration with Xamarin.Media API
        /// </summary>
        internal void EditBackgroundImage()
        {
            project.EditBackgroundImage();
            this.UserIO.ExecuteRedraw();
        }

        internal void SetBackgroundFileBytes(byte[] fileBytes)
        {
            // Passing null removes the background, which DeleteBackgroundImage relies on.
            project.SetBackgroundFileBytes(fileBytes);
            this.UserIO.RedrawLayer(DisplayLayer.Background);
            this.UserIO.ExecuteRedraw();
        }

        /// <summary>
        /// Remove background image, if any
        /// </summary>
        public void DeleteBackgroundImage()
        {
            // SetBackgroundFileBytes already repaints the background; the extra marks add the
            // interactive and whiteboard layers before a second repaint.
            SetBackgroundFileBytes(null);

            this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
            this.UserIO.RedrawLayer(DisplayLayer.Background);
            this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
            this.UserIO.ExecuteRedraw();
        }

        #region Text Tool 

        public void GetTextforTextTool(string text, int fontSize)
        {
            // With no subscriber, the null-conditional call does nothing and the text tool gets no
            // text.
            OnGetTextforTextToolEvent?.Invoke(this, new TextEventArgs(text, fontSize));
        }

        public void TextReadyForTextTool(string text, int fontSize)
        {
            // Only ExecuteRedraw is called; no layer is marked here.
            project.TextReadyForTextTool(text, fontSize);
            UserIO.ExecuteRedraw();
        }

        #endregion // Text Tool

        public void WindowSizeChanged()
        {

            // The grid is recalculated for the new size before the viewport is sent to the
            // session.
            session.GridRecalculate();
            session.SendViewport();
        }

        // convert to readable ulong in the form "123-456-789"
        public string UserReadableParticipantKey(ulong key)
        {
            // Zero returns an empty string. The custom format fills the # places from the right,
            // so 123456789 becomes 123-456-789, and a 10-digit key such as 1234567890 becomes
            // 1234-567-890, with the extra digit in the first group.
            string result = string.Empty;
            if (key != 0)
            {
                result = $"{key:###-###-###}";

            }
            return result;
        }


        #region Communication and Nework functions

        /// <summary>
        /// Incoming message - a list of Names in session - This goes to the app's UI to handle
        /// </summary>
        /// <param name="message"></param>
        internal void UserListReceived(Norritec.Shared.Network.DataBuffer message)
        {
            // Reads an Int32 count and then one UTF-16 string, both little-endian, and passes them
            // to the UI unchanged; the list is not split here.
            int count = message.DecodeInt32(ByteOrder.LittleEndian);
            string userList = message.DecodeString(DataBuffer.StringEncoding.UNICODE, ByteOrder.LittleEndian);

            UserIO.UpdateUserList(count, userList);
        }

        /// <summary>
        /// Request control of whiteboard surface
        /// </summary>
        internal void TakePen()
        {
            // The answer arrives later as PenGranted or PenRequestReject, handled by
            // PenControlReceived.
            session.SendPenControl(Defines.PenMsg.TakePen);
        }

        /// <summary>
        /// Release control of whiteboard surface
        /// </summary>
        internal void ReleasePen()
        {
            session.SendPenControl(Defines.PenMsg.ReleasePen);
        }

        internal void PenControlReceived(Norritec.Shared.Network.DataBuffer message)
        {
            // The opcode is a little-endian Int16; values outside the four handled cases are
            // ignored.
            short OpCode = message.DecodeInt16(ByteOrder.LittleEndian);
            TraceLog.WriteLineThr($">  {OpCode}");

            switch (OpCode)
            {
                case (short)Defines.PenMsg.PenGranted:     //Client can continue drawing.  Sent to client in response to TakePen message
                    session.HavePen = true;
                    UserIO.EnableTools();
                    UserIO.ShowPenRequest(0);
                    // A newly granted pen with no selected tool falls back to MultiLine.
                    if (CurrentTool == GraphicType.none) { 
                        UserIO.ChooseTool(GraphicType.MultiLine, this.CurrentTool);
                        this.CurrentTool = GraphicType.MultiLine;
                        project.ChangeTool(this.CurrentTool);
                    }
                    // The grantee stops following the presenter viewport and sends its own.
                    session.ShowPresenterViewport = false;
                    session.SendViewport();
                    this.UserIO.RedrawLayer(DisplayLayer.Whiteboard);
                    this.UserIO.ExecuteRedraw();
                    break;
                case (short)Defines.PenMsg.PenTimedOut:     //Sent to client when TakePen timer expires.  The client should stop drawing.
                    // On timeout the tools are disabled and the tool is reset to none, so the next
                    // grant selects MultiLine again.
                    session.HavePen = false;
                    UserIO.DisableTools();
                    UserIO.ShowPenRequest(1);
                    UserIO.ChooseTool(GraphicType.none, this.CurrentTool);
                    this.CurrentTool = GraphicType.none;
                    project.ChangeTool(this.CurrentTool);
                    break;
                case (short)Defines.PenMsg.PenRequestReject:     // The whiteboard is busy with other users.  The client requesting pen must wait.
                    // The pen state is unchanged; only the request indicator and a page message
                    // are updated.
                    UserIO.ShowPenRequest(2);
                    project.ShowMessageOnPage(0,0, "Pen is not available", 0);
                    this.UserIO.RedrawLayer(DisplayLayer.InteractiveGraphics);
                    this.UserIO.ExecuteRedraw();
                    break;
                case (short)Defines.PenMsg.ControlRejected:     //Server forcibly removed the client's ability to draw.  The client should stop drawing.
                    // Unlike PenTimedOut, this keeps CurrentTool as it is; only HavePen, the tool
                    // buttons and the request indicator change.
                    session.HavePen = false;
                    UserIO.DisableTools();
                    UserIO.ShowPenRequest(1);
                    break;
            }
        }

        public async void PopulateProductInfo()
        {
            // async void, so the constructor neither waits for this nor sees its exceptions. The
            // count is traced only after loading completes.
            await inAppPurchaseMgr.PopulateProductInfoAsync();
            var products = inAppPurchaseMgr.GetProductInfo();

            // GetProductInfo can return null; only a non-null result is counted.
            if (products != null)
            {
                TraceLog.WriteLine("Product Count " + products.Count.ToString());
            }
        }

        public Dictionary<string, InAppPurchaseInfo> GetProductInfo()
        {
            return inAppPurchaseMgr.GetProductInfo();
        }

        public bool GetProductItemDetails(string productID, out InAppItemDetails details)
        {
            return inAppPurchaseMgr.GetProductItemDetails(productID, out details);
        }

        /// <summary>
        /// Disables JIT optimisation for this method only. As an async void method it cannot be
        /// awaited; the user learns the outcome only through dialogs, page messages and the
        /// connection state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public async void PurchaseConsumableItem(string userName, string productID)
        {
            string server = "whiteboard-server.example:443";

            // An active paid session is re-created with the current product and no new purchase.
            // This branch uses nameOfUser rather than the userName argument.
            if (inAppPurchaseMgr.IsInPaidSession(false))
            {
                CreatePaidSession(nameOfUser, inAppPurchaseMgr.GetCurrentProductID(), server);
                return;
            }

            ShowMessageOnPage("Testing Whiteboard server connection...");

            JObject jTest = new JObject();
            jTest.Add("Version", "1");
            bool serverResult = false;
            TraceLog.WriteLine("Calling TestServerConnection ");
            // The server test runs on the thread pool. TestServerConnection returns false unless
            // the state is NotConnected, so calling this while in a session ends at the connection
            // dialog.
            await Task.Run(() => serverResult = TestServerConnection(jTest.ToString(), server));
            if ( serverResult == false) {
                UserIO.DisplayMessageDialog("Can not connect to Whiteboard server. Server may be down or internet connection problems");
                return;
            }

            TraceLog.WriteLine("Calling PurchaseConsumable");
            Task<bool> result = null;
            // result holds the purchase task, and result.Result yields its outcome, waiting for it
            // if it has not finished.
            await Task.Run(() => result = inAppPurchaseMgr.PurchaseConsumable(productID));
            TraceLog.WriteLine("PurchaseConsumable result: " + result.Result.ToString());

            // Only a successful purchase leads to CreatePaidSession; a false result shows the
            // try-later message.
            if (result.Result)
            {
                CreatePaidSession(userName, productID, server);
            }
            else
            {
                UserIO.DisplayMessageDialog("Can not purchase item at this time. Try again later.");
            }
        }

        internal async void CreatePaidSession(string userName, string productID, string server)
        {
            string paidJsonString = null;

            // An empty productID sends no JSON, so Connect_CreateSession applies its login checks
            // to the empty ID and password and stops at the fill-in dialog.
            if (!string.IsNullOrEmpty(productID))
            {
                InAppItemDetails details;
                GetProductItemDetails(productID, out details);

                JObject jInfo = new JObject();
                jInfo.Add("Version", "1");
                jInfo.Add("DeviceID", settings.deviceID);
                jInfo.Add("ProductID", productID);
                jInfo.Add("MaxParticipants", details.MaxParticipants);
                jInfo.Add("MaxSessionTime", details.MaxTime);
                // Local time is sent in the sortable "s" format, yyyy-MM-ddTHH:mm:ss, with no time
                // zone.
                jInfo.Add("LocalTime", DateTime.Now.ToString("s"));

                jInfo.Add("PlatformType", Defines.PlatformID);

                // Re-creating a session under the Free product while a paid session is active adds
                // IgnoreFreeTest to the request.
                if (inAppPurchaseMgr.IsInPaidSession(false) && productID == "Free") 
                {
                    jInfo.Add("IgnoreFreeTest", true);
                }

                paidJsonString = jInfo.ToString();
                TraceLog.Write("CreateSession JSON:" + paidJsonString);
            }
            // The connect runs on the thread pool and finishes before the state check below;
            // Connect_CreateSession sets connectionState itself.
            await Task.Run(() => Connect_CreateSession("", "", userName, server, paidJsonString));
            if (connectionState == CustomerConnectionState.Connected)
            {
                // The purchase timer starts only after a successful connect. For the Free product,
                // ads stay as the server's SubscriptionID set them.
                inAppPurchaseMgr.ConsumableStartTimer(productID);
                if (productID != "Free")
                {
                    UserIO.DisableAds();
                }

                //Timer initialized and running for session time
                countDownUITimer = new System.Threading.Timer(TimerUI_Elapsed, null, 1000, 1000);
            }
        }

        /// <summary>
        /// A method to check if the server is up and if the InAppPurchase service is working.
        /// </summary>
        public bool TestServerConnection(string jsonData, string server)
        {
            // Refuses while connecting, connected or disconnecting, returning false without
            // contacting the server.
            if (connectionState != CustomerConnectionState.NotConnected)
            {
                return false;
            }

            bool result = session.TestServerConnection(server, jsonData);
            return result;
        }

        public void PurchasedSessionExpired(object sender, EventArgs eventArgs)
        {
            TraceLog.WriteLine("Purchase Timer Expired");
            // The countdown timer is disposed first, so no tick updates the display after the
            // session closes. The expiry message is shown after disconnecting.
            if (countDownUITimer != null)
            {
                countDownUITimer.Dispose();
                countDownUITimer = null;
            }
            Disconnect_CloseSession();
            ShowMessageOnPage("Session has expired");
        }

        public bool IsInPaidSession(bool ignoreFree = false)
        {
            return inAppPurchaseMgr.IsInPaidSession(ignoreFree);
        }

        /// <summary>
        /// System.Threading.Timer callbacks run on a thread-pool thread, so UpdateCountdownTimer is
        /// called off the UI thread once per second.
        /// </summary>
        private void TimerUI_Elapsed(System.Object state)
        {
            int remain = inAppPurchaseMgr.GetTimeRemaining();

            UserIO.UpdateCountdownTimer(remain);
        }

        /// <summary>
        /// Stops the countdown and the purchase timer and zeroes the display, but leaves the
        /// connection open.
        /// </summary>
        public void CancelCurrentPaidSession()
        {
            if (countDownUITimer != null)
            {
                countDownUITimer.Dispose();
                countDownUITimer = null;
            }
            inAppPurchaseMgr.StopConsumable();
            UserIO.UpdateCountdownTimer(0);
        }

        internal Gesture[] InitPDollarGestures()
        {
            // Seven single-stroke templates of 32 points each follow. Every point uses stroke ID
            // 0, and the string given to each Gesture is the label the recognizer reports for a
            // match.
            Point[] p0 = new Point[] {
                            new Point( -0.4563942f, -0.3858059f, 0 ),
                            new Point( -0.3457153f, -0.38271f, 0 ),
                            new Point( -0.2354303f, -0.3735718f, 0 ),
                            new Point( -0.1246932f, -0.370326f, 0 ),
                            new Point( -0.0141635f, -0.363845f, 0 ),
                            new Point( 0.09633265f, -0.3579422f, 0 ),
                            new Point( 0.2070033f, -0.3559128f, 0 ),
                            new Point( 0.3167646f, -0.3610381f, 0 ),
                            new Point( 0.4221479f, -0.379614f, 0 ),
                            new Point( 0.4872816f, -0.3417528f, 0 ),
                            new Point( 0.5130888f, -0.2341002f, 0 ),
                            new Point( 0.521934f, -0.1237813f,0 ),
                            new Point( 0.5281259f, -0.01346804f, 0 ),
                            new Point( 0.5281259f, 0.09740359f, 0 ),
                            new Point( 0.521934f, 0.2070419f, 0 ),
                            new Point( 0.5064541f, 0.3133847f, 0 ),
                            new Point( 0.4391661f, 0.3760938f, 0 ),
                            new Point( 0.329055f, 0.3819959f, 0 ),
                            new Point( 0.2192017f, 0.3683108f, 0 ),
                            new Point( 0.1092905f, 0.3543337f, 0 ),
                            new Point( -0.001117289f, 0.3448442f, 0 ),
                            new Point( -0.1117327f, 0.3417482f, 0 ),
                            new Point( -0.2202136f, 0.3572281f, 0 ),
                            new Point( -0.3307787f, 0.3603241f, 0 ),
                            new Point( -0.4203873f, 0.3282195f, 0 ),
                            new Point( -0.4718741f, 0.2549272f, 0 ),
                            new Point( -0.4671195f, 0.1446009f, 0 ),
                            new Point( -0.4625861f, 0.03409163f, 0 ),
                            new Point( -0.4594902f, -0.07647344f, 0 ),
                            new Point( -0.4563942f, -0.1866142f, 0 ),
                            new Point( -0.4471062f, -0.2949702f, 0 ),
                            new Point( -0.4502022f, -0.3950922f, 0 )
                        };
            Point[] p1 = new Point[] {
                            new Point( -0.3507786f, -0.5127289f, 0 ),
                            new Point( -0.2402001f, -0.5127289f, 0 ),
                            new Point( -0.1296216f, -0.5127289f, 0 ),
                            new Point( -0.01904309f, -0.5127289f, 0 ),
                            new Point( 0.09153542f, -0.5127289f, 0 ),
                            new Point( 0.2021139f, -0.5127289f, 0 ),
                            new Point( 0.3126924f, -0.5127289f, 0 ),
                            new Point( 0.3592806f, -0.4487385f, 0 ),
                            new Point( 0.3592806f, -0.33816f, 0 ),
                            new Point( 0.3533634f, -0.2300325f, 0 ),
                            new Point( 0.3415291f, -0.1233018f, 0 ),
                            new Point( 0.3296948f, -0.0165711f, 0 ),
                            new Point( 0.3296948f, 0.0940074f, 0 ),
                            new Point( 0.3296948f, 0.2045859f, 0 ),
                            new Point( 0.3356119f, 0.3127134f, 0 ),
                            new Point( 0.3356119f, 0.423292f, 0 ),
                            new Point( 0.2890125f, 0.4872711f, 0 ),
                            new Point( 0.178434f, 0.4872711f, 0 ),
                            new Point( 0.06785549f, 0.4872711f, 0 ),
                            new Point( -0.04272301f, 0.4872711f, 0 ),
                            new Point( -0.1494537f, 0.4754367f, 0 ),
                            new Point( -0.2600322f, 0.4754367f, 0 ),
                            new Point( -0.3389443f, 0.4437703f, 0 ),
                            new Point( -0.3330271f, 0.3345886f,0 ),
                            new Point( -0.3211928f, 0.2358445f, 0 ),
                            new Point( -0.3093585f, 0.1336341f, 0 ),
                            new Point( -0.2975242f, 0.03142367f, 0 ),
                            new Point( -0.3069126f, -0.07588442f, 0 ),
                            new Point( -0.3152756f, -0.1834346f, 0 ),
                            new Point( -0.3211928f, -0.2880959f, 0 ),
                            new Point( -0.32711f, -0.3962234f, 0 ),
                            new Point( -0.32711f, -0.506802f, 0 ),
                        };        
            Point[] p2 = new Point[] {
                            new Point( -0.005822785f, -0.6035444f, 0 ),
                            new Point( -0.005822785f, -0.5712602f, 0 ),
                            new Point( -0.005822785f, -0.5389759f, 0 ),
                            new Point( -0.005822785f, -0.5066917f, 0 ),
                            new Point( -0.005822785f, -0.4744075f, 0 ),
                            new Point( -0.005822785f, -0.4421232f, 0 ),
                            new Point( -0.005822785f, -0.409839f, 0 ),
                            new Point( -0.005822785f, -0.3775548f, 0 ),
                            new Point( -0.005822785f, -0.3452706f, 0 ),
                            new Point( -0.005822785f, -0.3129863f, 0 ),
                            new Point( -0.005822785f, -0.2807021f, 0 ),
                            new Point( -0.005822785f, -0.2484179f, 0 ),
                            new Point( -0.005822785f, -0.2161337f, 0 ),
                            new Point( -0.005822785f, -0.1838495f, 0 ),
                            new Point( -0.005822785f, -0.1515652f, 0 ),
                            new Point( -0.005822785f, -0.119281f, 0 ),
                            new Point( -0.005822785f, -0.08699679f, 0 ),
                            new Point( -0.005822785f, -0.05471257f, 0 ),
                            new Point( -0.005822785f, -0.02242835f, 0 ),
                            new Point( -0.003578166f, 0.009754056f, 0 ),
                            new Point( -0.00065529f, 0.04190569f, 0 ),
                            new Point( 0.0005063294f, 0.07413723f, 0 ),
                            new Point( 0.0005063294f, 0.1064214f, 0 ),
                            new Point( 0.0005063294f, 0.1387057f, 0 ),
                            new Point( 0.0005063294f, 0.1709899f, 0 ),
                            new Point( 0.0005063294f, 0.2032741f, 0 ),
                            new Point( 0.0005063294f, 0.2355583f, 0 ),
                            new Point( 0.001212966f, 0.2677841f, 0 ),
                            new Point( 0.006520464f, 0.299629f, 0 ),
                            new Point( 0.006835443f, 0.3318872f, 0 ),
                            new Point( 0.006835443f, 0.3641714f, 0 ),
                            new Point( 0.006835443f, 0.3964556f, 0 ),
                        };
            Point[] p3 = new Point[] {
                            new Point( -0.6546489f, -0.02577483f, 0 ),
                            new Point( -0.6223207f, -0.02577483f, 0 ),
                            new Point( -0.5899923f, -0.02577483f, 0 ),
                            new Point( -0.5576641f, -0.02577483f, 0 ),
                            new Point( -0.5253358f, -0.02577483f, 0 ),
                            new Point( -0.4930076f, -0.02577483f, 0 ),
                            new Point( -0.4606793f, -0.02577483f, 0 ),
                            new Point( -0.428351f, -0.02577483f, 0 ),
                            new Point( -0.3960228f, -0.02577483f, 0 ),
                            new Point( -0.3636945f, -0.02577483f, 0 ),
                            new Point( -0.3314615f, -0.02348413f, 0 ),
                            new Point( -0.2992449f, -0.02079941f, 0 ),
                            new Point( -0.2673075f, -0.01587744f, 0 ),
                            new Point( -0.2354191f, -0.0105627f,0 ),
                            new Point( -0.2032456f, -0.007594095f, 0 ),
                            new Point( -0.1710125f, -0.00511463f, 0 ),
                            new Point( -0.1387903f, -0.002499878f, 0 ),
                            new Point( -0.1065737f, 0.0001848385f, 0 ),
                            new Point( -0.07428382f, 0.00110689f, 0 ),
                            new Point( -0.04195555f, 0.00110689f, 0 ),
                            new Point( -0.009823736f, 0.004653769f, 0 ),
                            new Point( 0.0224032f, 0.006483233f, 0 ),
                            new Point( 0.05469224f, 0.007113243f, 0 ),
                            new Point( 0.08677086f, 0.01112307f, 0 ),
                            new Point( 0.1190533f, 0.01185958f, 0 ),
                            new Point( 0.1513815f, 0.01185958f, 0 ),
                            new Point( 0.1837098f, 0.01185958f, 0 ),
                            new Point( 0.2160381f, 0.01185958f, 0 ),
                            new Point( 0.2483663f, 0.01185958f, 0 ),
                            new Point( 0.2806946f, 0.01185958f, 0 ),
                            new Point( 0.3130229f, 0.01185958f, 0 ),
                            new Point( 0.3453511f, 0.01185958f, 0 )
                        };
            Point[] p4 = new Point[] {
                            new Point( -0.07462209f, -0.464076f, 0 ),
                            new Point( -0.1743366f, -0.4396679f, 0 ),
                            new Point( -0.2636107f, -0.4009152f, 0 ),
                            new Point( -0.3379567f, -0.3331917f, 0 ),
                            new Point( -0.3991254f, -0.2505828f, 0 ),
                            new Point( -0.432238f, -0.1556177f, 0 ),
                            new Point( -0.4585485f, -0.05383909f, 0 ),
                            new Point( -0.4719731f, 0.04931302f, 0 ),
                            new Point( -0.4719731f, 0.156814f, 0 ),
                            new Point( -0.445612f, 0.2573914f, 0 ),
                            new Point( -0.39572f, 0.330626f, 0 ),
                            new Point( -0.3209805f, 0.402811f, 0 ),
                            new Point( -0.2324009f, 0.4616432f, 0 ),
                            new Point( -0.1393943f, 0.5108869f, 0 ),
                            new Point( -0.03592455f, 0.5293015f, 0 ),
                            new Point( 0.0700131f, 0.535924f, 0 ),
                            new Point( 0.1627672f, 0.5028114f, 0 ),
                            new Point( 0.2554824f, 0.4545867f, 0 ),
                            new Point( 0.33833f, 0.4048958f, 0 ),
                            new Point( 0.4119278f, 0.3341423f, 0 ),
                            new Point( 0.4684242f, 0.2515627f, 0 ),
                            new Point( 0.5147818f, 0.1570685f, 0 ),
                            new Point( 0.5280269f, 0.05505385f, 0 ),
                            new Point( 0.5201313f, -0.04940347f, 0 ),
                            new Point( 0.489607f, -0.1501873f, 0 ),
                            new Point( 0.4313271f, -0.2322879f, 0 ),
                            new Point( 0.361966f, -0.2990111f, 0 ),
                            new Point( 0.2784638f, -0.3626457f, 0 ),
                            new Point( 0.1807688f, -0.4026057f, 0 ),
                            new Point( 0.07996219f, -0.4309634f, 0 ),
                            new Point( -0.02284873f, -0.4508309f, 0 ),
                            new Point( -0.1276022f, -0.4574535f, 0 )
                        };
            Point[] p5 = new Point[] {
                            new Point( 0.1603133f, -0.3953413f, 0 ),
                            new Point( 0.05900876f, -0.4096954f, 0 ),
                            new Point( -0.036629f, -0.3772841f, 0 ),
                            new Point( -0.1152388f, -0.3111768f, 0 ),
                            new Point( -0.1853647f, -0.2359711f, 0 ),
                            new Point( -0.2448986f, -0.1514896f, 0 ),
                            new Point( -0.2978883f, -0.06267008f, 0 ),
                            new Point( -0.3476472f, 0.02806159f, 0 ),
                            new Point( -0.3847038f, 0.1244401f, 0 ),
                            new Point( -0.4156299f, 0.2229973f, 0 ),
                            new Point( -0.4234187f, 0.3260425f, 0 ),
                            new Point( -0.3973888f, 0.4257144f, 0 ),
                            new Point( -0.3305663f, 0.5032454f, 0 ),
                            new Point( -0.2341885f, 0.5401437f, 0 ),
                            new Point( -0.1322461f, 0.5497214f, 0 ),
                            new Point( -0.0301002f, 0.5354832f,0 ),
                            new Point( 0.06909647f, 0.5063187f, 0 ),
                            new Point( 0.1625334f, 0.4624858f, 0 ),
                            new Point( 0.2424789f, 0.396634f, 0 ),
                            new Point( 0.3158322f, 0.3235389f, 0 ),
                            new Point( 0.378869f, 0.2415725f, 0 ),
                            new Point( 0.4246694f, 0.1489072f, 0 ),
                            new Point( 0.4571664f, 0.05131874f, 0 ),
                            new Point( 0.4730553f, -0.05038722f, 0 ),
                            new Point( 0.4667942f, -0.1528018f, 0 ),
                            new Point( 0.4314194f, -0.2494477f, 0 ),
                            new Point( 0.37023f, -0.3325031f, 0 ),
                            new Point( 0.2865943f, -0.3920095f, 0 ),
                            new Point( 0.1901102f, -0.428994f, 0 ),
                            new Point( 0.08822396f, -0.4449571f, 0 ),
                            new Point( -0.01513568f, -0.4454908f, 0 ),
                            new Point( -0.1171986f, -0.4288342f, 0 )
                        };
            Point[] p6 = new Point[] {
                            new Point( -0.06263161f, -0.4842631f, 0 ),
                            new Point( -0.09121717f, -0.3945064f, 0 ),
                            new Point( -0.119684f, -0.303632f, 0 ),
                            new Point( -0.147736f, -0.214741f, 0 ),
                            new Point( -0.1831997f, -0.1265589f, 0 ),
                            new Point( -0.221876f, -0.04101867f, 0 ),
                            new Point( -0.2717802f, 0.03803405f, 0 ),
                            new Point( -0.3331987f, 0.1103041f, 0 ),
                            new Point( -0.3985974f, 0.1717027f, 0 ),
                            new Point( -0.459222f, 0.2443273f, 0 ),
                            new Point( -0.4833298f, 0.2906363f, 0 ),
                            new Point( -0.3895551f, 0.2741024f, 0 ),
                            new Point( -0.2944824f, 0.2677369f, 0 ),
                            new Point( -0.199063f, 0.2677369f, 0 ),
                            new Point( -0.1038651f, 0.2717369f, 0 ),
                            new Point( -0.008445702f, 0.2717369f, 0 ),
                            new Point( 0.08697373f, 0.2717369f, 0 ),
                            new Point( 0.1821716f, 0.2757369f, 0 ),
                            new Point( 0.2756582f, 0.2911669f, 0 ),
                            new Point( 0.370336f, 0.2957369f, 0 ),
                            new Point( 0.4644572f, 0.3037369f, 0 ),
                            new Point( 0.4624276f, 0.2651492f, 0 ),
                            new Point( 0.4063707f, 0.1922427f, 0 ),
                            new Point( 0.3476222f, 0.1179908f, 0 ),
                            new Point( 0.2855174f, 0.04596046f, 0 ),
                            new Point( 0.2230608f, -0.02572442f, 0 ),
                            new Point( 0.1654207f, -0.1002107f, 0 ),
                            new Point( 0.1045885f, -0.1706026f, 0 ),
                            new Point( 0.0591758f, -0.2504557f, 0 ),
                            new Point( 0.01847989f, -0.33004f, 0 ),
                            new Point( -0.03007708f, -0.4037085f, 0 ),
                            new Point( -0.0746316f, -0.4802621f, 0 )
                        };


            // The constructor stores this array as session.TrainingSet.
            return new Gesture[] {
                            new Gesture (p0, "Rectangle"),
                            new Gesture (p1, "HRectangle"),
                            new Gesture (p2, "Line"),
                            new Gesture (p3, "VLine"),
                            new Gesture (p4, "Ellipse"),
                            new Gesture (p5, "Ellipse2"),
                            new Gesture (p6, "Triangle")
            };
        }

        #endregion // Communication
    }
}
