/*
 * Reports whether local ports are taken by active TCP or UDP listeners or fall inside Windows
 * reserved port ranges, and can ask the OS for a free port. Reserved ranges come from running
 * netsh through PowerShell; they are parsed into start/end pairs and cached per protocol.
 * Excluding a port clears that cache, so the next check queries netsh again. The Check methods
 * turn a positive answer from the Is methods into an AbpStudioException carrying the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Cmd;
using Volo.Abp.Studio.Permissions;

namespace Volo.Abp.Studio.NetworkInformation;

public class NetworkManager : ITransientDependency
{
    protected virtual ILogger<NetworkManager> Logger { get; }
    protected virtual PwshCommandManager PwshCommandManager { get; }
    protected virtual IDistributedCache<List<Tuple<ushort, ushort>>> Cache { get; }
    protected virtual AdministrativeManager AdministrativeManager { get; }

    public NetworkManager(
        ILogger<NetworkManager> logger,
        PwshCommandManager pwshCommandManager,
        IDistributedCache<List<Tuple<ushort, ushort>>> cache,
        AdministrativeManager administrativeManager
        )
    {
        Logger = logger;
        PwshCommandManager = pwshCommandManager;
        Cache = cache;
        AdministrativeManager = administrativeManager;
    }

    public virtual async Task CheckPortInUseAsync(
        int port, ProtocolType type = ProtocolType.Tcp, bool includeReserved = false)
    {
        if (await IsPortInUseAsync(port, type, includeReserved))
        {
            throw new AbpStudioException(
                "AbpStudio:PortInUse",
                logLevel: LogLevel.Information)
                .WithData("Port", port);
        }
    }

    public virtual async ValueTask<bool> IsPortInUseAsync(
        int port, ProtocolType type = ProtocolType.Tcp, bool includeReserved = false)
    {
        // Only Tcp and Udp are supported; any other protocol throws before anything is queried.
        var listeners = type switch
        {
            ProtocolType.Tcp => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(),
            ProtocolType.Udp => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners(),
            _ => throw new ArgumentOutOfRangeException($"Unknown protocol type: {type}")
        };

        var isPortInUse = listeners.Any(x => x.Port == port);
        if (!isPortInUse)
        {
            // Reserved ranges are consulted only when no listener uses the port and the caller
            // asked for them, so otherwise the PowerShell call is skipped.
            isPortInUse = includeReserved && await IsPortReservedAsync(port, type);
        }

        return isPortInUse;
    }

    public virtual async Task CheckPortReservedAsync(
        int port, ProtocolType type = ProtocolType.Tcp)
    {
        if (await IsPortReservedAsync(port, type))
        {
            throw new AbpStudioException(
                "AbpStudio:PortReserved",
                logLevel: LogLevel.Information)
                .WithData("Port", port);
        }
    }

    private static readonly IPEndPoint DefaultLoopbackEndpoint = new IPEndPoint(IPAddress.Loopback, port: 0);
    private const string CacheKey = "ReservedPorts";

    public virtual async Task<bool> IsPortReservedAsync(
        int port, ProtocolType type = ProtocolType.Tcp)
    {
        // Reserved ranges are read with netsh, so on other systems a port is always reported as
        // unreserved.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var reservedPortRanges = await GetReservedPortsAsync(type);

        // Both bounds are inclusive: with the pair (49700, 49799), ports 49700 and 49799 count as
        // reserved and 49800 does not.
        return reservedPortRanges
            .Any(reservedPort => port >= reservedPort.Item1 && port <= reservedPort.Item2);
    }

    protected virtual async Task<List<Tuple<ushort, ushort>>> GetReservedPortsAsync(
        ProtocolType type = ProtocolType.Tcp)
    {
        // The key includes the protocol name, for example "Tcp_ReservedPorts", so TCP and UDP
        // ranges are cached separately. The removals below must use the same format.
        return await Cache.GetOrAddAsync($"{type.ToString()}_ReservedPorts", async () =>
        {
            try
            {
                var result = await PwshCommandManager.ExecuteAsync([ShowExcludedPortRangeCommand + type.ToString()]);
                if (result.ExitCode != 0)
                {
                    Logger.LogWarning("Could not get reserved ports. Error message: {ErrorOutput}", result.ErrorOutput);
                    return [];
                }

                // Output is split into space-separated tokens, and only numbers and "*" are kept.
                // This drops header text and blanks, leaving start and end ports to alternate.
                var fixedPorts = result.Output
                    .SplitToLines()
                    .SelectMany(x => x.Split(' '))
                    .Where(x => ushort.TryParse(x, out var _) || x == "*")
                    .ToList();

                var reservedPorts = new List<Tuple<ushort, ushort>>();
                // Tokens are consumed in pairs. A trailing unpaired token is ignored because the
                // loop stops before the last index.
                for (var i = 0; i < fixedPorts.Count - 1; i += 2)
                {
                    if (fixedPorts[i] == "*")
                    {
                        // A "*" removes the pair just added, and the decrement makes the next pair
                        // start right after the marker. Trace: tokens 5000 5000 * 6000 6010 add
                        // (5000,5000), remove it at index 2, then add (6000,6010) from index 3. A
                        // leading "*" makes RemoveAt throw, and the catch turns that into an empty
                        // list.
                        i--;
                        reservedPorts.RemoveAt(reservedPorts.Count - 1);
                    }
                    else
                    {
                        reservedPorts.Add(new Tuple<ushort, ushort>(
                            ushort.Parse(fixedPorts[i]),
                            ushort.Parse(fixedPorts[i + 1])));
                    }
                }

                return reservedPorts;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not get reserved ports. Exception message: {Message}", ex.Message);
                Logger.LogException(ex);
                return [];
            }
        });
    }

    [SuppressMessage("Security", "CA3006:Review code for process command injection vulnerabilities")]
    public virtual async Task TryExcludeFromReservedPortAsync(
        int port, ProtocolType type = ProtocolType.Tcp)
    {
        // Ports that are not reserved are left alone, which covers every port on non-Windows
        // systems.
        if (!await IsPortReservedAsync(port, type))
        {
            return;
        }

        if (AdministrativeManager.IsAdministrator)
        {
            // Restarts the hns service and then adds a one-port exclusion. For example, port 5000
            // over TCP formats as "protocol=Tcp startport=5000 numberofports=1".
            var result = await PwshCommandManager.ExecuteAsync(["Restart-Service hns -Force;" + string.Format(ExcludePortRangeCommand, type.ToString(), port)]);
            if (result.ExitCode == 0)
            {
                await Cache.RemoveAsync($"{type.ToString()}_ReservedPorts");
                return;
            }

            throw new AbpStudioException(
                    "AbpStudio:ExcludeFromReservedPortFailed",
                    logLevel: LogLevel.Information
                )
                .WithData("Port", port)
                .WithData("ErrorOutput", result.Output);
        }

        // Without administrator rights, the same command runs through an elevated pwsh, and
        // success is judged afterwards by reading the ranges again.
        await AdministrativeManager
            .StartAsAdminAsync("pwsh",
                "-Command \"Restart-Service hns -Force;" +
                string.Format(ExcludePortRangeCommand, type.ToString(), port) + "\"");

        await Cache.RemoveAsync($"{type.ToString()}_ReservedPorts");

        // The cache was just cleared, so this re-reads netsh. A port still inside a range means
        // the exclusion did not take effect.
        if (await IsPortReservedAsync(port, type))
        {
            throw new AbpStudioException(
                    "AbpStudio:ExcludeFromReservedPortFailed",
                    logLevel: LogLevel.Information
                )
                .WithData("Port", port)
                .WithData("ErrorOutput", "To see the error message, please run the application as an administrator.");
        }
    }

    private const string ShowExcludedPortRangeCommand = "netsh interface ipv4 show excludedportrange protocol=";
    private const string ExcludePortRangeCommand =
        "netsh interface ipv4 add excludedportrange protocol={0} startport={1} numberofports=1";

    public virtual int GetAvailablePort(
        ProtocolType type = ProtocolType.Tcp)
    {
        Socket? socket = null;
        try
        {
            socket = type switch
            {
                ProtocolType.Tcp => new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
                ProtocolType.Udp => new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp),
                _ => throw new ArgumentOutOfRangeException($"Unknown protocol type: {type}")
            };

            // Binding to loopback with port 0 lets the OS pick a free port, which is then read
            // back from the bound endpoint.
            socket.Bind(DefaultLoopbackEndpoint);
            return ((IPEndPoint)socket.LocalEndPoint!).Port;
        }
        finally
        {
            // The socket is disposed before the value is returned, so this method does not keep
            // the port open.
            socket?.Dispose();
        }
    }
}
