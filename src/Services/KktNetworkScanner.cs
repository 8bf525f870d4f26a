/*
 * Finds network fiscal registers on the local IPv4 /24 subnet in two stages. First, TcpScanSubnet
 * opens TCP connections in parallel to every host on the port and keeps the hosts that accept.
 * Then ScanAsync passes each of those hosts, one at a time, to AtolFptr10Service.ProbeByIp and
 * turns each successful probe into a FoundKkmDevice. Failures are written to the log and not
 * thrown.
 */
using System.Net;
using System.Net.Sockets;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>
/// Сканер ККМ с сетевыми фискальными регистраторами в локальной подсети.
/// </summary>
public static class KktNetworkScanner
{
    public const int DefaultPort = 5555;
    /// <summary>
    /// Limit in milliseconds for each single connect attempt; a slower host counts as not
    /// responding.
    /// </summary>
    private const int DefaultTimeoutMs = 400;

    /// <summary>
    /// Главный метод: TCP-пинг 254 IP-адресов → проверка каждого хоста драйвером.
    /// Хосты проверяются последовательно, по одному.
    /// </summary>
    public static async Task<List<FoundKkmDevice>> ScanAsync(
        Action<string> log,
        Action<string>? progress = null,
        int port = DefaultPort)
    {
        var found = new List<FoundKkmDevice>();
        progress?.Invoke($"Сканирую локальную сеть на порт {port}…");

        // TcpScanSubnet blocks on Task.WaitAll, so it is moved off the caller's thread.
        var openPorts = await Task.Run(() => TcpScanSubnet(log, port));
        log($"TCP-пинг: найдено {openPorts.Count} хостов с открытым портом {port}.");
        if (openPorts.Count == 0)
            return found;

        progress?.Invoke($"Открытых портов: {openPorts.Count}. Проверяю драйвером, ККМ ли это…");

        foreach (var (ip, candidatePort) in openPorts)
        {
            try
            {
                var info = await Task.Run(() =>
                {
                    // A new driver instance is created for each host and disposed once the probe
                    // ends.
                    using var probe = new AtolFptr10Service();
                    return probe.ProbeByIp(log, ip, candidatePort);
                });

                if (info.HasValue)
                {
                    found.Add(new FoundKkmDevice
                    {
                        IpAddress = ip,
                        Port      = candidatePort,
                        ModelName = info.Value.Model,
                        SerialNumber = info.Value.Serial
                    });
                    log($"  ✅ {ip}:{candidatePort} → {info.Value.Model} / {info.Value.Serial}");
                }
                else
                {
                    log($"  ❌ {ip}:{candidatePort} — не ККМ (драйвер не подключился)");
                }
            }
            catch (Exception ex)
            {
                // A probe that throws is logged, and the loop goes on to the next host.
                log($"  ❌ {ip}:{candidatePort} probe EX: {ex.Message}");
            }
        }

        return found;
    }

    /// <summary>
    /// Параллельный TCP connect ко всем 254 IP-адресам /24 на заданном порту.
    /// </summary>
    private static List<(string ip, int port)> TcpScanSubnet(Action<string> log, int targetPort, int timeoutMs = DefaultTimeoutMs)
    {
        var result = new List<(string ip, int port)>();
        try
        {
            foreach (var addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                // Only IPv4 addresses are used, and the break at the end means only the first one
                // is scanned.
                if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                var parts = addr.ToString().Split('.');
                if (parts.Length != 4) continue;
                var prefix = $"{parts[0]}.{parts[1]}.{parts[2]}.";
                log($"Сканирую подсеть {prefix}0/24 порт {targetPort}...");

                var tasks = new List<Task>();
                var lockObj    = new object();
                var unreachable = 0;

                for (int i = 1; i <= 254; i++)
                {
                    var ip = prefix + i;
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            using var tcp = new TcpClient();
                            // After timeoutMs the token cancels ConnectAsync, which throws and is
                            // counted as unreachable.
                            using var connectCts = new CancellationTokenSource(timeoutMs);
                            await tcp.ConnectAsync(ip, targetPort, connectCts.Token);
                            // Many tasks add to the shared list at once, so adds are locked.
                            lock (lockObj) result.Add((ip, targetPort));
                        }
                        catch {
                            Interlocked.Increment(ref unreachable);
                        }
                    }));
                }

                Task.WaitAll(tasks.ToArray());
                log($"Скан подсети {prefix}0/24:{targetPort} — найдено {result.Count}, не ответили {unreachable}.");
                break;
            }
        }
        catch (Exception ex)
        {
            log("TcpScanSubnet EX: " + ex.Message);
        }
        return result.OrderBy(r => r.ip, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
