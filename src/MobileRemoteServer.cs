using System;

namespace CynoVik.Client
{
    // The local server the mobile remote (companion app) pairs with.
    internal sealed class MobileRemoteServer : IDisposable
    {
        public int ClientCount { get { throw new NotImplementedException("mobile remote (issue 13)"); } }

        public void Dispose() { throw new NotImplementedException("mobile remote (issue 13)"); }
    }
}
