/*
 * Reads checks out of the ФН through the driver and packs them into one indented JSON document.
 * ExportChecksJson suspends polling and gets the last document number. It then either walks back
 * from that number until N checks are found, or binary-searches the date bounds and walks the
 * range forward. FnDocumentReader caches document headers by number and reads each check's records
 * under the device lock. It turns repeatable tags into arrays and parses complex tags in a second
 * read. Documents the ФН will not return are listed as unread; a lost connection is thrown as an
 * exception instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvvoDex.Utils;

namespace EvvoDex.Services
{
    /// <summary>
    /// Выгрузка чеков из ФН в один JSON: все, за период или последние N.
    /// Документы читаются из ФН по номеру (<see cref="FnDocumentReader"/>).
    /// </summary>
    public static class FnCheckJsonExportService
    {
        public sealed record Result(string Json, int ChecksCount, int DocumentsScanned);

        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// last — последние N чеков (progress: чек из N); иначе период from..to включительно по дням,
        /// пустая граница — начало/конец ФН (progress: документ из числа документов периода).
        /// </summary>
        public static Result ExportChecksJson(AtolFptr10Service svc, Action<string> log, Action<int, int>? progress,
            string? fnNumber, string? rnm = null, string? inn = null, string? address = null,
            DateTime? from = null, DateTime? to = null, int? last = null)
        {
            // Polling stays suspended for the whole export and resumes when the handle is disposed
            // on any exit, an exception included.
            using var _ = svc.SuspendPolling();
            var fn = new FnDocumentReader(svc, log);
            int lastNumber = fn.LastDocumentNumber();
            var checks = new List<JsonObject>();
            var unread = new List<int>();
            int scanned = 0;

            // When last is set, the date bounds are ignored. last = 0 scans nothing, because the
            // loop condition fails at once.
            if (last is int n)
            {
                // С конца ФН назад, пока не наберётся N чеков; в файл — по возрастанию номеров.
                for (int docNumber = lastNumber; docNumber >= 1 && checks.Count < n; docNumber--)
                {
                    scanned++;
                    var check = fn.ReadCheck(docNumber, out var bad);
                    if (bad) unread.Add(docNumber);
                    else if (check != null) { checks.Add(check); progress?.Invoke(checks.Count, n); }
                }
                // Both lists are reversed because the walk went from newest to oldest. Example:
                // last=2 with checks at 10 and 8 scans 10, 9 and 8 (scanned=3) and writes 8, then
                // 10.
                checks.Reverse();
                unread.Reverse();
            }
            else
            {
                // Bounds compare by day. from gives the first document on or after its midnight.
                // to gives the document just before the first one on or after the next midnight,
                // so the whole to day is included.
                int first = from is { } f ? fn.FirstNumberOnOrAfter(f.Date, lastNumber) : 1;
                int end = to is { } t ? fn.FirstNumberOnOrAfter(t.Date.AddDays(1), lastNumber) - 1 : lastNumber;
                // Example: from resolves to 120 and to resolves to 135, so 16 documents are
                // visited. If the period holds no documents, end is first - 1, total is 0 and the
                // loop does not run.
                int total = Math.Max(0, end - first + 1);
                for (int docNumber = first; docNumber <= end; docNumber++)
                {
                    scanned++;
                    var check = fn.ReadCheck(docNumber, out var bad);
                    if (bad) unread.Add(docNumber);
                    else if (check != null) checks.Add(check);
                    progress?.Invoke(scanned, total);
                }
            }
            if (unread.Count > 0)
                log($"Выгрузка чеков ФН: не прочитались документы ({unread.Count}): {string.Join(", ", unread.Take(20))}" + (unread.Count > 20 ? "…" : ""));

            var root = new JsonObject
            {
                ["fn"] = fnNumber,
                ["rnm"] = rnm,
                ["inn"] = inn,
                ["address"] = address,
                ["exportedAt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["from"] = from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["to"] = to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["last"] = last,
                ["documentsScanned"] = scanned,
                ["checksCount"] = checks.Count,
                ["unread"] = new JsonArray(unread.Select(u => (JsonNode)u).ToArray()),
                ["checks"] = new JsonArray(checks.ToArray<JsonNode>()),
            };
            log($"Выгрузка чеков ФН: чеков {checks.Count}, документов просмотрено {scanned}.");
            return new Result(root.ToJsonString(JsonOptions), checks.Count, scanned);
        }
    }

    /// <summary>
    /// Чтение документов ФН через драйвер: последний номер (FNDT_LAST_DOCUMENT), заголовок
    /// документа по номеру (FNDT_DOCUMENT_BY_NUMBER) и его реквизиты (RT_FN_DOCUMENT_TLVS,
    /// составные — RT_PARSE_COMPLEX_ATTR). Каждое обращение — под замком устройства.
    /// </summary>
    internal sealed class FnDocumentReader
    {
        private readonly AtolFptr10Service _svc;
        private readonly Action<string> _log;
        /// <summary>
        /// Header cache keyed by document number. A null result is cached too, so this reader does
        /// not ask again for a document the ФН refused once.
        /// </summary>
        private readonly Dictionary<int, (int Type, DateTime Date, string Sign)?> _headers = new();
        private readonly int _pDataType, _fndtByNumber, _pDocNumber, _pDocType, _pDateTime;
        private readonly int _pRecordsType, _rtTlvs, _rtComplex, _pTagNumber, _pTagValue, _pTagType;
        /// <summary>
        /// Nullable fields hold constants the driver may lack. Each use checks for null and then
        /// does without that feature, for example an empty fiscal sign or no records id.
        /// </summary>
        private readonly int? _pFiscalSign, _pRecordsId, _pIsComplex, _pIsRepeatable;
        private readonly int? _tString, _tVln, _tFvln, _tTime, _tBool, _tArray, _tStlv;
        private readonly int _noMoreData;
        private readonly HashSet<int> _checkTypes = new();

        public FnDocumentReader(AtolFptr10Service svc, Action<string> log)
        {
            _svc = svc;
            _log = log;
            _pDataType = svc.GetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
            _fndtByNumber = svc.GetConstInt("LIBFPTR_FNDT_DOCUMENT_BY_NUMBER");
            _pDocNumber = svc.GetConstInt("LIBFPTR_PARAM_DOCUMENT_NUMBER");
            _pDocType = svc.GetConstInt("LIBFPTR_PARAM_FN_DOCUMENT_TYPE");
            _pDateTime = svc.GetConstInt("LIBFPTR_PARAM_DATE_TIME");
            _pFiscalSign = svc.TryGetConstInt("LIBFPTR_PARAM_FISCAL_SIGN");
            _pRecordsType = svc.GetConstInt("LIBFPTR_PARAM_RECORDS_TYPE");
            _rtTlvs = svc.GetConstInt("LIBFPTR_RT_FN_DOCUMENT_TLVS");
            _rtComplex = svc.GetConstInt("LIBFPTR_RT_PARSE_COMPLEX_ATTR");
            _pRecordsId = svc.TryGetConstInt("LIBFPTR_PARAM_RECORDS_ID");
            _pTagNumber = svc.GetConstInt("LIBFPTR_PARAM_TAG_NUMBER");
            _pTagValue = svc.GetConstInt("LIBFPTR_PARAM_TAG_VALUE");
            _pTagType = svc.GetConstInt("LIBFPTR_PARAM_TAG_TYPE");
            _pIsComplex = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_IS_COMPLEX");
            _pIsRepeatable = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_IS_REPEATABLE");
            _tString = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_STRING");
            _tVln = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_VLN");
            _tFvln = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_FVLN");
            _tTime = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_UNIX_TIME");
            _tBool = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_BOOL");
            _tArray = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_ARRAY");
            _tStlv = svc.TryGetConstInt("LIBFPTR_TAG_TYPE_STLV");
            _noMoreData = svc.TryGetConstInt("LIBFPTR_ERROR_NO_MORE_DATA") ?? 30;
            // Чеки — кассовый чек и БСО.
            foreach (var name in new[] { "LIBFPTR_FN_DOC_RECEIPT", "LIBFPTR_FN_DOC_BSO" })
                if (svc.TryGetConstInt(name) is int t) _checkTypes.Add(t);
        }

        /// <summary>Номер последнего ФД; сбой чтения — исключение.</summary>
        public int LastDocumentNumber() =>
            _svc.WithDeviceLock(() => KktChecks.TryReadLastDocumentNumber(_svc, _log))
            ?? throw new InvalidOperationException("ФН: номер последнего документа не прочитался.");

        /// <summary>Тип, дата и ФП документа по номеру; null — ФН документ не отдал. Связь пропала — исключение.</summary>
        public (int Type, DateTime Date, string Sign)? Header(int number)
        {
            if (_headers.TryGetValue(number, out var h)) return h;
            h = _svc.WithDeviceLock(() =>
            {
                dynamic f = _svc.Fptr;
                f.setParam(_pDataType, _fndtByNumber);
                f.setParam(_pDocNumber, number);
                // A nonzero return is a failed query. A connection error throws; any other error
                // is logged, and null is returned and cached.
                if ((int)f.fnQueryData() != 0)
                {
                    ThrowIfConnectionLost(f);
                    _log($"ФН: документ №{number} не прочитался: {Error(f)}");
                    return ((int, DateTime, string)?)null;
                }
                string sign = "";
                if (_pFiscalSign != null)
                    try { sign = (string)f.getParamString(_pFiscalSign.Value) ?? ""; } catch { }
                return ((int)f.getParamInt(_pDocType), (DateTime)f.getParamDateTime(_pDateTime), sign);
            });
            _headers[number] = h;
            return h;
        }

        /// <summary>Дата ФД №1 (или первого читаемого из первых десяти) — начало ФН.</summary>
        public DateTime? FirstDocumentDate()
        {
            // Only the first ten numbers are tried. If none of them reads, the start date is
            // unknown and null is returned.
            for (int n = 1; n <= 10; n++)
                if (Header(n) is { } h) return h.Date;
            return null;
        }

        /// <summary>
        /// Первый номер ФД с датой не раньше day (двоичный поиск по датам ФД, в 1..lastNumber);
        /// lastNumber + 1 — таких нет. Нечитаемый документ пропускается вперёд.
        /// </summary>
        public int FirstNumberOnOrAfter(DateTime day, int lastNumber, int lo = 1)
        {
            // hi is exclusive, so lastNumber + 1 comes back when every readable document is dated
            // before day. Callers pass lo to start from a bound they already know.
            int hi = lastNumber + 1;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                int probe = mid;
                (int Type, DateTime Date, string Sign)? h = null;
                while (probe < hi && (h = Header(probe)) == null) probe++;
                if (h == null) { hi = mid; continue; }
                // Example with day D: mid=50 dated D+1 sets hi=50. Then mid=25 is unreadable and
                // 26 is dated D-2, which sets lo=27, so the unreadable 25 is passed over as well.
                if (h.Value.Date >= day) hi = mid;
                else lo = probe + 1;
            }
            return lo;
        }

        /// <summary>
        /// Чек с номером number как JSON; null — это не чек (или unreadable: ФН его не отдал).
        /// </summary>
        public JsonObject? ReadCheck(int number, out bool unreadable)
        {
            unreadable = false;
            var h = Header(number);
            if (h == null) { unreadable = true; return null; }
            // The header is readable but its type is not a check: null with unreadable false, so
            // callers skip it without listing it.
            if (!_checkTypes.Contains(h.Value.Type)) return null;
            var check = _svc.WithDeviceLock(() => ReadTlvs(number, h.Value.Date, h.Value.Sign));
            if (check == null) unreadable = true;
            return check;
        }

        private JsonObject? ReadTlvs(int number, DateTime date, string fiscalSign)
        {
            dynamic f = _svc.Fptr;
            f.setParam(_pRecordsType, _rtTlvs);
            f.setParam(_pDocNumber, number);
            var tags = ReadRecords(f, out bool ok);
            if (!ok)
            {
                _log($"ФН: реквизиты документа №{number} не прочитались: {Error(f)}");
                return null;
            }
            // Four tags are copied to top-level fields by deep clone, because a JsonNode can have
            // only one parent and the originals stay under tags. A missing tag gives null.
            return new JsonObject
            {
                ["number"] = number,
                ["dateTime"] = date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["fiscalSign"] = fiscalSign,
                ["operation"] = tags["1054"]?.DeepClone(),
                ["shift"] = tags["1038"]?.DeepClone(),
                ["receiptNumber"] = tags["1042"]?.DeepClone(),
                ["total"] = tags["1020"]?.DeepClone(),
                ["tags"] = tags,
            };
        }

        /// <summary>
        /// Записи одного чтения (beginReadRecords уже настроен): тег → значение; повторяемые — массивом,
        /// составные — вложенным объектом. ok=false — чтение оборвалось ошибкой.
        /// </summary>
        private JsonObject ReadRecords(dynamic f, out bool ok)
        {
            var result = new JsonObject();
            var complex = new List<(string Tag, bool Repeatable, byte[] Value)>();
            ok = false;
            if ((int)f.beginReadRecords() != 0)
            {
                ThrowIfConnectionLost(f);
                return result;
            }
            // When the driver provides a records id, it is set again before every next-record and
            // end call, so this read stays addressed by that id.
            string id = "";
            if (_pRecordsId != null)
                try { id = (string)f.getParamString(_pRecordsId.Value) ?? ""; } catch { }
            try
            {
                while (true)
                {
                    if (id.Length > 0) f.setParam(_pRecordsId!.Value, id);
                    if ((int)f.readNextRecord() != 0)
                    {
                        // ok becomes true only when the loop ends on the no-more-data code. Any
                        // other error leaves it false, and a connection error throws after the
                        // finally block has ended the read.
                        ok = (int)f.errorCode() == _noMoreData;
                        if (!ok) ThrowIfConnectionLost(f);
                        break;
                    }
                    string tag = ((int)f.getParamInt(_pTagNumber)).ToString(CultureInfo.InvariantCulture);
                    int type = (int)f.getParamInt(_pTagType);
                    // A tag is complex if its type is STLV or the driver flags it as complex. Its
                    // raw bytes are kept and parsed after this read ends.
                    bool isComplex = type == _tStlv || (_pIsComplex != null && (bool)f.getParamBool(_pIsComplex.Value));
                    bool repeatable = _pIsRepeatable != null && (bool)f.getParamBool(_pIsRepeatable.Value);
                    // Составной реквизит разбирается после endReadRecords: вложенное чтение не начинаем.
                    if (isComplex) complex.Add((tag, repeatable, (byte[])f.getParamByteArray(_pTagValue)));
                    else Add(result, tag, repeatable, ReadValue(f, type));
                }
            }
            finally
            {
                try
                {
                    if (id.Length > 0) f.setParam(_pRecordsId!.Value, id);
                    // endReadRecords runs on every exit, and its own failure is swallowed so that
                    // it cannot replace the loop's result or exception.
                    f.endReadRecords();
                }
                catch { }
            }
            foreach (var (tag, repeatable, value) in complex)
            {
                // Complex tags are parsed one by one with a nested read. The first failed parse
                // still adds its partial object, stops the remaining ones and leaves ok false; a
                // failed main loop parses none.
                if (!ok) break;
                f.setParam(_pRecordsType, _rtComplex);
                f.setParam(_pTagValue, value);
                var inner = ReadRecords(f, out ok);
                Add(result, tag, repeatable, inner);
            }
            return result;
        }

        private JsonNode? ReadValue(dynamic f, int type)
        {
            // Type constants the driver lacks are null and never match, so such tags fall through
            // to the integer read at the end.
            if (type == _tString) return (string)f.getParamString(_pTagValue);
            if (type == _tVln || type == _tFvln) return (double)f.getParamDouble(_pTagValue);
            if (type == _tTime)
                return ((DateTime)f.getParamDateTime(_pTagValue)).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            if (type == _tBool) return (bool)f.getParamBool(_pTagValue);
            if (type == _tArray) return Convert.ToHexString((byte[])f.getParamByteArray(_pTagValue));
            return Convert.ToInt64(f.getParamInt(_pTagValue), CultureInfo.InvariantCulture);
        }

        private static void Add(JsonObject o, string tag, bool repeatable, JsonNode? value)
        {
            // Example: a repeatable tag seen twice becomes [v1, v2], while a non-repeatable tag
            // seen twice keeps only the last value.
            if (!repeatable) { o[tag] = value; return; }
            if (o[tag] is not JsonArray arr) o[tag] = arr = new JsonArray();
            arr.Add(value);
        }

        /// <summary>Ошибка связи — дальше читать нечего: наружу исключением, а не «нечитаемым документом».</summary>
        private static void ThrowIfConnectionLost(dynamic f)
        {
            int code = (int)f.errorCode();
            if (LibFptrErrors.Classify(code) == KktErrorKind.Connection)
                throw new InvalidOperationException("ФН: нет связи с ККТ — " + Error(f));
        }

        private static string Error(dynamic f) => $"{(int)f.errorCode()} {(string)f.errorDescription()}";
    }
}
