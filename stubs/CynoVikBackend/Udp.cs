// A stand-in for the CynoVik backend (see README, stubs/): UDP voice. Byte 0 of a datagram is 0
// for a control message (UTF-8 JSON after it) or the net id of a voice packet.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CynoVikBackend;

sealed class UdpMember(IPEndPoint endPoint, Guild guild, string userId, List<int> nets)
{
    public readonly IPEndPoint EndPoint = endPoint;
    public readonly Guild Guild = guild;
    public readonly string UserId = userId;
    public List<int> Nets = nets;
    public DateTime LastSeen = DateTime.UtcNow;
}

sealed partial class Hub
{
    static readonly TimeSpan UdpIdle = TimeSpan.FromSeconds(30);
    readonly Dictionary<IPEndPoint, UdpMember> udpMembers = [];
    UdpClient udp = null!;

    public void StartUdp(int port)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        store.UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        new Thread(ReceiveUdp) { IsBackground = true, Name = "UDP voice" }.Start();
    }

    void ReceiveUdp()
    {
        while (true)
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (SocketException) { continue; }
            if (data.Length == 0) continue;
            lock (store)
            {
                ForgetIdleUdp();
                udpMembers.TryGetValue(from, out UdpMember? member);
                if (member != null) member.LastSeen = DateTime.UtcNow;
                if (data[0] == 0) OnUdpControl(from, member, J.Parse(Encoding.UTF8.GetString(data, 1, data.Length - 1)));
                else if (member != null) RelayVoice(member.Guild, member.UserId, data);
            }
        }
    }

    void OnUdpControl(IPEndPoint from, UdpMember? member, JsonObject? m)
    {
        string type = J.Str(m, "type");
        if (type == "udp.join")
        {
            User? user = store.UserForToken(J.Str(m, "token"));
            Guild? g = store.GuildById(J.Str(m, "guildId"));
            string userId = J.Str(m, "userId");
            string? problem = user == null ? "Your CynoVik session is missing or has expired. Sign in again."
                : g == null ? "Unknown guild."
                : !store.CanJoin(g, user.Id, J.Bool(m, "orgLink")) ? "You are not a member of this guild."
                : userId.Length > 0 && userId != user.Id ? "The session token belongs to another user." : null;
            if (problem != null) { SendJson(from, new { type = "error", message = problem }); return; }
            udpMembers[from] = new UdpMember(from, g!, user!.Id, J.Ints(m, "netIds"));
            SendJson(from, new { type = "udp.joined", guildId = g!.Id, userId = user.Id, netIds = udpMembers[from].Nets });
        }
        else if (member == null) SendJson(from, new { type = "error", message = "Unknown UDP voice member: send udp.join first." });
        else if (type == "udp.nets") member.Nets = J.Ints(m, "netIds");
        else if (type == "udp.ping") SendJson(from, new { type = "udp.pong" });
    }

    void ForgetIdleUdp()
    {
        foreach (var idle in udpMembers.Where(p => DateTime.UtcNow - p.Value.LastSeen > UdpIdle).ToList()) udpMembers.Remove(idle.Key);
    }

    void SendJson(IPEndPoint to, object message)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(message, Store.Json);
        byte[] datagram = new byte[json.Length + 1];
        json.CopyTo(datagram, 1);
        Send(to, datagram);
    }

    void Send(IPEndPoint to, byte[] datagram)
    {
        try { udp.Send(datagram, datagram.Length, to); } catch (SocketException) { }
    }
}
