namespace EvvoDex.ViewModels;

/// <summary>
/// Состояние подключения к ККТ.
/// </summary>
public enum KkmConnState
{
    /// <summary>ККТ не подключена.</summary>
    Disconnected,

    /// <summary>Подключение выполняется.</summary>
    Connecting,

    /// <summary>ККТ подключена.</summary>
    Connected
}
