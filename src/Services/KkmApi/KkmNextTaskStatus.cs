/*
 * Tells apart a pending task, no task, and four unavailable or failed outcomes.
 */
namespace EvvoDex.Services.KkmApi;

public enum KkmNextTaskStatus
{
    HasTask,
    NoTask,
    Unauthorized,
    NotBound,
    Disabled,
    Error
}
