/*
 * Carries an IP address, port, model and serial number as init-only values, with the port
 * defaulting to the scanner's DefaultPort and the strings to empty.
 */
using EvvoDex.Services;

namespace EvvoDex.Models;

public sealed class FoundKkmDevice
{
    public string IpAddress { get; init; } = "";
    public int Port { get; init; } = KktNetworkScanner.DefaultPort;
    public string ModelName { get; init; } = "";
    public string SerialNumber { get; init; } = "";

    public string DisplayText => $"{IpAddress}:{Port}" +
                                 (!string.IsNullOrWhiteSpace(ModelName) && ModelName != "-"
                                     ? $"  —  {ModelName} (S/N: {SerialNumber})"
                                     : "");
}
