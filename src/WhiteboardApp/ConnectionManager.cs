/*
 * Runs the client side of a whiteboard session over one WebSocket NetProtocol connection held in
 * Net. Setup is a chain of blocking request/reply exchanges: Connect parses host:port, opens the
 * socket and checks protocol version 1. CreateSession then gets keys and a worker URL from a
 * manager, while JoinSession asks the manager for the worker and then joins it. After a join,
 * StartMessageQueue starts a receive thread that fills a blocking queue and a handler thread that
 * feeds the callback. LastError, the OperationCanceled flag and stopQueueThread are shared by
 * these steps and threads.
 */
using Android.App;
using Norritec.Shared.Network;
using Norritec.Shared.Utilities;
using Norritec.VgmMessage;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Norritec.WhiteboardApp.ConnectionMgmt
{
    /// <summary>
    /// Manages communications with a Network Server for a single or multiple sessions.
    ///     The thin interface for higher-level objects (Organizer, Present, Participant)
    /// </summary>
    class ConnectionManager : IDisposable
    {
        /// <summary>
        /// Passed to Connect by the session methods; Connect's own parameter of this name defaults
        /// to false, so only calls that pass this field request a secure connection.
        /// </summary>
        private readonly bool useSecureConnection = true;
        /// <summary>
        /// Replaced on each StartMessageQueue; the receive thread adds to it and the handler thread
        /// takes from it.
        /// </summary>
        private BlockingCollection<DataBuffer> messageQueue;
        private Action<DataBuffer> messageCallback;
        /// <summary>
        /// Shared between threads: CloseChannel and DisposeNetwork set it, while StartMessageQueue
        /// and ReconnectSession clear it. The handler loop checks it after each timed take.
        /// </summary>
        private bool stopQueueThread;
        /// <summary>
        /// Bounds the reply waits in FindSessionWorker and JoinSessionWorker only; the other reads
        /// call ReadMessage without it.
        /// </summary>
        private const int ReceiveTimeout = 9000; // ms
        private const int ConnectTimeOut = 15000; // ms
        /// <summary>
        /// Bounds each wait for a queued message, and so how long the handler thread takes to
        /// notice stopQueueThread.
        /// </summary>
        private const int MessageQueueTimeout = 1000; // ms

        protected string ManagerUrl = "";
        /// <summary>
        /// Both keys start as all ones; CreateSession stores both from the manager reply, and
        /// JoinSession stores the participant key.
        /// </summary>
        protected ulong OrganizerKey = 0xFFFFFFFFFFFFFFFF;
        protected ulong ParticipantKey = 0xFFFFFFFFFFFFFFFF;
        /// <summary>
        /// Set only after a successful worker join, so ReconnectSession rejoins under the name the
        /// worker accepted.
        /// </summary>
        protected string UserName = string.Empty;
        //** Internal interface to the network plumbing and application protocol functions

        protected NetProtocol Net;

        /// <summary>
        /// Constructor for Network Server
        /// </summary>
        public ConnectionManager()
        {
            CreateNetwork();
        }


        // Thread to handle offline message queue
        private Thread queueHandlerThread;
        // Thread to receive network messages and to post them to the message queue
        private Thread networkReceiveThread;

        /// <summary>
        /// Set by CancelOperation and reset at the start of CreateSession and JoinSession; the
        /// session methods poll it between blocking steps through CheckCancel.
        /// </summary>
        protected bool OperationCanceled;

        #region Interface

        /// <summary>
        /// Requires Net to be non-null, which it is not after DisposeNetwork; Connections performs
        /// that null check instead.
        /// </summary>
        public bool IsConnected { get { return Net.IsConnected; } }

        /// <summary>
        /// Gets the count of network connections.
        /// </summary>
        /// <returns>1 = connected 1 channel, 0 = connected 0 channels</returns>
        public int Connections()
        {
            // Reports at most one channel: 0 when there is no network object or it is
            // disconnected, otherwise 1.
            if (Net != null)
            {
                if (!Net.IsConnected)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                return 0;
            }
        }

        void IDisposable.Dispose()
        {
            DisposeNetwork();
        }

        protected bool CreateNetwork()
        {
            if (Net == null)
            {
                // Reuses an existing network object, so repeated calls keep the same connection;
                // only after DisposeNetwork clears Net is a new one made.
                Net = new NetProtocol(ProtocolType.WebSocket);
            }

            return Net != null; // true
        }

        protected bool DisposeNetwork()
        {
            if (Net != null)
            {
                Net.Close();
                Net = null;
            }
            // Also tells the handler thread to leave its loop after its current timed wait.
            stopQueueThread = true;
            return true;
        }

        protected string LastError = null;
        /// <summary>
        /// Gets the last error for this class.
        /// </summary>
        public string GetLastError()
        {
            // Gives callers an empty string instead of null when no error is recorded.
            if (LastError == null)
            {
                return String.Empty;
            }
            return LastError;
        }

        /// <summary>
        /// Sends a network message.
        /// </summary>
        public bool SendMessage(DataBuffer message)
        {
            // Every request in this class goes through here, so all of them use
            // SendDataWithHeader's framing on the current Net.
            this.LastError = null;
            SharedProtocol.SendDataWithHeader(this.Net, message);
            return true;
        }

        public virtual void StartMessageQueue(Action<DataBuffer> callback)
        {
            TraceLog.WriteLineThr(">");
            // Cleared before either thread starts; if an earlier close had left it set, the
            // handler's loop would end after its first pass.
            stopQueueThread = false;

            // internal message queue for storing received network messages
            messageCallback = callback;
            // A new queue on each call, so messages left in an earlier queue are not handed to the
            // new callback.
            messageQueue = new BlockingCollection<DataBuffer>();
            queueHandlerThread = new Thread(MessageQueueHandler);
            queueHandlerThread.Name = "MsgQueueHandlerThread";
            queueHandlerThread.Start();

            // Thread to receive incoming network messages. Uses blocking I/O
            networkReceiveThread = new Thread(NetworkReceiveMessageHandler);
            networkReceiveThread.Name = "NetworkReceiveThread";
            networkReceiveThread.Start();
        }

        // Internal method for reading network messages and passing them to a message handler (callback)
        public void NetworkReceiveMessageHandler()
        {
            TraceLog.WriteLineThr(">");
            // Keeps its own reference, so the loop goes on using this connection even after
            // DisposeNetwork sets the field to null.
            NetProtocol net = Net;
            // This loop does not read stopQueueThread; it ends only when the connection reports
            // disconnected or ReadMessage returns null.
            while (net.IsConnected)
            {
                // Blocking I/O:
                DataBuffer message = SharedProtocol.ReadMessage(net);
                if (message == null)   // response indicating no more messages
                    break;
                // Add does not wait here because the collection was created without a capacity
                // bound.
                messageQueue.Add(message);
            }

            TraceLog.WriteLineThr("<");
        }

        // Message queue handler. Only this thread will access GUI objects and call application functionality
        public void MessageQueueHandler()
        {
            TraceLog.WriteLineThr(">");

            // Without a callback the thread returns at once, and messages added to the queue are
            // never taken.
            if (messageCallback == null)
            {
                TraceLog.WriteLineThr("Message Callback not set. Exiting.");
                return;
            }
            // A do-while, so at least one take is tried even if stopQueueThread was set just
            // before the thread began.
            do
            {
                // Blocking call to get next message. But with timeout so can exit
                DataBuffer message;
                // TryTake returns false after MessageQueueTimeout (1000 ms) with no message, which
                // lets the loop recheck stopQueueThread; callbacks run one at a time in queue
                // order on this thread.
                if (messageQueue.TryTake(out message, MessageQueueTimeout))
                {
                    // Invoke applications message handling
                    messageCallback(message);
                }
            } while (!this.stopQueueThread);

            TraceLog.WriteLineThr("<");
        }

        public bool CloseChannel()
        {
            this.LastError = null;

            // Used both after one-shot manager exchanges and to end a live session; setting
            // stopQueueThread has no effect when no queue threads are running.
            this.Net.Close();
            stopQueueThread = true; // close both message handler threads
            return true;
        }

        public void CancelOperation()
        {
            this.LastError = null;
            // Only sets the flag; the flag does not interrupt a read that is already in progress,
            // and operations see it at their next CheckCancel.
            this.OperationCanceled = true;
            TraceLog.WriteLineThr("> CancelOperation called. Function is empty");
        } // method: CancelOperation()

        /// <summary>
        /// Checks global cancel flag. Same as public method
        /// </summary>
        /// <returns>True if cancel occurs</returns>
        protected bool CheckCancel()
        {
            // The flag stays set after it is seen; only CreateSession and JoinSession reset it, so
            // Connect calls from the other methods keep failing until one of those runs.
            if (this.OperationCanceled)
            {
                this.LastError = "Operation canceled.";
                return true;
            }
            return false;
        }
        #endregion Interface

        #region Connection

        /// <summary>
        /// Connects to a server at a specific URL. Tries to open the connection using Connect timeout.
        /// </summary>
        /// <param name="UrlString">The URL of the server formatted as IP-or-name:port-number</param>
        /// <param name="waitTime">How long to try before return error.</param>
        protected bool Connect(string UrlString, int waitTime, bool useSecureConnection = false)
        {
            LastError = null;
            string ip = String.Empty;
            int port = 0;

            TraceLog.WriteLineThr("> UrlString=" + UrlString);

            if (String.IsNullOrEmpty(UrlString))
            {
                LastError = "Internal Error. ConnectionManager.Connect(): URL connection string is null.";
                TraceLog.WriteLineThr(LastError);
                return false;
            }
            try
            {
                // Splits on every colon and uses only the first two parts: "host:8080" gives ip
                // "host" and port 8080. A string with no colon or a non-numeric port throws, and
                // the exception is reported through LastError.
                string[] ipport = UrlString.Split(':');
                ip = ipport[0];
                port = int.Parse(ipport[1]);
            }
            catch (Exception e)
            {
                LastError = String.Format("Internal Error. ConnectionManager.Connect(): '{0}': Exception parsing the Uri or Uri missing port: {1}.", UrlString, e.ToString());
                return false;
            }

            // Checked after parsing and before opening the socket, so a pending cancel avoids the
            // connect wait.
            if (this.CheckCancel())
            {
                return false;
            }

            if (!Net.Connect(ip, port, waitTime, useSecureConnection))
            {
                LastError = "Failed to connect to server. Server may down. Check your Internet settings or try again.";
                TraceLog.WriteLineThr(LastError);
                return false;
            }
            // Once the socket is open, version 1 is sent and the server's version must validate;
            // on failure false is returned without setting LastError.
            SharedProtocol.SendProtocolVersion(Net, 1);
            if (!SharedProtocol.ValidateProtocolVersion(Net, 1))
                return false;

            TraceLog.WriteLineThr("< Connected");
            return true;
        }

        #endregion Connection

        #region Session Creation
        /// <summary>
        /// A session Manager method: Creates a session on the Session Manager server.
        /// </summary>
        /// <param name="userID">The User's GUID.</param>
        /// <param name="userPWD">The users's password.</param>
        /// <param name="Url">The Session Manager server URL.</param>
        /// <param name="jsonData">Optional JSON data</param>
        /// <returns>Session connection information. The caller should check LastError</returns>
        public SessionInfo CreateSession(string userID, string userPWD, string Url, string jsonData = null)
        {
            LastError = null;
            // Resetting the cancel flag here keeps a cancel from an earlier operation from
            // aborting this one.
            OperationCanceled = false;
            // Returned on every path; callers can tell success only by Valid, which is set only
            // when a MsgCreateSession reply is decoded.
            SessionInfo sessionInfo = new SessionInfo();

            TraceLog.WriteLineThr(">");

            if (String.IsNullOrEmpty(Url))
            {
                LastError = "Internal Error: Missing server address.";
                TraceLog.WriteLineThr(LastError);
                return sessionInfo;
            }
            if (Net == null)
            {
                LastError = "Internal Error: The network is null.";
                TraceLog.WriteLineThr(LastError);
                return sessionInfo;
            }

            if (CheckCancel())
            {
                return sessionInfo;
            }

            if (!Connect(Url, ConnectTimeOut, useSecureConnection))
            {
                return sessionInfo;
            }

            // From here on, each cancel check closes the open manager connection before returning.
            if (CheckCancel())
            {
                this.Net.Close();
                return sessionInfo;
            }

            // Two request forms, told apart by the Int16 after the message type: form 1 sends
            // userID and userPWD, and form 2 sends only jsonData.
            if (string.IsNullOrEmpty(jsonData))
            {
                // Send Create Session request
                if (!SendMessage(DataBuffer.CreateBuffer(
                    200,
                    (Int16)VgmMessageType.MsgCreateSession, (Int16)1, userID, userPWD
                   )))
                {
                    LastError = "Failed in sending a request to the server to create a session";
                    return sessionInfo;
                }
            }
            else
            {
                // Send Create Session with json data request
                if (!SendMessage(DataBuffer.CreateBuffer(
                    2048,
                    (Int16)VgmMessageType.MsgCreateSession, (Int16)2, jsonData
                   )))
                {
                    LastError = "Failed in sending a request to the server to create a session";
                    return sessionInfo;
                }
            }

            if (CheckCancel())
            {
                this.Net.Close();
                return sessionInfo;
            }

            // Read the reply message - blocking I/O.
            DataBuffer replyMsg = SharedProtocol.ReadMessage(this.Net);

            if (replyMsg == null)
            {
                this.Net.Close();
                LastError = "*****Organizer.CreateSession(): Failed to receive a new session key from the Manager in time.";
                return sessionInfo;
            }
            if (CheckCancel())
            {
                this.Net.Close();
                return sessionInfo;
            }

            // The manager channel is closed before decoding; the reply is already held in
            // replyMsg.
            if (!this.CloseChannel())
            {
                LastError = "Internal Error. Can't close Manager channel: ";
            }

            // Reply layout: an Int16 type comes first. MsgERROR then carries an Int32 code, while
            // MsgCreateSession carries the worker URL, organizer key, participant key and JSON, in
            // that order.
            if (replyMsg != null)
            {
                int MsgType = replyMsg.DecodeInt16();
                if (MsgType == (Int16)VgmMessageType.MsgERROR)
                {
                    int ErrType = replyMsg.DecodeInt32();
                    // Only MAX_SESSIONS_ERROR gets a message; other error codes and reply types
                    // return an invalid SessionInfo with no LastError text.
                    if (ErrType == (Int32)VgmMessageError.MAX_SESSIONS_ERROR)
                    {
                        LastError = "Sessions used up for the day. Try again tomorrow or purchase session time";
                    }
                }
                else if (MsgType == (Int16)VgmMessageType.MsgCreateSession)
                {
                    sessionInfo.WorkerUrl = replyMsg.DecodeString();
                    sessionInfo.OrganizerKey = replyMsg.DecodeUInt64();
                    sessionInfo.ParticipantKey = replyMsg.DecodeUInt64();
                    sessionInfo.JsonData = replyMsg.DecodeString();
                    sessionInfo.Valid = true;
                    // The keys and manager URL are kept so that ReconnectSession can later look up
                    // and rejoin the worker.
                    this.OrganizerKey = sessionInfo.OrganizerKey;
                    this.ParticipantKey = sessionInfo.ParticipantKey;
                    this.ManagerUrl = Url;
                    return sessionInfo;
                }
            }

            return sessionInfo;

        }

        /// <summary>
        /// Does not reset OperationCanceled, so a cancel left from an earlier operation makes
        /// Connect fail here.
        /// </summary>
        internal bool TestServerConnection(string url, string jsonData)
        {
            if (!Connect(url, ConnectTimeOut, useSecureConnection))
            {
                TraceLog.WriteLineThr("Connect failed");
                return false;
            }

            if (CheckCancel())
            {
                this.Net.Close();
                return false;
            }

            // Buffer size grows with the JSON text at two bytes per character plus 8; for example,
            // a 10-character string gives 28.
            int size = 8 + jsonData.Length * 2;
            // Send a test request to the server
            if (!SendMessage(DataBuffer.CreateBuffer(
              size,
                (Int16)VgmMessageType.MsgTestServerConnetion, (Int16)1, jsonData
               )))
            {
                LastError = "Failed in sending a test request to the server";
                return false;
            }

            // Read the reply message - blocking I/O.
            DataBuffer replyMsg = SharedProtocol.ReadMessage(this.Net);
            // CloseChannel here also sets stopQueueThread.
            if (replyMsg == null)
            {
                CloseChannel();
                return false;
            }

            if (CheckCancel())
            {
                this.Net.Close();
                return false;
            }

            if (!this.CloseChannel())
            {
                LastError = "Internal Error. Can't close channel: ";
            }

            // The reply must be MsgTestServerConnetion followed by an Int16 SUCCESS_MSG; with &&,
            // the second field is read only when the type matches.
            if (replyMsg.DecodeInt16() == (Int16)VgmMessageType.MsgTestServerConnetion && replyMsg.DecodeInt16() == (Int16)VgmMessageError.SUCCESS_MSG)
            {
                return true;
            }

            return false;
        }

        #endregion Session Creation

        #region Session Connection
        /// <summary>
        /// A session Participant method: Asks the Session Manager for the URL of the Session Worker node for the Session.
        /// </summary>
        /// <param name="managerUrl">The session manager URL.</param>
        /// <param name="participantKey">The Session participant key.</param>
        /// <param name="workerUrl">The session worker node URL to return.</param>
        /// <returns></returns>
        protected bool FindSessionWorker(string managerUrl, ulong participantKey, out string workerUrl)
        {
            TraceLog.WriteLineThr(">");

            // An out parameter must be assigned on every path; null is what callers get on
            // failure.
            workerUrl = null;
            int channel = -1; // this one is for tracing
            TraceLog.WriteLineThr(String.Format(">managerUrl = {0}: Key = {1}: out workerUrl", managerUrl, participantKey));
            if (!Connect(managerUrl, ConnectTimeOut, useSecureConnection))
            {
                this.LastError = "Failed to connect to server. Check your network or Internet settings.";
                TraceLog.WriteLineThr("<" + LastError);
                return false;
            }

            TraceLog.WriteLineThr(String.Format("Chan {0}: Connected. Creating Join Session message: Key = {1}.",
                channel, participantKey));

            // Build Message
            DataBuffer message = DataBuffer.CreateBuffer(100, // guess but safe since participant name not yet sent ever
                (Int16)VgmMessageType.MsgJoinSession, participantKey, (Int16)1, "Participant test string");
            // Send Message
            if (!this.SendMessage(message))
            {
                this.Net.Close();
                this.LastError = "Error occurred while sending message \"Join Session\" to server.";
                TraceLog.WriteLineThr("<" + LastError);
                return false;
            }

            // Wait for a reply.
            TraceLog.WriteLineThr("Receiving reply message.");
            // Waits at most ReceiveTimeout (9000 ms) for the manager's reply.
            DataBuffer replyMsg = SharedProtocol.ReadMessage(this.Net, ReceiveTimeout);
            if (replyMsg == null)
            {
                this.Net.Close();
                this.LastError = "Did not receive a reply to the Join Session request.";
                TraceLog.WriteLineThr("<" + LastError);
                return false;
            }

            // Process reply: check for success or failure reply, get the Worker URL
            Int16 replyType = replyMsg.DecodeInt16();
            TraceLog.WriteLineThr("Received message type = " + replyType);
            if (replyType != (Int16)VgmMessageType.MsgJoinSession)
            {
                LastError = "Received the wrong message type in reply to the Join Session request to the Manager: " + replyType + ". Software update may be required.";
                TraceLog.WriteLineThr(LastError);
                this.Net.Close();
                return false;
            }

            // After the type, an Int32 status follows: 0 means the session is unknown, and any
            // other value is followed by the worker URL string.
            if (replyMsg.DecodeInt32() == 0)
            {
                TraceLog.WriteLineThr(String.Format("Received non-success (0) reply: Closing manager channel {0}.", channel));
                this.Net.Close();
                LastError = "No such Session exists. Organizer may have not started the session yet or check your session ID and try again.";
                TraceLog.WriteLineThr(LastError);
                return false;
            }
            else
            {
                workerUrl = replyMsg.DecodeString();
                if (workerUrl == null)
                {
                    TraceLog.WriteLineThr(String.Format("Chan {0}: Received worker url is null: Closing manager channel {0}.", channel));
                    this.Net.Close();
                    channel = -1;
                    LastError = "*****ConnMgr..FindSessionWorker(): Received a null Worker URL in reply to the Join Session request to the Manager. No such Session exists.";
                    TraceLog.WriteLineThr("<workerUrl = null: Return = false. Error=" + LastError);
                    return false;
                }
                else
                {
                    TraceLog.WriteLineThr("Success: workerUrl=" + workerUrl + "  --  Closing manager channel=" + channel);
                }
            }
            return true;  // success!! store returned worker Url in argument "out" workerUrl 
        }

        public string JoinSessionWorker(string WorkerUrl, UInt64 key, string userName)
        {
            TraceLog.WriteLineThr("WorkerUrl = " + WorkerUrl + " : Key = " + key);
            // Checked before connecting because Connect uses Net directly.
            if (Net == null)
            {
                LastError = "Internal Error. ConnectionManager:JoinSessionWorker(): The network is null.";
                TraceLog.WriteLineThr("<" + LastError);
                return null;
            }
            if (!Connect(WorkerUrl, ConnectTimeOut, useSecureConnection))
            {
                LastError = "Could not connect to the server (worker). Details: " + WorkerUrl;
                TraceLog.WriteLineThr("<" + LastError);
                return null;
            }

            // The join buffer below is sized from the name at sizeof(char), which is 2 bytes per
            // character, plus 16; for example, a 5-character name gives 26.
            TraceLog.WriteLineThr("Successfully established a connection to the Worker.");


            // Build Message
            DataBuffer message = DataBuffer.CreateBuffer(16 + userName.Length * sizeof(char), // guess for the user name field
                (Int16)VgmMessageType.MsgJoinSessionWorker, key, (Int16)1, userName);
            // Cancel is checked between building, sending and receiving; each cancel path closes
            // the worker connection that is now open.
            if (CheckCancel())
            {
                TraceLog.WriteLineThr("<Canceled.");
                Net.Close();
                return null;
            }
            if (!SendMessage(message)) // Send message.
            {
                Net.Close();
                LastError = String.Format("Failed to send a Join Session message to the Worker at {0}.", WorkerUrl);
                TraceLog.WriteLineThr("<" + LastError);
                return null;
            }

            if (CheckCancel())
            {
                TraceLog.WriteLineThr("<Cancelled.");
                Net.Close();
                return null;
            }

            // Wait for a reply.
            DataBuffer replyMsg = SharedProtocol.ReadMessage(this.Net, ReceiveTimeout);
            // The reply was awaited for at most ReceiveTimeout.
            if (replyMsg == null)
            {
                Net.Close();
                LastError = String.Format("Failed to receive a reply from the Worker {0} to a Join Session message. Check Internet settings or Server may be down.", WorkerUrl);
                TraceLog.WriteLineThr(LastError);
                return null;
            }

            if (CheckCancel())
            {
                TraceLog.WriteLineThr("<Cancelled.");
                Net.Close();
                return null;
            }

            // Process reply: check for success or failure reply.
            Int16 replyType = replyMsg.DecodeInt16();
            if (replyType != (Int16)VgmMessageType.MsgJoinSessionWorker)
            {
                // With &&, the Int32 code is read only for MsgERROR replies, and it is compared
                // against MAX_USERS_REACHED cast to Int16.
                if (replyType == (Int16)VgmMessageType.MsgERROR &&
                    replyMsg.DecodeInt32() == (Int16)VgmMessageError.MAX_USERS_REACHED)
                {
                    LastError = "Can not join. Max participants reached.";
                    TraceLog.WriteLineThr(LastError);
                    Net.Close();
                    return null;
                }
                // Any other wrong reply type gets the generic wrong-session message.
                LastError = String.Format("Received a failure message in reply to the Join Session request to the Worker {0}. This is the wrong session ID or the session hasn't started yet.", WorkerUrl);
                TraceLog.WriteLineThr(" *** Not a Join Session message. Received:" + (VgmMessageType)replyType);
                Net.Close();
                return null;
            }
            // After the type, a status of 1 means the join succeeded; any other value fails. The
            // JSON string that follows is returned to the caller.
            if (replyMsg.DecodeInt32() != 1)
            {
                Net.Close();
                LastError = String.Format("Received a failure message in reply to the Join Session request to the Worker {0}. This is the wrong session ID or the session hasn't started yet.", WorkerUrl);
                TraceLog.WriteLineThr(LastError);
                return null;
            }
            // Get return value.
            string json= replyMsg.DecodeString();
            // Stored only on success, so a reconnect reuses the accepted name.
            this.UserName = userName;
            TraceLog.WriteLineThr("<");
            // Null on every failure path; on success the worker connection stays open on Net for
            // StartMessageQueue to read from.
            return json;  // success!!
        }

        public string JoinSession(string managerUrl, ulong participantKey, string userName)
        {
            LastError = null;
            OperationCanceled = false;
            // The key and manager URL are stored before any check, so ReconnectSession uses them
            // even if this join fails.
            this.ParticipantKey = participantKey;
            this.ManagerUrl = managerUrl;
            if (Net == null)
            {
                LastError = "*****Participant.JoinSession(): The network is null.";
                return null;
            }

            // Two steps: the manager lookup gives the worker URL, then the same participantKey
            // joins that worker.
            if (!FindSessionWorker(managerUrl, participantKey, out string WorkerUrl))
            {
                return null;
            }

            return JoinSessionWorker(WorkerUrl, participantKey, userName);
        }

        public bool ReconnectSession(bool isOrganizer)
        {
            TraceLog.WriteLineThr(">");
            // Logically switch to the Manager and reconnect to the worker
            this.LastError = null;
            // JoinKey becomes the organizer key for organizers, but the manager lookup below uses
            // ParticipantKey in both cases.
            ulong JoinKey = this.ParticipantKey;
            if (isOrganizer)
                JoinKey = this.OrganizerKey;


            // The current worker connection is closed before the manager lookup and the rejoin run
            // on Net.
            if (!CloseSession())  // close current connection
            {
                TraceLog.WriteLineThr("<CloseSession() returned false: Return = false.");
                return false;
            }

            if (!FindSessionWorker(this.ManagerUrl, ParticipantKey, out string WorkerUrl))
            {
                TraceLog.WriteLineThr("<FindSessionWorker() returned false: Return = false.");
                return false;
            }

            // JoinSessionWorker returns null on failure; an empty JSON reply is treated as a
            // failure too.
            if (string.IsNullOrEmpty(JoinSessionWorker(WorkerUrl, JoinKey, UserName)))
            {
                TraceLog.WriteLineThr("<JoinSessionWorker() returned -1: Return = false.");
                return false;
            }
            // CloseSession stopped both message threads: the queue thread that runs this reconnect goes on, with a new receive thread
            stopQueueThread = false;
            // Only the receive thread is restarted, and it adds to the existing messageQueue, so
            // the handler thread must still be running to deliver messages.
            networkReceiveThread = new Thread(NetworkReceiveMessageHandler);
            networkReceiveThread.Start();

            TraceLog.WriteLineThr("<Return = true."); ;
            return true;
        }

        /// <summary>
        /// Clears LastError, then closes the channel and stops both message loops through
        /// CloseChannel.
        /// </summary>
        public bool CloseSession()
        {
            TraceLog.WriteLineThr(">");
            this.LastError = null;
            return CloseChannel();
        }

        #endregion Session Connection
    } // Class: ConnectionManager
}
