using System;
using System.Collections.Generic;
using System.Windows;

namespace CynoVik.Client
{
    // The mobile remote (issue 13). Members the window's start reaches are safe while no remote
    // server runs; the rest throw until the area is written.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private void PublishMobileRemoteSnapshot()
        {
            if (mobileRemoteServer == null) return;
            throw new NotImplementedException("mobile remote (issue 13)");
        }

        private void MobileRemoteWatchdogTick()
        {
            if (mobileRemoteServer == null) return;
            throw new NotImplementedException("mobile remote (issue 13)");
        }

        private void StopMobileRemoteServer()
        {
            MobileRemoteServer server = mobileRemoteServer;
            mobileRemoteServer = null;
            if (server != null) server.Dispose();
        }

        private void BroadcastMobileRemoteSnapshotNow() { throw new NotImplementedException("mobile remote (issue 13)"); }
        private void AddMobileSnapshotChannel(List<Dictionary<string, object>> channels, NetInfo net) { throw new NotImplementedException("mobile remote (issue 13)"); }
        private void StartMobileRemotePtt(int netId) { throw new NotImplementedException("mobile remote (issue 13)"); }
        private void StopMobileRemotePtt(int netId, string reason) { throw new NotImplementedException("mobile remote (issue 13)"); }
        private void HandleMobileRemoteAdminCommand(Dictionary<string, object> message, string adminType) { throw new NotImplementedException("mobile remote (issue 13)"); }
    }
}
