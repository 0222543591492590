using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CynoVik.Client;
using NAudio.Wave;
using Xunit;

namespace CynoVik.Tests
{
    public class VoicePathTests
    {
        public VoicePathTests()
        {
            TestHome.Ensure();
        }

        // The device boundary only: frames the mixer hands over are recorded, and the mixed
        // stream the player would hand to WASAPI is kept to be read.
        internal sealed class RecordingPlayer : WaveOutPlayer
        {
            /// <summary>
            /// Frames is locked both when adding and in Snapshot, because frames are added while
            /// the test polls Snapshot.
            /// </summary>
            public readonly List<byte[]> Frames = new List<byte[]>();
            public IWaveProvider DeviceStream;

            public override bool PlayStereoFrame(byte[] stereoFrame)
            {
                // Cloned so the recorded frame stays as played even if the caller's array is later
                // reused.
                lock (Frames) Frames.Add((byte[])stereoFrame.Clone());
                return true;
            }

            /// <summary>
            /// Returning null opens no device; the kept source lets Read pull the mixed stream
            /// directly.
            /// </summary>
            protected override IWavePlayer OpenDevice(int deviceIndex, int latencyMs, IWaveProvider source)
            {
                DeviceStream = source;
                return null;
            }

            public byte[][] Snapshot()
            {
                lock (Frames) return Frames.ToArray();
            }
        }

        [Fact]
        public void LostPacketIsConcealedAndTwoSendersOnANetAreMixed()
        {
            // Six 20 ms frames of a 440 Hz tone at amplitude 7000 are encoded, and one packet is
            // removed from the copy.
            List<byte[]> packets = new OpusAudioEncoder().EncodePackets(4, Sine(6, 440, 7000));
            List<byte[]> withGap = new List<byte[]>(packets);
            withGap.RemoveAt(3);
            // Six frames must still come out; frame 3, the missing packet's slot, must peak above
            // 3000, so the gap was filled with sound rather than silence.
            byte[][] frames = MixedFrames(withGap, new[] { "1001" }, 6, ChannelOutputMode.Both);
            Assert.True(ChannelPeak(frames[3], 0) > 3000, "concealed frame peak " + ChannelPeak(frames[3], 0));
            // The loudest left-channel peak from one sender, the baseline for the mixed run.
            int single = 0;
            foreach (byte[] frame in frames) single = Math.Max(single, ChannelPeak(frame, 0));

            // The same voice from two senders plays at once: louder than one sender can be.
            frames = MixedFrames(packets, new[] { "1001", "2002" }, 6, ChannelOutputMode.Both);
            int mixed = 0;
            foreach (byte[] frame in frames) mixed = Math.Max(mixed, ChannelPeak(frame, 0));
            // Two senders must exceed 1.5 times one sender: if single is 7000, mixed must pass
            // 10500.
            Assert.True(mixed > single * 3 / 2, "single " + single + " mixed " + mixed);
        }

        [Fact]
        public void StaticLayerAndCueSoundsAreAppliedAsConfigured()
        {
            // The tone is written into the static library folder, and ConfigureStatic is given
            // only its file name.
            string staticPath = Path.Combine(StaticSoundLibrary.DirectoryPath, "TEST_TONE.wav");
            // 48000 samples at 48 kHz: one second of a 300 Hz tone peaking at 10000.
            WriteWav(staticPath, 48000, 48000, 10000);
            // Three frames of all-zero PCM, so any level heard comes from the static layer.
            List<byte[]> silence = new OpusAudioEncoder().EncodePackets(9, new byte[PcmAudioPacket.FrameBytes * 3]);
            byte[][] frames = MixedFrames(silence, new[] { "1001" }, 3, ChannelOutputMode.Left, "TEST_TONE.wav");
            byte[] last = frames[frames.Length - 1];
            // Static at 100% is scaled by 0.22 and ducked to 85% under one talker, on the
            // talker's channel only.
            Assert.InRange(ChannelPeak(last, 0), 1700, 2100);
            Assert.Equal(0, ChannelPeak(last, 1));

            RecordingPlayer player = new RecordingPlayer();
            // Start opens the device through the OpenDevice override, which is what sets
            // DeviceStream.
            player.Start(0, 60);
            // Volume 100 on Right with no sound named: left stays silent and right peaks between
            // 10000 and 12500.
            player.PlayReceiveClick(100, ChannelOutputMode.Right, "");
            byte[] output = Read(player.DeviceStream, 3);
            Assert.Equal(0, ChannelPeak(output, 0));
            Assert.InRange(ChannelPeak(output, 1), 10000, 12500);

            string chirpPath = Path.Combine(ChirpSoundLibrary.DirectoryPath, "TEST_CHIRP_22K.wav");
            // 2205 samples at 22050 Hz is 0.1 s; the file's rate differs from the 48 kHz output.
            WriteWav(chirpPath, 22050, 2205, 16000);
            // Volume 50 on a peak of 16000 is expected near 8000, hence the 7000–9000 range on the
            // left only.
            player.PlayTransmitChirp(50, ChannelOutputMode.Left, chirpPath);
            output = Read(player.DeviceStream, 3);
            Assert.InRange(ChannelPeak(output, 0), 7000, 9000);
            Assert.Equal(0, ChannelPeak(output, 1));
            player.Dispose();
        }

        [Fact]
        public async Task UdpTransportReportsTheServersRefusalOfItsJoin()
        {
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Without this timeout, Receive would block forever if the join datagram never
                // came.
                server.Client.ReceiveTimeout = 5000;
                // The URL's port is the UDP socket's port; Connect sends its join there.
                string endpoint = "https://127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port;
                IPEndPoint client = null;
                UdpVoiceTransport rejected = new UdpVoiceTransport();
                // Connect blocks, so it runs on a task while the test reads its join and answers.
                Task rejectedJoin = Task.Run(() => rejected.Connect(endpoint, "bad", "g1", "42", "Op", new List<int> { 3 }, false));
                server.Receive(ref client);
                // A zero byte followed by an error JSON; its message must reach the exception
                // Connect throws.
                byte[] refusal = Encoding.UTF8.GetBytes("\0{\"type\":\"error\",\"message\":\"not a member\"}");
                server.Send(refusal, refusal.Length, client);
                // Connect itself gives up after 5 s, so the await is bounded.
                InvalidOperationException failure = await Assert.ThrowsAsync<InvalidOperationException>(() => rejectedJoin);
                Assert.Contains("not a member", failure.Message);
            }
        }

        // Feeds every packet, as a server envelope from each sender, to a started mixer and
        // returns the frames it played once at least `expected` have come out.
        private static byte[][] MixedFrames(List<byte[]> packets, string[] senders, int expected, ChannelOutputMode mode, string staticSound = null)
        {
            RecordingPlayer player = new RecordingPlayer();
            ReceiveAudioMixer mixer = new ReceiveAudioMixer(player);
            try
            {
                // Static is configured only when a sound is named; otherwise the mixer runs
                // without it.
                if (staticSound != null) mixer.ConfigureStatic(true, 100, staticSound);
                mixer.Start();
                foreach (byte[] packet in packets)
                {
                    foreach (string sender in senders)
                    {
                        // The stream key joins the packet's first byte with the sender id, so each
                        // sender gets its own stream; two senders produce two streams that the
                        // mixer adds together.
                        Assert.True(mixer.EnqueuePacket(packet[0] + "." + sender, SharedLayerTests.Envelope(packet, sender), 100, mode));
                    }
                }
                // Frames come out at the mixer's own pace, so this polls for up to five seconds.
                Assert.True(WaitFor(() => player.Snapshot().Length >= expected), "frames played: " + player.Snapshot().Length);
                return player.Snapshot();
            }
            finally
            {
                // Disposed even when an assertion fails, so the mixer is always stopped.
                mixer.Dispose();
            }
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            // A five-second deadline, polled every 5 ms; false means the condition never held.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(5);
            }
            return true;
        }

        internal static byte[] Sine(int frames, int frequency, int amplitude)
        {
            // Samples follow one another at 48 kHz, low byte first; there are FrameBytes × frames
            // bytes in all, and pcm.Length / 2 samples.
            byte[] pcm = new byte[PcmAudioPacket.FrameBytes * frames];
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                short sample = (short)(Math.Sin(i * 2 * Math.PI * frequency / 48000) * amplitude);
                pcm[i * 2] = (byte)sample;
                pcm[i * 2 + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }

        // A mono 16-bit 300 Hz tone of the given peak.
        private static void WriteWav(string path, int sampleRate, int samples, int peak)
        {
            using (WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, 1)))
            {
                // WriteSample takes a float in −1..1, so the peak is divided by 32768; a peak of
                // 10000 gives about 0.305.
                for (int i = 0; i < samples; i++) writer.WriteSample((float)(Math.Sin(i * 2 * Math.PI * 300 / sampleRate) * peak / 32768));
            }
        }

        private static byte[] Read(IWaveProvider stream, int frames)
        {
            // 3840 bytes per frame of 16-bit stereo, which is 960 sample pairs; the read must fill
            // the whole buffer.
            byte[] data = new byte[3840 * frames];
            Assert.Equal(data.Length, stream.Read(data, 0, data.Length));
            return data;
        }

        // Peak of one channel (0 left, 1 right) of interleaved 16-bit stereo.
        internal static int ChannelPeak(byte[] stereo, int channel)
        {
            int peak = 0;
            // Starts at the channel's byte offset and steps 4 bytes, one left/right pair at a
            // time; the short cast restores the sign before Abs.
            for (int i = channel * 2; i + 1 < stereo.Length; i += 4) peak = Math.Max(peak, Math.Abs((int)(short)(stereo[i] | (stereo[i + 1] << 8))));
            return peak;
        }
    }

    // One client's capture frames, Opus-encoded, cross the backend stand-in to another client's
    // mixer: over the voice WebSocket and over UDP.
    [Collection("backend")]
    public class VoiceRelayTests
    {
        private readonly BackendHost host;

        public VoiceRelayTests(BackendHost host)
        {
            this.host = host;
        }

        [Fact]
        public void VoiceCrossesTheStandInOverWebSocketAndUdp()
        {
            // Falcon signs in by link and Demo uses the demo token; the UDP endpoint comes from
            // the Northwind guild view.
            string falconToken = BackendTests.SignInByLink(host.Url);
            string demoToken = BackendTests.DemoToken(host.Url);
            string udpEndpoint = new CynoVikApi(host.Url, demoToken).GetGuildView(BackendTests.Northwind).UdpVoiceEndpoint;
            VoicePathTests.RecordingPlayer player = new VoicePathTests.RecordingPlayer();
            ReceiveAudioMixer mixer = new ReceiveAudioMixer(player);
            mixer.Start();
            StarWebSocket falconVoice = VoiceSocket(falconToken, "Falcon");
            StarWebSocket demoVoice = VoiceSocket(demoToken, "Demo");
            UdpVoiceTransport falconUdp = new UdpVoiceTransport();
            UdpVoiceTransport demoUdp = new UdpVoiceTransport();
            try
            {
                ChannelOutputMode mode = ChannelOutputMode.Left;
                // Received packets carry the sender id in bytes 1–20, the layout Envelope builds;
                // mode is a captured variable, so setting it to Right later changes where later
                // packets play.
                Action<byte[]> receive = packet => mixer.EnqueuePacket(packet[0] + "." + System.Text.Encoding.ASCII.GetString(packet, 1, 20), packet, 100, mode);
                demoVoice.BinaryReceived += receive;
                demoUdp.BinaryReceived += receive;
                OpusAudioEncoder encoder = new OpusAudioEncoder();
                // Sent over the voice WebSocket: the left channel must pass 5000 and the right
                // channel stay silent in every frame.
                foreach (byte[] packet in encoder.EncodePackets(1, VoicePathTests.Sine(4, 440, 9000))) Assert.True(falconVoice.SendBinary(packet));
                Assert.True(VoicePathTests.WaitFor(() => Array.Exists(player.Snapshot(), f => VoicePathTests.ChannelPeak(f, 0) > 5000)));
                Assert.True(Array.TrueForAll(player.Snapshot(), f => VoicePathTests.ChannelPeak(f, 1) == 0));

                // Demo's WebSocket is closed before UDP starts, so right-channel sound can only
                // arrive over UDP.
                demoVoice.Dispose();
                mode = ChannelOutputMode.Right;
                // Falcon joins nets 1 and 2, and Demo joins net 1, the net they share.
                falconUdp.Connect(udpEndpoint, falconToken, BackendTests.Northwind, BackendTests.LinkedUserId, "Falcon", new List<int> { 1, 2 }, false);
                demoUdp.Connect(udpEndpoint, demoToken, BackendTests.Northwind, BackendTests.DemoUserId, "Demo", new List<int> { 1 }, false);
                foreach (byte[] packet in encoder.EncodePackets(1, VoicePathTests.Sine(4, 440, 9000))) Assert.True(falconUdp.SendAudioPacket(packet));
                Assert.True(VoicePathTests.WaitFor(() => Array.Exists(player.Snapshot(), f => VoicePathTests.ChannelPeak(f, 1) > 5000)));
            }
            finally
            {
                falconUdp.Dispose();
                demoUdp.Dispose();
                falconVoice.Dispose();
                demoVoice.Dispose();
                mixer.Dispose();
            }
        }

        private StarWebSocket VoiceSocket(string token, string name)
        {
            StarWebSocket socket = new StarWebSocket();
            ManualResetEventSlim ready = new ManualResetEventSlim();
            // Subscribed before Connect so a voice.ready that arrives early is not missed.
            socket.TextReceived += text => { if (text.Contains("\"voice.ready\"")) ready.Set(); };
            socket.Connect(host.Url, token);
            // The handshake goes first, then the voice-mode join; the socket is returned only
            // after voice.ready arrives.
            socket.SendTextBlocking(OpusAudioPacket.HandshakeJson());
            socket.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + BackendTests.Northwind + "\",\"displayName\":\"" + name + "\",\"mode\":\"voice\"}");
            Assert.True(ready.Wait(5000));
            return socket;
        }
    }
}
