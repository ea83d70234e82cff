/*
 * Runs self-checks of the connect rules, record serialization, the injected script and the launch
 * address, and throws on the first failure.
 */
namespace CyreMex.Windows;

internal static class NativeConnectV2Tests{
 /// <summary>
 /// Check throws InvalidOperationException on a false result and otherwise counts it, so Run
 /// returns the number of checks passed. The legacy record leaves every version 2 field null.
 /// </summary>
 internal static int Run(){int checks=0;void Check(bool valid){if(!valid)throw new InvalidOperationException("Automatic connect native check failed.");checks++;}var old=new LanDevice(Guid.NewGuid().ToString(),"Test phone",new string('a',64),1,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null);
 // Null version 2 fields must be left out of the serialized JSON, so legacy records serialize
 // without them.
 var oldJson=System.Text.Json.JsonSerializer.Serialize(old,LanConnection.JsonOptions);Check(!oldJson.Contains("connectVersion",StringComparison.Ordinal)&&!oldJson.Contains("clientKeyFingerprint",StringComparison.Ordinal));Check(NativeConnectV2.Device(old));
 // The pending expiry is now plus 300,000 ms, which is five minutes. Dropping ConnectVersion or
 // reusing the Windows id as the Android id must both fail.
 var pending=old with{ConnectVersion=2,State="pending",ClientKeyFingerprint=new string('b',64),SessionId=Guid.NewGuid().ToString(),SessionHash=new string('c',64),WindowsBrowserDeviceId="windows-test-device",WindowsDeviceName="Windows kitchen",AndroidBrowserDeviceId="android-test-device",PendingExpiresAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+300_000};Check(NativeConnectV2.Device(pending));Check(!NativeConnectV2.Device(pending with{ConnectVersion=null}));Check(!NativeConnectV2.Device(pending with{AndroidBrowserDeviceId=pending.WindowsBrowserDeviceId}));
 // The receipt copies the pending session fields. A mismatched household or a missing CommitId
 // must make the active record fail.
 var receipt=new LanMembershipReceipt(pending.SessionId!,pending.SessionHash!,pending.AndroidBrowserDeviceId!,"household-test");var active=pending with{State="active",TargetHouseholdId=receipt.HouseholdId,BusinessReceipt=receipt,CommitId=Guid.NewGuid().ToString(),ContextAccepted=true};Check(NativeConnectV2.Device(active));Check(!NativeConnectV2.Device(active with{BusinessReceipt=receipt with{HouseholdId="wrong-household"}}));Check(!NativeConnectV2.Device(active with{CommitId=null}));
 // Record equality confirms that serialization round-trips the active record and its nested
 // receipt unchanged.
 var roundTrip=System.Text.Json.JsonSerializer.Deserialize<LanDevice>(System.Text.Json.JsonSerializer.Serialize(active,LanConnection.JsonOptions),LanConnection.JsonOptions);Check(roundTrip==active);Check(roundTrip!.BusinessReceipt==receipt);
 // Forty emoji are 80 UTF-16 units and pass, while 41 make 82 and fail. The decomposed accent,
 // bidirectional mark, newline, double space and lone surrogate cases each fail.
 Check(NativeConnectV2.Name("Café kitchen"));Check(!NativeConnectV2.Name("Cafe\u0301 kitchen"));Check(!NativeConnectV2.Name("Kitchen\u202Ename"));Check(!NativeConnectV2.Name("Kitchen\nname"));Check(!NativeConnectV2.Name("Kitchen  name"));Check(!NativeConnectV2.Name("\ud800"));Check(NativeConnectV2.Name(string.Concat(Enumerable.Repeat("🍎",40))));Check(!NativeConnectV2.Name(string.Concat(Enumerable.Repeat("🍎",41))));
 const string descriptor="{\"v\":2,\"type\":\"descriptor\",\"deviceName\":\"Windows kitchen\",\"browserDeviceId\":\"windows-test-device\"}";Check(NativeConnectV2.TryPacket(descriptor,out _));Check(NativeConnectV2.TryPacket(descriptor.Replace("descriptor","connect",StringComparison.Ordinal),out _));
 Check(!NativeConnectV2.TryPacket(descriptor.Replace("\"v\":2","\"v\":2,\"\\u0076\":2",StringComparison.Ordinal),out _));Check(!NativeConnectV2.TryPacket(descriptor.Replace("\"v\":2","\"v\":1",StringComparison.Ordinal),out _));Check(!NativeConnectV2.TryPacket(descriptor.Replace("\"v\":2","\"v\":2,\"url\":\"https://foreign.example\"",StringComparison.Ordinal),out _));Check(!NativeConnectV2.TryPacket(" ".PadLeft(2049)+descriptor,out _));
 var script=LanConnection.WindowsConnectionScript;Check(script.Contains("CyreMexConnectVersion",StringComparison.Ordinal)&&script.Contains("window.top !== window",StringComparison.Ordinal));
 // The label's space and ampersand must appear percent-encoded in the query.
 var uri=new Uri(AppConfiguration.LaunchAddress("test build & safe"));Check(uri.AbsolutePath=="/framework");Check(uri.Query.Contains("caldevoWindowsVersion=0.2.15",StringComparison.Ordinal));Check(uri.Query.Contains("test%20build%20%26%20safe",StringComparison.Ordinal));
 return checks;}}
