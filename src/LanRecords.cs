/*
 * Immutable positional records describe paired devices, the sharing state that holds them, network
 * interface entries and test settings.
 */
namespace CyreMex.Windows;

/// <summary>
/// Only the first four values are required, and every later one defaults to null when omitted.
/// </summary>
internal sealed record LanDevice(
	string DeviceId,
	string DeviceName,
	string TokenHash,
	long CreatedAt,
	int? ConnectVersion = null,
	string? State = null,
	string? ClientKeyFingerprint = null,
	string? SessionId = null,
	string? SessionHash = null,
	string? WindowsBrowserDeviceId = null,
	string? WindowsDeviceName = null,
	string? AndroidBrowserDeviceId = null,
	long? PendingExpiresAt = null,
	bool? ContextAccepted = null,
	string? PeerHouseholdId = null,
	string? TargetHouseholdId = null,
	LanMembershipReceipt? BusinessReceipt = null,
	string? CommitId = null,
	bool? Blocked = null);

/// <summary>
/// Record equality compares Devices by list reference, and the list itself stays mutable.
/// </summary>
internal sealed record LanState(
	int V,
	string ServerId,
	bool Enabled,
	List<LanDevice> Devices,
	bool? KeepInBackground = null);

internal sealed record LanInterface(string Address, uint Index);

/// <summary>
/// AdvertisedAddresses defaults to null when omitted.
/// </summary>
internal sealed record LanTestOptions(string[] Addresses, int Port, int UpstreamPort, string[]? AdvertisedAddresses = null);
