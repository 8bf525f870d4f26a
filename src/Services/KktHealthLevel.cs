namespace EvvoDex.Services;

/// <summary>Уровень здоровья ККТ.</summary>
public enum KktHealthLevel
{
    /// <summary>
    /// Declared in rising severity; Ok is the default value zero.
    /// </summary>
    Ok,
    Warning,
    Critical
}
