using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CynoVik.Client
{
    /// <summary>
    /// The local server the mobile remote (companion app) pairs with (README, protocol notes): a
    /// WebSocket on the LAN control port of every interface. A phone connects with the pairing
    /// token in the query string; any other token is refused before the upgrade. Each phone gets
    /// every snapshot broadcast (the window broadcasts one when a phone connects). Its ptt.start,
    /// ptt.stop and admin.* messages are raised on its connection's thread.
    /// </summary>
    internal sealed class MobileRemoteServer : IDisposable
    {
        /// <summary>
        /// A phone repeats ptt.start while its button is held; a hold not repeated for this long
        /// belongs to a phone that went silent.
        /// </summary>
        public static readonly TimeSpan HoldTimeout = TimeSpan.FromMilliseconds(1500);
        private const int HandshakeTimeoutMs = 5000;
        private const int CloseTimeoutMs = 1000;

        private readonly TcpListener listener;
        private readonly string token;
        private readonly List<Phone> phones = new List<Phone>();
        private volatile bool disposed;

        public event Action<int> PttStartReceived;
        public event Action<int> PttStopReceived;
        public event Action<Dictionary<string, object>, string> AdminCommandReceived;
        public event Action ClientsChanged;

        public MobileRemoteServer(int port, string token)
        {
            this.token = token ?? "";
            listener = new TcpListener(IPAddress.Any, port);
        }

        public int ClientCount { get { lock (phones) return phones.Count; } }

        public void Start()
        {
            listener.Start();
            LocalHttpServer.StartAcceptLoop(listener, "CynoVik Mobile Remote", Serve);
        }

        public void Broadcast(string snapshotJson)
        {
            lock (phones) foreach (Phone phone in phones) phone.Send(snapshotJson);
        }

        /// <summary>
        /// The watchdog's rule: a phone's PTT hold, last repeated at lastHoldTicks (UTC), is
        /// released once no phone is connected or it has not been repeated within HoldTimeout.
        /// </summary>
        public bool HoldExpired(long lastHoldTicks)
        {
            return ClientCount == 0 || DateTime.UtcNow.Ticks - lastHoldTicks > HoldTimeout.Ticks;
        }

        private void Serve(TcpClient tcp)
        {
            Phone phone = null;
            try
            {
                NetworkStream stream = tcp.GetStream();
                stream.ReadTimeout = HandshakeTimeoutMs;
                string head = LocalHttpServer.ReadRequestHead(stream);
                string key = LocalHttpServer.HeaderValue(head, "Sec-WebSocket-Key");
                string status = key.Length == 0 ? "400 Bad Request" : (token.Length == 0 || QueryToken(head) != token ? "401 Unauthorized" : null);
                if (status != null)
                {
                    LocalHttpServer.WriteAscii(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                stream.ReadTimeout = Timeout.Infinite;
                phone = new Phone(LocalHttpServer.AcceptWebSocket(stream, head));
                lock (phones)
                {
                    if (disposed) return;
                    phones.Add(phone);
                }
                Raise(ClientsChanged);
                string text;
                while (!disposed && (text = LocalHttpServer.ReceiveText(phone.Socket, CancellationToken.None)) != null) Handle(text);
            }
            catch (Exception ex)
            {
                if (!disposed) CrashLog.Info("Mobile remote connection ended: " + ex.GetBaseException().Message);
            }
            finally
            {
                bool removed;
                lock (phones) removed = phones.Remove(phone);
                if (phone != null) phone.Close();
                tcp.Close();
                if (removed && !disposed) Raise(ClientsChanged);
            }
        }

        private void Handle(string text)
        {
            try
            {
                Dictionary<string, object> message = JsonUtil.Object(text);
                string type = JsonUtil.GetString(message, "type");
                int netId = JsonUtil.GetInt(message, "netId");
                Action<int> ptt = type == "ptt.start" ? PttStartReceived : (type == "ptt.stop" ? PttStopReceived : null);
                Action<Dictionary<string, object>, string> admin = AdminCommandReceived;
                if (ptt != null && netId > 0) ptt(netId);
                else if (type.StartsWith("admin.", StringComparison.Ordinal) && admin != null) admin(message, type);
            }
            catch (Exception ex)
            {
                // A bad message or a failing handler must not end the phone's connection.
                CrashLog.Write(ex);
            }
        }

        private static void Raise(Action handler)
        {
            if (handler != null) handler();
        }

        /// <summary>
        /// The token parameter of the request line's query: "GET /?token=abc HTTP/1.1" gives "abc".
        /// </summary>
        private static string QueryToken(string head)
        {
            string target = head.Split(' ').Length > 1 ? head.Split(' ')[1] : "";
            int query = target.IndexOf('?');
            if (query < 0) return "";
            foreach (string pair in target.Substring(query + 1).Split('&'))
            {
                if (pair.StartsWith("token=", StringComparison.Ordinal)) return Uri.UnescapeDataString(pair.Substring(6));
            }
            return "";
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { listener.Stop(); } catch { }
            List<Phone> open;
            lock (phones)
            {
                open = new List<Phone>(phones);
                phones.Clear();
            }
            foreach (Phone phone in open) phone.Close();
        }

        private sealed class Phone
        {
            public readonly WebSocket Socket;
            // One send may be outstanding on a WebSocket, so every send is chained after the last.
            private Task sendTail = Task.FromResult(0);

            public Phone(WebSocket socket)
            {
                Socket = socket;
            }

            public void Send(string text)
            {
                byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                lock (this)
                {
                    sendTail = sendTail.ContinueWith(_ => Socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None), TaskScheduler.Default).Unwrap();
                }
            }

            public void Close()
            {
                Task close;
                lock (this)
                {
                    sendTail = close = sendTail.ContinueWith(_ => Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived ? Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None) : Task.FromResult(0), TaskScheduler.Default).Unwrap();
                }
                try { close.Wait(CloseTimeoutMs); } catch { }
                Socket.Abort();
            }
        }
    }
}
