namespace EvvoDex.Services;

/// <summary>Строка кассы в KKT_Info и её лицензия из KKT_License.</summary>
public sealed class SheetRowData
{
    /// <summary>id строки KKT_Info.</summary>
    public int SheetRow { get; set; }
    /// <summary>Строка только что создана.</summary>
    public bool IsNewRow { get; set; }
    public string Activation { get; set; } = "";
    public string Subscription { get; set; } = "";
    public string SubscriptionEndDate { get; set; } = "";
    /// <summary>Записанное в облаке «Время ПК».</summary>
    public string PcTime { get; set; } = "";
    /// <summary>Часы ПК переведены назад относительно записанного времени.</summary>
    public bool ClockTampered { get; set; }
}
