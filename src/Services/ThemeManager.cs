using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvvoDex.Services;

/// <summary>
/// Светлая и тёмная палитры окон. Выбор хранится в AppSettings.Theme (с ThemeChosen);
/// пока тему не выбирали — «авто», как у приложений Windows.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// One dictionary shared by every window, so a toggle recolours the open windows at once.
    /// </summary>
    private static readonly ResourceDictionary Palette = new();

    public static AppThemeMode Current { get; private set; } = ReadSaved() ?? AppThemeMode.Light;

    /// <summary>
    /// Re-reads the saved choice, so a theme changed remotely applies to the next window and on a
    /// settings reload.
    /// </summary>
    public static void ApplyTo(ResourceDictionary resources)
    {
        Current = ReadSaved() ?? Current;
        Fill(Current);
        if (!resources.MergedDictionaries.Contains(Palette))
            resources.MergedDictionaries.Add(Palette);
    }

    public static void Toggle(Action<string> log)
    {
        var mode = Current == AppThemeMode.Dark ? AppThemeMode.Light : AppThemeMode.Dark;
        // The choice is saved first, so the next ApplyTo does not read back the old one.
        new AppSettingsStore("EvvoDex").Update(s => { s.Theme = mode.ToString(); s.ThemeChosen = true; return true; });
        Current = mode;
        Fill(mode);
        log("Тема интерфейса: " + (mode == AppThemeMode.Dark ? "тёмная" : "светлая") + ".");
    }

    /// <summary>null when the settings did not read, so the current theme stays.</summary>
    private static AppThemeMode? ReadSaved()
    {
        var s = new AppSettingsStore("EvvoDex").Load();
        if (s.IsReadFailure) return null;
        if (!s.ThemeChosen) return SystemPrefersDark() ? AppThemeMode.Dark : AppThemeMode.Light;
        return string.Equals(s.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? AppThemeMode.Dark : AppThemeMode.Light;
    }

    /// <summary>«Авто»: тема приложений Windows; без неё — светлая.</summary>
    private static bool SystemPrefersDark()
    {
        try
        {
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) is int v && v == 0;
        }
        catch { return false; }
    }

    private static void Fill(AppThemeMode mode)
    {
        bool dark = mode == AppThemeMode.Dark;
        var fg = Brush(dark ? "#E8EAED" : "#202124");
        Palette["WindowBackground"] = Brush(dark ? "#202124" : "#FAFAFA");
        Palette["WindowForeground"] = fg;
        Palette["MutedForeground"] = Brush(dark ? "#9AA0A6" : "#5F6368");
        Palette["PanelBorder"] = Brush(dark ? "#3C4043" : "#DADCE0");
        // Check boxes and radio buttons take their text colour from the system, not from the
        // window.
        Palette[typeof(CheckBox)] = ForegroundStyle(typeof(CheckBox), fg);
        Palette[typeof(RadioButton)] = ForegroundStyle(typeof(RadioButton), fg);
    }

    private static Style ForegroundStyle(Type type, Brush fg) =>
        new(type) { Setters = { new Setter(Control.ForegroundProperty, fg) } };

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
