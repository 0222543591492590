using System;

namespace CynoVik.Client
{
    // The control and voice WebSocket to the CynoVik backend (see README, protocol notes).
    internal sealed class StarWebSocket : IDisposable
    {
        public event Action<string> TextReceived;
        public event Action<byte[]> BinaryReceived;
        public event Action<string> Closed;

        public bool IsOpen { get { throw new NotImplementedException("StarWebSocket (issue 3)"); } }
        public bool HasConfirmedActivity { get { throw new NotImplementedException("StarWebSocket (issue 3)"); } }
        public bool SentBinaryFrame { get { throw new NotImplementedException("StarWebSocket (issue 3)"); } }

        public void Connect(string baseUrl, string sessionToken) { throw new NotImplementedException("StarWebSocket (issue 3)"); }
        public void SendText(string text) { throw new NotImplementedException("StarWebSocket (issue 3)"); }
        public void SendTextBlocking(string text) { throw new NotImplementedException("StarWebSocket (issue 3)"); }
        public bool SendBinary(byte[] packet) { throw new NotImplementedException("StarWebSocket (issue 3)"); }
        public void Dispose() { throw new NotImplementedException("StarWebSocket (issue 3)"); }
    }
}
