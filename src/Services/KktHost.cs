/*
 * Keeps the main window in a static slot that stays null until something assigns it.
 */
using System.Windows;

namespace EvvoDex.Services;

/// <summary>Главное окно приложения.</summary>
public static class KktHost
{
    public static Window? Window { get; set; }
}
