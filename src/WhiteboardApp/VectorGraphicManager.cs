/*
 * Drives the network side of a whiteboard session through ConnectionManager. Creating a session
 * connects over http, then joins the worker over websocket as organizer; joining uses a
 * participant key and clears the organizer flag, which ReconnectSession later receives. Both start
 * the message queue with NetworkReceiveMessages as callback, which reads a leading Int16 message
 * type and hands the buffer to WhiteboardApp. The outgoing helpers encode the message type,
 * graphic type and optional values into a DataBuffer and drop the message when not connected.
 * Failures are kept in LastCustomerSessionError unless the connection manager reports its own.
 */
using Norritec.Shared.Network;
using System;
using Norritec.Shared.Graphics;
using Norritec.Shared.Pointer;
using Norritec.Shared.Utilities;
using Norritec.VgmMessage;
using Norritec.WhiteboardApp.ConnectionMgmt;

namespace Norritec.WhiteboardApp
{
    public class VectorGraphicManager
    {
        /// <summary>
        /// Starts true and returns to true on close; only JoinCustomerSession sets it false.
        /// </summary>
        private bool isOrganizer = true;
        public bool IsOrganizer { get { return isOrganizer; } }

        // Connection management
        ConnectionManager iNetwork = new ConnectionManager();
        SessionInfo SessInfo;
        ulong ParticipantKey;
        /// <summary>
        /// Fallback error text returned by GetLastCustomerSessionError when the connection manager
        /// has none.
        /// </summary>
        string LastCustomerSessionError;

        // Viewports.
        private Viewport2D LocalViewport;

        // Sessions.
        WhiteboardApp WbApp;

        // Constructor
        public VectorGraphicManager(WhiteboardApp wbApp)
        {
            WbApp = wbApp;
        }
        // Session...
        // Create a session with custom service.
        public SessionInfo CreateCustomerSession(string userID, string userPWD, string userName, string Url, string jsonData = null)
        {
            // Create new session and connects to the web server (http).
            SessInfo = iNetwork.CreateSession(userID, userPWD, Url, jsonData);
            // When the http step fails, the invalid SessionInfo is returned as is, with the error
            // saved for GetLastCustomerSessionError.
            if (!SessInfo.Valid)
            {
                LastCustomerSessionError = iNetwork.GetLastError();
                return SessInfo;
            }

            SessInfo.UserName = userName;

            // Change connection to websocket and join the worker.
            // Connection is established in this call.
            string msg = iNetwork.JoinSessionWorker(SessInfo.WorkerUrl, SessInfo.OrganizerKey, SessInfo.UserName);
            // An empty reply from the worker join marks the session invalid, so callers check
            // Valid rather than null. The receive queue starts only when the join answered.
            if (string.IsNullOrEmpty(msg))
            {
                SessInfo.Valid = false;
            }
            else
            {
                isOrganizer = true;
                // Start worker thread to receive messages.
                StartNetworkReceiveThread(NetworkReceiveMessages);
            }

            return SessInfo;
        }

        // Join an existing session.
        public string JoinCustomerSession(string userName, ulong participantKey, string Url = null)                    
        {
            // Join existing session based on parameters.
            string result = iNetwork.JoinSession(Url, participantKey, userName);
            // On failure the error is saved, the connection is closed and null is returned; on
            // success the reply string goes back to the caller.
            if (string.IsNullOrEmpty(result))
            {
                LastCustomerSessionError = iNetwork.GetLastError();

                // Changing this to break the session.
                iNetwork.CloseSession();

                return null;
            }

            // isOrganizer false makes ReconnectCustomerSession reconnect in the participant role.
            ParticipantKey = participantKey;
            isOrganizer = false;
            // Start worker thread to receive messages.
            StartNetworkReceiveThread(NetworkReceiveMessages);

            return result;
        }

        // Close the current session.
        public bool CloseCustomerSession()
        {
            // Reset before the null check, so the flag returns to organizer even when no
            // connection exists.
            isOrganizer = true;
            if (iNetwork == null) return true;

            bool okay = iNetwork.CloseSession();

            if (!okay)
                LastCustomerSessionError = iNetwork.GetLastError();

            return okay;

        }

        public void CancelCustomerOperation()
        {
            if (iNetwork != null)
                iNetwork.CancelOperation();
        }

        // Queueing callbacks.
        void StartNetworkReceiveThread(Action<DataBuffer> callback)
        {
            TraceLog.WriteLineThr("> starting Queue & receive thread");
            iNetwork.StartMessageQueue(callback);
        }

        public bool ReconnectCustomerSession()
        {
            TraceLog.WriteLineThr(">");

            if (iNetwork == null)
            {
                LastCustomerSessionError = "*****Vgm.ReconnectCustomerSession(): The Network object doesn't exist.";
                TraceLog.WriteLineThr($"Return = false: {LastCustomerSessionError}.");
                return false;
            }

            // Passes the role recorded by the last create or join.
            bool okay = iNetwork.ReconnectSession(IsOrganizer);
            TraceLog.WriteLineThr($"<Return = {okay}.");

            return okay;
        }

        void RunReconnectSession()
        {
            TraceLog.WriteLineThr(">");

            // Recovery is left to WhiteboardApp; reached when the server sends
            // VgmClientDisconnect.
            WbApp.RecoverCustomerSession();

            TraceLog.WriteLineThr("<");

        }


        // A way to find out what happened.
        public string GetLastCustomerSessionError()
        {
            // The connection manager's current error takes priority over the stored one; with
            // neither, an empty string is returned.
            if (iNetwork != null && iNetwork.GetLastError() != string.Empty)
                return iNetwork.GetLastError();
            if (LastCustomerSessionError != null)
                return LastCustomerSessionError;
            return string.Empty;
        }

        public void SetViewport(Viewport2D localViewport)
        {
            LocalViewport = localViewport;
        }
        /// <summary>
        /// SetViewport must have been called first. The message carries the message type,
        /// ViewportPositionUpdate, a zero UInt32 parameter and the left, top, right and bottom
        /// edges; when there is no connection the send result is discarded.
        /// </summary>
        public void SendViewport()
        {

            DataBuffer viewportMessage = DataBuffer.CreateBuffer(100,
                (Int16)VgmMessageType.VgmGraphicObject,
                (Int16)GraphicType.ViewportPositionUpdate,
                (UInt32)0, // Parameter of type UInt32
                LocalViewport.LocalViewportLeft,
                LocalViewport.LocalViewportTop,
                LocalViewport.LocalViewportRight,
                LocalViewport.LocalViewportBottom
                );

            SendGraphic(viewportMessage);

        }

        public bool Refresh()
        {
            TraceLog.WriteLineThr(">");

            if (iNetwork == null) return false;
            if (!iNetwork.IsConnected) return false;

            // Refresh request: the message type, then QueryFileInfo, with no payload. An incoming
            // VgmReqRefresh is ignored by NetworkReceiveMessages.
            DataBuffer message = new DataBuffer(10);
            message.EncodeInt16((short)VgmMessageType.VgmReqRefresh);
            message.EncodeInt16((short)GraphicType.QueryFileInfo);

            TraceLog.WriteLineThr("<");
            return iNetwork.SendMessage(message);
        }

        public bool SendGraphic(DataBuffer message)
        {
            if (iNetwork == null) return false;
            if (!iNetwork.IsConnected) return false;

            return iNetwork.SendMessage(message);
        }

        /// <summary>
        /// Layout: Int16 message type, Int16 graphic type, Int32 value.
        /// </summary>
        public bool SendGraphic(GraphicType type, int value)
        {
            if (iNetwork == null) return false;
            if (!iNetwork.IsConnected) return false;

            DataBuffer message = new DataBuffer(10);
            message.EncodeInt16((short)VgmMessageType.VgmGraphicObject);
            message.EncodeInt16((short)type);
            message.EncodeInt32(value);

            return iNetwork.SendMessage(message);
        }

        /// <summary>
        /// Same layout without the value.
        /// </summary>
        public bool SendGraphic(GraphicType type)
        {
            if (iNetwork == null) return false;
            if (!iNetwork.IsConnected) return false;

            DataBuffer message = new DataBuffer(10);
            message.EncodeInt16((short)VgmMessageType.VgmGraphicObject);
            message.EncodeInt16((short)type);

            return iNetwork.SendMessage(message);
        }

        //----------------------------------------------------------------------------
        // Network messages
        //----------------------------------------------------------------------------
        public void NetworkReceiveMessages(DataBuffer message)
        {
            // The leading Int16 selects the handler; the same buffer is then passed on for the
            // remaining fields.
            VgmMessageType msgType = (VgmMessageType)message.DecodeInt16();

            TraceLog.WriteLineThr("VgmMessageType:" + msgType.ToString() + " Length=" + message.EndPosition.ToString());
            switch (msgType)
            {
                case VgmMessageType.VgmReqRefresh:
                    break;

                case VgmMessageType.VgmGraphicObject:
                    WbApp.ReceiveGraphicObject(message);
                    break;

                case VgmMessageType.VgmTouchIndicator:
                    WbApp.ReceiveTouchHereIndicator(message);
                    break;

                // The following messages are broadcasted from the server to all participants,
                case VgmMessageType.VgmFreezeSession:
                    // Freeze and thaw take the same path, repainting the whiteboard layer.
                    WbApp.UserIO.RedrawLayer(DisplayLayer.Whiteboard); // remove soft and hard
                    WbApp.UserIO.ExecuteRedraw();
                    break;

                case VgmMessageType.VgmThawSession:
                    WbApp.UserIO.RedrawLayer(DisplayLayer.Whiteboard); // remove soft and hard
                    WbApp.UserIO.ExecuteRedraw();
                    break;

                case VgmMessageType.VgmClientDisconnect:
                    TraceLog.WriteLineThr("VgmMessageType.VgmClientDisconnect: Channel disconnected: Reconnect.");
                    // An unplanned drop makes WhiteboardApp try to recover, while VgmSessionEnd
                    // below closes the session instead.
                    RunReconnectSession();
                    break;

                case VgmMessageType.VgmSessionEnd:
                    TraceLog.WriteLineThr("VgmMessageType.VgmSessionEnd: Channel disconnected.");
                    WbApp.Disconnect_CloseSession();
                    break;

                case VgmMessageType.VgmUserList:
                    TraceLog.WriteLineThr("VgmMessageType.VgmUserList:");
                    WbApp.UserListReceived(message);
                    break;

                case VgmMessageType.VgmPenControl:
                    TraceLog.WriteLineThr("VgmMessageType.VgmUserList:");
                    WbApp.PenControlReceived(message);
                    break;

                default:
                    // Logs the raw number of the unhandled type.
                    TraceLog.WriteLineThr("VgmMessageType: unknown: " + ((int)(msgType)).ToString() + " Length=" + message.Length.ToString());
                    break;

            }
        }

        /// <summary>
        /// Returns without sending when not connected and ignores the send result.
        /// </summary>
        internal void SendPenControl(Defines.PenMsg penControl)
        {
            if (iNetwork == null) return;
            if (!iNetwork.IsConnected) return;

            DataBuffer message = new DataBuffer(10);
            message.EncodeInt16((short)VgmMessageType.VgmPenControl);
            message.EncodeInt16((short)penControl);
            iNetwork.SendMessage(message);
        }

        internal bool TestServerConnection(string url, string jsonData)
        {
            // Goes straight to the connection manager, without the null and connection checks that
            // the send helpers make.
            return iNetwork.TestServerConnection(url, jsonData);
        }
    }
}
