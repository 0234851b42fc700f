/*
 * Finds a LAN IPv4 address for this machine and adds an inbound Windows firewall rule for a TCP
 * port range by running netsh.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace YysHelper.WebHost;

/// <summary>局域网访问：本机内网 IPv4 与 Windows 防火墙入站规则。</summary>
public static class LanAccess
{
    /// <summary>
    /// Takes the first IPv4 address on an interface that is up and not loopback, in the order the
    /// OS lists them. Returns null when there is none.
    /// </summary>
    public static string? FindLocalIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Select(item => item.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address))
            ?.ToString();

    public static (bool Ok, string Detail) EnsureFirewallRule(string name, int fromPort, int toPort)
    {
        try
        {
            // Runs netsh synchronously by blocking on the async exec.
            var (code, stdout, stderr) = Adb.ExecAsync("netsh", ["advfirewall", "firewall", "add", "rule", $"name={name}", "dir=in",
                "action=allow", "protocol=TCP", $"localport={fromPort}-{toPort}"], CancellationToken.None).GetAwaiter().GetResult();
            // Exit code 0 counts as success; otherwise the UTF-8 decoded stdout and the stderr are
            // joined into the error detail.
            return code == 0
                ? (true, $"已添加防火墙入站规则：{name}（TCP {fromPort}-{toPort}）")
                : (false, $"添加防火墙规则失败：{(System.Text.Encoding.UTF8.GetString(stdout) + stderr).Trim()}");
        }
        catch (Win32Exception ex)
        {
            // A Win32Exception is reported as netsh not being found, not thrown.
            return (false, "未找到 netsh，未添加防火墙规则：" + ex.Message);
        }
    }
}
