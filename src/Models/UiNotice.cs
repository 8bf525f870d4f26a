/*
 * Pairs a severity level with message text and an optional link; the two link parts both default
 * to null and are set independently.
 */
namespace EvvoDex.Models;

public enum NoticeLevel
{
    Info,
    Warning,
    Error
}

public sealed class UiNotice
{
    public NoticeLevel Level { get; }
    public string Text { get; }
    public string? LinkText { get; }
    public string? LinkUrl { get; }

    public UiNotice(NoticeLevel level, string text, string? linkText = null, string? linkUrl = null)
    {
        Level = level;
        Text = text;
        LinkText = linkText;
        LinkUrl = linkUrl;
    }

}
