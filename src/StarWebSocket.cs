/*
 * Wraps a ClientWebSocket for the CynoVik events endpoint. Connect opens it with an optional
 * bearer token, then starts a background thread. That thread reassembles fragmented frames into
 * whole messages and raises TextReceived or BinaryReceived. Sends from any thread go through
 * Enqueue, which chains them onto sendTail under sendLock so only one SendAsync runs at a time.
 * Dispose appends its close to the same chain so it follows pending sends. Closed is raised at
 * most once, only from the receive thread, and not after Dispose.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CynoVik.Client
{
    // The control and voice WebSocket to the CynoVik backend (see README, protocol notes).
    internal sealed class StarWebSocket : IDisposable
    {
        private const string EventsPath = "/api/v1/network/events";
        private const int ConnectTimeoutMs = 10000;
        private const int SendTimeoutMs = 10000;
        private const int CloseTimeoutMs = 1000;

        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly object sendLock = new object();
        // ClientWebSocket allows one outstanding send, so every send is chained after the last.
        private Task sendTail = Task.FromResult(0);
        private int closedRaised;
        private volatile bool disposed;
        private volatile bool confirmedActivity;
        private volatile bool sentBinaryFrame;

        public event Action<string> TextReceived;
        public event Action<byte[]> BinaryReceived;
        public event Action<string> Closed;

        public bool IsOpen { get { return !disposed && ws.State == WebSocketState.Open; } }
        public bool HasConfirmedActivity { get { return confirmedActivity; } }
        public bool SentBinaryFrame { get { return sentBinaryFrame; } }

        internal static Uri EventsUri(string baseUrl)
        {
            string url = (baseUrl ?? "").Trim().TrimEnd('/');
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) url = "wss://" + url.Substring(8);
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) url = "ws://" + url.Substring(7);
            if (!url.EndsWith(EventsPath, StringComparison.OrdinalIgnoreCase)) url += EventsPath;
            return new Uri(url);
        }

        public void Connect(string baseUrl, string sessionToken)
        {
            Uri uri = EventsUri(baseUrl);
            // The header must be set before ConnectAsync; with no token the request carries no
            // Authorization header.
            if (!string.IsNullOrEmpty(sessionToken)) ws.Options.SetRequestHeader("Authorization", "Bearer " + sessionToken);
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                // The timeout source is linked to cts, so a Dispose during connect also cancels
                // it; either way the cancellation is reported as a TimeoutException.
                timeout.CancelAfter(ConnectTimeoutMs);
                try
                {
                    ws.ConnectAsync(uri, timeout.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException("The CynoVik network at " + uri + " did not answer in time.");
                }
            }
            // The receive thread starts only after a successful connect, so a failed Connect
            // raises no Closed event.
            Thread receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "CynoVik WebSocket Receive" };
            receiver.Start();
        }

        public void SendText(string text)
        {
            // Fire and forget: a failure stays inside the returned task and is not observed here.
            Enqueue(Encoding.UTF8.GetBytes(text ?? ""), WebSocketMessageType.Text);
        }

        public void SendTextBlocking(string text)
        {
            Task send = Enqueue(Encoding.UTF8.GetBytes(text ?? ""), WebSocketMessageType.Text);
            // A failed send surfaces from Wait as an AggregateException. On timeout the message
            // stays queued and may still go out later.
            if (!send.Wait(SendTimeoutMs)) throw new TimeoutException("The CynoVik network did not accept the message in time.");
        }

        public bool SendBinary(byte[] packet)
        {
            if (packet == null || !IsOpen) return false;
            try
            {
                // sentBinaryFrame is set only after a send that completed in time; any failure or
                // timeout returns false instead of throwing.
                if (!Enqueue(packet, WebSocketMessageType.Binary).Wait(SendTimeoutMs)) return false;
                sentBinaryFrame = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private Task Enqueue(byte[] data, WebSocketMessageType type)
        {
            lock (sendLock)
            {
                // A failed send does not stop the ones queued after it; each reports its own result.
                sendTail = sendTail.ContinueWith(_ => ws.SendAsync(new ArraySegment<byte>(data), type, true, cts.Token), TaskScheduler.Default).Unwrap();
                // Returns the task for this message alone, which later sends are chained after.
                return sendTail;
            }
        }

        private void ReceiveLoop()
        {
            // Messages larger than 16 KiB arrive over several receives and build up in the
            // MemoryStream until EndOfMessage.
            byte[] buffer = new byte[16384];
            string reason;
            try
            {
                using (MemoryStream message = new MemoryStream())
                {
                    while (true)
                    {
                        WebSocketReceiveResult result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).GetAwaiter().GetResult();
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // The peer's close description becomes the reason passed to Closed.
                            reason = ws.CloseStatusDescription ?? "";
                            // Answers the peer's close handshake, waiting at most CloseTimeoutMs
                            // and ignoring failures.
                            try { ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CloseTimeoutMs); } catch { }
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage) continue;
                        // Only a complete data message counts as confirmed activity; a partial
                        // frame or a close frame does not.
                        confirmedActivity = true;
                        byte[] data = message.ToArray();
                        // Resets the buffer for the next message after its bytes were copied out.
                        message.SetLength(0);
                        Deliver(result.MessageType, data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any receive failure, including the cancellation caused by Dispose, ends the loop
                // and supplies the reason.
                reason = ex.GetBaseException().Message;
            }
            // The exchange guarantees a single Closed event. After Dispose, none is raised.
            if (!disposed && Interlocked.Exchange(ref closedRaised, 1) == 0)
            {
                // Copying the delegate first avoids a race with a handler unsubscribing between
                // the check and the call.
                Action<string> closed = Closed;
                if (closed != null) closed(reason);
            }
        }

        private void Deliver(WebSocketMessageType type, byte[] data)
        {
            try
            {
                if (type == WebSocketMessageType.Text)
                {
                    Action<string> text = TextReceived;
                    if (text != null) text(Encoding.UTF8.GetString(data));
                }
                else
                {
                    Action<byte[]> binary = BinaryReceived;
                    if (binary != null) binary(data);
                }
            }
            catch (Exception ex)
            {
                // A failing handler must not end the connection.
                CrashLog.Write(ex);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                Task close;
                lock (sendLock)
                {
                    // The close is queued behind pending sends, and the socket state is checked
                    // when the close actually runs.
                    sendTail = close = sendTail.ContinueWith(_ => ws.State == WebSocketState.Open ? ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None) : Task.FromResult(0), TaskScheduler.Default).Unwrap();
                }
                // Waits at most CloseTimeoutMs; any close failure is swallowed.
                close.Wait(CloseTimeoutMs);
            }
            catch
            {
            }
            // Cancelling cts wakes the blocked receive and any queued sends. Because disposed is
            // already set, the receive loop raises no Closed.
            try { cts.Cancel(); } catch { }
            try { ws.Abort(); ws.Dispose(); } catch { }
        }
    }
}
