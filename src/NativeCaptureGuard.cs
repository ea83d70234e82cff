/*
 * Keeps camera, microphone, screen capture and speech recognition off while the host window is
 * hidden. A page script wraps the browser capture APIs, and the host's permission decision
 * separately denies camera and microphone requests.
 */
using Microsoft.Web.WebView2.Core;
namespace CyreMex.Windows;
internal static class NativeCaptureGuard{
 /// <summary>
 /// Capture calls wait until the first visibility message arrives, so nothing starts before the
 /// host's state is known. Each visibility change bumps a generation counter, so a stream granted
 /// across a hide is stopped and rejected with AbortError. Hiding stops tracked streams and the
 /// tracks of media elements, and aborts active recognitions. The script announces itself with a
 /// capture-ready message.
 /// </summary>
 internal const string Script="(() => {\n  if (location.origin !== 'http://127.0.0.1:3093') return;\n  let visible = false, generation = 0, initialized = false, resolveReady;\n  const ready = new Promise(resolve => { resolveReady = resolve; });\n  const streams = new Set(), recognitions = new Set();\n  const stop = stream => { try { stream.getTracks().forEach(track => track.stop()); } catch {} };\n  const unavailable = () => new DOMException('Open the Caldevo window to capture.', 'NotAllowedError');\n  for (const name of ['getUserMedia', 'getDisplayMedia']) {\n    if (!navigator.mediaDevices || typeof navigator.mediaDevices[name] !== 'function') continue;\n    const original = navigator.mediaDevices[name].bind(navigator.mediaDevices);\n    navigator.mediaDevices[name] = async (...args) => {\n      await ready; if (!visible) throw unavailable();\n      const started = generation, stream = await original(...args);\n      if (!visible || generation !== started) { stop(stream); throw new DOMException('Capture cancelled when the window closed.', 'AbortError'); }\n      streams.add(stream); return stream;\n    };\n  }\n  for (const name of ['SpeechRecognition', 'webkitSpeechRecognition']) {\n    const Original = window[name]; if (typeof Original !== 'function') continue;\n    const Wrapped = function(...args) { const recognition = new Original(...args), start = recognition.start.bind(recognition); recognition.start = () => { if (!visible) throw unavailable(); recognitions.add(recognition); return start(); }; return recognition; };\n    Wrapped.prototype = Original.prototype; try { window[name] = Wrapped; } catch {}\n  }\n  chrome.webview.addEventListener('message', event => {\n    if (!event.data || event.data.type !== 'caldevo-capture-visibility' || typeof event.data.visible !== 'boolean') return;\n    const next = event.data.visible; if (visible !== next) generation++; visible = next;\n    if (!initialized) { initialized = true; resolveReady(); }\n    if (!visible) {\n      streams.forEach(stop); streams.clear();\n      document.querySelectorAll('video,audio').forEach(element => { if (element.srcObject && typeof element.srcObject.getTracks === 'function') stop(element.srcObject); });\n      recognitions.forEach(recognition => { try { recognition.abort(); } catch {} }); recognitions.clear();\n    }\n  });\n  chrome.webview.postMessage('capture-ready');\n})();";
 /// <summary>
 /// When the window is hidden, camera and microphone are always denied. All other kinds, and every
 /// request while the window is visible, go to AuthorizationSession.Permission.
 /// </summary>
 internal static CoreWebView2PermissionState Permission(string current,string requested,bool healthy,bool authorizing,bool visible,CoreWebView2PermissionKind kind)=>!visible&&kind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera?CoreWebView2PermissionState.Deny:AuthorizationSession.Permission(current,requested,healthy,authorizing,kind);
}
