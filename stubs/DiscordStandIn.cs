// スタンドイン：Discord の Webhook の代わり。
// 127.0.0.1 の空いているポートで HttpListener を開き、POST された本文をすべて覚えて 204 No Content を返す。
// config.json の discord_webhook を Url に向ける。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>
    /// Every request gets 204 and has its body stored in arrival order, whatever its method or
    /// body; Discord instead answers empty or malformed payloads with 400.
    /// </summary>
    public class DiscordStandIn : IDisposable
    {
        readonly HttpListener _http = new HttpListener();
        readonly List<string> _bodies = new List<string>();
        public readonly string Url;

        public DiscordStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/api/webhooks/1/test/";
            _http.Prefixes.Add(Url);
            _http.Start();
            _http.BeginGetContext(OnRequest, null);
        }

        void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = _http.EndGetContext(ar); _http.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; }
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                string body = r.ReadToEnd();
                lock (_bodies) _bodies.Add(body);
            }
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
        }

        /// <summary>受け取った本文（届いた順）</summary>
        public List<string> Bodies { get { lock (_bodies) return new List<string>(_bodies); } }

        public void Dispose() { _http.Close(); }
    }
}
