/*
 * Lists running adapters whose brace-trimmed IDs are in the private adapter set, keeps their
 * private IPv4 addresses and pairs each with the adapter's IPv4 index, capped at eight.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CyreMex.Windows;

internal static class PrivateNetworks
{
  internal static bool PrivateAddress(string address)
  {
    return IPAddress.TryParse(address, out IPAddress ip) &&
           ip.AddressFamily == AddressFamily.InterNetwork &&
           ip.GetAddressBytes() is byte[] b &&
           b[3] is > 0 and < 255 &&
           (b[0] is 10 || (b[0] is 172 && b[1] is >= 16 and <= 31) || (b[0] is 192 && b[1] is 168));
  }
   
  internal static List<LanInterface> Read()
  {
    HashSet<string> adapters = NetworkProfiles.PrivateAdapters();

    return [..
      NetworkInterface.GetAllNetworkInterfaces()
      .Where(n => n.OperationalStatus is OperationalStatus.Up && adapters.Contains(n.Id.Trim(['{', '}'])))
      .SelectMany(n => n.GetIPProperties()
      .UnicastAddresses
      .Where(a => PrivateAddress(a.Address.ToString()))
      .Select(a => new LanInterface(a.Address.ToString(), (uint)n.GetIPProperties().GetIPv4Properties().Index)))
      .Take(8)];
  }
}
