using System;

namespace CynoVik.Client
{
    // Playback through WASAPI of 48 kHz stereo 16-bit frames, monitor audio and cue sounds.
    internal sealed class WaveOutPlayer : IDisposable
    {
        public string Diagnostics { get { throw new NotImplementedException("WaveOutPlayer (issue 4)"); } }

        public void Start(int deviceIndex, int latencyMs = 0) { throw new NotImplementedException("WaveOutPlayer (issue 4)"); }
        public bool PlayStereoFrame(byte[] stereoFrame) { throw new NotImplementedException("WaveOutPlayer (issue 4)"); }
        public void PlayMonitor(byte[] monoPcm, int volumePercent, ChannelOutputMode outputMode) { throw new NotImplementedException("WaveOutPlayer (issue 4)"); }
        public void PlayReceiveClick(int volumePercent, ChannelOutputMode outputMode, string wavPath) { throw new NotImplementedException("WaveOutPlayer (issue 4)"); }
        public void PlayTransmitChirp(int volumePercent, ChannelOutputMode outputMode, string wavPath) { throw new NotImplementedException("WaveOutPlayer (issue 4)"); }
        public void Dispose() { throw new NotImplementedException("WaveOutPlayer (issue 4)"); }
    }
}
