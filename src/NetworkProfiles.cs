/*
 * Reads, through the Windows Network List Manager, which network adapters are connected to networks
 * that Windows marks Private, and keeps the last read's status for the LAN host report.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace CyreMex.Windows;

internal static class NetworkProfiles
{
  /// <summary>
  /// The last read's status: how many private adapters it found, or the error that stopped it.
  /// </summary>
  internal static string Diagnostic { get; private set; } = "not read";

  /// <summary>
  /// Adapter GUIDs without braces, compared case-insensitively, as PrivateNetworks compares the
  /// brace-trimmed NetworkInterface ids. Public and domain networks are left out; a failed read
  /// gives an empty set, so nothing is listened on.
  /// </summary>
  internal static HashSet<string> PrivateAdapters()
  {
    HashSet<string> adapters = new(StringComparer.OrdinalIgnoreCase);
    try
    {
      foreach (INetworkConnection connection in ((INetworkListManager)new NetworkListManager()).GetNetworkConnections())
      {
        if (connection.GetNetwork().GetCategory() == PrivateCategory) adapters.Add(connection.GetAdapterId().ToString("D"));
      }
      Diagnostic = $"network list read: {adapters.Count} private adapter(s)";
    }
    catch (Exception exception)
    {
      adapters.Clear();
      Diagnostic = $"network list read failed: {exception.GetType().Name} {exception.HResult:X8}";
    }
    return adapters;
  }

  /// <summary>
  /// NLM_NETWORK_CATEGORY_PRIVATE; 0 is public and 2 is domain-authenticated.
  /// </summary>
  private const int PrivateCategory = 1;

  [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
  private class NetworkListManager { }

  /// <summary>
  /// Dual interfaces declared up to the last method used, in the order of netlistmgr.h; the unused
  /// slots keep their names and are never called.
  /// </summary>
  [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
  private interface INetworkListManager
  {
    void GetNetworks();
    void GetNetwork();
    [return: MarshalAs(UnmanagedType.Interface)] IEnumerable GetNetworkConnections();
  }

  [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
  private interface INetworkConnection
  {
    [return: MarshalAs(UnmanagedType.Interface)] INetwork GetNetwork();
    void get_IsConnectedToInternet();
    void get_IsConnected();
    void GetConnectivity();
    void GetConnectionId();
    Guid GetAdapterId();
  }

  [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
  private interface INetwork
  {
    void GetName();
    void SetName();
    void GetDescription();
    void SetDescription();
    void GetNetworkId();
    void GetDomainType();
    void GetNetworkConnections();
    void GetTimeCreatedAndConnected();
    void get_IsConnectedToInternet();
    void get_IsConnected();
    void GetConnectivity();
    int GetCategory();
  }
}
