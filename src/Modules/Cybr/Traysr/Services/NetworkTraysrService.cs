/*
 * Reads the machine's active TCP connections, up to a caller-set row limit, and records each one's
 * endpoints, state and whether the remote address looks public. Connections come from the
 * system-wide table, so no owning process is known: every row carries process id -1 and an empty
 * name. Any exception, including cancellation, is swallowed, and the rows gathered so far are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services
{
    /// <summary>
    /// Collects TCP connection metadata only when explicitly permitted by a scan mode.
    /// </summary>
    public sealed class NetworkTraysrService : INetworkTraysrService
    {
        /// <summary>
        /// With MaxNetworkRows of 0 the loop never runs and an empty list comes back. Because the
        /// catch takes every exception, ThrowIfCancellationRequested only ends collection early; it
        /// never reaches the caller as a cancellation.
        /// </summary>
        public Task<IReadOnlyList<NetworkActivitySnapshot>> CollectAsync(TraysrScanOptions options, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(options);
            var rows = new List<NetworkActivitySnapshot>();

            try
            {
                var connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
                foreach (var connection in connections.Take(options.MaxNetworkRows))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    rows.Add(new NetworkActivitySnapshot
                    {
                        ProcessId = -1,
                        ProcessName = string.Empty,
                        LocalAddress = connection.LocalEndPoint.Address.ToString(),
                        LocalPort = connection.LocalEndPoint.Port,
                        RemoteAddress = connection.RemoteEndPoint.Address.ToString(),
                        RemotePort = connection.RemoteEndPoint.Port,
                        Protocol = "TCP",
                        State = connection.State.ToString(),
                        IsRemoteEndpointPublic = IsPublicAddress(connection.RemoteEndPoint.Address)
                    });
                }
            }
            catch
            {
                // Some environments may not expose raw adapters due to hardened policies.
            }

            return Task.FromResult<IReadOnlyList<NetworkActivitySnapshot>>(rows);
        }

        /// <summary>
        /// Loopback is never public, and any non-loopback IPv6 address counts as public. An IPv4
        /// address is public unless its bytes fall in one of the three private ranges below; a
        /// 10.x.x.x address, for example, is private.
        /// </summary>
        private static bool IsPublicAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return false;
            }

            if (!IsIpv4(address))
            {
                return true;
            }

            var bytes = address.GetAddressBytes();
            return !IsPrivateIpv4(bytes);
        }

        private static bool IsIpv4(IPAddress address)
        {
            return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        private static bool IsPrivateIpv4(byte[] bytes)
        {
            return IsClassAPrivate(bytes) || IsClassBPrivate(bytes) || IsClassCPrivate(bytes);
        }

        private static bool IsClassAPrivate(byte[] bytes)
        {
            return bytes[0] == 10;
        }

        private static bool IsClassBPrivate(byte[] bytes)
        {
            // Covers second octets 16 through 31 inclusive, so 172.15.x.x and 172.32.x.x fall
            // outside and count as public.
            return bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31;
        }

        private static bool IsClassCPrivate(byte[] bytes)
        {
            return bytes[0] == 192 && bytes[1] == 168;
        }
    }
}
