// Stand-in for the fiscal register driver object AddIn.Fptr10, which on Windows is a COM object
// that comes with the register's driver and cannot be had here. It is written only from EvvoDex's
// own calls: the constants it reads by name, the methods it calls and what it reads back. Behind it
// stands a simulated register (SimRegister.cs) at each endpoint that KKT_SIM_ENDPOINTS lists.
//
// Inputs (setParam) and outputs (queryData, fnQueryData, report, readNextRecord, readDeviceSetting)
// are kept apart: every operation clears the outputs of the one before and the inputs given to it.
// Methods return 0 when done and -1 when refused, with errorCode()/errorDescription() set.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AddIn;

public partial class Fptr10
{
    // ---------------- Constants ----------------
    // Read by name (Type.InvokeMember with GetField|GetProperty). Each int constant gets a number of
    // its own: parameters from 65537 up, clear of the raw tag ids below 65536; the rest from 101 up.
    // Only the names the code asks for are public; numbers the stand-in answers with but the code
    // never names (types of documents and tags) are private.

    private static readonly Dictionary<string, int> Ids = new();
    private static readonly Dictionary<int, string> Names = new();

    static Fptr10()
    {
        // Each constant's number is handed out here in the order reflection returns the
        // properties, an order .NET does not guarantee, so it can differ from the fixed value the
        // real driver gives the same name; only the constant read by name is reliable.
        int param = 65536, value = 100;
        foreach (var p in typeof(Fptr10).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            if (p.PropertyType == typeof(int) && p.Name.StartsWith("LIBFPTR_", StringComparison.Ordinal))
                Ids[p.Name] = p.Name.StartsWith("LIBFPTR_PARAM_", StringComparison.Ordinal) ? ++param : ++value;
        foreach (var (name, id) in Ids)
            Names[id] = name;
    }

    /// <summary>The number of the constant that asks (or of the constant named).</summary>
    internal static int Id([CallerMemberName] string name = "") => Ids[name];

    public string LIBFPTR_SETTING_MODEL => "Model";
    public string LIBFPTR_SETTING_PORT => "Port";
    public string LIBFPTR_SETTING_COM_FILE => "ComFile";
    public string LIBFPTR_SETTING_BAUDRATE => "BaudRate";
    public string LIBFPTR_SETTING_IPADDRESS => "IPAddress";
    public string LIBFPTR_SETTING_IPPORT => "IPPort";

    public int LIBFPTR_MODEL_ATOL_AUTO => Id();
    public int LIBFPTR_PORT_COM => Id();
    public int LIBFPTR_PORT_TCPIP => Id();

    // Data types of queryData.
    public int LIBFPTR_DT_STATUS => Id();
    public int LIBFPTR_DT_SHIFT_STATE => Id();
    public int LIBFPTR_DT_REGISTRATION => Id();
    public int LIBFPTR_DT_REVENUE => Id();
    public int LIBFPTR_DT_RECEIPT_COUNT => Id();
    public int LIBFPTR_DT_CASH_SUM => Id();
    public int LIBFPTR_DT_CHANGE_SUM => Id();
    public int LIBFPTR_DT_UNIT_VERSION => Id();
    public int LIBFPTR_DT_LICENSE_ACTIVATED => Id();
    public int LIBFPTR_DT_POWER_SOURCE_STATE => Id();
    public int LIBFPTR_DT_DATE_TIME => Id();
    public int LIBFPTR_DT_FATAL_STATUS => Id();
    public int LIBFPTR_DT_SOFT_LOCK_STATUS => Id();

    // Data types of fnQueryData.
    public int LIBFPTR_FNDT_OFD_EXCHANGE_STATUS => Id();
    public int LIBFPTR_FNDT_VALIDITY => Id();
    public int LIBFPTR_FNDT_VALIDITY_DAYS => Id();
    public int LIBFPTR_FNDT_ERRORS => Id();
    public int LIBFPTR_FNDT_FN_INFO => Id();
    public int LIBFPTR_FNDT_TAG_VALUE => Id();
    public int LIBFPTR_FNDT_LAST_DOCUMENT => Id();
    public int LIBFPTR_FNDT_FREE_MEMORY => Id();
    public int LIBFPTR_FNDT_ISM_EXCHANGE_STATUS => Id();
    public int LIBFPTR_FNDT_ISM_ERRORS => Id();
    public int LIBFPTR_FNDT_MARKING_MODE_STATUS => Id();

    public int LIBFPTR_SS_CLOSED => Id();
    public int LIBFPTR_SS_OPENED => Id();
    public int LIBFPTR_SS_EXPIRED => Id();
    public int LIBFPTR_RT_CLOSED => Id();
    public int LIBFPTR_RT_X => Id();
    public int LIBFPTR_RT_CLOSE_SHIFT => Id();
    public int LIBFPTR_RT_LAST_DOCUMENT => Id();
    public int LIBFPTR_UT_FIRMWARE => Id();
    public int LIBFPTR_UT_CONFIGURATION => Id();
    public int LIBFPTR_UT_TEMPLATES => Id();
    public int LIBFPTR_UT_BOOT => Id();
    public int LIBFPTR_UT_CONTROL_UNIT => Id();
    public int LIBFPTR_PST_RTC_BATTERY => Id();
    public int LIBFPTR_PST_POWER_SUPPLY => Id();
    public int LIBFPTR_FNS_FISCAL_MODE => Id();

    // Parameters: inputs.
    public int LIBFPTR_PARAM_DATA_TYPE => Id();
    public int LIBFPTR_PARAM_FN_DATA_TYPE => Id();
    public int LIBFPTR_PARAM_REPORT_TYPE => Id();
    public int LIBFPTR_PARAM_UNIT_TYPE => Id();
    public int LIBFPTR_PARAM_POWER_SOURCE_TYPE => Id();
    public int LIBFPTR_PARAM_SETTING_ID => Id();
    public int LIBFPTR_PARAM_LICENSE => Id();
    public int LIBFPTR_PARAM_LICENSE_NUMBER => Id();
    public int LIBFPTR_PARAM_TAG_TYPE => Id();
    public int LIBFPTR_PARAM_RECORDS_TYPE => Id();

    // Parameters: outputs (some are inputs too).
    public int LIBFPTR_PARAM_MODEL => Id();
    public int LIBFPTR_PARAM_MODEL_NAME => Id();
    public int LIBFPTR_PARAM_SERIAL_NUMBER => Id();
    public int LIBFPTR_PARAM_RECEIPT_TYPE => Id();
    public int LIBFPTR_PARAM_SHIFT_STATE => Id();
    public int LIBFPTR_PARAM_SHIFT_NUMBER => Id();
    public int LIBFPTR_PARAM_DATE_TIME => Id();
    public int LIBFPTR_PARAM_DOCUMENT_NUMBER => Id();
    public int LIBFPTR_PARAM_DOCUMENTS_COUNT => Id();
    public int LIBFPTR_PARAM_SUM => Id();
    public int LIBFPTR_PARAM_UNIT_VERSION => Id();
    public int LIBFPTR_PARAM_SETTING_VALUE => Id();
    public int LIBFPTR_PARAM_LICENSE_ENTERED => Id();
    public int LIBFPTR_PARAM_TAG_VALUE => Id();
    public int LIBFPTR_PARAM_OFD_VATIN => Id();
    public int LIBFPTR_PARAM_OFD_EXCHANGE_STATUS => Id();
    public int LIBFPTR_PARAM_OFD_MESSAGE_READ => Id();
    public int LIBFPTR_PARAM_LAST_SUCCESSFUL_OKP => Id();
    public int LIBFPTR_PARAM_REGISTRATIONS_COUNT => Id();
    public int LIBFPTR_PARAM_REGISTRATIONS_REMAIN => Id();
    public int LIBFPTR_PARAM_FN_DAYS_REMAIN => Id();
    public int LIBFPTR_PARAM_FN_STATE => Id();
    public int LIBFPTR_PARAM_FN_FLAGS => Id();
    public int LIBFPTR_PARAM_FN_NEED_REPLACEMENT => Id();
    public int LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED => Id();
    public int LIBFPTR_PARAM_FN_MEMORY_OVERFLOW => Id();
    public int LIBFPTR_PARAM_FN_OFD_TIMEOUT => Id();
    public int LIBFPTR_PARAM_FN_CRITICAL_ERROR => Id();
    public int LIBFPTR_PARAM_NETWORK_ERROR => Id();
    public int LIBFPTR_PARAM_NETWORK_ERROR_TEXT => Id();
    public int LIBFPTR_PARAM_OFD_ERROR => Id();
    public int LIBFPTR_PARAM_OFD_ERROR_TEXT => Id();
    public int LIBFPTR_PARAM_FN_ERROR => Id();
    public int LIBFPTR_PARAM_FN_ERROR_TEXT => Id();
    public int LIBFPTR_PARAM_ISM_ERROR => Id();
    public int LIBFPTR_PARAM_ISM_ERROR_TEXT => Id();
    public int LIBFPTR_PARAM_COMMAND_CODE => Id();
    public int LIBFPTR_PARAM_DATA_FOR_SEND_IS_EMPTY => Id();
    public int LIBFPTR_PARAM_FREE_MEMORY => Id();
    public int LIBFPTR_PARAM_MARKING_BLOCKED => Id();
    public int LIBFPTR_PARAM_NOTICE_MEMORY_FULLNESS => Id();
    public int LIBFPTR_PARAM_NOTICE_COUNT => Id();
    public int LIBFPTR_PARAM_VOLTAGE => Id();
    // Status flags.
    public int LIBFPTR_PARAM_BLOCKED => Id();
    public int LIBFPTR_PARAM_FISCAL => Id();
    public int LIBFPTR_PARAM_FN_FISCAL => Id();
    public int LIBFPTR_PARAM_FN_PRESENT => Id();
    public int LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT => Id();
    public int LIBFPTR_PARAM_PAPER_NEAR_END => Id();
    public int LIBFPTR_PARAM_COVER_OPENED => Id();
    public int LIBFPTR_PARAM_PRINTER_CONNECTION_LOST => Id();
    public int LIBFPTR_PARAM_PRINTER_ERROR => Id();
    public int LIBFPTR_PARAM_CUT_ERROR => Id();
    public int LIBFPTR_PARAM_PRINTER_OVERHEAT => Id();
    // Fatal status flags.
    public int LIBFPTR_PARAM_RTC_FAULT => Id();
    public int LIBFPTR_PARAM_SETTINGS_FAULT => Id();
    public int LIBFPTR_PARAM_COUNTERS_FAULT => Id();
    public int LIBFPTR_PARAM_USER_MEMORY_FAULT => Id();
    public int LIBFPTR_PARAM_SERVICE_COUNTERS_FAULT => Id();
    public int LIBFPTR_PARAM_ATTRIBUTES_FAULT => Id();
    public int LIBFPTR_PARAM_FN_FAULT => Id();
    public int LIBFPTR_PARAM_INVALID_FN => Id();
    public int LIBFPTR_PARAM_WAIT_FOR_REBOOT => Id();
    // Binding to a program.
    public int LIBFPTR_PARAM_SOFT_BOUND => Id();
    public int LIBFPTR_PARAM_SOFT_LOCKED => Id();

    // ---------------- State of this driver object ----------------

    private readonly Dictionary<int, object> _in = new(), _out = new();
    private readonly Dictionary<string, string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<Dictionary<int, object>> _records = new();
    private readonly Dictionary<int, string> _uncommitted = new();   // settings written, not yet committed
    private SimRegister? _register;
    private int _errorCode;
    private string _errorText = "Ошибок нет";

    /// <summary>
    /// Always this fixed string, whereas the real driver reports the version of the library
    /// actually installed.
    /// </summary>
    public string version() => "10.10.8.0";

    public int errorCode() => _errorCode;
    public string errorDescription() => _errorText;

    private int Done()
    {
        _errorCode = 0;
        _errorText = "Ошибок нет";
        return 0;
    }

    private int Fail(int code, string text)
    {
        _errorCode = code;
        _errorText = text;
        return -1;
    }

    /// <summary>One operation on the open register, under its lock.</summary>
    private int Run(Action<SimRegister> operation)
    {
        _out.Clear();
        try
        {
            if (_register == null)
                return Fail(1, "Соединение с ККТ не установлено");
            lock (_register.Sync)
                operation(_register);
            return Done();
        }
        catch (SimError e)
        {
            _out.Clear();
            return Fail(e.Code, e.Message);
        }
        finally
        {
            _in.Clear();
        }
    }

    // ---------------- Connection ----------------

    public void setSingleSetting(string name, object value) =>
        _pending[name] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    public string getSingleSetting(string name) => _settings.GetValueOrDefault(name, "");

    public int applySingleSettings()
    {
        foreach (var (name, value) in _pending)
            _settings[name] = value;
        _pending.Clear();
        return Done();
    }

    public int open()
    {
        string endpoint = getSingleSetting(LIBFPTR_SETTING_PORT) == LIBFPTR_PORT_TCPIP.ToString(CultureInfo.InvariantCulture)
            ? getSingleSetting(LIBFPTR_SETTING_IPADDRESS) + ":" + getSingleSetting(LIBFPTR_SETTING_IPPORT)
            : getSingleSetting(LIBFPTR_SETTING_COM_FILE);
        _register = SimRegister.At(endpoint);
        return _register == null ? Fail(2, $"Нет связи с ККТ ({endpoint})") : Done();
    }

    /// <summary>Settings written in this session and not committed are lost.</summary>
    public int close()
    {
        _uncommitted.Clear();
        _register = null;
        return Done();
    }

    // ---------------- Parameters ----------------

    public void setParam(int paramId, object value) => _in[paramId] = value;

    /// <summary>An absent named parameter throws; an absent raw tag id (below 65536) reads as empty.</summary>
    private object? Get(int paramId) =>
        _out.TryGetValue(paramId, out var value) ? value
        : paramId < 65536 ? null
        : throw new InvalidOperationException($"Параметр {Names.GetValueOrDefault(paramId, paramId.ToString())} не получен");

    public string getParamString(int paramId) => Get(paramId) switch
    {
        null => "",
        DateTime d => d.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        var v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    public int getParamInt(int paramId) => Convert.ToInt32(Get(paramId) ?? 0, CultureInfo.InvariantCulture);
    public long getParamLong(int paramId) => Convert.ToInt64(Get(paramId) ?? 0L, CultureInfo.InvariantCulture);
    public double getParamDouble(int paramId) => Convert.ToDouble(Get(paramId) ?? 0d, CultureInfo.InvariantCulture);
    public bool getParamBool(int paramId) => Get(paramId) is string s ? s is "1" or "true" : Convert.ToBoolean(Get(paramId) ?? false, CultureInfo.InvariantCulture);
    public DateTime getParamDateTime(int paramId) => Get(paramId) is { } v ? (DateTime)v : default;

    internal object In(string name) =>
        _in.TryGetValue(Id(name), out var value) ? value : throw new SimError(8, "Не задан параметр " + name);

    internal int InInt(string name) => Convert.ToInt32(In(name), CultureInfo.InvariantCulture);

    /// <summary>The name of the constant given as the value of an input parameter.</summary>
    internal string InName(string name) => Names.GetValueOrDefault(InInt(name), "");

    internal void Put(string name, object value) => _out[Id(name)] = value;
    internal void Put(int tag, object value) => _out[tag] = value;

    // ---------------- Operations ----------------

    public int operatorLogin() => Run(_ => { });

    public int openShift() => Run(r => r.OpenShift());

    public int report() => Run(r =>
    {
        switch (InName(nameof(LIBFPTR_PARAM_REPORT_TYPE)))
        {
            case nameof(LIBFPTR_RT_X): r.PrintNonFiscal(); break;
            case nameof(LIBFPTR_RT_LAST_DOCUMENT): r.PrintNonFiscal(); break;
            case nameof(LIBFPTR_RT_CLOSE_SHIFT): r.CloseShift(); break;
            // Only these three report types are served and every other is refused, though the real
            // driver accepts many more.
            default: throw new SimError(11, "Тип отчёта не поддерживается");
        }
    });

    public int readDeviceSetting() => Run(r =>
    {
        int id = InInt(nameof(LIBFPTR_PARAM_SETTING_ID));
        Put(nameof(LIBFPTR_PARAM_SETTING_VALUE), _uncommitted.TryGetValue(id, out var value) ? value : r.ReadSetting(id));
    });

    public int writeDeviceSetting() => Run(r =>
    {
        int id = InInt(nameof(LIBFPTR_PARAM_SETTING_ID));
        string value = Convert.ToString(In(nameof(LIBFPTR_PARAM_SETTING_VALUE)), CultureInfo.InvariantCulture) ?? "";
        r.CheckSetting(id, value);
        _uncommitted[id] = value;
    });

    public int commitSettings() => Run(r =>
    {
        foreach (var (id, value) in _uncommitted)
            r.Settings[id] = value;
        _uncommitted.Clear();
    });

    public int writeLicense() => Run(_ => { In(nameof(LIBFPTR_PARAM_LICENSE)); SimRegister.RefuseLicence(); });
    public int activateLicenses() => Run(_ => SimRegister.RefuseLicence());

    public int queryData() => Run(r => Query(r, InName(nameof(LIBFPTR_PARAM_DATA_TYPE))));

    public int fnQueryData() => Run(r => FnQuery(r, _in.ContainsKey(Id(nameof(LIBFPTR_PARAM_FN_DATA_TYPE)))
        ? InName(nameof(LIBFPTR_PARAM_FN_DATA_TYPE))
        : InName(nameof(LIBFPTR_PARAM_DATA_TYPE))));

    public int beginReadRecords() => Run(r =>
    {
        _records.Clear();
        var records = new List<Dictionary<int, object>>();
        bool done = false;
        BeginReadRecordsMore(r, InName(nameof(LIBFPTR_PARAM_RECORDS_TYPE)), records, ref done);
        if (!done)
            throw new SimError(11, "Тип записей не поддерживается");
        records.ForEach(_records.Enqueue);
    });

    public int readNextRecord() => Run(_ =>
    {
        if (!_records.TryDequeue(out var record))
            throw new SimError(30, "Записей больше нет");
        foreach (var (id, value) in record)
            _out[id] = value;
    });

    public int endReadRecords() => Run(_ => _records.Clear());

    /// <summary>Extension points for other parts of this class: further data types and record types.</summary>
    partial void QueryDataMore(SimRegister r, string dataType, ref bool done);
    partial void FnQueryDataMore(SimRegister r, string fnDataType, ref bool done);
    partial void BeginReadRecordsMore(SimRegister r, string recordsType, List<Dictionary<int, object>> records, ref bool done);

    private int ShiftState(SimRegister r) =>
        !r.ShiftOpen ? LIBFPTR_SS_CLOSED : r.ShiftExpired ? LIBFPTR_SS_EXPIRED : LIBFPTR_SS_OPENED;

    /// <summary>The fiscal data tags of the registration, also read one by one through FNDT_TAG_VALUE.</summary>
    private static Dictionary<int, object> RegistrationTags(SimRegister r) => new()
    {
        [1018] = r.Inn, [1048] = r.OrgName, [1037] = r.Rnm, [1041] = r.FnSerial, [1062] = r.TaxSystems,
        [1009] = r.Address, [1187] = r.Place, [1046] = r.OfdName,
        [1209] = r.Ffd, [1189] = r.Ffd, [1190] = r.Ffd, [1290] = r.Marking ? 256 : 0, [1207] = r.Excise,
    };

    private void Query(SimRegister r, string dataType)
    {
        DateTime now = DateTime.Now;
        switch (dataType)
        {
            case nameof(LIBFPTR_DT_STATUS):
                Put(nameof(LIBFPTR_PARAM_MODEL), r.Model);
                Put(nameof(LIBFPTR_PARAM_MODEL_NAME), r.ModelName);
                Put(nameof(LIBFPTR_PARAM_SERIAL_NUMBER), r.Serial);
                Put(nameof(LIBFPTR_PARAM_RECEIPT_TYPE), LIBFPTR_RT_CLOSED);
                Put(nameof(LIBFPTR_PARAM_SHIFT_STATE), ShiftState(r));
                Put(nameof(LIBFPTR_PARAM_DOCUMENT_NUMBER), r.LastDocumentNumber);
                Put(nameof(LIBFPTR_PARAM_DATE_TIME), now);
                // Apart from the paper sensor, these status flags are fixed here: never blocked,
                // always fiscal with a fiscal drive present, and no cover or printer faults, where
                // the real driver reads each one from the register.
                Put(nameof(LIBFPTR_PARAM_BLOCKED), false);
                Put(nameof(LIBFPTR_PARAM_FISCAL), true);
                Put(nameof(LIBFPTR_PARAM_FN_FISCAL), true);
                Put(nameof(LIBFPTR_PARAM_FN_PRESENT), true);
                Put(nameof(LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT), r.PaperPresent);
                Put(nameof(LIBFPTR_PARAM_PAPER_NEAR_END), false);
                Put(nameof(LIBFPTR_PARAM_COVER_OPENED), false);
                Put(nameof(LIBFPTR_PARAM_PRINTER_CONNECTION_LOST), false);
                Put(nameof(LIBFPTR_PARAM_PRINTER_ERROR), false);
                Put(nameof(LIBFPTR_PARAM_CUT_ERROR), false);
                Put(nameof(LIBFPTR_PARAM_PRINTER_OVERHEAT), false);
                break;
            case nameof(LIBFPTR_DT_SHIFT_STATE):
                Put(nameof(LIBFPTR_PARAM_SHIFT_STATE), ShiftState(r));
                Put(nameof(LIBFPTR_PARAM_SHIFT_NUMBER), r.ShiftNumber);
                if (r.ShiftOpen)
                    Put(nameof(LIBFPTR_PARAM_DATE_TIME), r.ShiftExpiresAt);
                break;
            case nameof(LIBFPTR_DT_REGISTRATION):
                foreach (var (tag, value) in RegistrationTags(r))
                    Put(tag, value);
                Put(nameof(LIBFPTR_PARAM_OFD_VATIN), r.OfdInn);
                break;
            case nameof(LIBFPTR_DT_REVENUE): Put(nameof(LIBFPTR_PARAM_SUM), (double)r.Revenue); break;
            case nameof(LIBFPTR_DT_RECEIPT_COUNT): Put(nameof(LIBFPTR_PARAM_DOCUMENTS_COUNT), r.Receipts); break;
            case nameof(LIBFPTR_DT_CASH_SUM): Put(nameof(LIBFPTR_PARAM_SUM), (double)r.Cash); break;
            case nameof(LIBFPTR_DT_CHANGE_SUM): Put(nameof(LIBFPTR_PARAM_SUM), (double)r.Change); break;
            case nameof(LIBFPTR_DT_DATE_TIME): Put(nameof(LIBFPTR_PARAM_DATE_TIME), now); break;
            case nameof(LIBFPTR_DT_UNIT_VERSION):
                Put(nameof(LIBFPTR_PARAM_UNIT_VERSION), InName(nameof(LIBFPTR_PARAM_UNIT_TYPE)) switch
                {
                    nameof(LIBFPTR_UT_FIRMWARE) => r.Firmware,
                    nameof(LIBFPTR_UT_CONFIGURATION) => r.Configuration,
                    nameof(LIBFPTR_UT_TEMPLATES) => r.Templates,
                    nameof(LIBFPTR_UT_BOOT) => r.Boot,
                    nameof(LIBFPTR_UT_CONTROL_UNIT) => r.ControlUnit,
                    _ => throw new SimError(13, "Неизвестный блок ККТ"),
                });
                break;
            case nameof(LIBFPTR_DT_LICENSE_ACTIVATED):
                if (InInt(nameof(LIBFPTR_PARAM_LICENSE_NUMBER)) <= 0)
                    throw new SimError(13, "Неверный номер лицензии");
                // The licence always reads as not entered, whatever number is asked for, where the
                // real driver reports what the register holds.
                Put(nameof(LIBFPTR_PARAM_LICENSE_ENTERED), false);
                break;
            case nameof(LIBFPTR_DT_POWER_SOURCE_STATE):
                Put(nameof(LIBFPTR_PARAM_VOLTAGE), InName(nameof(LIBFPTR_PARAM_POWER_SOURCE_TYPE)) switch
                {
                    nameof(LIBFPTR_PST_RTC_BATTERY) => r.RtcVoltage,
                    nameof(LIBFPTR_PST_POWER_SUPPLY) => r.SupplyVoltage,
                    _ => throw new SimError(11, "Аккумулятора в этой модели нет"),
                });
                break;
            case nameof(LIBFPTR_DT_FATAL_STATUS):
                // Every fatal status flag is always false in this stub, unlike the real driver,
                // which reports the register's own faults.
                foreach (var flag in new[] { nameof(LIBFPTR_PARAM_RTC_FAULT), nameof(LIBFPTR_PARAM_SETTINGS_FAULT), nameof(LIBFPTR_PARAM_COUNTERS_FAULT),
                             nameof(LIBFPTR_PARAM_USER_MEMORY_FAULT), nameof(LIBFPTR_PARAM_SERVICE_COUNTERS_FAULT), nameof(LIBFPTR_PARAM_ATTRIBUTES_FAULT),
                             nameof(LIBFPTR_PARAM_FN_FAULT), nameof(LIBFPTR_PARAM_INVALID_FN), nameof(LIBFPTR_PARAM_WAIT_FOR_REBOOT) })
                    Put(flag, false);
                break;
            case nameof(LIBFPTR_DT_SOFT_LOCK_STATUS):
                // Binding and locking to a program always read as false here, not as the
                // register's state.
                Put(nameof(LIBFPTR_PARAM_SOFT_BOUND), false);
                Put(nameof(LIBFPTR_PARAM_SOFT_LOCKED), false);
                break;
            default:
                bool done = false;
                QueryDataMore(r, dataType, ref done);
                if (!done)
                    throw new SimError(11, "Тип данных не поддерживается");
                break;
        }
    }

    private void FnQuery(SimRegister r, string fnDataType)
    {
        int daysLeft = r.FnDaysLeft(DateTime.Now);
        switch (fnDataType)
        {
            case nameof(LIBFPTR_FNDT_OFD_EXCHANGE_STATUS):
                Put(nameof(LIBFPTR_PARAM_OFD_EXCHANGE_STATUS), (r.OfdConnected ? 1 : 0) | (r.OfdQueue.Count > 0 ? 2 : 0));
                Put(nameof(LIBFPTR_PARAM_DOCUMENTS_COUNT), r.OfdQueue.Count);
                if (r.OfdQueue.Count > 0)
                {
                    Put(nameof(LIBFPTR_PARAM_DOCUMENT_NUMBER), r.OfdQueue[0].Number);
                    Put(nameof(LIBFPTR_PARAM_DATE_TIME), r.OfdQueue[0].DateTime);
                }
                Put(nameof(LIBFPTR_PARAM_OFD_MESSAGE_READ), true);
                Put(nameof(LIBFPTR_PARAM_LAST_SUCCESSFUL_OKP), r.OfdLastExchange);
                Put(nameof(LIBFPTR_PARAM_FN_NEED_REPLACEMENT), daysLeft <= 3);
                Put(nameof(LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED), daysLeft < 30);
                break;
            case nameof(LIBFPTR_FNDT_VALIDITY):
                Put(nameof(LIBFPTR_PARAM_DATE_TIME), r.FnValidTo);
                Put(nameof(LIBFPTR_PARAM_REGISTRATIONS_COUNT), r.Registrations);
                Put(nameof(LIBFPTR_PARAM_REGISTRATIONS_REMAIN), r.RegistrationsRemain);
                Put(nameof(LIBFPTR_PARAM_FN_NEED_REPLACEMENT), daysLeft <= 3);
                Put(nameof(LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED), daysLeft < 30);
                break;
            case nameof(LIBFPTR_FNDT_VALIDITY_DAYS):
                Put(nameof(LIBFPTR_PARAM_FN_DAYS_REMAIN), r.FnDaysLeft((DateTime)In(nameof(LIBFPTR_PARAM_DATE_TIME))));
                break;
            case nameof(LIBFPTR_FNDT_ERRORS):
                Put(nameof(LIBFPTR_PARAM_DATE_TIME), r.OfdLastExchange);
                // Exchange errors always come back as zero with empty text, so failure paths are
                // never reached through this stub.
                Put(nameof(LIBFPTR_PARAM_NETWORK_ERROR), 0);
                Put(nameof(LIBFPTR_PARAM_NETWORK_ERROR_TEXT), "");
                Put(nameof(LIBFPTR_PARAM_OFD_ERROR), 0);
                Put(nameof(LIBFPTR_PARAM_OFD_ERROR_TEXT), "");
                Put(nameof(LIBFPTR_PARAM_FN_ERROR), 0);
                Put(nameof(LIBFPTR_PARAM_FN_ERROR_TEXT), "");
                Put(nameof(LIBFPTR_PARAM_COMMAND_CODE), 0);
                Put(nameof(LIBFPTR_PARAM_DATA_FOR_SEND_IS_EMPTY), r.OfdQueue.Count == 0);
                Put(nameof(LIBFPTR_PARAM_FN_MEMORY_OVERFLOW), false);
                Put(nameof(LIBFPTR_PARAM_FN_OFD_TIMEOUT), false);
                Put(nameof(LIBFPTR_PARAM_FN_CRITICAL_ERROR), false);
                break;
            case nameof(LIBFPTR_FNDT_FN_INFO):
                // The drive always reports the fiscal mode state, and memory overflow, timeout and
                // critical error are always false.
                Put(nameof(LIBFPTR_PARAM_FN_STATE), LIBFPTR_FNS_FISCAL_MODE);
                Put(nameof(LIBFPTR_PARAM_FN_FLAGS), (daysLeft < 30 ? 1 : 0) | (daysLeft <= 3 ? 2 : 0));
                Put(nameof(LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED), daysLeft < 30);
                Put(nameof(LIBFPTR_PARAM_FN_NEED_REPLACEMENT), daysLeft <= 3);
                Put(nameof(LIBFPTR_PARAM_FN_MEMORY_OVERFLOW), false);
                Put(nameof(LIBFPTR_PARAM_FN_OFD_TIMEOUT), false);
                Put(nameof(LIBFPTR_PARAM_FN_CRITICAL_ERROR), false);
                break;
            case nameof(LIBFPTR_FNDT_TAG_VALUE):
                Put(nameof(LIBFPTR_PARAM_TAG_VALUE), RegistrationTags(r).GetValueOrDefault(InInt(nameof(LIBFPTR_PARAM_TAG_TYPE)))
                    ?? throw new SimError(123, "В ФН нет запрошенного реквизита"));
                break;
            case nameof(LIBFPTR_FNDT_LAST_DOCUMENT):
                Put(nameof(LIBFPTR_PARAM_DOCUMENT_NUMBER), r.LastFiscalDocumentNumber);
                Put(nameof(LIBFPTR_PARAM_DATE_TIME), r.LastFiscalDocumentAt);
                break;
            case nameof(LIBFPTR_FNDT_FREE_MEMORY):
                Put(nameof(LIBFPTR_PARAM_DOCUMENTS_COUNT), r.FnDocumentsResource);
                Put(nameof(LIBFPTR_PARAM_FREE_MEMORY), r.FnFreeMemoryKb);
                break;
            case nameof(LIBFPTR_FNDT_ISM_EXCHANGE_STATUS):
                // Always reports no documents waiting for this exchange.
                Put(nameof(LIBFPTR_PARAM_DOCUMENTS_COUNT), 0);
                break;
            case nameof(LIBFPTR_FNDT_ISM_ERRORS):
                // Network and exchange errors for this query are always zero with empty text.
                Put(nameof(LIBFPTR_PARAM_NETWORK_ERROR), 0);
                Put(nameof(LIBFPTR_PARAM_NETWORK_ERROR_TEXT), "");
                Put(nameof(LIBFPTR_PARAM_ISM_ERROR), 0);
                Put(nameof(LIBFPTR_PARAM_ISM_ERROR_TEXT), "");
                break;
            case nameof(LIBFPTR_FNDT_MARKING_MODE_STATUS):
                // Marking is never blocked and the notice counters are always zero.
                Put(nameof(LIBFPTR_PARAM_MARKING_BLOCKED), false);
                Put(nameof(LIBFPTR_PARAM_NOTICE_MEMORY_FULLNESS), 0);
                Put(nameof(LIBFPTR_PARAM_NOTICE_COUNT), 0);
                break;
            default:
                bool done = false;
                FnQueryDataMore(r, fnDataType, ref done);
                if (!done)
                    throw new SimError(11, "Тип данных ФН не поддерживается");
                break;
        }
    }
}
