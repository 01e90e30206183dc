// Заглушка сервера лицензий для тестов: настоящий сервер отсюда недоступен.
// Слушает 127.0.0.1 на свободном порту. Ключей он не выдавал, поэтому всегда отказывает:
// /api/check — "unknown", /api/activate — "bad_key" с текстом для пользователя.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class LicenseServer : IDisposable
{
    public const string REFUSAL = "Сервер лицензий не знает этот ключ.";

    readonly HttpListener http = new HttpListener();
    public readonly string Url;
    public readonly List<string> Asked = new List<string>();   // "метод:ключ" по порядку

    public LicenseServer()
    {
        var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/api/";
        t.Stop();
        http.Prefixes.Add(Url); http.Start();
        var th = new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                Answer(c);
            }
        });
        th.IsBackground = true; th.Start();
    }

    void Answer(HttpListenerContext c)
    {
        string m = c.Request.Url.AbsolutePath.Substring("/api/".Length);
        var q = new JavaScriptSerializer().DeserializeObject(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()) as Dictionary<string, object>;
        lock (Asked) Asked.Add(m + ":" + (q != null && q.ContainsKey("key") ? q["key"] : ""));
        var a = new Dictionary<string, object>();
        a["ok"] = false;
        if (m == "check") a["code"] = "unknown";
        else if (m == "activate") { a["code"] = "bad_key"; a["error"] = REFUSAL; }
        else c.Response.StatusCode = 404;
        byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(a));
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    public void Dispose() { http.Close(); }
}
