// Stand-in for the Norritec Whiteboard's session manager and session worker servers: one process plays both,
// over secure WebSockets, with the framing and message values of the client's SharedProtocol and VgmMessage code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using Norritec.Shared.Network;
using Norritec.VgmMessage;
using Norritec.WhiteboardApp;

namespace WhiteboardServer
{
    public sealed class SessionServer : IDisposable
    {
        private const int ProtocolVersion = 1;

        private class Member
        {
            public NetProtocol Net;
            public string Name;
            public bool IsOrganizer;
            public string TimeConnectedUTC;
        }

        private class Session
        {
            public ulong OrganizerKey;
            public ulong ParticipantKey;
            public int MaxParticipants;
            public int SubscriptionID;
            public bool Ended;
            public Member Pen;
            public readonly List<Member> Members = new List<Member>();
            public readonly List<DataBuffer> Page = new List<DataBuffer>();   // every graphic message, for a newcomer's refresh
        }

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string workerHost;
        private readonly object sync = new object();
        private readonly Dictionary<ulong, Session> sessions = new Dictionary<ulong, Session>();   // by both keys
        private readonly List<NetProtocol> channels = new List<NetProtocol>();

        /// <summary>
        /// Listens on the loopback port (0 = any free port); tells clients "workerHost:Port" as the worker address.
        /// </summary>
        public SessionServer(int port, X509Certificate2 certificate, string workerHost)
        {
            this.certificate = certificate;
            this.workerHost = workerHost;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "Accept" }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// The SubscriptionID a free session gets (2: the app shows ads); a paid one gets 1.
        /// </summary>
        public int FreeSubscriptionID { get; set; } = 2;

        private string WorkerUrl { get { return workerHost + ":" + Port; } }

        /// <summary>
        /// The certificate setup-host.sh made: server.crt and server.key in the folder.
        /// </summary>
        public static X509Certificate2 LoadCertificate(string folder)
        {
            return X509Certificate2.CreateFromPemFile(Path.Combine(folder, "server.crt"), Path.Combine(folder, "server.key"));
        }

        public void Dispose()
        {
            listener.Stop();
            lock (sync)
            {
                foreach (NetProtocol net in channels.ToList())
                {
                    net.Close();
                }
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "Client" }.Start();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(TcpClient client)
        {
            NetProtocol net = null;
            try
            {
                using (client)
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate);
                    if (!AcceptWebSocket(ssl))
                    {
                        return;
                    }
                    net = new NetProtocol(WebSocket.CreateFromStream(ssl, new WebSocketCreationOptions { IsServer = true }));
                    lock (sync)
                    {
                        channels.Add(net);
                    }
                    if (!SharedProtocol.ValidateProtocolVersion(net, ProtocolVersion))
                    {
                        return;
                    }
                    SharedProtocol.SendProtocolVersion(net, ProtocolVersion);
                    DataBuffer request = SharedProtocol.ReadMessage(net);
                    if (request != null)
                    {
                        Dispatch(net, request);
                    }
                    while (SharedProtocol.ReadMessage(net) != null)
                    {
                        // the client closes the manager channel when it is done with it
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("WhiteboardServer: connection ended: " + e.Message);
            }
            finally
            {
                if (net != null)
                {
                    net.Close();
                    lock (sync)
                    {
                        channels.Remove(net);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers 101 with the Sec-WebSocket-Accept of its key.
        /// </summary>
        private static bool AcceptWebSocket(Stream stream)
        {
            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || request.Length > 8192)
                {
                    return false;
                }
                request.Append((char)b);
            }
            string key = request.ToString().Split("\r\n")
                .Where(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring(18).Trim()).FirstOrDefault();
            if (key == null)
            {
                return false;
            }
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            stream.Flush();
            return true;
        }

        private void Dispatch(NetProtocol net, DataBuffer request)
        {
            switch ((VgmMessageType)request.DecodeInt16())
            {
                case VgmMessageType.MsgTestServerConnetion:
                    Send(net, (short)VgmMessageType.MsgTestServerConnetion, (short)VgmMessageError.SUCCESS_MSG);
                    break;
                case VgmMessageType.MsgCreateSession:
                    CreateSession(net, request);
                    break;
                case VgmMessageType.MsgJoinSession:
                    ulong participantKey = request.DecodeUInt64();
                    bool found;
                    lock (sync)
                    {
                        found = sessions.TryGetValue(participantKey, out Session session) && session.ParticipantKey == participantKey;
                    }
                    if (found)
                    {
                        Send(net, (short)VgmMessageType.MsgJoinSession, 1, WorkerUrl);
                    }
                    else
                    {
                        Send(net, (short)VgmMessageType.MsgJoinSession, 0);
                    }
                    break;
                case VgmMessageType.MsgJoinSessionWorker:
                    ulong key = request.DecodeUInt64();
                    request.DecodeInt16();
                    RunMember(net, key, request.DecodeString());
                    break;
            }
        }

        /// <summary>
        /// Create: variant 2 carries the client's JSON (ProductID, MaxParticipants). This stand-in has no login
        /// accounts, so variant 1 (login ID and password) is refused.
        /// </summary>
        private void CreateSession(NetProtocol net, DataBuffer request)
        {
            Session session = new Session();
            try
            {
                if (request.DecodeInt16() != 2)
                {
                    throw new InvalidDataException("login sessions are not offered");
                }
                JsonElement json = JsonDocument.Parse(request.DecodeString()).RootElement;
                session.MaxParticipants = json.GetProperty("MaxParticipants").GetInt32();
                session.SubscriptionID = json.GetProperty("ProductID").GetString() == "Free" ? FreeSubscriptionID : 1;
            }
            catch (Exception)
            {
                Send(net, (short)VgmMessageType.MsgERROR, (int)VgmMessageError.REQUEST_REFUSED);
                return;
            }
            lock (sync)
            {
                do
                {
                    session.ParticipantKey = (ulong)Random.Shared.NextInt64(100000000, 1000000000);
                    session.OrganizerKey = (ulong)Random.Shared.NextInt64(1000000000000, long.MaxValue);
                }
                while (sessions.ContainsKey(session.ParticipantKey) || sessions.ContainsKey(session.OrganizerKey));
                sessions[session.ParticipantKey] = session;
                sessions[session.OrganizerKey] = session;
            }
            Send(net, (short)VgmMessageType.MsgCreateSession, WorkerUrl, session.OrganizerKey, session.ParticipantKey, SessionJson(session));
        }

        private static string SessionJson(Session session)
        {
            return JsonSerializer.Serialize(new { SubscriptionID = session.SubscriptionID });
        }

        /// <summary>
        /// The worker: joins the member to the session by its key and serves its messages until it leaves.
        /// </summary>
        private void RunMember(NetProtocol net, ulong key, string name)
        {
            Member member = new Member { Net = net, Name = name, TimeConnectedUTC = DateTime.UtcNow.ToString("o") };
            Session session;
            lock (sync)
            {
                if (!sessions.TryGetValue(key, out session) || session.Ended)
                {
                    Send(net, (short)VgmMessageType.MsgERROR, (int)VgmMessageError.REQUEST_REFUSED);
                    return;
                }
                member.IsOrganizer = key == session.OrganizerKey;
                if (!member.IsOrganizer && session.Members.Count(m => !m.IsOrganizer) >= session.MaxParticipants)
                {
                    Send(net, (short)VgmMessageType.MsgERROR, (int)VgmMessageError.MAX_USERS_REACHED);
                    return;
                }
                Send(net, (short)VgmMessageType.MsgJoinSessionWorker, 1, SessionJson(session));
                session.Members.Add(member);
                if (member.IsOrganizer && session.Pen == null)
                {
                    session.Pen = member;   // the organizer holds the pen first
                }
                SendUserList(session, session.Members);
            }

            DataBuffer message;
            while ((message = SharedProtocol.ReadMessage(net)) != null)
            {
                lock (sync)
                {
                    Receive(session, member, message);
                }
            }

            lock (sync)
            {
                session.Members.Remove(member);
                if (session.Pen == member)
                {
                    session.Pen = null;
                }
                if (member.IsOrganizer)
                {
                    session.Ended = true;
                    sessions.Remove(session.OrganizerKey);
                    sessions.Remove(session.ParticipantKey);
                    foreach (Member other in session.Members)
                    {
                        Send(other.Net, (short)VgmMessageType.VgmSessionEnd);
                    }
                }
                else
                {
                    SendUserList(session, session.Members);
                }
            }
        }

        private void Receive(Session session, Member member, DataBuffer message)
        {
            switch ((VgmMessageType)message.DecodeInt16())
            {
                case VgmMessageType.VgmGraphicObject:
                    session.Page.Add(message);
                    Relay(session, member, message);
                    break;
                case VgmMessageType.VgmTouchIndicator:
                    Relay(session, member, message);
                    break;
                case VgmMessageType.VgmReqRefresh:
                    foreach (DataBuffer graphic in session.Page)
                    {
                        SharedProtocol.SendDataWithHeader(member.Net, graphic);
                    }
                    SendUserList(session, new[] { member });
                    break;
                case VgmMessageType.VgmPenControl:
                    Defines.PenMsg request = (Defines.PenMsg)message.DecodeInt16();
                    if (request == Defines.PenMsg.TakePen && session.Pen != member)
                    {
                        if (session.Pen != null)
                        {
                            Send(session.Pen.Net, (short)VgmMessageType.VgmPenControl, (short)Defines.PenMsg.PenTimedOut);
                        }
                        session.Pen = member;
                        Send(member.Net, (short)VgmMessageType.VgmPenControl, (short)Defines.PenMsg.PenGranted);
                    }
                    else if (request == Defines.PenMsg.ReleasePen)
                    {
                        if (session.Pen == member)
                        {
                            session.Pen = null;
                        }
                        Send(member.Net, (short)VgmMessageType.VgmPenControl, (short)Defines.PenMsg.PenTimedOut);
                    }
                    SendUserList(session, session.Members);
                    break;
            }
        }

        /// <summary>
        /// Hands the message on, unchanged, to the session's other members.
        /// </summary>
        private static void Relay(Session session, Member sender, DataBuffer message)
        {
            foreach (Member other in session.Members.Where(m => m != sender))
            {
                SharedProtocol.SendDataWithHeader(other.Net, message);
            }
        }

        private static void SendUserList(Session session, IEnumerable<Member> to)
        {
            string json = JsonSerializer.Serialize(new
            {
                Clients = session.Members.Select(m => new
                {
                    ClientName = m.Name,
                    HasPen = m == session.Pen,
                    TimeConnectedUTC = m.TimeConnectedUTC,
                    IsParticipant = !m.IsOrganizer
                })
            });
            foreach (Member member in to)
            {
                Send(member.Net, (short)VgmMessageType.VgmUserList, session.Members.Count, json);
            }
        }

        private static void Send(NetProtocol net, params object[] values)
        {
            SharedProtocol.SendDataWithHeader(net, DataBuffer.CreateBuffer(64, values));
        }
    }
}
