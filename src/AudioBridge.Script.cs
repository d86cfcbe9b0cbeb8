using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class AudioBridge : IDisposable
    {
        /// <summary>
        /// Runs a script in the audio page and returns its result as JSON text ("null" when the
        /// script gives nothing). A script that returns a promise is awaited: the page posts the
        /// settled value back as a "done" event with this call's id, the same reply path the
        /// commands of <see cref="CallAsync"/> use. A rejected promise or a thrown error becomes an
        /// InvalidOperationException; no reply within 15 s becomes a TimeoutException.
        /// </summary>
        public async Task<string> EvalJsAsync(string script)
        {
            await EnsureReadyAsync();
            int id = Interlocked.Increment(ref _nextId);
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            lock (_pending) { _pending[id] = tcs; }
            // The script is placed inside an async function, so both plain values and promises
            // reach the reply; undefined is sent as null so the caller always gets valid JSON.
            string wrapped =
                "(async () => { try { const v = await (" + script + "); " +
                "window.chrome.webview.postMessage({ event: 'done', id: " + id + ", ok: true, value: JSON.stringify(v === undefined ? null : v) }); } " +
                "catch (e) { window.chrome.webview.postMessage({ event: 'done', id: " + id + ", ok: false, reason: 'script_error', message: String(e && e.message || e) }); } })();";
            try
            {
                await _webView.CoreWebView2.ExecuteScriptAsync(wrapped);
            }
            catch
            {
                lock (_pending) { _pending.Remove(id); }
                throw;
            }
            var done = await Task.WhenAny(tcs.Task, Task.Delay(15000));
            if (done != tcs.Task)
            {
                lock (_pending) { _pending.Remove(id); }
                throw new TimeoutException("Tempo esgotado (15s) no script da página de áudio.");
            }
            var result = await tcs.Task;
            if (result != null && result.ContainsKey("ok") && !Convert.ToBoolean(result["ok"]))
            {
                string detail = result.ContainsKey("message") ? Convert.ToString(result["message"]) : "";
                throw new InvalidOperationException("Erro no script de áudio: " + detail);
            }
            return result != null && result.ContainsKey("value") && result["value"] != null
                ? Convert.ToString(result["value"]) : "null";
        }

        /// <summary>
        /// Fails the calls still waiting for the page and closes the WebView2 that hosts it; the
        /// bridge is not used again afterwards.
        /// </summary>
        public void Dispose()
        {
            ResetBridgeState();
            _webView.Dispose();
        }
    }
}
