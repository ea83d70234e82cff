/*
 * Builds validated connection-progress messages for the page and checks whether a JSON reply
 * belongs to a given session. Instances can only come from the factory methods, which fix the type
 * and stage values.
 */
using System.Text.Json;
namespace CyreMex.Windows;
internal sealed record NativeConnectionFeedback{
 internal string Type{get;}
 internal string? Stage{get;}
 internal string Message{get;}
 /// <summary>
 /// Every message must be 1 to 240 characters with no control characters, or construction throws
 /// ArgumentException.
 /// </summary>
 NativeConnectionFeedback(string type,string? stage,string message){if(message.Length is < 1 or >240||message.Any(char.IsControl))throw new ArgumentException("Invalid connection feedback.");Type=type;Stage=stage;Message=message;}
 internal static NativeConnectionFeedback Progress(string stage,string message){if(stage is not("searching" or "confirming" or "connecting" or "syncing"))throw new ArgumentException("Invalid advisory phase.");return new("progress",stage,message);}
 internal static NativeConnectionFeedback Started()=>new("connect-started",null,"Starting connection.");
 internal static NativeConnectionFeedback Cancelled()=>new("failed",null,"Connection cancelled. Your kitchen is kept.");
 internal static NativeConnectionFeedback Failed()=>new("failed",null,"Connection could not finish. Your kitchen is kept. Try again.");
 /// <summary>
 /// For example, Progress("syncing", m) serializes as v=2, type "progress", stage "syncing",
 /// message m, while connect-started sends only v and type.
 /// </summary>
 internal object Wire=>Type=="connect-started"?new{v=2,type=Type}:Stage!=null?new{v=2,type=Type,stage=Stage,message=Message}:new{v=2,type=Type,message=Message};
 internal static bool MatchesSession(JsonElement value,string session,string hash){
  if(!NativeConnectV2.Uuid(session)||!NativeConnectV2.Hash(hash))return false;
  // A binding object takes precedence over a receipt. With neither, the top-level object itself is
  // compared.
  if(value.TryGetProperty("binding",out var binding))value=binding;else if(value.TryGetProperty("receipt",out var receipt))value=receipt;
  return NativeConnectV2.Text(value,"sessionId")==session&&NativeConnectV2.Text(value,"sessionHash")==hash;
 }
}
