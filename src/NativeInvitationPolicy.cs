/*
 * Decides when the automatic phone invitation may be prepared and when the firewall may be asked,
 * whether an invitation or a connect request from the relay still belongs to the page's descriptor,
 * when an idle invitation is renewed, and which pending connect prompts a relay event releases.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CyreMex.Windows;
internal static class NativeInvitationPolicy{
 /// <summary>
 /// An idle invitation is renewed once no more than two minutes of it remain, which for the relay's
 /// three-minute invitation is one minute after it was opened.
 /// </summary>
 const long RenewWithinMs=120000;
 /// <summary>
 /// Holds only for a visible, healthy, trusted page with no sign-in, no closing and neither the
 /// phone nor the update dialog open.
 /// </summary>
 internal static bool Ready(bool visible,bool healthy,bool trusted,bool authorizing,bool closed,bool phoneOpen,bool updateOpen)=>visible&&healthy&&trusted&&!authorizing&&!closed&&!phoneOpen&&!updateOpen;
 /// <summary>
 /// The firewall approval is asked only while the window is active, and once per window.
 /// </summary>
 internal static bool MayAskFirewall(bool active,bool attempted)=>active&&!attempted;
 /// <summary>
 /// A version 2 invitation with exactly the relay's keys, naming the descriptor's device name and
 /// browser id, with a session UUID and a word list id, unexpired at nowMs. startRequested may be
 /// absent (idle) or true (a phone started on it); false means it is being cancelled.
 /// </summary>
 internal static bool Invitation(JsonElement invitation,LanDescriptor? descriptor,long nowMs)=>descriptor!=null
  &&NativeConnectV2.Exact(invitation,["event","v","friendlyName","browserDeviceId","wordlistId","sessionId","expiresAt"],"startRequested")
  &&NativeConnectV2.Text(invitation,"event")=="invitation"&&Version(invitation)
  &&NativeConnectV2.Text(invitation,"friendlyName")==descriptor.DeviceName&&NativeConnectV2.Text(invitation,"browserDeviceId")==descriptor.BrowserDeviceId
  &&NativeConnectV2.Id(NativeConnectV2.Text(invitation,"wordlistId"))&&NativeConnectV2.Uuid(NativeConnectV2.Text(invitation,"sessionId"))
  &&nowMs<Expiry(invitation)
  &&(!invitation.TryGetProperty("startRequested",out var start)||start.ValueKind==JsonValueKind.True);
 /// <summary>
 /// A valid invitation that no phone has started on is renewed from RenewWithinMs before its expiry.
 /// </summary>
 internal static bool IdleRefresh(JsonElement invitation,LanDescriptor? descriptor,long nowMs)=>Invitation(invitation,descriptor,nowMs)&&!invitation.TryGetProperty("startRequested",out _)&&nowMs>=Expiry(invitation)-RenewWithinMs;
 /// <summary>
 /// A connect request belongs to a valid invitation when it has exactly the relay's keys, the
 /// invitation's session and expiry, this Windows browser id and a distinct Android one, a request
 /// UUID, a session hash, a clean peer name and four lowercase safety words.
 /// </summary>
 internal static bool Request(JsonElement request,JsonElement invitation,LanDescriptor? descriptor,long nowMs){
  if(descriptor==null||!Invitation(invitation,descriptor,nowMs))return false;
  var android=NativeConnectV2.Text(request,"androidBrowserDeviceId");
  return NativeConnectV2.Exact(request,["event","v","sessionId","requestId","sessionHash","peerName","windowsBrowserDeviceId","androidBrowserDeviceId","expiresAt","phrase"])
   &&NativeConnectV2.Text(request,"event")=="connect-request"&&Version(request)
   &&NativeConnectV2.Text(request,"sessionId")==NativeConnectV2.Text(invitation,"sessionId")&&Expiry(request)==Expiry(invitation)
   &&NativeConnectV2.Uuid(NativeConnectV2.Text(request,"requestId"))&&NativeConnectV2.Hash(NativeConnectV2.Text(request,"sessionHash"))
   &&NativeConnectV2.Name(NativeConnectV2.Text(request,"peerName"))
   &&NativeConnectV2.Text(request,"windowsBrowserDeviceId")==descriptor.BrowserDeviceId&&NativeConnectV2.Id(android)&&android!=descriptor.BrowserDeviceId
   &&Regex.IsMatch(NativeConnectV2.Text(request,"phrase")??"","^[a-z]+( [a-z]+){3}\\z");
 }
 /// <summary>
 /// Prompts are keyed by requestId. A request-cancelled event releases the prompt with its request
 /// id; household-needed (its binding) and membership-committed (its receipt) release every prompt
 /// of their session. Session id and hash must both match; other events release nothing.
 /// </summary>
 internal static void ReleasePrompts(Dictionary<string,JsonElement> prompts,JsonElement value){
  var name=NativeConnectV2.Text(value,"event");
  if(name is not("request-cancelled" or "household-needed" or "membership-committed"))return;
  foreach(var prompt in prompts.ToList())
   if((name!="request-cancelled"||NativeConnectV2.Text(value,"requestId")==prompt.Key)
    &&NativeConnectionFeedback.MatchesSession(value,NativeConnectV2.Text(prompt.Value,"sessionId")!,NativeConnectV2.Text(prompt.Value,"sessionHash")!))prompts.Remove(prompt.Key);
 }
 static bool Version(JsonElement value)=>value.TryGetProperty("v",out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var n)&&n==2;
 static long? Expiry(JsonElement value)=>value.TryGetProperty("expiresAt",out var e)&&e.ValueKind==JsonValueKind.Number&&e.TryGetInt64(out var at)?at:null;
}
