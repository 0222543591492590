using System;
using System.Collections.Generic;
using System.IO;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    public class SharedLayerTests
    {
        public SharedLayerTests()
        {
            TestHome.Ensure();
        }

        [Fact]
        public void ConfigSaveAndLoadKeepsOutputModesStaticSoundAndTheSettingsTab()
        {
            // The tests share one config file: the values set here are undone afterwards.
            ClientConfig before = ClientConfig.Load();
            try
            {
                ClientConfig config = ClientConfig.Load();
                config.SetOutputModeForNet("guild-1", 3, ChannelOutputMode.Left);
                config.SetOutputModeForNet("guild-1", 4, ChannelOutputMode.Right);
                config.RadioStaticEnabled = true;
                config.RadioStaticSound = Path.Combine("sounds", "HF_HISS.wav");
                // The Settings tab's values, out-of-range ones clamped on the way.
                config.InputDeviceId = 2;
                config.MicGainPercent = 500;
                config.OutboundRadioCueSound = Path.Combine("C:", "chirps", "KY_58_TX.wav");
                config.RadioCueVolume = 40;
                config.PttReleaseDelayEnabled = true;
                config.PttReleaseDelayMs = 5000;
                config.UseUdpVoiceTransport = false;
                config.DiscordAttenuationEnabled = true;
                config.DiscordAttenuationPercent = 15;
                config.PriorityAttenuationPercent = 60;
                config.OverlayEnabled = false;
                config.OverlayPosition = "Custom";
                config.OverlayCustomLeft = -1200;
                config.OverlayScalePercent = 20;
                config.OverlayScreenDeviceName = @"\\.\DISPLAY2";
                config.StreamerOverlayEnabled = true;
                config.StreamerOverlayObsUrl = "ws://127.0.0.1:4460/";
                config.StreamerOverlayWidth = 100;
                config.GenerateRuntimeLogs = false;
                config.SetCustomThemeColor("Accent", System.Drawing.Color.FromArgb(255, 136, 0).ToArgb());
                config.CustomThemeEnabled = true;
                config.Save();

                ClientConfig loaded = ClientConfig.Load();
                Assert.Equal(ChannelOutputMode.Left, loaded.OutputModeForNet("guild-1", 3));
                Assert.Equal(ChannelOutputMode.Right, loaded.OutputModeForNet("guild-1", 4));
                Assert.Equal(ChannelOutputMode.Radio, loaded.OutputModeForNet("guild-1", 5));
                Assert.True(loaded.RadioStaticEnabled);
                Assert.Equal("HF_HISS.wav", loaded.RadioStaticSound);
                Assert.Equal("UHF_NOISE.wav", StaticSoundLibrary.NormalizeSoundId(" "));
                Assert.Equal(2, loaded.InputDeviceId);
                Assert.Equal(ClientConfig.MaxMicGainPercent, loaded.MicGainPercent);
                Assert.Equal("KY_58_TX.wav", loaded.OutboundRadioCueSound);
                Assert.Equal(40, loaded.RadioCueVolume);
                Assert.True(loaded.PttReleaseDelayEnabled);
                Assert.Equal(ClientConfig.MaxPttReleaseDelayMs, loaded.PttReleaseDelayMs);
                Assert.False(loaded.UseUdpVoiceTransport);
                Assert.True(loaded.DiscordAttenuationEnabled);
                Assert.Equal(15, loaded.DiscordAttenuationPercent);
                Assert.Equal(60, loaded.PriorityAttenuationPercent);
                Assert.False(loaded.OverlayEnabled);
                Assert.Equal("Custom", loaded.OverlayPosition);
                Assert.Equal(-1200, loaded.OverlayCustomLeft);
                Assert.Equal(int.MinValue, loaded.OverlayCustomTop);
                Assert.Equal(ClientConfig.MinOverlayScalePercent, loaded.OverlayScalePercent);
                Assert.Equal(@"\\.\DISPLAY2", loaded.OverlayScreenDeviceName);
                Assert.True(loaded.StreamerOverlayEnabled);
                Assert.Equal("ws://127.0.0.1:4460", loaded.StreamerOverlayObsUrl);
                Assert.Equal(320, loaded.StreamerOverlayWidth);
                Assert.False(loaded.GenerateRuntimeLogs);
                Assert.True(loaded.CustomThemeEnabled);
                Assert.Equal(System.Drawing.Color.FromArgb(255, 136, 0).ToArgb(), loaded.CustomThemeColor("accent", 0));
                Assert.Equal(7, loaded.CustomThemeColor("Danger", 7));
            }
            finally
            {
                before.Save();
            }
        }

        [Fact]
        public void JsonUtilReadsTheGuildListShapes()
        {
            Dictionary<string, object> data = JsonUtil.Object(
                "{\"guilds\":[{\"id\":\"12\",\"name\":\"Alpha\",\"shard\":{\"active\":true,\"maxNets\":9007199254740993,\"ratio\":2.5,\"port\":\"4455\"}},7],\"availableThemes\":null}");
            object[] guilds = JsonUtil.GetArray(data, "guilds");
            Assert.Equal(2, guilds.Length);
            Assert.Null(JsonUtil.AsObject(guilds[1]));
            Dictionary<string, object> guild = JsonUtil.AsObject(guilds[0]);
            Dictionary<string, object> shard = JsonUtil.GetObject(guild, "shard");
            Assert.True(JsonUtil.GetBool(shard, "active"));
            Assert.Equal(2, JsonUtil.GetInt(shard, "ratio"));
            Assert.Equal(4455, JsonUtil.GetInt(shard, "port"));
            Assert.Equal(0, JsonUtil.GetInt(shard, "maxNets"));
            Assert.Equal("", JsonUtil.GetString(guild, "voiceEndpoint"));
            Assert.Equal("fallback", JsonUtil.GetString(null, "name", "fallback"));
            Assert.Empty(JsonUtil.GetArray(data, "availableThemes"));
            Assert.ThrowsAny<Exception>(() => JsonUtil.Object("{\"guilds\":["));

            string json = JsonUtil.Stringify(new Dictionary<string, object>
            {
                { "type", "admin.apiKeys.create" },
                { "scopes", new[] { "read", "ptt" } },
                { "expiresDays", 30 },
                { "nested", new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ok", true } } } }
            });
            Dictionary<string, object> back = JsonUtil.Object(json);
            Assert.Equal(new List<int> { 30 }, JsonUtil.IntList(new object[] { JsonUtil.GetValue(back, "expiresDays") }));
            Assert.Equal("ptt", JsonUtil.GetArray(back, "scopes")[1]);
            Assert.True(JsonUtil.GetBool(JsonUtil.AsObject(JsonUtil.GetArray(back, "nested")[0]), "ok"));
        }

        [Fact]
        public void OpusFrameRoundTripsAndLostFrameIsConcealed()
        {
            byte[] pcm = new byte[PcmAudioPacket.FrameBytes * 3];
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                short sample = (short)(Math.Sin(i * 2 * Math.PI * 440 / 48000) * 12000);
                pcm[i * 2] = (byte)sample;
                pcm[i * 2 + 1] = (byte)(sample >> 8);
            }
            OpusAudioEncoder encoder = new OpusAudioEncoder();
            List<byte[]> packets = encoder.EncodePackets(7, pcm);
            Assert.Equal(3, packets.Count);
            Assert.True(encoder.LastPeakSample > 11000);
            Assert.Equal(7, packets[0][0]);
            Assert.True(OpusAudioPacket.IsClientPacket(packets[2]));
            Assert.False(PcmAudioPacket.IsClientPacket(packets[2]));

            OpusAudioDecoder decoder = new OpusAudioDecoder();
            int energy = 0;
            for (int p = 0; p < packets.Count; p++)
            {
                byte[] envelope = Envelope(packets[p], "123456789012345678");
                Assert.Equal((ushort)p, OpusAudioPacket.ServerSequence(envelope));
                byte[] frame = decoder.ReadServerEnvelope(envelope);
                Assert.Equal(PcmAudioPacket.FrameBytes, frame.Length);
                if (p == packets.Count - 1) energy = Peak(frame);
            }
            Assert.True(energy > 4000, "decoded peak " + energy);
            byte[] concealed = decoder.ReadLostFrame();
            Assert.Equal(PcmAudioPacket.FrameBytes, concealed.Length);
            Assert.True(Peak(concealed) > 0);
            Assert.Empty(decoder.ReadServerEnvelope(packets[0]));
        }

        [Fact]
        public void StaticSoundLoadsAs48kMono()
        {
            string path = Path.Combine(StaticSoundLibrary.DirectoryPath, "TEST_HISS_22K.wav");
            using (var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(22050, 16, 2)))
            {
                byte[] second = new byte[22050 * 4];
                for (int i = 0; i < second.Length; i += 2) second[i + 1] = 0x20;
                writer.Write(second, 0, second.Length);
            }
            byte[] pcm = StaticSoundLibrary.LoadMonoPcm48("TEST_HISS_22K.wav");
            Assert.InRange(pcm.Length, 48000 * 2 - 400, 48000 * 2 + 400);
            Assert.Contains(StaticSoundLibrary.Options(), o => o.Id == "UHF_NOISE.wav");
            Assert.NotEmpty(StaticSoundLibrary.LoadMonoPcm48(""));
            Assert.Null(StaticSoundLibrary.LoadMonoPcm48("missing.wav"));
        }

        [Fact]
        public void LanguageFallsBackToEnglish()
        {
            Assert.Equal(ClientLanguage.Text("en", "ReceiveStaticSound"), ClientLanguage.Text("pt-BR", "ReceiveStaticSound"));
            Assert.Equal("Son statique reception", ClientLanguage.Text(" FR-fr ", "ReceiveStaticSound"));
            Assert.Equal("NoSuchKey", ClientLanguage.Text("de", "NoSuchKey"));
        }

        internal static byte[] Envelope(byte[] clientPacket, string senderId)
        {
            byte[] envelope = new byte[clientPacket.Length + 20];
            envelope[0] = clientPacket[0];
            byte[] id = System.Text.Encoding.ASCII.GetBytes(senderId.PadLeft(20, '0'));
            Buffer.BlockCopy(id, 0, envelope, 1, 20);
            Buffer.BlockCopy(clientPacket, 1, envelope, 21, clientPacket.Length - 1);
            return envelope;
        }

        private static int Peak(byte[] pcm)
        {
            int peak = 0;
            for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8))));
            return peak;
        }
    }
}
