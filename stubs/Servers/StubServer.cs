// Stand-in plumbing: a small HttpListener host shared by the EPM, backend and LLM stand-ins.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Servers
{
    public abstract class StubServer
    {
        private HttpListener _listener;
        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        public void Start(int port)
        {
            Port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            try { _listener?.Stop(); _listener?.Close(); } catch { }
        }

        private async Task Loop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await Handle(ctx); }
                    catch (Exception ex) { try { WriteJson(ctx, 500, new { error = ex.Message }); } catch { } }
                });
            }
        }

        protected abstract Task Handle(HttpListenerContext ctx);

        protected static string ReadBody(HttpListenerContext ctx)
        {
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        protected static void WriteJson(HttpListenerContext ctx, int status, object body)
        {
            WriteText(ctx, status, body is string s ? s : JsonConvert.SerializeObject(body), "application/json");
        }

        protected static void WriteText(HttpListenerContext ctx, int status, string text, string contentType = "text/plain")
        {
            WriteBytes(ctx, status, Encoding.UTF8.GetBytes(text ?? ""), contentType + "; charset=utf-8");
        }

        protected static void WriteBytes(HttpListenerContext ctx, int status, byte[] data, string contentType)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
