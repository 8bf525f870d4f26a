namespace EvvoDex.Utils;

/// <summary>
/// Классификация ошибки ККТ.
/// </summary>
internal enum KktErrorKind
{
    /// <summary>Нет ошибки (OK).</summary>
    None,

    /// <summary>
    /// Временная ошибка. Повтор обычно решает проблему.
    /// </summary>
    Transient,

    /// <summary>
    /// Сбой на уровне порта (COM / USB).
    /// </summary>
    Connection,

    /// <summary>
    /// Требуется действие оператора.
    /// </summary>
    NeedsAttention,

    /// <summary>
    /// Фатальная ошибка. Повторять не имеет смысла.
    /// </summary>
    Fatal
}
