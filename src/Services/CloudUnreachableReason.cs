using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace EvvoDex.Services;

/// <summary>
/// Почему «Облако КТО» не отвечает.
/// </summary>
public enum CloudUnreachableReason
{
    /// <summary>
    /// Ok is zero, so a default value reads as reachable.
    /// </summary>
    Ok = 0,
    DnsFailure = 1,
    TcpBlocked = 2,
    Timeout = 3,
    Unknown = 4
}
