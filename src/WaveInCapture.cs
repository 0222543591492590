using System;

namespace CynoVik.Client
{
    // Microphone capture through WASAPI, delivering 48 kHz mono 16-bit PCM in 20 ms frames.
    internal sealed class WaveInCapture : IDisposable
    {
        public event Action<byte[]> DataAvailable;

        public bool IsInputAvailable { get { throw new NotImplementedException("WaveInCapture (issue 4)"); } }
        public string Diagnostics { get { throw new NotImplementedException("WaveInCapture (issue 4)"); } }

        public void Start(int deviceIndex) { throw new NotImplementedException("WaveInCapture (issue 4)"); }
        public void Stop() { throw new NotImplementedException("WaveInCapture (issue 4)"); }
        public bool Recover(string reason) { throw new NotImplementedException("WaveInCapture (issue 4)"); }
        public void Dispose() { throw new NotImplementedException("WaveInCapture (issue 4)"); }
    }
}
