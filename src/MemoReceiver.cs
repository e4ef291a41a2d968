/*
 * Runs a small HTTP endpoint on the loopback address that reads each posted JSON body into a
 * Payload and hands it to the callback given at construction. Start binds the listener and starts
 * one background thread that takes requests one at a time. Dispose closes the listener, which
 * makes the waiting GetContext throw and ends that thread. If binding fails, Start returns with
 * the listener left null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace PromptDictionary
{
    /// <summary>
    /// ブラウザの拡張機能から送られたネタを受け取る口（http://127.0.0.1:51889/ へ JSON を POST）。
    /// 受け取った中身は callback へ渡し、null なら 200、文字列が返れば 400 でその文を返す。
    /// ブラウザのページ（Origin が拡張機能でないもの）から届いたものは callback へ渡さず断る。
    /// ポートが使えないときは受け取らないだけで、本体はそのまま動く。
    /// </summary>
    public class MemoReceiver : IDisposable
    {
        public const int PORT = 51889; // SDWF_LISTEN_PORT (51888) の隣

        /// <summary>送られてくる JSON {"text","url","image"(base64),"imageType"(MIME),"mode"}</summary>
        public class Payload
        {
            public string Text { get; set; }
            public string Url { get; set; }
            public string Image { get; set; }
            public string ImageType { get; set; }
            public string Mode { get; set; }
        }

        /// <summary>
        /// The callback runs on the listener thread, not the UI thread. A null result means the
        /// payload was accepted; any string is sent back as the refusal text.
        /// </summary>
        private readonly Func<Payload, string> _onAdd;
        private HttpListener _listener;

        public MemoReceiver(Func<Payload, string> onAdd)
        {
            _onAdd = onAdd;
        }

        public void Start()
        {
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add("http://127.0.0.1:" + PORT + "/");
                _listener.Start();
            }
            catch
            {
                _listener = null; // 使えなくても起動は続ける
                return;
            }
            // The loop keeps its own reference, so Dispose setting the field to null does not
            // disturb the running thread.
            var listener = _listener;
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { return; } // Dispose で止めた
                    // A failure while handling one request is swallowed, so the loop goes on to
                    // the next request.
                    try { Answer(ctx); } catch { }
                }
            })
            { IsBackground = true, Name = "MemoReceiver" }.Start();
        }

        private void Answer(HttpListenerContext ctx)
        {
            string err;
            try
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = r.ReadToEnd();
                var p = JsonConvert.DeserializeObject<Payload>(body);
                string origin = ctx.Request.Headers["Origin"];
                // A request with no Origin header passes this check. The body is parsed first, so
                // a body that is not JSON gets the JSON error whatever its origin.
                err = origin != null && !origin.Contains("-extension://") ? "拡張機能からでないので受け取りません"
                    : p == null ? "送られた内容が空です" : _onAdd(p);
            }
            catch (JsonException)
            {
                err = "JSON として読めませんでした";
            }
            byte[] msg = Encoding.UTF8.GetBytes(err ?? "OK");
            // For example, a callback that returns null gives 200 with body OK, and one that
            // returns a message gives 400 with that message.
            ctx.Response.StatusCode = err == null ? 200 : 400;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = msg.Length;
            ctx.Response.OutputStream.Write(msg, 0, msg.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            if (_listener == null) return;
            try { _listener.Close(); } catch { }
            _listener = null;
        }
    }
}
