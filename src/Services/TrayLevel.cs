/*
 * Declares four notification levels, Info, Success, Warning and Error, as a plain enum.
 */
using System.Windows;
using EvvoDex.Utils;
using Forms = System.Windows.Forms;

namespace EvvoDex.Services;

public enum TrayLevel
{
    Info,
    Success,
    Warning,
    Error
}
