/*
 * Validates version 2 pairing messages and stored device records by shape and format. TryPacket
 * checks a raw message's size, depth and version, then its per-type key set through Exact and its
 * fields through Id, Hash, Uuid and Name. Descriptor reads a packet that has already passed, and
 * Device applies the same field checks to a stored LanDevice.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

internal static class NativeConnectV2{
 /// <summary>
 /// Accepts one to 128 ASCII letters, digits, underscores or hyphens.
 /// </summary>
 internal static bool Id(string?value)=>value!=null&&Regex.IsMatch(value,"^[A-Za-z0-9_-]{1,128}\\z");
 /// <summary>
 /// Accepts 64 lowercase hex digits, so uppercase hex fails.
 /// </summary>
 internal static bool Hash(string?value)=>value!=null&&Regex.IsMatch(value,"^[a-f0-9]{64}\\z");
 /// <summary>
 /// Comparing the value with the re-formatted GUID accepts only the lowercase hyphenated spelling,
 /// so an uppercase GUID parses but still fails.
 /// </summary>
 internal static bool Uuid(string?value)=>value!=null&&Guid.TryParseExact(value,"D",out var g)&&g.ToString("D")==value;
 /// <summary>
 /// Length counts UTF-16 units, so each emoji counts 2. The name must be NFC and encodable by the
 /// throwing UTF-8 encoder, which rejects lone surrogates. It must hold no control or bidirectional
 /// marks, and it must not change when whitespace runs collapse to one space and the edges are
 /// trimmed, so "a  b" fails.
 /// </summary>
 internal static bool Name(string?value){if(value==null||value.Length<1||value.Length>80)return false;try{if(!value.IsNormalized(NormalizationForm.FormC))return false;new UTF8Encoding(false,true).GetBytes(value);}catch{return false;}return!Regex.IsMatch(value,"[\\u0000-\\u001f\\u007f-\\u009f\\u061c\\u200e\\u200f\\u2028\\u2029\\u202a-\\u202e\\u2066-\\u2069\\ufeff]")&&Regex.Replace(value,"[ \\u00a0\\u1680\\u2000-\\u200a\\u202f\\u205f\\u3000]+", " ").Trim(' ')==value;}
 /// <summary>
 /// Fails on a non-object, a repeated key (names are compared after JSON unescaping), a key in
 /// neither list, or a missing required key.
 /// </summary>
 internal static bool Exact(JsonElement value,string[] required,params string[] optional){if(value.ValueKind!=JsonValueKind.Object)return false;var keys=new HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject())if(!keys.Add(p.Name)||(!required.Contains(p.Name)&&!optional.Contains(p.Name)))return false;return required.All(keys.Contains);}
 internal static string?Text(JsonElement value,string name)=>value.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.String?p.GetString():null;
 internal static bool Binding(JsonElement value)=>Exact(value,["sessionId","sessionHash","expectedJoiningDeviceId"])&&Uuid(Text(value,"sessionId"))&&Hash(Text(value,"sessionHash"))&&Id(Text(value,"expectedJoiningDeviceId"));
 /// <summary>
 /// Input over 2048 UTF-8 bytes or nested deeper than 6 fails, and any parse or number error is
 /// caught as false. pairingCode and expiresAt must come together, and the expiry must lie after
 /// now and no more than 30 minutes ahead. The element is cloned because the document is disposed
 /// on return.
 /// </summary>
 internal static bool TryPacket(string json,out JsonElement packet){packet=default;try{if(Encoding.UTF8.GetByteCount(json)>2048)return false;using var doc=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=6});var p=doc.RootElement;if(!p.TryGetProperty("v",out var v)||v.ValueKind!=JsonValueKind.Number||v.GetInt32()!=2)return false;var type=Text(p,"type");if(type=="connect"||type=="descriptor"){if(!Exact(p,["v","type","deviceName","browserDeviceId"],"householdId")||!Name(Text(p,"deviceName"))||!Id(Text(p,"browserDeviceId"))||(p.TryGetProperty("householdId",out _)&&!Id(Text(p,"householdId"))))return false;}else if(type=="provide-household"){if(!Exact(p,["v","type","binding","householdId","householdName"],"pairingCode","expiresAt")||!Binding(p.GetProperty("binding"))||!Id(Text(p,"householdId"))||!Name(Text(p,"householdName")))return false;var code=p.TryGetProperty("pairingCode",out _);var expires=p.TryGetProperty("expiresAt",out _);if(code!=expires||(code&&(!Regex.IsMatch(Text(p,"pairingCode")??"","^[A-Z0-9]{6}\\z")||!DateTimeOffset.TryParse(Text(p,"expiresAt"),out var at)||at<=DateTimeOffset.UtcNow||at>DateTimeOffset.UtcNow.AddMinutes(30))))return false;}else return false;packet=p.Clone();return true;}catch{return false;}}
 internal static LanDescriptor Descriptor(JsonElement value)=>new(Text(value,"deviceName"),Text(value,"browserDeviceId"),Text(value,"householdId"));
 /// <summary>
 /// A record without ConnectVersion is legacy and must have every version 2 field null. A version 2
 /// record needs a known state and distinct Windows and Android ids. Past pending, it needs a
 /// receipt that matches its session, hash, Android id and target household, and an active record
 /// also needs a CommitId.
 /// </summary>
 internal static bool Device(LanDevice d)=>Uuid(d.DeviceId)&&Hash(d.TokenHash)&&d.CreatedAt>=0&&d.DeviceName!=null&&d.DeviceName.Length<=80&&(d.ConnectVersion is null
 ?d.State==null&&d.ClientKeyFingerprint==null&&d.SessionId==null&&d.SessionHash==null&&d.WindowsBrowserDeviceId==null&&d.WindowsDeviceName==null&&d.AndroidBrowserDeviceId==null&&d.PendingExpiresAt==null&&d.ContextAccepted==null&&d.PeerHouseholdId==null&&d.TargetHouseholdId==null&&d.BusinessReceipt==null&&d.CommitId==null&&d.Blocked==null
 :d.ConnectVersion==2&&d.State is "pending" or "businessCommitted" or "active"&&Hash(d.ClientKeyFingerprint)&&Uuid(d.SessionId)&&Hash(d.SessionHash)&&Id(d.WindowsBrowserDeviceId)&&Id(d.AndroidBrowserDeviceId)&&d.WindowsBrowserDeviceId!=d.AndroidBrowserDeviceId&&Name(d.WindowsDeviceName)&&Name(d.DeviceName)&&d.PendingExpiresAt is >=0&&(d.PeerHouseholdId==null||Id(d.PeerHouseholdId))&&(d.TargetHouseholdId==null||Id(d.TargetHouseholdId))&&(d.State=="pending"?true:d.BusinessReceipt is {} r&&r.SessionId==d.SessionId&&r.SessionHash==d.SessionHash&&r.DeviceId==d.AndroidBrowserDeviceId&&r.HouseholdId==d.TargetHouseholdId&&Id(r.HouseholdId))&&(d.State!="active"||Uuid(d.CommitId)));
}
