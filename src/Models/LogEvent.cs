/*
 * Immutable log entry holding a level, text and timestamp, plus display helpers for a clock time
 * and a level marker.
 */
using System;

namespace EvvoDex.Models;

public sealed class LogEvent
{
    public LogEvent(LogLevel level, string text, DateTime time)
    {
        Level = level;
        // Null text becomes empty, so display code never sees null.
        Text = text ?? "";
        Time = time;
    }

    public LogLevel Level { get; }
    public string Text { get; }
    public DateTime Time { get; }

    public string TimeText => Time.ToString("HH:mm:ss");

    /// <summary>
    /// Info and any unlisted level fall back to the hollow square marker.
    /// </summary>
    public string Marker => Level switch
    {
        LogLevel.Success => "▪",
        LogLevel.Warning => "▲",
        LogLevel.Error => "✖",
        _ => "▫"
    };
}
