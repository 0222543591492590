/*
 * Round-trips ClientConfig through the shared config file and restores the earlier contents in
 * finally. The saved values cover per-net output modes, the static sound, the Settings tab values
 * with their clamping and file-name normalization, and custom theme colours. Another test checks
 * that ClientLanguage falls back to English. Envelope builds the server's relay packet layout from
 * a client packet and is used by the voice tests.
 */
using System;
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
                // Modes are stored per guild and net id; net 5 is never set and reads back as
                // Radio.
                config.SetOutputModeForNet("guild-1", 3, ChannelOutputMode.Left);
                config.SetOutputModeForNet("guild-1", 4, ChannelOutputMode.Right);
                config.RadioStaticEnabled = true;
                // Only the file name survives the save, "HF_HISS.wav"; a blank id normalizes to
                // "UHF_NOISE.wav".
                config.RadioStaticSound = Path.Combine("sounds", "HF_HISS.wav");
                // The Settings tab's values, out-of-range ones clamped on the way.
                config.InputDeviceId = 2;
                // 500 is above the limit and reads back as MaxMicGainPercent.
                config.MicGainPercent = 500;
                // A full path with a drive is also reduced to its file name.
                config.OutboundRadioCueSound = Path.Combine("C:", "chirps", "KY_58_TX.wav");
                config.RadioCueVolume = 40;
                config.PttReleaseDelayEnabled = true;
                // 5000 reads back as MaxPttReleaseDelayMs.
                config.PttReleaseDelayMs = 5000;
                config.UseUdpVoiceTransport = false;
                config.DiscordAttenuationEnabled = true;
                config.DiscordAttenuationPercent = 15;
                config.PriorityAttenuationPercent = 60;
                config.OverlayEnabled = false;
                config.OverlayPosition = "Custom";
                // A negative left position is kept as given; OverlayCustomTop, never set, reads
                // back as int.MinValue.
                config.OverlayCustomLeft = -1200;
                // 20 is below the floor and reads back as MinOverlayScalePercent.
                config.OverlayScalePercent = 20;
                config.OverlayScreenDeviceName = @"\\.\DISPLAY2";
                config.StreamerOverlayEnabled = true;
                // The trailing slash is dropped on load.
                config.StreamerOverlayObsUrl = "ws://127.0.0.1:4460/";
                // 100 reads back as 320.
                config.StreamerOverlayWidth = 100;
                config.GenerateRuntimeLogs = false;
                // Set with the key "Accent" and read with "accent", so keys ignore case; the unset
                // "Danger" returns the supplied fallback, 7.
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
                // Runs even when an assertion fails, so later tests see the config as it was.
                before.Save();
            }
        }

        [Fact]
        public void LanguageFallsBackToEnglish()
        {
            // "pt-BR" has no entry and equals the English text; " FR-fr " is trimmed and matched
            // to French regardless of case; an unknown key is returned as is.
            Assert.Equal(ClientLanguage.Text("en", "ReceiveStaticSound"), ClientLanguage.Text("pt-BR", "ReceiveStaticSound"));
            Assert.Equal("Son statique reception", ClientLanguage.Text(" FR-fr ", "ReceiveStaticSound"));
            Assert.Equal("NoSuchKey", ClientLanguage.Text("de", "NoSuchKey"));
        }

        /// <summary>
        /// The result is 20 bytes longer than the input: byte 0 is copied, bytes 1–20 hold senderId
        /// as ASCII left-padded with '0' (for "1001", sixteen zeros then 1001), and the rest of the
        /// packet follows from index 21; a 10-byte packet becomes 30 bytes.
        /// </summary>
        internal static byte[] Envelope(byte[] clientPacket, string senderId)
        {
            byte[] envelope = new byte[clientPacket.Length + 20];
            envelope[0] = clientPacket[0];
            byte[] id = System.Text.Encoding.ASCII.GetBytes(senderId.PadLeft(20, '0'));
            Buffer.BlockCopy(id, 0, envelope, 1, 20);
            Buffer.BlockCopy(clientPacket, 1, envelope, 21, clientPacket.Length - 1);
            return envelope;
        }
    }
}
