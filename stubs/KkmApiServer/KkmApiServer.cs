// Stand-in for the remote KKM task service («КТО ККТ API») that EvvoDex's KkmApiClient polls; the
// real service cannot be had here. It speaks the client's protocol (JSON over HTTP, token in
// «Authorization: Bearer», RNM and INN in X-Kkm-Rnm / X-Kkm-Inn):
//   GET  /api/v1/tasks/next          {"status":"task","taskId":"…"} | none | notbound | disabled; 401
//   POST /api/v1/tasks/{id}/take     the task JSON, once; a repeat gets 409 "already"
//   POST /api/v1/tasks/{id}/complete multipart: "output" (JSON) and an optional "file"; once, then 409
// A register is registered by the first request that brings a new token and is known by that token
// afterwards; another token for the same RNM gets 401. It starts not bound. Everything is kept in
// memory. Tests and a person drive it through the admin members below or over HTTP under /admin.
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace KkmApiStub;

public sealed record RegisterInfo(string Rnm, string Inn, string? Token, bool Bound, bool Disabled);

/// <summary>A task as the server holds it; State is queued, taken or completed.</summary>
public sealed record TaskInfo(string Id, string Rnm, string Type, string Json, string State,
    string? Output, byte[]? File, string? FileName, DateTime? CompletedAt);

public sealed class KkmApiServer : IAsyncDisposable
{
    private sealed class Register
    {
        public string Rnm = "", Inn = "";
        public string? Token;
        public bool Bound, Disabled;
    }

    private sealed class ServerTask
    {
        public string Id = "", Rnm = "", Json = "", State = "queued";
        public string? Output, FileName;
        public byte[]? File;
        public DateTime? CompletedAt;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Register> _registers = new();
    private readonly List<ServerTask> _tasks = new();
    private readonly Queue<(int Status, string Message, bool Accept)> _failCompletes = new();
    private readonly Action<string>? _log;
    private WebApplication _app = null!;
    // Ids are unique across the servers of one process, as a real service's are.
    private static int _lastId;

    /// <summary>The address the server listens on, e.g. http://127.0.0.1:5080.</summary>
    public string Url { get; private set; } = "";

    /// <summary>A file larger than this gets 413.</summary>
    public long MaxFileSize { get; set; } = 20 * 1024 * 1024;

    private KkmApiServer(Action<string>? log) => _log = log;

    /// <summary>Starts the server; port 0 picks a free port (see Url).</summary>
    public static async Task<KkmApiServer> StartAsync(string url = "http://127.0.0.1:0", Action<string>? log = null)
    {
        var server = new KkmApiServer(log);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var app = builder.Build();
        server.Map(app);
        await app.StartAsync();
        server._app = app;
        server.Url = app.Urls.First().TrimEnd('/');
        return server;
    }

    /// <summary>Completes when the program is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ---- admin interface ----

    /// <summary>Queues a task (its JSON with at least "type") for a register; returns its id.</summary>
    public string AddTask(string rnm, string taskJson)
    {
        var o = JsonNode.Parse(taskJson)!.AsObject();
        lock (_lock)
        {
            var id = Interlocked.Increment(ref _lastId).ToString();
            o["id"] = id;
            _tasks.Add(new ServerTask { Id = id, Rnm = rnm, Json = o.ToJsonString() });
            _log?.Invoke($"task #{id} queued for {rnm}: {o.ToJsonString()}");
            return id;
        }
    }

    /// <summary>Binds (or unbinds) a register to a location; a register not yet seen is created without a token.</summary>
    public void Bind(string rnm, bool bound = true) { lock (_lock) RegisterOf(rnm).Bound = bound; }

    /// <summary>Disables (or enables again) a register.</summary>
    public void Disable(string rnm, bool disabled = true) { lock (_lock) RegisterOf(rnm).Disabled = disabled; }

    /// <summary>
    /// The next count completions are answered with this status and text. With accept they are
    /// still kept (a reply lost on the way back), otherwise they are refused.
    /// </summary>
    public void FailCompletes(int status, string message, int count = 1, bool accept = false)
    {
        lock (_lock) for (var i = 0; i < count; i++) _failCompletes.Enqueue((status, message, accept));
    }

    public IReadOnlyList<RegisterInfo> Registers()
    {
        lock (_lock) return _registers.Values.Select(r => new RegisterInfo(r.Rnm, r.Inn, r.Token, r.Bound, r.Disabled)).ToList();
    }

    public IReadOnlyList<TaskInfo> Tasks()
    {
        lock (_lock) return _tasks.Select(Info).ToList();
    }

    public TaskInfo? FindTask(string id)
    {
        lock (_lock) return _tasks.Where(t => t.Id == id).Select(Info).FirstOrDefault();
    }

    private static TaskInfo Info(ServerTask t)
        => new(t.Id, t.Rnm, JsonNode.Parse(t.Json)?["type"]?.ToString() ?? "", t.Json, t.State, t.Output, t.File, t.FileName, t.CompletedAt);

    private Register RegisterOf(string rnm)
    {
        if (!_registers.TryGetValue(rnm, out var r)) _registers[rnm] = r = new Register { Rnm = rnm };
        return r;
    }

    // ---- HTTP ----

    private static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);

    /// <summary>Finds the register by its token, registering it on the first request with a new token.</summary>
    private Register? Authorize(HttpRequest req, out IResult? fail)
    {
        var auth = req.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : "";
        var rnm = req.Headers["X-Kkm-Rnm"].ToString().Trim();
        var inn = req.Headers["X-Kkm-Inn"].ToString().Trim();
        fail = null;
        if (token.Length == 0) { fail = Error(401, "нет токена"); return null; }
        if (rnm.Length == 0) { fail = Error(400, "нет РНМ (X-Kkm-Rnm)"); return null; }
        var known = _registers.Values.FirstOrDefault(r => r.Token == token);
        if (known != null)
        {
            if (known.Rnm == rnm) return known;
            fail = Error(401, "токен выдан другой кассе");
            return null;
        }
        var reg = RegisterOf(rnm);
        if (reg.Token != null) { fail = Error(401, $"касса РНМ {rnm} зарегистрирована с другим токеном"); return null; }
        reg.Token = token;
        reg.Inn = inn;
        _log?.Invoke($"register {rnm} (INN {inn}) registered by its first token");
        return reg;
    }

    private static IResult? NotServed(Register reg)
        => reg.Disabled ? Error(403, "касса отключена") : !reg.Bound ? Error(403, "касса не привязана к локации") : null;

    private void Map(WebApplication app)
    {
        app.MapGet("/api/v1/tasks/next", (HttpRequest req) =>
        {
            lock (_lock)
            {
                if (Authorize(req, out var fail) is not { } reg) return fail!;
                if (reg.Disabled) return Results.Json(new { status = "disabled" });
                if (!reg.Bound) return Results.Json(new { status = "notbound" });
                // The head of the queue is the oldest task not completed, taken ones included.
                var head = _tasks.FirstOrDefault(t => t.Rnm == reg.Rnm && t.State != "completed");
                return head == null ? Results.Json(new { status = "none" }) : Results.Json(new { status = "task", taskId = head.Id });
            }
        });

        app.MapPost("/api/v1/tasks/{id}/take", (HttpRequest req, string id) =>
        {
            lock (_lock)
            {
                if (Authorize(req, out var fail) is not { } reg) return fail!;
                if (NotServed(reg) is { } refused) return refused;
                var t = _tasks.FirstOrDefault(x => x.Id == id && x.Rnm == reg.Rnm);
                if (t == null) return Error(404, $"задачи #{id} нет");
                if (t.State != "queued") return Error(409, $"задача #{id} уже взята (already taken)");
                t.State = "taken";
                _log?.Invoke($"task #{id} taken by {reg.Rnm}");
                return Results.Text(t.Json, "application/json");
            }
        });

        app.MapPost("/api/v1/tasks/{id}/complete", async (HttpRequest req, string id) =>
        {
            if (!req.HasFormContentType) return Error(400, "ожидается multipart/form-data");
            var form = await req.ReadFormAsync();
            var output = form["output"].ToString();
            var file = form.Files.GetFile("file");
            byte[]? bytes = null;
            if (file != null)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            lock (_lock)
            {
                if (Authorize(req, out var fail) is not { } reg) return fail!;
                if (NotServed(reg) is { } refused) return refused;
                var forced = _failCompletes.TryDequeue(out var f) ? f : default;
                if (forced.Status != 0 && !forced.Accept) return Error(forced.Status, forced.Message);
                var t = _tasks.FirstOrDefault(x => x.Id == id && x.Rnm == reg.Rnm);
                if (t == null) return Error(404, $"задачи #{id} нет");
                if (t.State == "completed") return Error(409, $"задача #{id} уже завершена (already completed)");
                if (t.State != "taken") return Error(400, $"задача #{id} не взята в работу");
                try { JsonNode.Parse(output); }
                catch { return Error(400, "итог (output) — не JSON"); }
                if (bytes != null && bytes.Length > MaxFileSize) return Error(413, $"файл больше {MaxFileSize} байт");
                t.State = "completed";
                t.Output = output;
                t.File = bytes;
                t.FileName = file?.FileName;
                t.CompletedAt = DateTime.Now;
                _log?.Invoke($"task #{id} completed by {reg.Rnm}: {output}" + (bytes != null ? $" + {t.FileName} ({bytes.Length} bytes)" : ""));
                return forced.Status != 0 ? Error(forced.Status, forced.Message) : Results.Json(new { ok = true });
            }
        });

        // Admin interface for a person: the same operations as the members above.
        app.MapPost("/admin/tasks", async (HttpRequest req) =>
        {
            var o = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            if (o?["rnm"]?.ToString() is not { Length: > 0 } rnm || o["type"] == null) return Error(400, "ожидается {\"rnm\":…,\"type\":…, …}");
            o.Remove("rnm");
            return Results.Json(new { id = AddTask(rnm, o.ToJsonString()) });
        });
        app.MapGet("/admin/tasks", () => Results.Json(Tasks().Select(t => new
        {
            t.Id, t.Rnm, t.Type, task = JsonNode.Parse(t.Json), t.State,
            output = t.Output == null ? null : JsonNode.Parse(t.Output), t.FileName, fileSize = t.File?.Length, t.CompletedAt,
        })));
        app.MapGet("/admin/tasks/{id}/file", (string id) =>
            FindTask(id) is { File: { } f } t ? Results.File(f, "application/octet-stream", t.FileName) : Error(404, "файла нет"));
        app.MapGet("/admin/registers", () => Results.Json(Registers()));
        app.MapPost("/admin/registers/{rnm}", async (HttpRequest req, string rnm) =>
        {
            var o = await JsonNode.ParseAsync(req.Body);
            lock (_lock) RegisterOf(rnm);
            if (o?["bound"] is { } b) Bind(rnm, b.GetValue<bool>());
            if (o?["disabled"] is { } d) Disable(rnm, d.GetValue<bool>());
            return Results.Json(Registers().First(r => r.Rnm == rnm));
        });
        app.MapPost("/admin/fail", async (HttpRequest req) =>
        {
            var o = await JsonNode.ParseAsync(req.Body);
            FailCompletes(o?["status"]?.GetValue<int>() ?? 500, o?["message"]?.ToString() ?? "сбой сервиса", o?["count"]?.GetValue<int>() ?? 1,
                o?["accept"]?.GetValue<bool>() ?? false);
            return Results.Json(new { ok = true });
        });
    }
}
