/*
 * Checks whether the cloud host accepts a TCP connection on port 443 within a time limit, without
 * TLS. ProbeAsync races a connect against a delay and times the attempt. It maps socket errors to
 * a DNS, blocked-TCP or unknown reason. Exceptions raised inside the attempt come back as an
 * unreachable result instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoDex.Services
{
    public sealed class CloudProbeResult
    {
        public bool Reachable { get; set; }
        public string Detail { get; set; } = "";
        public TimeSpan Elapsed { get; set; }
        /// <summary>Тип причины недоступности. <c>Ok</c> когда Reachable=true.</summary>
        public CloudUnreachableReason Reason { get; set; }

        /// <summary>
        /// An unreachable result prints as, for example, "Timeout: TCP timeout 2000 мс (2003 мс)",
        /// with the detail followed by the measured time.
        /// </summary>
        public override string ToString()
            => Reachable
                ? $"OK ({Elapsed.TotalMilliseconds:0} мс)"
                : $"{Reason}: {Detail} ({Elapsed.TotalMilliseconds:0} мс)";
    }

    public static class CloudConnectivityCheck
    {
        // Хост берём из KktCloudStore.Host.
        // Проверяем только TCP-подключение, без TLS-рукопожатия.
        private static string ProbeHost => KktCloudStore.Host;
        private const int ProbePort  = 443;

        /// <summary>
        /// A timeoutMs below -1 makes the CancellationTokenSource constructor throw inside the try,
        /// and the general catch reports it as Unknown.
        /// </summary>
        public static async Task<CloudProbeResult> ProbeAsync(int timeoutMs = 2000)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                using var client = new TcpClient();

                var connectTask = client.ConnectAsync(ProbeHost, ProbePort);
                var timeoutTask = Task.Delay(timeoutMs, cts.Token);
                // On timeout the connect is not awaited, and the client is disposed when the
                // method leaves.
                var finished = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);

                sw.Stop();
                // Awaiting the finished connect rethrows its failure, so a refused connection or a
                // DNS error reaches the SocketException handler instead of being reported as a
                // timeout.
                if (finished == connectTask)
                    await connectTask.ConfigureAwait(false);
                // For example, with timeoutMs 2000 and a connect done in 150 ms, Reachable is true
                // and Elapsed is about 150 ms.
                if (finished == connectTask && client.Connected)
                    return new CloudProbeResult
                    {
                        Reachable = true,
                        Reason    = CloudUnreachableReason.Ok,
                        Detail    = $"TCP {ProbeHost}:{ProbePort} OK",
                        Elapsed   = sw.Elapsed,
                    };

                // The delay finished first, or the connect ended without a connected client.
                return new CloudProbeResult
                {
                    Reachable = false,
                    Reason    = CloudUnreachableReason.Timeout,
                    Detail    = $"TCP timeout {timeoutMs} мс",
                    Elapsed   = sw.Elapsed,
                };
            }
            catch (SocketException sockEx)
            {
                sw.Stop();
                var result = new CloudProbeResult
                {
                    Reachable = false,
                    Detail    = $"{sockEx.SocketErrorCode}: {sockEx.Message}",
                    Elapsed   = sw.Elapsed,
                };
                // Сбой DNS узнаём по коду HostNotFound или по тексту сообщения.
                if (sockEx.SocketErrorCode == SocketError.HostNotFound ||
                    (sockEx.Message ?? "").Contains("known host",
                        StringComparison.OrdinalIgnoreCase))
                {
                    result.Reason = CloudUnreachableReason.DnsFailure;
                    result.Detail = $"DNS не резолвит {ProbeHost}";
                }
                else if (sockEx.SocketErrorCode == SocketError.ConnectionRefused ||
                         sockEx.SocketErrorCode == SocketError.NetworkUnreachable ||
                         sockEx.SocketErrorCode == SocketError.HostUnreachable ||
                         sockEx.SocketErrorCode == SocketError.TimedOut)
                {
                    // TimedOut here is the socket's own connect timeout, which differs from the
                    // Timeout reason used when the delay wins.
                    result.Reason = CloudUnreachableReason.TcpBlocked;
                    result.Detail = $"TCP заблокирован: {sockEx.SocketErrorCode}";
                }
                else
                {
                    // Keeps the detail built above, with the error code and message.
                    result.Reason = CloudUnreachableReason.Unknown;
                }
                return result;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Any other exception becomes Unknown, with its type name in Detail.
                return new CloudProbeResult
                {
                    Reachable = false,
                    Reason    = CloudUnreachableReason.Unknown,
                    Detail    = $"{ex.GetType().Name}: {ex.Message}",
                    Elapsed   = sw.Elapsed,
                };
            }
        }
    }
}
