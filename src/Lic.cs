/*
 * Decides whether the program may run by checking a signed key kept in a per-user key=value file
 * and by confirming that key with a license server. Evaluate works offline. It verifies the stored
 * key's ECDSA signature, product and expiry, then compares the time since the last server
 * confirmation with the grace and recheck periods. ActivateOnline checks a typed key locally, asks
 * the server to activate it, and only then saves it. Recheck later confirms the stored key and
 * deletes it on a fatal refusal. Every clock read goes through Now, which keeps a stored
 * high-water mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Script.Serialization;

static class Lic
{
    public const int ACTIVE = 0, NOT_ACTIVATED = 1, EXPIRED = 2, WRONG = 3, INVALID = 4, NEED_ONLINE = 5;

    /// <summary>
    /// Thirty days in milliseconds (2,592,000,000). This exceeds the int range, so the L suffix
    /// keeps the product in long arithmetic. With no server confirmation for longer than this,
    /// Evaluate returns NEED_ONLINE.
    /// </summary>
    public static readonly long GRACE_MS = 30L*24*3600*1000;
    /// <summary>
    /// Twelve hours (43,200,000 ms). Once this much time has passed since last_ok, Evaluate sets
    /// NeedsCheck so the window runs Recheck in the background.
    /// </summary>
    public static readonly long CHECK_EVERY_MS = 12L*3600*1000;

    // коды отказа сервера, при которых локальный ключ удаляется:
    // отозван / перенесён / истёк / подделка / от другой версии и т.п.
    static readonly HashSet<string> FATAL = new HashSet<string>(new string[]{"revoked","moved","expired","bad_key","wrong_product","busy","demo_used"});

    /* ---------- локальный файл (ключ + время) ---------- */
    static string Dir()
    {
        // Creates the folder on every call, so Load, Save and the fallback id file can assume it
        // exists.
        string a = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string d = Path.Combine(a, "LazerRezhim", "PRO");
        Directory.CreateDirectory(d);
        return d;
    }
    static string LicFile() { return Path.Combine(Dir(), "lic.dat"); }

    static Dictionary<string, string> Load()
    {
        // Any read failure, including a missing file on first run, yields an empty map, which
        // callers read as not activated.
        var m = new Dictionary<string, string>();
        try
        {
            foreach (string ln in File.ReadAllLines(LicFile()))
            {
                // Splits at the first '=', so a value may itself contain '='. Lines with no '=' or
                // starting with '=' are skipped, and a repeated key keeps its last value.
                int i = ln.IndexOf('=');
                if (i > 0) m[ln.Substring(0, i)] = ln.Substring(i + 1);
            }
        }
        catch { }
        return m;
    }

    static void Save(Dictionary<string, string> m)
    {
        // Rewrites the whole file from the map, so callers must Load, change and Save to keep the
        // other entries. Write errors propagate.
        var sb = new StringBuilder();
        foreach (var kv in m) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
        File.WriteAllText(LicFile(), sb.ToString());
    }

    static string Get(string k) { string v; return Load().TryGetValue(k, out v) ? v : null; }

    // только вперёд: системные часы назад не продлевают ключ
    public static long Now()
    {
        var m = Load();
        long prev = 0; string pv;
        if (m.TryGetValue("last_seen", out pv)) long.TryParse(pv, out prev);
        // Takes the later of the system clock and the stored last_seen. If last_seen is 1,000,000
        // and the rewound clock reads 900,000, the result is 1,000,000, so expiry and grace checks
        // cannot be stretched by setting the clock back.
        long now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), prev);
        if (now > prev) { m["last_seen"] = now.ToString(); Save(m); }
        return now;
    }

    // install id: SHA-256(MachineGuid|…|online), усечённый до 32 символов с префиксом P
    public static string InstallId()
    {
        string guid = null;
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k != null) guid = k.GetValue("MachineGuid") as string;
        }
        catch { }
        // запасной идентификатор, сохранённый рядом с файлом лицензии
        if (string.IsNullOrEmpty(guid))
        {
            // The fallback id sits beside the license file. A new random GUID is made and saved
            // only when that file is missing or empty; if the save fails, the next run gets a
            // different id.
            string f = Path.Combine(Dir(), "mid");
            try { guid = File.ReadAllText(f).Trim(); } catch { }
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString();
                try { File.WriteAllText(f, guid); } catch { }
            }
        }
        using (var s = SHA256.Create())
        {
            byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(guid + "|LazerRezhim|v1|online"));
            var sb = new StringBuilder("P");
            // Appends the first 16 hash bytes as 32 hex characters. With the leading P the string
            // has 33 characters, and Substring(0, 32) drops the last hex digit.
            for (int j = 0; j < 16; j++) sb.Append(h[j].ToString("x2"));
            return sb.ToString().Substring(0, 32);
        }
    }

    /* ---------- проверка подписи ключа ---------- */
    static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores Base64 padding. A 43-character segment (43 % 4 = 3) gets one '='. A remainder
        // of 1 is left unchanged and makes FromBase64String throw.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    // открытый ключ ECDSA P-256
    static ECDsa PublicKey()
    {
        // Builds the verifying key from fixed curve coordinates; the caller must dispose the
        // returned object.
        var p = new ECParameters();
        p.Curve = ECCurve.NamedCurves.nistP256;
        p.Q.X = Convert.FromBase64String("LfSnvoP0KZnslneTHvnYTo5BB8Of1mYt8Jco43I01Dw=");
        p.Q.Y = Convert.FromBase64String("No9iuKQwU7nVB9CMZm24CI2cM/x0D8QVapEZlKIH7SU=");
        var ecdsa = ECDsa.Create();
        ecdsa.ImportParameters(p);
        return ecdsa;
    }

    // веб-ключ: base64url(payload).base64url(raw P256-подпись), payload из 4 полей, канал WEB
    public static bool IsWebKey(string code)
    {
        try
        {
            // A shape test only: exactly one '.', and a first segment that decodes to text ending
            // in |WEB with four '|' fields. The signature is not checked here, and any decoding
            // error returns false.
            string c = Clean(code);
            string[] p = c.Split('.');
            if (p.Length != 2) return false;
            string body = Encoding.UTF8.GetString(B64Url(p[0]));
            return body.EndsWith("|WEB") && body.Split('|').Length == 4;
        }
        catch { return false; }
    }

    // результат: state, expiryMs, message
    public class Result { public int State; public long ExpiryMs; public bool NeedsCheck; public string Message = ""; }

    /// <summary>
    /// Drops spaces, tabs and line breaks so a key pasted across lines still parses; null becomes
    /// an empty string.
    /// </summary>
    static string Clean(string s) { return (s ?? "").Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", ""); }


    static string Title(string p) { p = (p ?? "").ToUpperInvariant(); return p=="LITE" ? "Lite" : (p=="PRO" ? "Pro" : p); }

    // payload: поле 1 — срок действия (unix-секунды), поле 2 — продукт, поле 3 — WEB
    static void CheckWeb(string code, Result r, long now)
    {
        try
        {
            // Fills r in place. A missing second segment throws and lands in the INVALID catch, so
            // callers need not run IsWebKey first.
            string c = Clean(code);
            string[] p = c.Split('.');
            byte[] pb = B64Url(p[0]);
            byte[] sig = B64Url(p[1]);
            // A raw P-256 signature is r and s, 32 bytes each, so any other length is treated as
            // malformed.
            if (sig.Length != 64) throw new Exception();
            ECDsa ecdsa = PublicKey();
            try
            {
                // The signature covers the decoded payload bytes, so any edit to the payload fails
                // here.
                if (!ecdsa.VerifyData(pb, sig, HashAlgorithmName.SHA256)) { r.State = INVALID; r.Message = "Ключ недействителен (неверная подпись)."; return; }
            }
            finally { ecdsa.Dispose(); }
            string body = Encoding.UTF8.GetString(pb);
            string[] b = body.Split('|');
            // Field index 2 holds the product and field index 1 the expiry. The product is
            // compared without regard to case, and a key for another edition gets WRONG, with both
            // names in the message.
            if (!b[2].Equals("PRO", StringComparison.OrdinalIgnoreCase)) { r.State = WRONG; r.Message = "Этот ключ выдан для версии " + Title(b[2]) + ", а это " + Title("PRO") + ". Нужен ключ для " + Title("PRO") + "."; return; }
            // Unix seconds become milliseconds to match Now, so 86,400 becomes 86,400,000. A
            // non-numeric field throws into the INVALID catch.
            r.ExpiryMs = long.Parse(b[1], System.Globalization.CultureInfo.InvariantCulture) * 1000L;
            if (r.ExpiryMs <= now) { r.State = EXPIRED; r.Message = "Срок действия ключа истёк."; return; }
            r.State = ACTIVE; r.Message = "Активировано.";
        }
        catch { r.State = INVALID; r.Message = "Ключ повреждён или имеет неверный формат."; }
    }

    public static string StoredKey()
    {
        return Get("code") ?? "";
    }

    /* ---------- состояние без сети ---------- */
    public static Result Evaluate()
    {
        // Checks run in order: key present, key shape, then signature, product and expiry. Time
        // since the last confirmation is checked only for an ACTIVE key.
        var r = new Result();
        string key = Get("code");
        if (string.IsNullOrEmpty(key)) { r.State = NOT_ACTIVATED; r.Message = "Приложение не активировано."; return r; }
        if (!IsWebKey(key)) { r.State = INVALID; r.Message = "Ключ повреждён."; return r; }
        long now = Now();
        CheckWeb(key, r, now);
        if (r.State != ACTIVE) return r;
        // A missing or unparsable last_ok counts as 0, which makes the elapsed time huge and the
        // result NEED_ONLINE.
        long ok = 0; long.TryParse(Get("last_ok") ?? "0", out ok);
        long d = now - ok;
        // At 31 days since last_ok, d is about 2,678,400,000, above GRACE_MS, so the result is
        // NEED_ONLINE. At 13 hours, d exceeds only CHECK_EVERY_MS, so the key stays ACTIVE with
        // NeedsCheck set.
        if (d > GRACE_MS) { r.State = NEED_ONLINE; r.Message = "Лицензию нужно подтвердить: подключите интернет и нажмите «Активировать»."; return r; }
        r.NeedsCheck = d > CHECK_EVERY_MS;
        return r;
    }

    /* ---------- онлайн ---------- */
    static object Request(string method, string code)
    {
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string>
        {
            { "key", code }, { "install", InstallId() }, { "product", "PRO" }, { "platform", "windows" }
        });
        // An environment variable can replace the base URL. The method name is appended directly,
        // so the base must end with '/'.
        var req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("LAZER_LICENSE_SERVER") ?? "https://license-server.example/api/") + method);
        req.Method = "POST";
        req.ContentType = "application/json; charset=utf-8";
        // Timeouts and non-success HTTP statuses throw, and callers treat that as no connection.
        req.Timeout = 15000; req.ReadWriteTimeout = 15000;
        byte[] body = Encoding.UTF8.GetBytes(json);
        using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream()))
            return new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd());
    }

    /// <summary>
    /// Ok holds only when the response is an object whose ok field converts to true. When their
    /// field is missing, Code returns an empty string and Err returns generic refusal text.
    /// </summary>
    static bool Ok(object o) { var d = o as Dictionary<string, object>; return d != null && d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]); }
    static string Code(object o) { var d = o as Dictionary<string, object>; return d != null && d.ContainsKey("code") ? Convert.ToString(d["code"]) : ""; }
    static string Err(object o) { var d = o as Dictionary<string, object>; return d != null && d.ContainsKey("error") ? Convert.ToString(d["error"]) : "Сервер не принял ключ."; }

    public static Result ActivateOnline(string code)
    {
        var r = new Result();
        code = Clean(code);
        // Local checks run first, so no request is sent for a key that would fail offline. The
        // cleaned key is also the one that gets saved.
        CheckWeb(code, r, Now());
        if (r.State != ACTIVE) return r;
        object c;
        try { c = Request("activate", code); }
        catch { r.State = INVALID; r.Message = "Нет связи с сервером лицензий. Для активации нужен интернет — проверьте его и попробуйте ещё раз."; return r; }
        // A refusal from a reachable server writes nothing and reports the server's error text.
        if (!Ok(c)) { r.State = INVALID; r.Message = Err(c); return r; }
        // Saving code and last_ok together starts the grace and recheck periods from this
        // activation.
        var m = Load(); m["code"] = code; m["last_ok"] = Now().ToString(); Save(m);
        r.State = ACTIVE; r.Message = "Активировано.";
        return r;
    }

    // null = сервер подтвердил или нет связи; иначе текст отказа (локальный ключ уже удалён)
    public static string Recheck()
    {
        string key = StoredKey();
        if (!IsWebKey(key)) return null;
        object c;
        try
        {
            c = Request("check", key);
            // If check reports the key as unknown, it is activated for this install instead of
            // being treated as refused.
            if (!Ok(c) && Code(c) == "unknown") c = Request("activate", key);
            if (Ok(c))
            {
                var m = Load();
                m["last_ok"] = Now().ToString();
                Save(m);
                return null;
            }
            // Only codes in FATAL remove the key. Other refusals and network errors leave the key
            // and last_ok alone, so the grace period keeps running.
            if (FATAL.Contains(Code(c)))
            {
                var m = Load(); m.Remove("code"); m.Remove("last_ok");
                Save(m);
                return Err(c);
            }
        }
        catch { }
        // Null covers success, network failure and a non-fatal refusal alike.
        return null;
    }
}
