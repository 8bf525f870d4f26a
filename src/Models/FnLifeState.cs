namespace EvvoDex.Models;

/// <summary>
/// Состояние жизненного цикла ФН.
/// </summary>
public enum FnLifeState
{
    /// <summary>
    /// Explicit numbers; Unknown is zero, so an unset FnState reads as Unknown.
    /// </summary>
    Unknown = 0,
    Initial = 1,
    Configured = 2,
    FiscalMode = 3,
    PostFiscalMode = 4,
    AccessArchive = 5
}
