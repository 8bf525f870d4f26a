// Stand-in for the cloud table service that EvvoDex reports to (src/Services/KktCloudStore.cs): a REST API
// of numbered tables, key in "Authorization: Token …" (401 otherwise). Only the calls KktCloudStore makes:
//   GET   api/database/rows/table/{t}/?user_field_names=true&size=&page=&filter__<field>__equal=<value>
//         → {"next" (URL of the next page or null), "results": [rows]}
//   GET   api/database/rows/table/{t}/{id}/?user_field_names=true   → the row, 404 when there is none
//   POST  api/database/rows/table/{t}/?user_field_names=true         → the new row with a new integer id
//   PATCH api/database/rows/table/{t}/{id}/?user_field_names=true    → the row with the given cells changed
// Rows are JSON objects: "id" and text cells by field name (always field names, as user_field_names=true
// asks). No rows exist until something writes them.
// Started from a test with StartAsync, or as a program (Program.cs).
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CloudTables;

public sealed class CloudTablesServer : IAsyncDisposable
{
    private const string Prefix = "/api/database/rows/table/{table:int}";
    private const int MaxPageSize = 200;
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly WebApplication _app;
    private readonly TableStore _store;

    /// <summary>Addresses the server listens on (a port 0 in the request is resolved here).</summary>
    public IReadOnlyList<string> Urls { get; }

    private CloudTablesServer(WebApplication app, TableStore store)
    {
        _app = app;
        _store = store;
        Urls = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.ToList();
    }

    /// <summary>Starts a server with tables in memory, e.g. StartAsync("T", "http://127.0.0.1:443").</summary>
    public static Task<CloudTablesServer> StartAsync(string token, params string[] urls) =>
        StartAsync(token, null, urls);

    /// <summary>Starts a server; with dataFile the tables are kept in that JSON file.</summary>
    public static async Task<CloudTablesServer> StartAsync(string token, string? dataFile, string[] urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();
        var store = new TableStore(dataFile);

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization.ToString() != "Token " + token)
            {
                await Send(ctx, HttpStatusCode.Unauthorized, Error("ERROR_INVALID_TOKEN", "The token is not valid."));
                return;
            }
            await next(ctx);
        });

        app.MapGet(Prefix, (HttpContext ctx, int table) => List(ctx, store, table));
        app.MapGet(Prefix + "/{id:int}", (HttpContext ctx, int table, int id) =>
            Send(ctx, store.Get(table, id)));
        app.MapPost(Prefix, async (HttpContext ctx, int table) =>
        {
            var cells = await ReadCells(ctx);
            await (cells == null ? SendBadBody(ctx) : Send(ctx, store.Add(table, cells)));
        });
        app.MapMethods(Prefix + "/{id:int}", new[] { "PATCH" }, async (HttpContext ctx, int table, int id) =>
        {
            var cells = await ReadCells(ctx);
            await (cells == null ? SendBadBody(ctx) : Send(ctx, store.Update(table, id, cells)));
        });

        await app.StartAsync();
        return new CloudTablesServer(app, store);
    }

    /// <summary>Rows of a table as the service holds them: "id" and every field.</summary>
    public List<Dictionary<string, string>> Rows(int table) => _store.Find(table, new Dictionary<string, string>());

    /// <summary>Writes a row as a person at the service would (e.g. a KKT_License row); returns its id.</summary>
    public int AddRow(int table, Dictionary<string, string> cells) => int.Parse(_store.Add(table, cells)["id"]);

    /// <summary>Waits until the program is stopped (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static Task List(HttpContext ctx, TableStore store, int table)
    {
        var q = ctx.Request.Query;
        int size = 100, page = 1;
        if ((q.ContainsKey("size") && (!int.TryParse(q["size"], out size) || size < 1 || size > MaxPageSize))
            || (q.ContainsKey("page") && (!int.TryParse(q["page"], out page) || page < 1)))
            return Send(ctx, HttpStatusCode.BadRequest, Error("ERROR_PAGE_SIZE_LIMIT", $"size is 1..{MaxPageSize}, page from 1."));
        var equal = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in q)
        {
            if (!key.StartsWith("filter__", StringComparison.Ordinal)) continue;
            if (!key.EndsWith("__equal", StringComparison.Ordinal) || key.Length <= "filter____equal".Length)
                return Send(ctx, HttpStatusCode.BadRequest, Error("ERROR_FILTER_TYPE_UNSUPPORTED", "Only filter__<field>__equal is served."));
            equal[key["filter__".Length..^"__equal".Length]] = value.ToString();
        }
        var rows = store.Find(table, equal);
        string? Link(int p) => ctx.Request.Scheme + "://" + ctx.Request.Host + ctx.Request.Path
            + QueryString.Create(q.Where(kv => kv.Key != "page").Select(kv => KeyValuePair.Create(kv.Key, (string?)kv.Value.ToString())))
                .Add("page", p.ToString());
        var body = new JsonObject
        {
            ["next"] = (long)page * size < rows.Count ? Link(page + 1) : null,
            ["results"] = new JsonArray(rows.Skip((page - 1) * size).Take(size).Select(RowJson).ToArray()),
        };
        return Send(ctx, HttpStatusCode.OK, body);
    }

    /// <summary>The request's JSON object as text cells; null when it is not an object of plain values.</summary>
    private static async Task<Dictionary<string, string>?> ReadCells(HttpContext ctx)
    {
        JsonNode? node;
        try { node = await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
        if (node is not JsonObject o) return null;
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in o)
        {
            if (v is null) cells[k] = "";
            else if (v is JsonValue jv) cells[k] = jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : jv.ToJsonString();
            else return null;
        }
        return cells;
    }

    private static JsonNode RowJson(Dictionary<string, string> row)
    {
        var o = new JsonObject { ["id"] = int.Parse(row["id"]) };
        foreach (var (k, v) in row)
            if (k != "id") o[k] = v;
        return o;
    }

    private static JsonObject Error(string code, string detail) => new() { ["error"] = code, ["detail"] = detail };

    private static Task SendBadBody(HttpContext ctx) =>
        Send(ctx, HttpStatusCode.BadRequest, Error("ERROR_REQUEST_BODY_VALIDATION", "The body must be a JSON object of text cells."));

    private static Task Send(HttpContext ctx, Dictionary<string, string>? row) => row == null
        ? Send(ctx, HttpStatusCode.NotFound, Error("ERROR_ROW_DOES_NOT_EXIST", "The row does not exist."))
        : Send(ctx, HttpStatusCode.OK, RowJson(row));

    private static Task Send(HttpContext ctx, HttpStatusCode code, JsonNode body)
    {
        ctx.Response.StatusCode = (int)code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(body.ToJsonString(Json));
    }
}
