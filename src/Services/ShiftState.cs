namespace EvvoDex.Services;

/// <summary>Состояние смены ККТ.</summary>
public enum ShiftState
{
    /// <summary>
    /// Unknown is first, so an unset value is Unknown, not Closed.
    /// </summary>
    Unknown,
    Closed, // СМЕНА ЗАКРЫТА
    Opened, // СМЕНА ОТКРЫТА
    Expired // СМЕНА 24+ ЧАСА
}
