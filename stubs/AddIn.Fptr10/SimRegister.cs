// Part of the stand-in for the fiscal register driver object AddIn.Fptr10 (see Fptr10.cs): the
// simulated register itself. One register stands at each endpoint listed in the environment
// variable KKT_SIM_ENDPOINTS; every driver object of the process that opens that endpoint shares
// it, and works on it under its lock. Its state changes only through the operations below, but for
// its paper, which is out while KKT_SIM_NO_PAPER lists the endpoint (as if the roll were taken out).
namespace AddIn;

/// <summary>Fiscal document types, numbered as in the fiscal data format.</summary>
internal enum FiscalDocumentType { OpenShift = 2, Receipt = 3, CloseShift = 5 }

/// <summary>A fiscal document the register made: number, type, time, shift and sums.</summary>
internal sealed record FiscalDocument(int Number, FiscalDocumentType Type, DateTime DateTime, int ShiftNumber, decimal Sum, decimal CashSum);

/// <summary>A refusal of the register: the code and text the driver then reports.</summary>
internal sealed class SimError(int code, string text) : Exception(text)
{
    public int Code => code;
}

internal sealed partial class SimRegister
{
    private static readonly Dictionary<string, SimRegister> Registry = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The register at an endpoint ("ip:port" or a COM name) that KKT_SIM_ENDPOINTS lists (comma or
    /// semicolon separated, read on every call); null for any other endpoint.
    /// </summary>
    internal static SimRegister? At(string endpoint)
    {
        if (!Listed("KKT_SIM_ENDPOINTS", endpoint))
            return null;
        lock (Registry)
        {
            if (!Registry.TryGetValue(endpoint, out var register))
                Registry[endpoint] = register = new SimRegister(endpoint);
            return register;
        }
    }

    private static bool Listed(string variable, string endpoint) =>
        (Environment.GetEnvironmentVariable(variable) ?? "")
            .Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Contains(endpoint, StringComparer.OrdinalIgnoreCase);

    internal readonly object Sync = new();
    private readonly string _endpoint;

    /// <summary>Paper in the printer; everything printed needs it.</summary>
    internal bool PaperPresent => !Listed("KKT_SIM_NO_PAPER", _endpoint);
    private void NeedPaper()
    {
        if (!PaperPresent)
            throw new SimError(44, "Нет бумаги");
    }

    // Identity and versions. The serial, registration number and FN serial follow from the endpoint,
    // so two registers never share them.
    internal readonly int Model = 77;
    internal readonly string ModelName = "Симулятор 30Ф";
    internal readonly string Serial, Rnm, FnSerial;
    internal readonly string Firmware = "5.17.2", Configuration = "5.17.2.1", Templates = "1.0.12", Boot = "5.3.1", ControlUnit = "1.4.7";

    // Registration (fiscal data tags).
    internal string Inn = "7701234567", OrgName = "ООО «Ромашка»", Address = "г. Москва, ул. Тестовая, д. 1", Place = "Торговый зал";
    internal int TaxSystems = 2;          // bit mask of tag 1062: УСН доход
    internal int Ffd = 4;                 // tags 1209/1189/1190: 1.2
    internal bool Marking = true, Excise = false;
    internal string OfdName = "ООО «Тест-ОФД»", OfdInn = "7709876543";

    // Fiscal drive.
    internal DateTime FnValidTo = DateTime.Today.AddDays(400);
    internal int Registrations = 1, RegistrationsRemain = 29;
    internal int FnDocumentsResource = 240000, FnFreeMemoryKb = 51200;
    internal int FnDaysLeft(DateTime at) => (FnValidTo.Date - at.Date).Days;

    // OFD: with the link up a document is sent at once, otherwise it waits in the queue.
    internal bool OfdConnected = true;
    internal readonly List<FiscalDocument> OfdQueue = new();
    internal DateTime OfdLastExchange = DateTime.Now.AddMinutes(-5);

    // Shift; an open shift expires 24 h after it was opened.
    internal bool ShiftOpen;
    internal int ShiftNumber = 41;
    internal DateTime ShiftOpenedAt;
    internal DateTime ShiftExpiresAt => ShiftOpenedAt.AddHours(24);
    internal bool ShiftExpired => ShiftOpen && DateTime.Now >= ShiftExpiresAt;

    // Documents: every printed one is counted, the fiscal ones are also kept in Documents.
    internal int LastDocumentNumber = 1250;
    internal int LastFiscalDocumentNumber = 812;
    internal DateTime LastFiscalDocumentAt = DateTime.Now.AddDays(-1);
    internal readonly List<FiscalDocument> Documents = new();

    // Sums of the shift and the cash in the drawer.
    internal decimal Revenue, Change, Cash = 1500m;
    internal int Receipts;

    // Power: a stationary model, no battery.
    internal double RtcVoltage = 3.05, SupplyVoltage = 24.0;

    // The device settings table (values written in a session wait in it for commitSettings).
    internal const int ClicheFirst = 184, ClicheLast = 203, ClicheMaxLength = 48;
    internal readonly Dictionary<int, string> Settings = new();

    private SimRegister(string endpoint)
    {
        _endpoint = endpoint;
        long seed = endpoint.Aggregate(17L, (h, c) => (h * 31 + c) % 1_000_000_007L);
        Serial = "00106" + (seed % 1_000_000_000).ToString("D9");
        Rnm = "000" + (seed % 10_000_000_000_000).ToString("D13");
        FnSerial = "7380" + (seed % 1_000_000_000_000).ToString("D12");

        for (int id = 1; id <= 250; id++)
            Settings[id] = "0";
        Settings[46] = "1";                       // print zero sums in the Z-report
        for (int id = ClicheFirst; id <= ClicheLast; id++)
            Settings[id] = "";
        Settings[ClicheFirst] = OrgName;
        Settings[ClicheFirst + 1] = "Добро пожаловать!";

        SeedHistory();
    }

    /// <summary>Extension point: earlier history of the register (another part of this class).</summary>
    partial void SeedHistory();

    /// <summary>Extension point: called for every fiscal document just made.</summary>
    partial void OnDocumentAdded(FiscalDocument document);

    internal FiscalDocument AddDocument(FiscalDocumentType type, decimal sum = 0m, decimal cash = 0m)
    {
        var document = new FiscalDocument(++LastFiscalDocumentNumber, type, DateTime.Now, ShiftNumber, sum, cash);
        LastDocumentNumber++;
        LastFiscalDocumentAt = document.DateTime;
        FnDocumentsResource--;
        Documents.Add(document);
        if (OfdConnected) OfdLastExchange = document.DateTime;
        else OfdQueue.Add(document);
        OnDocumentAdded(document);
        return document;
    }

    internal void OpenShift()
    {
        if (ShiftOpen)
            throw ShiftExpired ? new SimError(68, "Смена превысила 24 часа") : new SimError(83, "Смена открыта — операция невозможна");
        NeedPaper();
        ShiftNumber++;
        ShiftOpen = true;
        ShiftOpenedAt = DateTime.Now;
        Revenue = Change = 0m;
        Receipts = 0;
        AddDocument(FiscalDocumentType.OpenShift);
    }

    /// <summary>The Z-report: the shift closes with a fiscal document.</summary>
    internal void CloseShift()
    {
        if (!ShiftOpen)
            throw new SimError(73, "Смена закрыта — операция невозможна");
        NeedPaper();
        AddDocument(FiscalDocumentType.CloseShift, Revenue, Cash);
        ShiftOpen = false;
    }

    /// <summary>A non-fiscal print (X-report, copy of a document): it takes the next document number.</summary>
    internal void PrintNonFiscal()
    {
        NeedPaper();
        LastDocumentNumber++;
    }

    internal string ReadSetting(int id) =>
        Settings.TryGetValue(id, out var value) ? value : throw new SimError(13, $"Нет настройки с номером {id}");

    /// <summary>Refuses a value the table does not take.</summary>
    internal void CheckSetting(int id, string value)
    {
        ReadSetting(id);
        if (id is >= ClicheFirst and <= ClicheLast && value.Length > ClicheMaxLength)
            throw new SimError(251, "Длина строки клише больше допустимой");
    }

    /// <summary>No licence is entered, and every key is refused as invalid.</summary>
    internal static void RefuseLicence() => throw new SimError(94, "Неверный код защиты (лицензия)");
}
