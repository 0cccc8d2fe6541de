using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;

namespace RevitElementHub.Services;

/// <summary>
/// Google sign-in for the Sheets provider: the desktop OAuth flow of Google's auth library, with
/// client_secret.json and the stored token in the user's Parapet folder. PARAPET_GOOGLE_AUTH points
/// the authorization and token addresses elsewhere (a stand-in on 127.0.0.1).
/// </summary>
public static class GoogleSignIn
{
    public const string Scope = "https://www.googleapis.com/auth/spreadsheets";

    public static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Parapet");

    private static UserCredential _credential;

    public static async Task<string> AccessTokenAsync(CancellationToken ct = default)
    {
        if (_credential == null)
        {
            string auth = Environment.GetEnvironmentVariable("PARAPET_GOOGLE_AUTH");
            ClientSecrets secrets = GoogleClientSecrets.FromFile(Path.Combine(Folder, "client_secret.json")).Secrets;
            var store = new FileDataStore(Path.Combine(Folder, "google-token"), true);
            IAuthorizationCodeFlow flow = string.IsNullOrEmpty(auth)
                ? new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                    { ClientSecrets = secrets, Scopes = new[] { Scope }, DataStore = store })
                : new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(auth.TrimEnd('/') + "/auth", auth.TrimEnd('/') + "/token")
                    { ClientSecrets = secrets, Scopes = new[] { Scope }, DataStore = store });
            _credential = await new AuthorizationCodeInstalledApp(flow, new LocalServerCodeReceiver()).AuthorizeAsync("user", ct);
        }
        return await _credential.GetAccessTokenForRequestAsync(null, ct);
    }

    /// <summary>Forgets the signed-in account, so the next call signs in afresh.</summary>
    public static void SignOut() => _credential = null;
}

/// <summary>
/// A Google Sheet through the Sheets web API (v4): tabs are tables, row 1 holds the headers.
/// PARAPET_SHEETS_API points the API's address elsewhere (a stand-in on 127.0.0.1).
/// </summary>
public class GoogleSheetsDataProvider : IDataProvider
{
    private static readonly HttpClient Http = new HttpClient();
    private readonly string _sheetId;

    public string Name => "Google Sheet";

    public GoogleSheetsDataProvider(string sheetIdOrUrl)
    {
        _sheetId = SheetId(sheetIdOrUrl);
    }

    /// <summary>The id of a sheet from its URL (…/spreadsheets/d/ID/…), or the text itself.</summary>
    public static string SheetId(string sheetIdOrUrl)
    {
        Match m = Regex.Match(sheetIdOrUrl ?? "", @"/spreadsheets/d/([A-Za-z0-9_\-]+)");
        return m.Success ? m.Groups[1].Value : (sheetIdOrUrl ?? "").Trim();
    }

    private static string ApiBase =>
        (Environment.GetEnvironmentVariable("PARAPET_SHEETS_API") is string s && s.Length > 0
            ? s : "https://sheets.googleapis.com/v4/spreadsheets").TrimEnd('/');

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object body = null)
    {
        var req = new HttpRequestMessage(method, ApiBase + "/" + Uri.EscapeDataString(_sheetId) + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GoogleSignIn.AccessTokenAsync());
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage res = await Http.SendAsync(req);
        string text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            // Google's own explanation: {"error":{"code":404,"message":"…","status":"NOT_FOUND"}}.
            string message = text;
            try
            {
                JsonElement err = JsonDocument.Parse(text).RootElement.GetProperty("error");
                message = err.GetProperty("status").GetString() + ": " + err.GetProperty("message").GetString();
            }
            catch { }
            throw new InvalidOperationException((int)res.StatusCode + " " + message);
        }
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement;
    }

    private static string Range(string tableName, string cells = null)
        => Uri.EscapeDataString("'" + (tableName ?? "").Replace("'", "''") + "'" + (cells == null ? "" : "!" + cells));

    /// <summary>All rows of a tab as text, each as long as the sheet holds it.</summary>
    private async Task<List<List<string>>> ValuesAsync(string tableName)
    {
        if (string.IsNullOrEmpty(tableName)) tableName = (await GetTableNamesAsync()).FirstOrDefault();
        JsonElement root = await SendAsync(HttpMethod.Get, "/values/" + Range(tableName));
        var rows = new List<List<string>>();
        if (root.TryGetProperty("values", out JsonElement values))
            foreach (JsonElement r in values.EnumerateArray())
                rows.Add(r.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()).ToList());
        return rows;
    }

    private static List<string> Headers(List<List<string>> rows)
    {
        var headers = new List<string>();
        List<string> first = rows.Count > 0 ? rows[0] : new List<string>();
        for (int i = 0; i < first.Count; i++) headers.Add(LinkCompat.UniqueHeader(first[i], i + 1, headers));
        return headers;
    }

    private static string Cell(List<string> row, int index) => index < row.Count ? (row[index] ?? "").Trim() : "";

    public async Task<List<string>> GetTableNamesAsync()
    {
        JsonElement root = await SendAsync(HttpMethod.Get, "?fields=sheets.properties.title");
        var names = new List<string>();
        if (root.TryGetProperty("sheets", out JsonElement sheets))
            foreach (JsonElement s in sheets.EnumerateArray())
                names.Add(s.GetProperty("properties").GetProperty("title").GetString());
        return names;
    }

    public async Task<List<string>> GetColumnNamesAsync(string tableName) => Headers(await ValuesAsync(tableName));

    public async Task<List<Dictionary<string, string>>> GetDataAsync(string tableName, int maxRows = 100)
    {
        List<List<string>> rows = await ValuesAsync(tableName);
        List<string> headers = Headers(rows);
        var result = new List<Dictionary<string, string>>();
        foreach (List<string> row in rows.Skip(1))
        {
            if (result.Count >= maxRows) break;
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            var dict = new Dictionary<string, string>();
            for (int i = 0; i < headers.Count; i++) dict[headers[i]] = Cell(row, i);
            result.Add(dict);
        }
        return result;
    }

    private async Task<bool> WriteCellsAsync(string tableName, List<(int Row, int Col, string Value)> cells)
    {
        if (cells.Count == 0) return true;
        var data = cells.Select(c => new { range = "'" + tableName.Replace("'", "''") + "'!" + LinkCompat.ColumnLetter(c.Col) + c.Row, values = new[] { new[] { c.Value } } }).ToList();
        await SendAsync(HttpMethod.Post, "/values:batchUpdate", new { valueInputOption = "USER_ENTERED", data });
        return true;
    }

    public async Task<bool> UpdateDataAsync(string tableName, List<Dictionary<string, string>> updates, string keyColumn)
    {
        List<List<string>> rows = await ValuesAsync(tableName);
        List<string> headers = Headers(rows);
        int keyCol = headers.IndexOf(keyColumn);
        if (keyCol < 0) return false;
        var cells = new List<(int, int, string)>();
        foreach (Dictionary<string, string> update in updates)
        {
            if (!update.TryGetValue(keyColumn, out string key)) continue;
            int r = rows.FindIndex(1, row => Cell(row, keyCol) == key);
            if (r < 0) continue;
            foreach (var kv in update)
                if (kv.Key != keyColumn && headers.IndexOf(kv.Key) >= 0) cells.Add((r + 1, headers.IndexOf(kv.Key) + 1, kv.Value));
        }
        return await WriteCellsAsync(tableName, cells);
    }

    public async Task<bool> WriteColumnToSourceAsync(string tableName, string rowKeyColumn, string columnName, Dictionary<string, string> values)
    {
        List<List<string>> rows = await ValuesAsync(tableName);
        List<string> headers = Headers(rows);
        int keyCol = headers.IndexOf(rowKeyColumn);
        if (keyCol < 0) return false;
        var cells = new List<(int, int, string)>();
        int col = headers.IndexOf(columnName);
        if (col < 0) { col = headers.Count; cells.Add((1, col + 1, columnName)); }
        for (int r = 1; r < rows.Count; r++)
            if (values.TryGetValue(Cell(rows[r], keyCol), out string v)) cells.Add((r + 1, col + 1, v));
        return await WriteCellsAsync(tableName, cells);
    }
}
