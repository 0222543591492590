using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CynoVik.Client
{
    // Playback through WASAPI of 48 kHz stereo 16-bit frames, monitor audio and cue sounds. The
    // received voice frames queue in one buffer; monitor audio and cue sounds are mixed on top.
    internal class WaveOutPlayer : IDisposable
    {
        private const int VoiceBufferMs = 500;
        private static readonly WaveFormat StereoFormat = new WaveFormat(PcmAudioPacket.SampleRate, 16, 2);
        private static readonly WaveFormat MonoFormat = new WaveFormat(PcmAudioPacket.SampleRate, 16, 1);
        // The built-in sounds behind the "Default receive click" and "Default PTT quad chirp"
        // choices of ChirpSoundLibrary: one short pip, and four alternating pips.
        private static readonly byte[] DefaultReceiveClick = Tones(new[] { 1800 }, 25, 0);
        private static readonly byte[] DefaultTransmitChirp = Tones(new[] { 1200, 1600, 1200, 1600 }, 35, 15);

        private readonly object sync = new object();
        private IWavePlayer device;
        private MixingSampleProvider mixer;
        private BufferedWaveProvider voice;
        private BufferedWaveProvider monitor;
        private VolumeSampleProvider monitorVolume;
        private PanningSampleProvider monitorPan;
        private int deviceIndex = -1;
        private string deviceName = "";
        private long queuedFrames;
        private long droppedFrames;
        private long cuesPlayed;

        public string Diagnostics
        {
            get
            {
                lock (sync)
                {
                    return "Device=" + deviceIndex + " Name=" + deviceName + " Started=" + (mixer != null) +
                        " BufferedMs=" + (voice == null ? 0 : (int)voice.BufferedDuration.TotalMilliseconds) +
                        " Queued=" + Interlocked.Read(ref queuedFrames) + " Dropped=" + Interlocked.Read(ref droppedFrames) +
                        " Cues=" + Interlocked.Read(ref cuesPlayed);
                }
            }
        }

        public void Start(int deviceIndex, int latencyMs = 100)
        {
            // A device opened by an earlier Start is closed first.
            Dispose();
            BufferedWaveProvider voiceBuffer = new BufferedWaveProvider(StereoFormat) { BufferDuration = TimeSpan.FromMilliseconds(VoiceBufferMs), DiscardOnBufferOverflow = true };
            BufferedWaveProvider monitorBuffer = new BufferedWaveProvider(MonoFormat) { BufferDuration = TimeSpan.FromMilliseconds(VoiceBufferMs), DiscardOnBufferOverflow = true };
            PanningSampleProvider pan;
            VolumeSampleProvider placedMonitor = Placed(monitorBuffer.ToSampleProvider(), 100, ChannelOutputMode.Both, out pan);
            MixingSampleProvider mix = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(PcmAudioPacket.SampleRate, 2)) { ReadFully = true };
            mix.AddMixerInput(voiceBuffer.ToSampleProvider());
            mix.AddMixerInput(placedMonitor);
            IWavePlayer opened = OpenDevice(deviceIndex, latencyMs, new SampleToWaveProvider16(mix));
            lock (sync)
            {
                this.deviceIndex = deviceIndex;
                device = opened;
                mixer = mix;
                voice = voiceBuffer;
                monitor = monitorBuffer;
                monitorVolume = placedMonitor;
                monitorPan = pan;
            }
            CrashLog.Info("Output started. " + Diagnostics);
        }

        // Queues one mixed frame (the buffer is copied); false when it is dropped because the
        // player is not started or a full buffer is waiting.
        public virtual bool PlayStereoFrame(byte[] stereoFrame)
        {
            BufferedWaveProvider buffer;
            lock (sync) buffer = voice;
            if (buffer == null || stereoFrame == null || buffer.BufferedBytes + stereoFrame.Length > buffer.BufferLength)
            {
                Interlocked.Increment(ref droppedFrames);
                return false;
            }
            buffer.AddSamples(stereoFrame, 0, stereoFrame.Length);
            Interlocked.Increment(ref queuedFrames);
            return true;
        }

        public void PlayMonitor(byte[] monoPcm, int volumePercent, ChannelOutputMode outputMode)
        {
            lock (sync)
            {
                if (monitor == null || monoPcm == null) return;
                monitorVolume.Volume = VolumeOf(volumePercent);
                monitorPan.Pan = PanOf(outputMode);
                monitor.AddSamples(monoPcm, 0, monoPcm.Length);
            }
        }

        public void PlayReceiveClick(int volumePercent, ChannelOutputMode outputMode, string wavPath)
        {
            PlayCue(DefaultReceiveClick, volumePercent, outputMode, wavPath);
        }

        public void PlayTransmitChirp(int volumePercent, ChannelOutputMode outputMode, string wavPath)
        {
            PlayCue(DefaultTransmitChirp, volumePercent, outputMode, wavPath);
        }

        public void Dispose()
        {
            IWavePlayer closing;
            lock (sync)
            {
                closing = device;
                device = null;
                mixer = null;
                voice = null;
                monitor = null;
            }
            if (closing != null) closing.Dispose();
        }

        // Opens the output device on the mixed stream: the one place the player meets the device.
        protected virtual IWavePlayer OpenDevice(int deviceIndex, int latencyMs, IWaveProvider source)
        {
            MMDevice endpoint = AudioDevices.OutputDeviceByIndex(deviceIndex);
            WasapiOut output = new WasapiOut(endpoint, AudioClientShareMode.Shared, true, latencyMs);
            try
            {
                WasapiAudioPolicy.ApplyNonDuckingGameChatCategory(output, "output");
                output.Init(source);
                output.Play();
                deviceName = endpoint.FriendlyName;
                return output;
            }
            catch
            {
                output.Dispose();
                throw;
            }
        }

        // An empty path plays the built-in sound; a WAV is read as 48 kHz mono. Either is placed
        // by the net's output mode and mixed over whatever else is playing.
        private void PlayCue(byte[] builtIn, int volumePercent, ChannelOutputMode outputMode, string wavPath)
        {
            MixingSampleProvider mix;
            lock (sync) mix = mixer;
            if (mix == null || volumePercent <= 0) return;
            byte[] pcm = string.IsNullOrEmpty(wavPath) ? builtIn : StaticSoundLibrary.ReadMonoPcm48(wavPath);
            if (pcm == null || pcm.Length < 2) return;
            PanningSampleProvider ignoredPan;
            mix.AddMixerInput(Placed(new RawSourceWaveStream(pcm, 0, pcm.Length, MonoFormat).ToSampleProvider(), volumePercent, outputMode, out ignoredPan));
            Interlocked.Increment(ref cuesPlayed);
        }

        private static VolumeSampleProvider Placed(ISampleProvider mono, int volumePercent, ChannelOutputMode outputMode, out PanningSampleProvider pan)
        {
            pan = new PanningSampleProvider(mono) { PanStrategy = new StereoBalanceStrategy(), Pan = PanOf(outputMode) };
            return new VolumeSampleProvider(pan) { Volume = VolumeOf(volumePercent) };
        }

        // Left and Right play on that side only; Both and Radio play on both at full level.
        private static float PanOf(ChannelOutputMode outputMode)
        {
            return outputMode == ChannelOutputMode.Left ? -1f : outputMode == ChannelOutputMode.Right ? 1f : 0f;
        }

        private static float VolumeOf(int volumePercent)
        {
            return Math.Max(0, Math.Min(200, volumePercent)) / 100f;
        }

        private static byte[] Tones(int[] frequencies, int toneMs, int gapMs)
        {
            int toneSamples = PcmAudioPacket.SampleRate / 1000 * toneMs;
            int stride = toneSamples + PcmAudioPacket.SampleRate / 1000 * gapMs;
            byte[] pcm = new byte[frequencies.Length * stride * 2];
            for (int tone = 0; tone < frequencies.Length; tone++)
            {
                for (int i = 0; i < toneSamples; i++)
                {
                    // 2 ms fades keep the pips from clicking at their edges.
                    double fade = Math.Min(1.0, Math.Min(i, toneSamples - i) / 96.0);
                    short sample = (short)(Math.Sin(2 * Math.PI * frequencies[tone] * i / PcmAudioPacket.SampleRate) * fade * 12000);
                    pcm[(tone * stride + i) * 2] = (byte)sample;
                    pcm[(tone * stride + i) * 2 + 1] = (byte)(sample >> 8);
                }
            }
            return pcm;
        }
    }
}
