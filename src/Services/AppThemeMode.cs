/*
 * Selects a light or dark theme, stored as 0 or 1.
 */
namespace EvvoDex.Services;

/// <summary>Тема интерфейса.</summary>
public enum AppThemeMode
{
    Light = 0,
    Dark = 1
}
