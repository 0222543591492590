/*
 * Runs voice over a connected UDP socket. Connect resolves the endpoint, sends a udp.join control
 * datagram and blocks until udp.joined. It then marks the transport open and starts a ping timer
 * and a background receive thread. Voice datagrams go straight to BinaryReceived; control
 * datagrams are JSON after a zero byte, built by Control and read by ControlMessage. sync guards
 * udp, pingTimer, open and finished. The first of Close or Dispose sets finished and tears
 * everything down, and only Close raises Closed. The ping timer also closes the session after 15 s
 * with no datagram.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CynoVik.Client
{
    // Voice over UDP to the backend's UDP voice endpoint (see README, protocol notes). Byte 0 of a
    // datagram is 0 for a JSON control message and the net id (1..255) for a voice packet.
    internal sealed class UdpVoiceTransport : IDisposable
    {
        private const int JoinTimeoutMs = 5000;
        private const int PingIntervalMs = 5000;
        private const int SilenceTimeoutMs = 15000;

        private readonly object sync = new object();
        private UdpClient udp;
        private Timer pingTimer;
        /// <summary>
        /// Written by the receive thread and read by the timer thread, so it is accessed only
        /// through Interlocked.
        /// </summary>
        private long lastReceiveTicks;
        /// <summary>
        /// True only between a successful join and shutdown; Send refuses to send while it is
        /// false.
        /// </summary>
        private bool open;
        // Set once the transport has closed or been disposed: no further Closed event.
        private bool finished;

        public event Action<byte[]> BinaryReceived;
        public event Action<string> Closed;

        public bool IsOpen { get { lock (sync) return open; } }

        public void Connect(string endpoint, string token, string guildId, string userId, string displayName, List<int> netIds, bool orgLink)
        {
            string host;
            int port;
            ParseEndpoint(endpoint, out host, out port);
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            // An IPv4 address is preferred, otherwise the first result is used; an empty result
            // makes addresses[0] throw.
            IPAddress address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
            UdpClient client = new UdpClient(address.AddressFamily);
            lock (sync)
            {
                // Dispose already ran, so the new socket is closed at once.
                if (finished)
                {
                    client.Close();
                    throw new ObjectDisposedException("UdpVoiceTransport");
                }
                // The socket is stored before the blocking join, so a Dispose during the join
                // closes it and unblocks the wait.
                udp = client;
            }
            try
            {
                // Connecting a UDP socket fixes the default destination for Send without an
                // endpoint and makes the operating system drop datagrams from any other source.
                client.Connect(address, port);
                byte[] join = Control(new Dictionary<string, object>
                {
                    { "type", "udp.join" }, { "token", token ?? "" }, { "guildId", guildId ?? "" }, { "userId", userId ?? "" },
                    { "displayName", displayName ?? "" }, { "netIds", netIds ?? new List<int>() }, { "orgLink", orgLink }
                });
                // The join is sent once and not retried; losing it or its answer ends in the join
                // timeout.
                client.Send(join, join.Length);
                WaitForJoined(client);
                // Zero means no timeout, so the receive thread blocks until data arrives or the
                // socket closes.
                client.Client.ReceiveTimeout = 0;
                lock (sync)
                {
                    // Checked again because Dispose may have run while the join was pending.
                    if (finished) throw new ObjectDisposedException("UdpVoiceTransport");
                    open = true;
                    // Seeding the time makes the silence limit count from the join rather than
                    // from zero.
                    Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                    // The first ping goes out PingIntervalMs after the join, then every
                    // PingIntervalMs.
                    pingTimer = new Timer(OnPingTimer, null, PingIntervalMs, PingIntervalMs);
                }
            }
            catch
            {
                // Dispose sets finished, so a failed connect raises no Closed event; the original
                // exception is rethrown.
                Dispose();
                throw;
            }
            CrashLog.Info("UDP voice joined. Endpoint=" + host + ":" + port + " Nets=" + (netIds == null ? 0 : netIds.Count) + " OrgLink=" + orgLink);
            // The thread captures this socket rather than reading the field, which shutdown sets
            // to null.
            Thread receiver = new Thread(delegate() { ReceiveLoop(client); });
            receiver.IsBackground = true;
            receiver.Name = "CynoVik UDP Voice Receive";
            receiver.Start();
        }

        public bool SendAudioPacket(byte[] clientPacket)
        {
            // A null or empty packet returns false without touching the socket.
            return clientPacket != null && clientPacket.Length > 0 && Send(clientPacket);
        }

        public void SendNetSync(List<int> netIds)
        {
            // Whether the send succeeded is not reported to the caller.
            Send(Control(new Dictionary<string, object> { { "type", "udp.nets" }, { "netIds", netIds ?? new List<int>() } }));
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Setting finished here means a later Close, including one from the receive loop's
                // socket error, raises no event.
                finished = true;
                ShutdownLocked();
            }
        }

        // The endpoint arrives as udp://host:port or, normalized like the backend URL, as
        // https://host:port; only host and port count.
        private static void ParseEndpoint(string endpoint, out string host, out int port)
        {
            string rest = (endpoint ?? "").Trim();
            int scheme = rest.LastIndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) rest = rest.Substring(scheme + 3);
            int slash = rest.IndexOf('/');
            if (slash >= 0) rest = rest.Substring(0, slash);
            int colon = rest.LastIndexOf(':');
            // colon <= 0 rejects an empty host. The port must parse and lie in 1..65535.
            if (colon <= 0 || !int.TryParse(rest.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                throw new ArgumentException("The UDP voice endpoint has no host and port: " + endpoint);
            host = rest.Substring(0, colon).Trim('[', ']');
        }

        private static void WaitForJoined(UdpClient client)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(JoinTimeoutMs);
            IPEndPoint from = null;
            for (;;)
            {
                // The remaining time is recomputed on every pass, so ignored datagrams never
                // extend the 5 s deadline.
                int remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0) throw new TimeoutException("The UDP voice server did not answer the join within 5 s.");
                client.Client.ReceiveTimeout = remainingMs;
                byte[] datagram;
                try
                {
                    datagram = client.Receive(ref from);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                {
                    continue;
                }
                // Voice datagrams and other control messages before the answer are ignored.
                Dictionary<string, object> message = ControlMessage(datagram);
                string type = JsonUtil.GetString(message, "type");
                if (type == "udp.joined") return;
                // An explicit error answer fails the join with the server's message.
                if (type == "error") throw new InvalidOperationException("UDP voice join failed: " + JsonUtil.GetString(message, "message"));
            }
        }

        private void ReceiveLoop(UdpClient client)
        {
            IPEndPoint from = null;
            try
            {
                for (;;)
                {
                    byte[] datagram = client.Receive(ref from);
                    // Every datagram, whether voice, control or empty, counts as a sign of life
                    // for the silence check.
                    Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                    if (datagram.Length == 0) continue;
                    // A non-zero first byte marks voice; the whole datagram, net id byte included,
                    // goes to the handler.
                    if (datagram[0] != 0)
                    {
                        Action<byte[]> handler = BinaryReceived;
                        // A failing handler is logged and does not stop the loop.
                        try { if (handler != null) handler(datagram); }
                        catch (Exception ex) { CrashLog.Write(ex); }
                        continue;
                    }
                    Dictionary<string, object> message = ControlMessage(datagram);
                    // Only "error" control messages act here; any other control message is
                    // ignored.
                    if (JsonUtil.GetString(message, "type") == "error")
                    {
                        Close("UDP voice server error: " + JsonUtil.GetString(message, "message"));
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // After Dispose the closed socket ends the loop here too; Close then does nothing.
                Close("Socket closed.");
            }
        }

        private void OnPingTimer(object state)
        {
            long silentTicks = DateTime.UtcNow.Ticks - Interlocked.Read(ref lastReceiveTicks);
            // 15000 ms times 10000 ticks per millisecond is compared against ticks elapsed since
            // the last datagram.
            if (silentTicks > SilenceTimeoutMs * TimeSpan.TicksPerMillisecond)
            {
                Close("No datagram from the UDP voice server for 15 s.");
                return;
            }
            // The ping goes out on the timer thread; a failed send closes the transport through
            // Send.
            Send(Control(new Dictionary<string, object> { { "type", "udp.ping" } }));
        }

        private bool Send(byte[] datagram)
        {
            UdpClient client;
            // The socket is read under the lock, but the send itself happens outside it.
            lock (sync) client = open ? udp : null;
            if (client == null) return false;
            try
            {
                // A partial send counts as a failure.
                return client.Send(datagram, datagram.Length) == datagram.Length;
            }
            catch (Exception)
            {
                // Any send exception closes the whole transport with a reason.
                Close("Socket closed.");
                return false;
            }
        }

        private void Close(string reason)
        {
            lock (sync)
            {
                // Only the first caller proceeds, so Closed is raised at most once.
                if (finished) return;
                finished = true;
                ShutdownLocked();
            }
            CrashLog.Info("UDP voice closed. Reason=" + reason);
            Action<string> handler = Closed;
            // The event is raised outside the lock, so a handler may call back into this object.
            if (handler != null) handler(reason);
        }

        /// <summary>
        /// Must be called with sync held; it leaves open false and both udp and pingTimer null.
        /// </summary>
        private void ShutdownLocked()
        {
            open = false;
            if (pingTimer != null) pingTimer.Dispose();
            pingTimer = null;
            if (udp != null) udp.Close();
            udp = null;
        }

        private static byte[] Control(Dictionary<string, object> message)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonUtil.Stringify(message));
            // The extra first byte stays zero, marking a control datagram.
            byte[] datagram = new byte[json.Length + 1];
            Buffer.BlockCopy(json, 0, datagram, 1, json.Length);
            return datagram;
        }

        private static Dictionary<string, object> ControlMessage(byte[] datagram)
        {
            // Voice datagrams and anything too short for a JSON body return null.
            if (datagram == null || datagram.Length < 2 || datagram[0] != 0) return null;
            try
            {
                return JsonUtil.Object(Encoding.UTF8.GetString(datagram, 1, datagram.Length - 1));
            }
            catch (Exception)
            {
                // JSON that fails to parse gives null rather than an exception.
                return null;
            }
        }
    }
}
