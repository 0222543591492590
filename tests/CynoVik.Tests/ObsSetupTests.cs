/*
 * Runs ObsWebSocketSetup.Setup against an ObsWebSocketStandIn and a StreamerOverlayServer on an
 * OS-chosen port. A first call creates a browser source aimed at the overlay page, and a second
 * call with the same name updates it in place, with its width capped. The page itself is then
 * fetched, together with its state and an unknown path. A second test walks the password rules:
 * none given, a wrong one, then the right one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    public class ObsSetupTests
    {
        public ObsSetupTests()
        {
            TestHome.Ensure();
        }

        /// <summary>
        /// Only the browser URL, width and password vary between calls; the source name and the 720
        /// height stay fixed.
        /// </summary>
        private static ObsWebSocketSetupOptions Options(ObsWebSocketStandIn obs, string browserUrl, int width, string password)
        {
            return new ObsWebSocketSetupOptions { WebSocketUrl = obs.Url, BrowserUrl = browserUrl, SourceName = "CynoVik Overlay", Width = width, Height = 720, Password = password };
        }

        [Fact]
        public void SetupPointsABrowserSourceAtTheServedOverlayPageThenUpdatesIt()
        {
            string state = "{\"transmitting\":true,\"transmitChannel\":\"Command\",\"tag\":\"CYNOVIK\"}";
            // Port 0 lets the server choose; page.Url gives the real address, and /state returns
            // the lambda's string unchanged.
            using (var page = new StreamerOverlayServer(0, () => state))
            using (var obs = new ObsWebSocketStandIn(null))
            {
                Assert.Equal("Created OBS browser source 'CynoVik Overlay' in scene 'Scene'.", ObsWebSocketSetup.Setup(Options(obs, page.Url, 1280, "")));
                ObsInput input = obs.Inputs["CynoVik Overlay"];
                Assert.Equal("browser_source", input.Kind);
                Assert.Equal(page.Url, input.Settings["url"]);
                Assert.Equal(1280, JsonUtil.GetInt(input.Settings, "width"));

                // The name already exists, so the input is updated rather than duplicated, and a
                // width of 100000 is stored as 7680.
                Assert.StartsWith("Updated OBS browser source", ObsWebSocketSetup.Setup(Options(obs, page.Url, 100000, "")));
                Assert.Single(obs.Inputs);
                Assert.Equal(7680, JsonUtil.GetInt(obs.Inputs["CynoVik Overlay"].Settings, "width"));

                using (var web = new WebClient())
                {
                    // The page's script fetches the relative path 'overlay/state', which resolves
                    // to the /state endpoint checked next.
                    Assert.Contains("fetch('overlay/state'", web.DownloadString(page.Url));
                    Assert.Equal(state, web.DownloadString(page.Url + "/state"));
                    // WebClient raises WebException for the 404, and its Response carries the
                    // status code.
                    var missing = Assert.Throws<WebException>(() => web.DownloadString(page.Url + "/other"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
                }
            }
        }

        [Fact]
        public void SetupAsksForThePasswordObsRequiresAndFailsOnAWrongOne()
        {
            using (var obs = new ObsWebSocketStandIn("hunter2"))
            {
                // With an empty password on a server that needs one, Setup throws
                // ObsWebSocketPasswordRequiredException; a wrong password ends in the
                // closed-socket error; neither attempt leaves an input behind.
                Assert.Throws<ObsWebSocketPasswordRequiredException>(() => ObsWebSocketSetup.Setup(Options(obs, "http://127.0.0.1:8799/overlay", 1920, "")));
                var refused = Assert.Throws<InvalidOperationException>(() => ObsWebSocketSetup.Setup(Options(obs, "http://127.0.0.1:8799/overlay", 1920, "wrong")));
                Assert.Equal("OBS WebSocket closed.", refused.Message);
                Assert.Empty(obs.Inputs);
                Assert.StartsWith("Created", ObsWebSocketSetup.Setup(Options(obs, "http://127.0.0.1:8799/overlay", 1920, "hunter2")));
            }
        }
    }
}
