using System;
using System.Collections.Generic;

namespace CynoVik.Client
{
    // Voice over UDP to the backend's UDP voice endpoint (see README, protocol notes).
    internal sealed class UdpVoiceTransport : IDisposable
    {
        public event Action<byte[]> BinaryReceived;
        public event Action<string> Closed;

        public bool IsOpen { get { throw new NotImplementedException("UdpVoiceTransport (issue 4)"); } }

        public void Connect(string endpoint, string token, string guildId, string userId, string displayName, List<int> netIds, bool orgLink) { throw new NotImplementedException("UdpVoiceTransport (issue 4)"); }
        public bool SendAudioPacket(byte[] clientPacket) { throw new NotImplementedException("UdpVoiceTransport (issue 4)"); }
        public void SendNetSync(List<int> netIds) { throw new NotImplementedException("UdpVoiceTransport (issue 4)"); }
        public void Dispose() { throw new NotImplementedException("UdpVoiceTransport (issue 4)"); }
    }
}
