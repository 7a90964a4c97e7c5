/*
 * Picks one IPv4 address of this machine as a string, preferring one that looks fixed.
 * GetStaticIPv4 scans the adapters in four passes, each looser than the last, and returns on the
 * first match. Adapters are filtered by IsUsable and addresses by IsStaticCandidate, with loopback
 * as the final fallback.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Threading;

namespace AppGuardLicenseUI;

internal static class NetworkHelper
{
    // static + DHCP が無効で、プレフィックス = 手動 / サフィックス = 手動 を最優先で返す
    public static string GetStaticIPv4()
    {
        var nics = NetworkInterface.GetAllNetworkInterfaces();

        // 1) static (manual) + DHCP無効 を最優先
        foreach (var nic in nics)
        {
            if (!IsUsable(nic)) continue;
            var props = nic.GetIPProperties();
            try { 
                // A null IPv4 property set makes this true, so adapters without IPv4 settings are
                // skipped with the DHCP ones, and a throwing lookup skips the adapter too.
                if (props.GetIPv4Properties()?.IsDhcpEnabled != false) continue;
             } catch { 
                continue; 
            }

            foreach (var addr in props.UnicastAddresses)
            {
                if (!IsStaticCandidate(addr)) continue;

                bool isManual =
                    addr.PrefixOrigin == PrefixOrigin.Manual &&
                    addr.SuffixOrigin == SuffixOrigin.Manual;

                // An address with only one manual origin fails here and is left for pass 2.
                if (isManual)
                    return addr.Address.ToString();
            }
        }

        // 2) DHCP無効のアドレス（最初の候補）
        foreach (var nic in nics)
        {
            if (!IsUsable(nic)) continue;
            var props = nic.GetIPProperties();
            try { 
                if (props.GetIPv4Properties()?.IsDhcpEnabled != false) continue; 
            } catch { 
                continue; 
            }

            foreach (var addr in props.UnicastAddresses)
                if (IsStaticCandidate(addr))
                    return addr.Address.ToString();
        }

        // 3) DHCP有効だが予約（無限リース）に見えるアドレス
        foreach (var nic in nics)
        {
            if (!IsUsable(nic)) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (!IsStaticCandidate(addr)) continue;
                // Both lifetimes at uint.MaxValue are read as an infinite lease, and any finite
                // lease is left for pass 4.
                if (addr.AddressPreferredLifetime == uint.MaxValue && addr.AddressValidLifetime == uint.MaxValue)
                    return addr.Address.ToString();
            }
        }

        // 4) 次善: 最初の利用可能 IPv4（DHCPの可能性あり）
        foreach (var nic in nics)
        {
            if (!IsUsable(nic)) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                if (IsStaticCandidate(addr))
                    return addr.Address.ToString();
        }

        // Reached only when no up, non-loopback, non-tunnel adapter has a non-APIPA IPv4 address.
        return "127.0.0.1"; // 見つからなければループバック
    }

    private static bool IsUsable(NetworkInterface nic) =>
        nic.OperationalStatus == OperationalStatus.Up &&
        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
        nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel;

    // ループバック/APIPA/IPv6 を除外
    private static bool IsStaticCandidate(UnicastIPAddressInformation addr)
    {
        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) return false;
        if (IPAddress.IsLoopback(addr.Address)) return false;

        var b = addr.Address.GetAddressBytes();
        // APIPA (169.254.0.0/16) は除外
        if (b[0] == 169 && b[1] == 254) return false;

        return true;
    }
}
