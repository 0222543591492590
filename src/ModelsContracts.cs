/*
 * Plain data holders describe guilds, org links, themes, nets and their members, roles, a
 * per-guild view with shard features and capabilities, admin users and audio devices. Nearly all
 * state is public fields whose initialisers give non-null lists, nested objects and default
 * strings, so a fresh instance can be read without null checks. The ToString overrides supply
 * display text, falling back from a name to an id where the name is empty.
 * GuildView.KeepNetStateFrom merges per-net state from an older view into a newly loaded one, and
 * OrgLinkInfo.Clone makes a shallow copy.
 */
using System;
using System.Collections.Generic;

namespace CynoVik.Client
{
    internal sealed class GuildInfo
    {
        public string Id;
        public string Name;
        public string VoiceEndpoint;
        public string UdpVoiceEndpoint;
        public string ShardName;
        public bool ShardActive;
        /// <summary>
        /// Hosting mode starts as "self_hosted" and changes only when something assigns this field.
        /// </summary>
        public string ShardHostingMode = "self_hosted";
        public ShardCapabilitiesInfo ShardCapabilities = new ShardCapabilitiesInfo();
        public List<OrgThemeInfo> Themes = new List<OrgThemeInfo>();

        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class GuildListResult
    {
        public List<GuildInfo> Guilds = new List<GuildInfo>();
        public List<OrgThemeInfo> AvailableThemes = new List<OrgThemeInfo>();
    }

    internal sealed class OrgLinkInfo
    {
        public string GuildId;
        public string GuildName;
        /// <summary>
        /// The server the link's control socket joins; the voice endpoints come with its view.
        /// </summary>
        public string ControlEndpoint;
        public string VoiceEndpoint;
        public string UdpVoiceEndpoint;
        public string ShardName;
        public bool ShardActive;
        public string ShardHostingMode = "self_hosted";
        public ShardCapabilitiesInfo ShardCapabilities = new ShardCapabilitiesInfo();
        public int NetId;
        public string NetUid = "";
        public string NetName = "Org Link";

        public OrgLinkInfo Clone()
        {
            // MemberwiseClone copies fields shallowly, so the clone and the original share the
            // same ShardCapabilities object; changing a flag on one shows through the other.
            return (OrgLinkInfo)MemberwiseClone();
        }

        public override string ToString()
        {
            // With GuildName empty, GuildId "42" and NetName "Org Link", the text is "42 - Org
            // Link".
            return (String.IsNullOrEmpty(GuildName) ? GuildId : GuildName) + " - " + NetName;
        }
    }

    internal sealed class OrgLinkListResult
    {
        public List<OrgLinkInfo> OrgLinks = new List<OrgLinkInfo>();
    }

    internal sealed class OrgThemeInfo
    {
        public string Id;
        public string Name;
        public string GuildId;
        public string GuildName;
        public int Version;
        public string ManifestUrl;
        public string Sha256;
        public bool IsDefault;

        public override string ToString()
        {
            // An empty or null Name falls back to Id, so a theme with no name still shows its
            // identifier.
            return String.IsNullOrEmpty(Name) ? Id : Name;
        }
    }

    internal sealed class NetInfo
    {
        public int Id;
        /// <summary>
        /// Uid starts as an empty string, not null, so string operations on it need no null check.
        /// </summary>
        public string Uid = "";
        public string Name;
        public bool Assigned;
        public bool CanTransmit;
        public bool CanReceive;
        public bool IsPublicNet;
        public bool IsGlobalAlert;
        public bool ShardOnly;
        public bool OrgLink;
        public bool ReadOnlyAssignment;
        public List<int> RelayTargetNetIds = new List<int>();
        public List<ChannelMember> Members = new List<ChannelMember>();
        public string OwnerGuildId = "";
        public string OwnerGuildName = "";

        public override string ToString()
        {
            // An Id of 3 and Name "Alpha" give "3. Alpha".
            return Id + ". " + Name;
        }
    }

    internal sealed class ChannelMember
    {
        public string UserId;
        public string Name;
        public bool OrgLink;
        public bool ReadOnlyAssignment;
    }

    internal sealed class GuildRoleInfo
    {
        public string Id;
        public string Name;

        public override string ToString()
        {
            return String.IsNullOrEmpty(Name) ? Id : Name;
        }
    }

    internal sealed class GuildView
    {
        public string GuildId;
        public string GuildName;
        public string VoiceEndpoint;
        public string UdpVoiceEndpoint;
        public string ShardName;
        public bool ShardActive;
        public string ShardHostingMode = "self_hosted";
        public ShardCapabilitiesInfo ShardCapabilities = new ShardCapabilitiesInfo();
        /// <summary>
        /// Both nested objects are created up front, so OrgLink and ShardFeatures are non-null
        /// until something overwrites them.
        /// </summary>
        public OrgLinkSessionInfo OrgLink = new OrgLinkSessionInfo();
        public ShardFeaturesInfo ShardFeatures = new ShardFeaturesInfo();
        public bool ShardPresent;
        public bool OperationOpen;
        public bool IsAdmin;
        public bool IsFullAdmin;
        public bool CanCustomizeTheme;
        public List<GuildRoleInfo> RoleOptions = new List<GuildRoleInfo>();
        public List<NetInfo> Nets = new List<NetInfo>();

        /// <summary>
        /// Keeps the locally known assignment flags, permissions and members for each net id the
        /// previous view already had, so reloading the net list after a rename or add does not
        /// wipe per-user state. With a null previous view nothing changes.
        /// </summary>
        public void KeepNetStateFrom(GuildView previous)
        {
            if (previous == null) return;
            Dictionary<int, NetInfo> previousNets = new Dictionary<int, NetInfo>();
            foreach (NetInfo source in previous.Nets)
            {
                // Ids of zero or below are skipped, and when the old view lists an id twice the
                // first entry wins.
                if (source != null && source.Id > 0 && !previousNets.ContainsKey(source.Id)) previousNets[source.Id] = source;
            }
            foreach (NetInfo target in Nets)
            {
                // Null entries in the new list are left as they are.
                if (target == null) continue;
                NetInfo source;
                // Nets the old view lacked keep the values they came with, and a net with an id of
                // zero or below never matches because those ids were skipped above.
                if (!previousNets.TryGetValue(target.Id, out source)) continue;
                target.Assigned = source.Assigned;
                target.CanTransmit = source.CanTransmit;
                target.CanReceive = source.CanReceive;
                // This assigns the old list reference, so both views now share one Members list,
                // and edits through either affect the other. ReadOnlyAssignment and
                // RelayTargetNetIds are not carried over.
                target.Members = source.Members;
            }
        }
    }

    internal sealed class ShardFeaturesInfo
    {
        public bool GlobalPttEnabled;
        public bool PublicNetEnabled;
        public bool OrgLinkEnabled;
        /// <summary>
        /// AcarsEnabled alone defaults to true; the other feature flags start false until set.
        /// </summary>
        public bool AcarsEnabled = true;
        public string PublicNetName = "Public Net";
        public List<string> PublicNetRoleIds = new List<string>();
        public string OrgLinkNetUid = "";
        public List<string> OrgLinkRoleIds = new List<string>();
        public int MaxNets = 10;
    }

    internal sealed class ShardCapabilitiesInfo
    {
        /// <summary>
        /// Every capability flag defaults to true, so an instance that is never filled in reports
        /// all capabilities as present.
        /// </summary>
        public bool OwnerApiKeys = true;
        public bool ServiceListeners = true;
        public bool UriLinks = true;
        public bool Webhooks = true;
        public bool AdminControls = true;
        public bool FeatureControls = true;
    }

    internal sealed class OrgLinkSessionInfo
    {
        public bool Active;
        public int NetId;
        public bool Restricted;
        public string HostGuildId = "";
        public string NetUid = "";
        public string NetName = "Org Link";
    }

    internal sealed class AdminUser
    {
        public string UserId;
        public string Name;
        public List<int> AssignedNetIds = new List<int>();
        public string ConnectedAt;
        public bool OrgLink;
        public bool ReadOnlyAssignment;

        public override string ToString()
        {
            // A read-only assignment adds " (Org Link)" to the name, so "Ann" is shown as "Ann
            // (Org Link)".
            return ReadOnlyAssignment ? Name + " (Org Link)" : Name;
        }
    }

    internal sealed class AdminChannelAssignment
    {
        /// <summary>
        /// Pairs one user with one net id; a user on several nets needs one instance per net.
        /// </summary>
        public AdminUser User;
        public int NetId;
    }

    internal sealed class AudioDevice
    {
        public int Id;
        public string Name;
        public override string ToString()
        {
            return Name;
        }
    }
}
