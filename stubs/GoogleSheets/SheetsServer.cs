// Stand-in for Google Sheets: holds spreadsheets (tabs of rows of text) and serves the reads and
// writes of the Sheets web API (v4) that the add-in calls, plus the OAuth token address that
// refreshes a sign-in. Runs on 127.0.0.1 on a free port until disposed.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GoogleSheetsStandIn
{
    public sealed class SheetsServer : IDisposable
    {
        public const string RefreshToken = "stand-in-refresh-token";

        readonly HttpListener _listener = new();
        readonly HashSet<string> _tokens = new();
        readonly object _lock = new();

        /// <summary>Spreadsheet id → tab name → rows (each row as long as written).</summary>
        public Dictionary<string, Dictionary<string, List<List<string>>>> Sheets { get; } = new();

        public string Address { get; }

        public SheetsServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Loop);
        }

        /// <summary>The Sheets API's base (…/v4/spreadsheets) and the sign-in base (…/oauth2).</summary>
        public string ApiBase => Address + "v4/spreadsheets";
        public string AuthBase => Address + "oauth2";

        public List<List<string>> Tab(string sheetId, string tab)
        {
            lock (_lock)
            {
                if (!Sheets.TryGetValue(sheetId, out var tabs)) Sheets[sheetId] = tabs = new();
                if (!tabs.TryGetValue(tab, out var rows)) tabs[tab] = rows = new();
                return rows;
            }
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, Error(500, "INTERNAL", ex.Message)); }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            if (path == "/oauth2/token")
            {
                var form = body.Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
                // Only the grant type and refresh token are checked here; client_id and
                // client_secret, which Google's token endpoint requires, are ignored.
                if (form.GetValueOrDefault("grant_type") != "refresh_token" || form.GetValueOrDefault("refresh_token") != RefreshToken)
                { Reply(ctx, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Bad Request\"}"); return; }
                string token = "stand-in-" + Guid.NewGuid().ToString("N");
                // Issued tokens stay valid until the server is disposed, even though the reply
                // says they expire in 3600 seconds as Google's do.
                lock (_lock) _tokens.Add(token);
                Reply(ctx, 200, JsonSerializer.Serialize(new { access_token = token, expires_in = 3600, token_type = "Bearer" }));
                return;
            }
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            lock (_lock)
                if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth.Substring(7)))
                { Reply(ctx, 401, Error(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.")); return; }

            var m = Regex.Match(path, @"^/v4/spreadsheets/([^/]+)(/values(?::batchUpdate|/(.+))?)?$");
            if (!m.Success) { Reply(ctx, 404, Error(404, "NOT_FOUND", "Unknown address " + path)); return; }
            string id = Uri.UnescapeDataString(m.Groups[1].Value);
            Dictionary<string, List<List<string>>> tabs;
            lock (_lock)
            {
                if (!Sheets.TryGetValue(id, out tabs)) { Reply(ctx, 404, Error(404, "NOT_FOUND", "Requested entity was not found.")); return; }
                if (!m.Groups[2].Success)
                {
                    // Only each tab's title comes back, whereas the Sheets API also returns the
                    // spreadsheet's id and properties and each sheet's id, index and grid
                    // properties.
                    Reply(ctx, 200, JsonSerializer.Serialize(new { sheets = tabs.Keys.Select(t => new { properties = new { title = t } }) }));
                    return;
                }
                if (ctx.Request.HttpMethod == "GET" && m.Groups[3].Success)
                {
                    string range = Uri.UnescapeDataString(m.Groups[3].Value);
                    var (tab, _, _) = ParseRange(range);
                    if (tab == null || !tabs.TryGetValue(tab, out var rows)) { Reply(ctx, 400, Error(400, "INVALID_ARGUMENT", "Unable to parse range: " + range)); return; }
                    // Any cell part of the range is ignored and the whole tab is returned, where
                    // the Sheets API returns only the requested cells.
                    Reply(ctx, 200, JsonSerializer.Serialize(new { range, majorDimension = "ROWS", values = rows }));
                    return;
                }
                if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/values:batchUpdate"))
                {
                    var doc = JsonDocument.Parse(body).RootElement;
                    int cells = 0;
                    foreach (var d in doc.GetProperty("data").EnumerateArray())
                    {
                        string range = d.GetProperty("range").GetString();
                        var (tab, row, col) = ParseRange(range);
                        if (tab == null || row < 1 || !tabs.TryGetValue(tab, out var rows)) { Reply(ctx, 400, Error(400, "INVALID_ARGUMENT", "Unable to parse range: " + range)); return; }
                        // Only the first value of each entry is written, while the Sheets API
                        // writes the whole grid of values from the range's start; multi-cell
                        // ranges such as A1:B2 fail to parse here.
                        string value = d.GetProperty("values")[0][0].GetString();
                        while (rows.Count < row) rows.Add(new List<string>());
                        while (rows[row - 1].Count < col) rows[row - 1].Add("");
                        rows[row - 1][col - 1] = value;
                        cells++;
                    }
                    Reply(ctx, 200, JsonSerializer.Serialize(new { spreadsheetId = id, totalUpdatedCells = cells }));
                    return;
                }
            }
            Reply(ctx, 404, Error(404, "NOT_FOUND", "Unknown address " + path));
        }

        /// <summary>'Tab' or Tab, optionally !A1 (one cell): the tab, row and column (0 when absent).</summary>
        static (string Tab, int Row, int Col) ParseRange(string range)
        {
            var m = Regex.Match(range, @"^(?:'((?:[^']|'')+)'|([^!']+))(?:!([A-Z]+)(\d+))?$");
            if (!m.Success) return (null, 0, 0);
            string tab = m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value;
            if (!m.Groups[3].Success) return (tab, 0, 0);
            int col = 0;
            foreach (char ch in m.Groups[3].Value) col = col * 26 + (ch - 'A' + 1);
            return (tab, int.Parse(m.Groups[4].Value), col);
        }

        static string Error(int code, string status, string message)
            => JsonSerializer.Serialize(new { error = new { code, message, status } });

        static void Reply(HttpListenerContext ctx, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }
}
