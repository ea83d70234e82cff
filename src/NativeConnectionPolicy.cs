/*
 * Exposes a fixed connection bridge to the page and decides whether a message from the web view
 * may start a phone connection.
 */
namespace CyreMex.Windows;
internal static class NativeConnectionPolicy{
 /// <summary>
 /// Runs only in the top frame at the app's own origin. It adds read-only, non-configurable
 /// properties and forwards only strings of up to 2048 characters: the bare connect-phone command,
 /// or version-2 JSON of three allowed types.
 /// </summary>
 internal const string Script="(() => {\n  if (window.top !== window || location.origin !== 'http://127.0.0.1:3093') return;\n  Object.defineProperty(window, 'CyreMexConnectionMode', {value:'windows', writable:false, configurable:false});\n  Object.defineProperty(window, 'CyreMexConnectVersion', {value:2, writable:false, configurable:false});\n  Object.defineProperty(window, 'CyreMexConnection', {value:Object.freeze({postMessage(command){if(typeof command!=='string' || command.length>2048)return;if(command==='connect-phone'){chrome.webview.postMessage(command);return;}try{const value=JSON.parse(command);if(value?.v===2 && ['connect','descriptor','provide-household'].includes(value.type))chrome.webview.postMessage(command);}catch{}}}), writable:false, configurable:false});\n})();";
 internal static bool TrustedMessage(string source,string current,bool healthy,bool authorizing,bool closed)=>!closed&&healthy&&!authorizing&&NavigationPolicy.IsTrusted(source)&&NavigationPolicy.IsTrusted(current);
 /// <summary>
 /// Only the bare connect-phone string starts a connection, and only when TrustedMessage holds.
 /// </summary>
 internal static bool Connect(string source,string current,bool healthy,bool authorizing,bool closed,string command)=>command=="connect-phone"&&TrustedMessage(source,current,healthy,authorizing,closed);
}
