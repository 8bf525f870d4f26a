namespace EvvoDex.Utils;

/// <summary>
/// Тяжесть причины блокировки клиента.
/// </summary>
public enum BlockSeverity
{
    /// <summary>Полная блокировка.</summary>
    Blocking,

    /// <summary>Частичная: печать должна быть отключена.</summary>
    NoPrint,

    /// <summary>Только предупреждение, блокировки нет.</summary>
    Warning,
}
