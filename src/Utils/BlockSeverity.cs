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

/// <summary>Причина блокировки: тяжесть, текст и что сделать (если есть).</summary>
public sealed record BlockReason(BlockSeverity Severity, string Text, string? Action = null);
