/*
 * Serves a small HTTP endpoint on the loopback interface. The constructor binds, starts listening
 * and hands each accepted connection to Serve through LocalHttpServer's accept loop. Serve reads
 * only the request line and routes on its path, with the query and any trailing slash removed. It
 * answers with either the embedded HTML page or the JSON from the state callback, and closes the
 * connection after each response. The page's script polls the state path and redraws its card.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CynoVik.Client
{
    /// <summary>
    /// The streamer overlay: a transparent page on this machine only (127.0.0.1) that OBS shows
    /// as a browser source. GET /overlay is the page; it polls GET /overlay/state, the "overlay"
    /// block of the client snapshot, which the state callback supplies.
    /// </summary>
    internal sealed class StreamerOverlayServer : IDisposable
    {
        /// <summary>
        /// Not used inside this class; callers choose the port they pass in.
        /// </summary>
        public const int DefaultPort = 8799;
        private readonly TcpListener listener;
        private readonly Func<string> state;

        public StreamerOverlayServer(int port, Func<string> state)
        {
            this.state = state;
            // Binding to the loopback address keeps the listener unreachable from other machines.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // The port is read back from the bound endpoint, so passing 0 lets the system pick one
            // and Url still shows the real port.
            Url = UrlFor(((IPEndPoint)listener.LocalEndpoint).Port);
            LocalHttpServer.StartAcceptLoop(listener, "CynoVik Streamer Overlay", Serve);
        }

        public string Url { get; private set; }

        public static string UrlFor(int port)
        {
            return "http://127.0.0.1:" + port + "/overlay";
        }

        public void Dispose()
        {
            // Stops listening.
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // Bounds each read while the request head is being read.
                    stream.ReadTimeout = 5000;
                    // Only the first line of the head matters: "GET /overlay/state?x=1 HTTP/1.1"
                    // splits into method, target and version.
                    string[] requestLine = LocalHttpServer.ReadRequestHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    // The query and a trailing slash are dropped, so "/overlay/" matches
                    // "/overlay". A request line without a target yields "" and gets a 404.
                    string path = requestLine.Length > 1 ? requestLine[1].Split('?')[0].TrimEnd('/') : "";
                    // The page fetches "overlay/state" relative to "/overlay", which resolves to
                    // the state route below.
                    if (path == "/overlay") Respond(stream, "200 OK", "text/html", Page);
                    else if (path == "/overlay/state") Respond(stream, "200 OK", "application/json", state == null ? "{}" : state());
                    else Respond(stream, "404 Not Found", "text/plain", "Not found");
                }
            }
            catch (Exception ex)
            {
                // A failed request is logged as information only and does not affect later
                // connections.
                CrashLog.Info("Streamer overlay request failed: " + ex.Message);
            }
        }

        private static void Respond(NetworkStream stream, string status, string contentType, string body)
        {
            // A null body, such as a null result from the state callback, is sent as an empty
            // body.
            byte[] content = Encoding.UTF8.GetBytes(body ?? "");
            // Content-Length counts UTF-8 bytes, not characters. "Connection: close" matches
            // serving one request per connection.
            LocalHttpServer.WriteAscii(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "; charset=utf-8\r\nContent-Length: " + content.Length +
                "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            stream.Write(content, 0, content.Length);
        }

        // The card of the desktop overlay: tag, TRANSMITTING or RECEIVING with its channel, then
        // one row per further receive line; hidden while idle.
        private const string Page = @"<!doctype html><html><head><meta charset='utf-8'><title>CynoVik overlay</title><style>
html,body{margin:0;background:transparent;color:#eef2f6;font-family:'Bahnschrift SemiBold','Segoe UI',sans-serif}
#card{display:none;margin:16px;width:390px;padding:10px 16px;background:rgba(14,18,24,.9);border:2px solid}
.tag{font:bold 11px Consolas,monospace;color:#a7b0bd}.mode{font-size:21px;font-weight:bold}.detail{font-size:13px;font-weight:bold;color:#a7b0bd}
.row{margin-top:6px;padding:5px 10px;background:#141a21;border:1px solid;font:bold 12px Consolas,monospace}
</style></head><body><div id='card'></div><script>
function esc(s){return String(s==null?'':s).replace(/[&<>'""]/g,function(c){return '&#'+c.charCodeAt(0)+';';});}
function line(cls,text,color){return '<div class='+cls+(color?' style=""color:'+esc(color)+'""':'')+'>'+esc(text)+'</div>';}
function render(o){var card=document.getElementById('card'),l=o.labels||{},rx=o.receiving||[],html,edge,first=0;
if(o.transmitting){edge=o.transmitColor;html=line('mode',l.transmitting,edge)+line('detail',o.transmitChannel);}
else if(rx.length){edge=rx[0].color;html=line('mode',l.receiving,edge)+line('detail',rx[0].text);first=1;}
else{card.style.display='none';return;}
for(var i=first;i<rx.length;i++)html+='<div class=row style=""border-color:'+esc(rx[i].color)+'"">'+esc(l.receiving)+'&nbsp;&nbsp;'+esc(rx[i].text)+'</div>';
card.innerHTML=line('tag',o.tag)+html;card.style.borderColor=edge;card.style.display='block';}
function poll(){fetch('overlay/state',{cache:'no-store'}).then(function(r){return r.json();}).then(render).catch(function(){}).then(function(){setTimeout(poll,250);});}
poll();</script></body></html>";
    }
}
