/*
 * Holds the client's persisted preferences and last connection details as settable properties with
 * defaults. IsReadFailure is marked JsonIgnore, so System.Text.Json never writes or reads it and
 * it exists only at runtime.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvvoDex.Services;

/// <summary>Настройки клиента ККМ.</summary>
public sealed class AppSettings
{
    public string? LastComPort { get; set; }
    public string? LastBaud { get; set; }
    public int LastIpPort { get; set; } = 5555;
    public string? LastIpAddress { get; set; }
    /// <summary>
    /// With System.Text.Json, properties missing from the stored JSON keep these initial values,
    /// such as USB mode, port 5555 and the Light theme.
    /// </summary>
    public string LastConnectionMode { get; set; } = "USB";
    public string? SubscriptionEndDate { get; set; }

    public string? ToiletCode { get; set; }

    public bool ThemeChosen { get; set; }

    public string Theme { get; set; } = "Light";
    public bool TrayNotifications { get; set; } = true;

    public Dictionary<string, int> CloseShiftCounts { get; set; } = new();

    public Dictionary<string, int> PrintLastDocCopyCounts { get; set; } = new();

    public bool AutoConnectOnStartup { get; set; }

    public bool MinimizeToTray { get; set; }

    public List<string> ComBlacklist { get; set; } = new();

    [JsonIgnore]
    public bool IsReadFailure { get; set; }
}
