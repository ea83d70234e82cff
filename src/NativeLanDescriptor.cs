/*
 * Immutable records for a LAN device descriptor and a session membership receipt.
 */
namespace CyreMex.Windows;
internal sealed record LanDescriptor(string DeviceName, string BrowserDeviceId, string? HouseholdId=null);
internal sealed record LanMembershipReceipt(string SessionId,string SessionHash,string DeviceId,string HouseholdId);
