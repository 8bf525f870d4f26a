using System;
using System.Windows;
using Lanmerex.Kkt.Contracts;
using EvvoDex.Services;
using EvvoDex.Remote;

namespace EvvoDex;

/// <summary>
/// Реализация IKktModule для EvvoDex-плагина. Главное окно —
/// существующий KktWindow; хост даёт сервисы через IKktHostServices.
/// </summary>
public sealed class KktModule : IKktModule
{
    public int ContractMajor => 1;
    public int ContractMinor => 0;
    public string Version => AppVersion.Current;

    public Window? CurrentWindow => KktHost.Window;

    public Window CreateWindow()
    {
        // Each call builds a new window and never reuses KktHost.Window.
        return new KktWindow();
    }

    /// <summary>См. IKktModule.IsWindowHiddenInOwnTray.</summary>
    public bool IsWindowHiddenInOwnTray =>
        KktHost.Window is KktWindow w && w.IsHiddenInOwnTray;

    /// <summary>См. IKktModule.CloseWindowForced.</summary>
    public void CloseWindowForced()
    {
        // Does nothing when there is no window or it is not a KktWindow.
        if (KktHost.Window is KktWindow w)
            w.CloseForced();
    }

    /// <summary>Сохранённые в настройках EvvoDex параметры подключения:
    /// COM-порт или IP-адрес ККТ. Для контекстного меню в трее.</summary>
    public bool HasSavedKkt
    {
        get
        {
            // Any exception while loading or reading the settings reports no saved register
            // instead of propagating to the tray menu.
            try
            {
                var s = new AppSettingsStore("EvvoDex").Load();
                // A saved COM port counts in any connection mode, but a saved IP address counts
                // only when the last mode was "IP".
                return !string.IsNullOrWhiteSpace(s.LastComPort) ||
                       (s.LastConnectionMode == "IP" &&
                        !string.IsNullOrWhiteSpace(s.LastIpAddress));
            }
            catch { return false; }
        }
    }

    /// <summary>Длительность самой долгой операции ККТ за сегодня.
    /// См. AtolFptr10Service.LongestStalledOperation.</summary>
    public TimeSpan? LongestStalledOperation => AtolFptr10Service.LongestStalledOperation;

    /// <summary>Подключён ли EvvoDex к серверу «Удалённая
    /// работа». Для меню иконки в трее.</summary>
    public bool IsRemoteConnected => KktRemoteCommands.IsConnected;

    /// <summary>Удалённая команда ККТ. Делегирование
    /// — в <see cref="KktRemoteCommands"/>.</summary>
    public System.Threading.Tasks.Task<string> ExecuteAsync(
        string sub, string value, IKktHostServices host)
    {
        return KktRemoteCommands.ExecuteAsync(sub, value, host);
    }
}
