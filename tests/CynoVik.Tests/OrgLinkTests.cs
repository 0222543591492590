using System.Linq;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The WPF window's Org Link discovery on the backend stand-in: Falcon, of Northwind, finds
    // Harbor's Org Link (GetOrgLinks, as ConnectOrgLinks does), which Harbor's own view offers.
    [Collection("backend")]
    public class OrgLinkTests
    {
        private readonly BackendHost host;

        public OrgLinkTests(BackendHost host)
        {
            this.host = host;
        }

        [Fact]
        public void AGuestFindsTheOrgLinkThatTheHostsViewOffers()
        {
            OrgLinkInfo link = new CynoVikApi(host.Url, BackendTests.SignInByLink(host.Url)).GetOrgLinks().OrgLinks.Single();
            Assert.Equal("Harbor Control - Tower", link.ToString());
            Assert.Equal(host.Url, link.ControlEndpoint);
            // Harbor's own members have no link to offer them; their view marks the linked net.
            CynoVikApi member = new CynoVikApi(host.Url, BackendTests.DemoToken(host.Url));
            Assert.Empty(member.GetOrgLinks().OrgLinks);
            GuildView view = member.GetGuildView(link.GuildId);
            Assert.True(view.ShardFeatures.OrgLinkEnabled);
            Assert.Equal(new[] { link.NetId }, view.Nets.Where(n => n.OrgLink).Select(n => n.Id));
        }
    }
}
