/*
 * Grades a status from Unknown through Ok and Warning to Critical.
 */
namespace EvvoDex.ViewModels;

public enum StatusLevel
{
    Unknown,
    Ok,
    Warning,
    Critical
}
