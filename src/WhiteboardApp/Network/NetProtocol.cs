using System;
using System.Net.WebSockets;
using System.Threading;

namespace Norritec.Shared.Network
{
    public enum ProtocolType
    {
        WebSocket
    }

    /// <summary>
    /// One WebSocket channel (wss:// when secure). The same object can be connected again after Close,
    /// or while still open (the old channel is closed first). Sends are serialised, so any thread may send
    /// while another one waits in Receive.
    /// </summary>
    public class NetProtocol
    {
        private WebSocket socket;
        private readonly object sendLock = new object();

        public NetProtocol(ProtocolType type)
        {
        }

        /// <summary>
        /// A channel the server side has already accepted.
        /// </summary>
        public NetProtocol(WebSocket accepted)
        {
            socket = accepted;
        }

        public bool IsConnected
        {
            get { WebSocket ws = socket; return ws != null && ws.State == WebSocketState.Open; }
        }

        public bool Connect(string host, int port, int timeout, bool secure)
        {
            Close();
            ClientWebSocket ws = new ClientWebSocket();
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
                {
                    ws.ConnectAsync(new Uri((secure ? "wss://" : "ws://") + host + ":" + port + "/"), cts.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                ws.Dispose();
                return false;
            }
            socket = ws;
            return true;
        }

        /// <summary>
        /// Sends the bytes as one binary WebSocket message.
        /// </summary>
        public bool Send(byte[] bytes)
        {
            WebSocket ws = socket;
            if (ws == null)
            {
                return false;
            }
            lock (sendLock)
            {
                try
                {
                    ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads up to count bytes of the incoming stream. Returns the number read, or -1 when the channel is
        /// closed, fails, or the token is cancelled (a cancelled read aborts the channel).
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count, CancellationToken token)
        {
            WebSocket ws = socket;
            if (ws == null)
            {
                return -1;
            }
            try
            {
                WebSocketReceiveResult result = ws.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), token).GetAwaiter().GetResult();
                return result.MessageType == WebSocketMessageType.Close ? -1 : result.Count;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public bool Close()
        {
            WebSocket ws = Interlocked.Exchange(ref socket, null);
            if (ws == null)
            {
                return true;
            }
            try
            {
                lock (sendLock)
                {
                    using (CancellationTokenSource cts = new CancellationTokenSource(1000))
                    {
                        ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception)
            {
            }
            ws.Dispose();
            return true;
        }
    }
}
