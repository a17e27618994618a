/*
 * Finds which local IPv4 network and Windows interface reach a scale directly, then reads the
 * scale's MAC address over ARP and uses it as the device identity. Snapshot describes each adapter
 * with an exclusion reason or null. Networks keeps the networks of adapters with no reason. Route
 * checks the address against those networks before asking Windows for its best route. Identity
 * chains these three and sends the ARP request from the chosen local address. RequireIdentity
 * compares an expected identity with the actual one and throws when they differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Solnevik.Scale;

/// Адаптеры, локальная сеть и маршрутизация Windows для доступа к весам.
public static class ScaleNetworkAccess
{
    /// <summary>
    /// Sequential layout of fourteen uint fields that GetBestRoute fills in; only NextHop, Type and
    /// InterfaceIndex are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ForwardRoute
    {
        public uint Destination, Mask, Policy, NextHop, InterfaceIndex, Type;
        public uint Protocol, Age, NextHopAS, Metric1, Metric2, Metric3, Metric4, Metric5;
    }

    private static uint NativeAddress(string address) => BitConverter.ToUInt32(
        IPAddress.Parse(address).GetAddressBytes());

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetBestRoute(uint destination, uint source, out ForwardRoute route);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destination, uint source,
        byte[] address, ref uint length);

    public static ScaleAdapter[] Snapshot() => NetworkInterface.GetAllNetworkInterfaces()
        .Select(n =>
        {
            // Reasons are checked in order: a down adapter reports adapter-down even when it is
            // also a VPN or of another type.
            var excluded = n.OperationalStatus != OperationalStatus.Up
                ? "adapter-down"
                : n.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                    ? "adapter-type"
                    : Regex.IsMatch(n.Description, @"\bvpn\b|\btap\b|\btun\b|tunnel|wireguard|tailscale",
                        RegexOptions.IgnoreCase)
                        ? "vpn-adapter"
                        : null;
            // An earlier exclusion reason takes precedence over no-ipv4; the adapter is still
            // listed so the report can show it.
            if (!n.Supports(NetworkInterfaceComponent.IPv4))
                return new ScaleAdapter(n.Name, n.Description, n.OperationalStatus.ToString(),
                    excluded ?? "no-ipv4", []);
            try
            {
                var properties = n.GetIPProperties();
                // Index 0 when Windows gives no IPv4 properties; Route then matches networks to
                // the routed interface by this value.
                var index = properties.GetIPv4Properties()?.Index ?? 0;
                var networks = properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new ScaleNetwork(a.Address.ToString(), a.PrefixLength,
                        index, n.Name)).ToArray();
                return new ScaleAdapter(n.Name, n.Description, n.OperationalStatus.ToString(),
                    excluded, networks);
            }
            catch (NetworkInformationException)
            {
                // Details that cannot be read replace any earlier exclusion reason, and the
                // adapter is listed with no networks.
                return new ScaleAdapter(n.Name, n.Description, n.OperationalStatus.ToString(),
                    "adapter-details-unavailable", []);
            }
        }).ToArray();

    /// <summary>
    /// Excluded adapters are dropped before their addresses are flattened, so a VPN address never
    /// becomes a route candidate.
    /// </summary>
    public static ScaleNetwork[] Networks(IEnumerable<ScaleAdapter> adapters) => adapters
        .Where(a => a.Excluded is null).SelectMany(a => a.Networks)
        .Where(n => ScaleExchange.LocalAddress(n.Address)).ToArray();

    public static ScaleNetwork Route(string address, IEnumerable<ScaleNetwork> networks,
        Func<string, int> bestInterface = null)
    {
        if (!ScaleExchange.LocalAddress(address))
            throw new ScaleNetworkException("invalid-address",
                "Введите локальный IPv4-адрес весов, например 192.168.1.87.");
        var all = networks.ToArray();
        if (all.Length == 0)
            throw new ScaleNetworkException("no-interface",
                "У кассы нет подходящего IPv4-подключения Ethernet или Wi-Fi. Откройте отчёт подключения и проверьте адрес кассы.");
        if (all.Any(n => n.Address == address))
            throw new ScaleNetworkException("own-address",
                "Введён IP самой кассы. Укажите адрес с дисплея или настроек весов.");
        var candidates = all.Where(n => ScaleDiscovery.OnLink(n, address))
            .OrderByDescending(n => n.PrefixLength).ToArray();
        if (candidates.Length == 0)
            throw new ScaleNetworkException("not-on-link",
                $"Весы {address} не находятся в подключённой подсети кассы. Адреса кассы: {string.Join(", ", all.Select(n => $"{n.Address}/{n.PrefixLength}"))}. Сверьте IP и маску. Через шлюз нельзя подтвердить устройство по MAC.");
        // Callers may pass their own resolver; the default one needs Windows and accepts only a
        // direct route.
        bestInterface ??= destination =>
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException(
                    "Windows routing is required for physical scale access.");
            if (GetBestRoute(NativeAddress(destination), 0, out var route) != 0)
                throw new ScaleNetworkException("no-route",
                    $"Windows не нашла маршрут к весам {destination}. Проверьте подключение кассы.");
            // A nonzero next hop or a route type other than 3 means Windows would reach the
            // address through a gateway, so no neighbour MAC could be trusted.
            if (route.NextHop != 0 || route.Type != 3)
                throw new ScaleNetworkException("routed-via-gateway",
                    $"Маршрут Windows к {destination} проходит через шлюз. Для привязки весов нужен прямой маршрут в локальной сети. Проверьте VPN и маску.");
            return (int)route.InterfaceIndex;
        };
        var selected = bestInterface(address);
        // The interface Windows chose must own one of the on-link candidates; otherwise traffic
        // would leave through another adapter, such as a VPN.
        var selectedAdapterNetwork = candidates.FirstOrDefault(n => n.InterfaceIndex == selected);
        if (selectedAdapterNetwork is null)
            throw new ScaleNetworkException("wrong-route",
                $"Windows направляет запрос к {address} через другой адаптер (номер {selected}), а не напрямую к весам. Проверьте VPN и маршрут в отчёте подключения.");
        return selectedAdapterNetwork;
    }

    /// Read the neighbour MAC only from an address approved by the customer.
    public static async Task<string> Identity(string address, CancellationToken token,
        Action<ScaleNetwork> selectedRoute = null)
    {
        token.ThrowIfCancellationRequested();
        // Validation and routing errors come out as ScaleNetworkException before any ARP traffic
        // is sent.
        var route = Route(address, Networks(Snapshot()));
        selectedRoute?.Invoke(route);
        try
        {
            // The native ARP call blocks, so it runs on the thread pool and the wait is capped at
            // two seconds; cancellation still propagates as an exception.
            var identity = await Task.Run(() =>
            {
                // The buffer is 8 bytes with length 8, but only a 6-byte Ethernet reply is
                // accepted; the result is 12 uppercase hex characters.
                var mac = new byte[8];
                var macLength = 8u;
                if (SendARP(NativeAddress(address), NativeAddress(route.Address),
                        mac, ref macLength) != 0 || macLength != 6u)
                    return null;
                return Convert.ToHexString(mac.AsSpan(0, 6));
            }, token).WaitAsync(TimeSpan.FromSeconds(2), token);
            token.ThrowIfCancellationRequested();
            return WeightReconnect.ValidIdentity(identity) ? identity : null;
        }
        catch (TimeoutException)
        {
            // A slow or silent neighbour yields null, like a failed ARP call.
            return null;
        }
    }

    /// Reads the device identity only when called, for callers that check it before and after an exchange.
    public static void RequireIdentity(string expected, Func<string> actual) => RequireIdentity(expected, actual());

    public static void RequireIdentity(string expected, string actual)
    {
        // An invalid expected identity always fails. The comparison is ordinal and case-sensitive,
        // and a null actual value fails too.
        if (!WeightReconnect.ValidIdentity(expected) || actual != expected)
            throw new InvalidDataException(
                "Устройство по этому адресу изменилось или не отвечает. Повторно подключите нужные весы и подтвердите показание/этикетку. Отправка на другие весы заблокирована.");
    }
}
