/*
 * Starts a MobileRemoteServer on a free loopback port and drives it with a ClientWebSocket that
 * acts as a paired phone. The first test checks three things: a broadcast reaches the phone, the
 * phone's ptt.start, ptt.stop and admin messages come back as server events, and HoldExpired
 * answers differently while the phone is connected and after it has gone. The second test checks
 * that a wrong or absent token is refused before the server counts a client or raises
 * ClientsChanged. Every blocking helper is bounded by Wait, so a hang fails the test instead of
 * stalling it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The test plays the phone against the mobile remote server: the snapshots it is sent, the
    // commands it sends and the rule that releases a phone's PTT hold.
    public class MobileRemoteTests
    {
        /// <summary>
        /// Mixed case, a hyphen and an underscore go through Uri.EscapeDataString in Connect; the
        /// refusal test uses the same token with its last digit changed.
        /// </summary>
        private const string Token = "pair-Token_42";
        /// <summary>
        /// Bound shared by every wait here: spins, sends, receives and event takes.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void PairedPhoneGetsSnapshotsSendsCommandsAndItsSilentPttHoldExpires()
        {
            TestHome.Ensure();
            int port = TestHome.FreePort();
            // Events land in these collections; Take pulls them on the test thread with a
            // Wait-bounded TryTake.
            var started = new BlockingCollection<int>();
            var stopped = new BlockingCollection<int>();
            var admin = new BlockingCollection<string>();
            using (var server = new MobileRemoteServer(port, Token))
            {
                server.PttStartReceived += started.Add;
                server.PttStopReceived += stopped.Add;
                // One string carries type, userId and netId, so a single comparison checks all
                // three; the assign message below gives "admin.assign u7 2".
                server.AdminCommandReceived += (message, type) => admin.Add(type + " " + JsonUtil.GetString(message, "userId") + " " + JsonUtil.GetInt(message, "netId"));
                server.Start();

                using (ClientWebSocket phone = Connect(port, Token))
                {
                    // Connect returns once the socket is open, but the server may count the client
                    // slightly later, so this spins until ClientCount reaches 1.
                    Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 1, Wait));
                    server.Broadcast("{\"type\":\"snapshot\",\"protocol\":\"cynovik-client-companion\"}");
                    Assert.Contains("cynovik-client-companion", Receive(phone));

                    Send(phone, "{\"type\":\"ptt.start\",\"netId\":3}");
                    Assert.Equal(3, Take(started));
                    Send(phone, "{\"type\":\"ptt.stop\",\"netId\":3}");
                    Assert.Equal(3, Take(stopped));
                    // Malformed text sits between two commands; the next admin event must still be
                    // the assign, so it neither closes the connection nor raises an admin event
                    // ahead of it.
                    Send(phone, "not json");
                    Send(phone, "{\"type\":\"admin.assign\",\"userId\":\"u7\",\"netId\":2}");
                    Assert.Equal("admin.assign u7 2", Take(admin));

                    // While the phone is connected, a hold lasts until it goes unrepeated too long.
                    Assert.False(server.HoldExpired(DateTime.UtcNow.Ticks));
                    // A hold whose tick is HoldTimeout plus one tick in the past counts as
                    // expired, while a tick of now does not.
                    Assert.True(server.HoldExpired(DateTime.UtcNow.Ticks - MobileRemoteServer.HoldTimeout.Ticks - 1));
                }
                // The phone dropped its connection: a fresh hold is released at once.
                Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 0, Wait));
                // With no client left, even a hold stamped now is reported expired.
                Assert.True(server.HoldExpired(DateTime.UtcNow.Ticks));
            }
        }

        [Fact]
        public void WrongOrMissingTokenIsRefused()
        {
            TestHome.Ensure();
            int port = TestHome.FreePort();
            int changes = 0;
            using (var server = new MobileRemoteServer(port, Token))
            {
                // Counted with Interlocked so an increment from any thread is seen; it must stay 0
                // because a refused socket never becomes a client.
                server.ClientsChanged += () => Interlocked.Increment(ref changes);
                server.Start();
                // ThrowsAny covers both a failed ConnectAsync and the WebSocketException Connect
                // throws when the socket is not open.
                Assert.ThrowsAny<Exception>(() => Connect(port, "pair-Token_43"));
                Assert.ThrowsAny<Exception>(() => Connect(port, ""));
                Assert.Equal(0, server.ClientCount);
                Assert.Equal(0, changes);
            }
        }

        private static ClientWebSocket Connect(int port, string token)
        {
            var phone = new ClientWebSocket();
            // An empty token sends no query string at all, so this is the missing-token case
            // rather than an empty value.
            string query = token.Length == 0 ? "" : "?token=" + Uri.EscapeDataString(token);
            // The result of Wait is ignored; a timeout or refusal shows up in the State check
            // below.
            phone.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/" + query), CancellationToken.None).Wait(Wait);
            if (phone.State != WebSocketState.Open) throw new WebSocketException("not connected");
            return phone;
        }

        private static void Send(ClientWebSocket phone, string text)
        {
            Assert.True(phone.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(Wait));
        }

        private static string Receive(ClientWebSocket phone)
        {
            byte[] buffer = new byte[4096];
            var receive = phone.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Assert.True(receive.Wait(Wait));
            // A single receive of up to 4096 bytes; only Count bytes are decoded, so the message
            // is expected in one frame.
            return Encoding.UTF8.GetString(buffer, 0, receive.Result.Count);
        }

        private static T Take<T>(BlockingCollection<T> events)
        {
            T item;
            // If nothing arrives within Wait, TryTake returns false and the test fails instead of
            // blocking.
            Assert.True(events.TryTake(out item, Wait));
            return item;
        }
    }
}
