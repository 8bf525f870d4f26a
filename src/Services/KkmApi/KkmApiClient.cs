using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace EvvoDex.Services.KkmApi
{
    /// <summary>Учётные данные кассы для сервиса: РНМ, ИНН и токен.</summary>
    public sealed record KkmApiCredentials(string Rnm, string Inn, string Token);

    /// <summary>Задача сервиса: RawInput — JSON задачи как получен (из него же ParseTask собирает её из .deferred.json).</summary>
    public sealed record KkmTask(string Id, string Type, string RawInput);

    /// <summary>Ответ очереди задач; Status задаётся всегда явно (HasTask — значение перечисления по умолчанию).</summary>
    public sealed record KkmNextTaskResult(KkmNextTaskStatus Status, string TaskId = "", string? Error = null);

    /// <summary>Сервис ответил ошибкой; StatusCode null — сбой сети, Message — текст сервиса.</summary>
    public sealed class KkmApiException : Exception
    {
        public int? StatusCode { get; }

        public KkmApiException(int? statusCode, string message) : base(message) => StatusCode = statusCode;
    }

    /// <summary>
    /// HTTP-клиент «КТО ККТ API»: JSON поверх HTTP, токен — в заголовке Authorization (Bearer),
    /// РНМ и ИНН кассы — в X-Kkm-Rnm и X-Kkm-Inn.
    /// GET api/v1/tasks/next — голова очереди: {"status":"task|none|notbound|disabled","taskId":"…"};
    /// POST api/v1/tasks/{id}/take — JSON задачи; POST api/v1/tasks/{id}/complete — multipart:
    /// часть «output» (JSON итога) и, если есть, «file» с именем файла. Ошибки — {"error":"текст"}.
    /// </summary>
    public sealed class KkmApiClient : IDisposable
    {
        public const string ProdUrl = "https://kkm-api.example/";
        public const string TestUrl = "https://kkm-api-test.example/";

        private readonly HttpClient _http;

        public Uri BaseUri { get; }

        public KkmApiClient(Uri baseUri)
        {
            BaseUri = baseUri;
            _http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(100) };
        }

        public void Dispose() => _http.Dispose();

        /// <summary>Окружение «test» — тестовый сервер.</summary>
        public static bool IsTestEnvironment(string? environment)
            => string.Equals(environment?.Trim(), "test", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Адрес сервиса по окружению: prod (и пусто) — боевой, test — тестовый; абсолютный адрес
        /// принимается только https или http на loopback. Прочее — боевой, с записью в журнал.
        /// </summary>
        public static Uri ResolveBaseUri(string? environment, Action<string>? log)
        {
            var env = environment?.Trim() ?? "";
            if (env.Length == 0 || string.Equals(env, "prod", StringComparison.OrdinalIgnoreCase)) return new Uri(ProdUrl);
            if (IsTestEnvironment(env)) return new Uri(TestUrl);
            if (Uri.TryCreate(env, UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
                return new Uri(env.TrimEnd('/') + "/");
            log?.Invoke($"окружение «{env}» не распознано — боевой сервер.");
            return new Uri(ProdUrl);
        }

        /// <summary>Голова очереди задач кассы. Ошибки HTTP и сети — в результате, не исключением.</summary>
        public async Task<KkmNextTaskResult> GetNextTaskAsync(KkmApiCredentials creds, CancellationToken ct)
        {
            try
            {
                using var req = Request(HttpMethod.Get, "api/v1/tasks/next", creds);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    return new KkmNextTaskResult(KkmNextTaskStatus.Unauthorized, Error: ErrorText(body));
                if (!resp.IsSuccessStatusCode)
                    return new KkmNextTaskResult(KkmNextTaskStatus.Error, Error: $"HTTP {(int)resp.StatusCode}: {ErrorText(body)}");
                var o = JsonNode.Parse(body);
                return o?["status"]?.ToString() switch
                {
                    "task" when o["taskId"]?.ToString() is { Length: > 0 } id => new KkmNextTaskResult(KkmNextTaskStatus.HasTask, id),
                    "none" => new KkmNextTaskResult(KkmNextTaskStatus.NoTask),
                    "notbound" => new KkmNextTaskResult(KkmNextTaskStatus.NotBound),
                    "disabled" => new KkmNextTaskResult(KkmNextTaskStatus.Disabled),
                    _ => new KkmNextTaskResult(KkmNextTaskStatus.Error, Error: "непонятный ответ очереди: " + Cut(body)),
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return new KkmNextTaskResult(KkmNextTaskStatus.Error, Error: ex.Message); }
        }

        /// <summary>Берёт задачу в работу; сервис отдаёт её один раз.</summary>
        public async Task<KkmTask> TakeTaskAsync(KkmApiCredentials creds, string taskId, CancellationToken ct)
        {
            using var req = Request(HttpMethod.Post, $"api/v1/tasks/{Uri.EscapeDataString(taskId)}/take", creds);
            var body = await SendAsync(req, ct).ConfigureAwait(false);
            try { return ParseTask(taskId, body); }
            catch (Exception ex) { throw new KkmApiException(200, "задача не разобрана: " + ex.Message); }
        }

        /// <summary>Завершает задачу итогом (JSON) и, если есть, файлом — одним запросом.</summary>
        public async Task CompleteTaskAsync(KkmApiCredentials creds, string taskId, string outputJson, byte[]? file, string? fileName, CancellationToken ct)
        {
            using var req = Request(HttpMethod.Post, $"api/v1/tasks/{Uri.EscapeDataString(taskId)}/complete", creds);
            var form = new MultipartFormDataContent
            {
                { new StringContent(outputJson, Encoding.UTF8, "application/json"), "output" },
            };
            if (file != null)
                form.Add(new ByteArrayContent(file) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } },
                    "file", string.IsNullOrEmpty(fileName) ? "checks.json" : fileName);
            req.Content = form;
            await SendAsync(req, ct).ConfigureAwait(false);
        }

        /// <summary>Задача из её JSON: тип — поле «type», сам JSON хранится как есть.</summary>
        public static KkmTask ParseTask(string taskId, string rawJson)
        {
            var o = JsonNode.Parse(rawJson)?.AsObject() ?? throw new FormatException("пустая задача");
            return new KkmTask(taskId, o["type"]?.ToString() ?? "", rawJson);
        }

        private HttpRequestMessage Request(HttpMethod method, string path, KkmApiCredentials creds)
        {
            var req = new HttpRequestMessage(method, path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", creds.Token);
            req.Headers.Add("X-Kkm-Rnm", creds.Rnm);
            req.Headers.Add("X-Kkm-Inn", creds.Inn);
            return req;
        }

        private async Task<string> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            HttpResponseMessage resp;
            try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { throw new KkmApiException(null, "сеть: " + ex.Message); }
            using (resp)
            {
                string body;
                try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { throw new KkmApiException(null, "сеть: " + ex.Message); }
                if (!resp.IsSuccessStatusCode)
                    throw new KkmApiException((int)resp.StatusCode, ErrorText(body) is { Length: > 0 } text ? text : $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                return body;
            }
        }

        /// <summary>Текст ошибки сервиса: поле «error» JSON-ответа, иначе тело ответа.</summary>
        private static string ErrorText(string body)
        {
            try { if (JsonNode.Parse(body)?["error"]?.ToString() is { Length: > 0 } e) return e; } catch { }
            return Cut(body);
        }

        private static string Cut(string s) => s.Length > 300 ? s[..300] + "…" : s;
    }
}
