using System.Collections.Generic;
using EvvoDex.Utils;

namespace EvvoDex.Models;

/// <summary>
/// Снимок «здоровья» ККТ для блокировки клиента.
/// </summary>
public sealed class KktHealthSnapshot
{
    /// <summary>
    /// Null means there is no reading for that item. ShiftExpired has no unknown state and starts
    /// false. IsBlocked below is stored, not computed from BlockReasons.
    /// </summary>
    public int? FnDaysLeft { get; set; }
    public bool? FnNeedReplacement { get; set; }
    public bool? FnResourceExhausted { get; set; }
    public bool? OfdHasUnsent { get; set; }
    public int? OfdUnsentDocumentsCount { get; set; }
    public bool ShiftExpired { get; set; }

    /// <summary>Список причин блокировки.</summary>
    public List<BlockReason> BlockReasons { get; set; } = new();

    /// <summary>
    /// Агрегат: true, если фискальные операции заблокированы.
    /// </summary>
    public bool IsBlocked { get; set; }

    /// <summary>true, если печать недоступна.</summary>
    public bool IsNoPrint { get; set; }
}
