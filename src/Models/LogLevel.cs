/*
 * Orders log severity from Info at 0 up to Error at 3.
 */
namespace EvvoDex.Models;

public enum LogLevel
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}
