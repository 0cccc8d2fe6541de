// Stand-in for the vendor's API, the server the add-in reaches at LicenseManager.ApiBase (set
// PARAPET_API_BASE to BaseUrl). It listens on 127.0.0.1 on a free port and holds no signing key:
// every licence request (trial, activate, deactivate) is refused, and its /updates and /ribbon
// answers carry no signature, so the add-in refuses them. /config is unsigned, as the add-in expects.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VendorApi
{
    public sealed class VendorApiServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly List<string> _requests = new List<string>();

        /// <summary>The address to hand the add-in, e.g. http://127.0.0.1:40123.</summary>
        public string BaseUrl { get; }

        /// <summary>The manifest /updates answers with (unsigned).</summary>
        public string UpdateManifest { get; set; } =
            "{\"version\":\"9.0.0\",\"notes\":\"https://vendor.example/download#notes\",\"packages\":{}}";

        /// <summary>The ribbon layout /ribbon answers with (unsigned).</summary>
        public string Ribbon { get; set; } =
            "{\"schema\":1,\"tab\":\"Parapet\",\"revision\":\"stand-in-1\",\"panels\":[{\"id\":\"apps\",\"title\":\"Apps\",\"items\":[" +
            "{\"id\":\"hub\",\"text\":\"Hub\",\"command\":\"RevitElementHub.Commands.HubCommand\",\"icon\":\"hub\"}]}]}";

        /// <summary>The apps catalog /config answers with.</summary>
        public string Config { get; set; } =
            "{\"products\":{" +
            "\"hub\":{\"name\":\"Parapet Hub\",\"tagline\":\"Elements, parameters and category actions, in bulk.\",\"kind\":\"paid\",\"status\":\"live\",\"version\":\"1.0.0\"}," +
            "\"link\":{\"name\":\"Parapet Link\",\"tagline\":\"Excel, CSV and Google Sheets, linked to the model.\",\"kind\":\"paid\",\"status\":\"live\",\"version\":\"1.0.0\"}," +
            "\"audit\":{\"name\":\"Parapet Audit\",\"tagline\":\"Find, trace and clean imported CAD.\",\"kind\":\"free\",\"status\":\"live\",\"version\":\"1.0.0\"}," +
            "\"sheets\":{\"name\":\"Parapet Sheets\",\"tagline\":\"Sheet sets in bulk.\",\"kind\":\"paid\",\"status\":\"coming_soon\"}}}";

        /// <summary>Files served under /files/&lt;name&gt; (icons, packages).</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        /// <summary>Every request so far, as "METHOD /path".</summary>
        public IReadOnlyList<string> Requests { get { lock (_requests) return _requests.ToList(); } }

        VendorApiServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>Starts the stand-in on 127.0.0.1 on a free port.</summary>
        public static VendorApiServer Start()
        {
            for (int attempt = 0; ; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                try { return new VendorApiServer(port); }
                catch (HttpListenerException) when (attempt < 5) { }
            }
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { Answer(ctx); } catch { }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            lock (_requests) _requests.Add(ctx.Request.HttpMethod + " " + path);
            switch (path)
            {
                case "/trial":
                case "/activate":
                case "/deactivate":
                    Send(ctx, 403, "{\"ok\":false,\"error\":\"The licence service stand-in refuses every request: no licence is issued here.\"}");
                    return;
                case "/updates":
                    Send(ctx, 200, "{\"ok\":true,\"manifest\":" + JsonSerializer.Serialize(UpdateManifest) + "}");
                    return;
                case "/ribbon":
                    Send(ctx, 200, "{\"ok\":true,\"manifest\":" + JsonSerializer.Serialize(Ribbon) + "}");
                    return;
                case "/config":
                    Send(ctx, 200, Config);
                    return;
            }
            if (path.StartsWith("/files/") && Files.TryGetValue(path.Substring(7), out byte[] file))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentLength64 = file.Length;
                ctx.Response.OutputStream.Write(file, 0, file.Length);
                return;
            }
            Send(ctx, 404, "{\"ok\":false,\"error\":\"Not found.\"}");
        }

        static void Send(HttpListenerContext ctx, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
