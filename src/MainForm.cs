/*
 * Main window that shows either a key-entry screen or the embedded web application, depending on
 * the license state. After the form first appears, Start calls Lic.Evaluate offline: ACTIVE leads
 * to ShowWeb, anything else to ShowActivate. A successful online activation or a fatal recheck
 * later switches between the two. ShowWeb decrypts the bundled page once, hosts it in WebView2
 * under a virtual host answered by OnResource, and sends outside links to the default browser.
 * License calls run on worker tasks and continue on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class MainForm : Form
{
    /// <summary>
    /// With WDA_EXCLUDEFROMCAPTURE, Windows leaves this window out of screen captures; a failed
    /// call is ignored.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    WebView2 web;
    /// <summary>
    /// Kept so OnResource can build responses from the same environment.
    /// </summary>
    CoreWebView2Environment env;
    /// <summary>
    /// Decrypted page bytes, produced once and reused for every later ShowWeb call and index
    /// request.
    /// </summary>
    byte[] html;

    // экран активации (показывается до открытия приложения)
    Panel activatePanel;
    /// <summary>
    /// Recreated by each ShowActivate call; DoActivate reads and toggles whichever controls are
    /// current.
    /// </summary>
    TextBox keyBox;
    Button actBtn;
    Label status;

    public MainForm()
    {
        Text = "ЛазерРежим Pro";
        BackColor = Col.BG; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 780); MinimumSize = new Size(900, 640);
        Font = new Font("Segoe UI", 9.75f);
        // Icon from embedded image bytes; any failure keeps the default icon.
        try { using (MemoryStream ms = new MemoryStream(Gen.ICON)) using (Bitmap bmp = new Bitmap(ms)) Icon = Icon.FromHandle(bmp.GetHicon()); } catch { }
        Shown += delegate { try { SetWindowDisplayAffinity(this.Handle, WDA_EXCLUDEFROMCAPTURE); } catch { } Start(); };
    }

    void Start()
    {
        Lic.Result r = Lic.Evaluate();
        // NeedsCheck is passed on so that ShowWeb starts a background Recheck.
        if (r.State == Lic.ACTIVE) { ShowWeb(r.NeedsCheck); return; }
        ShowActivate(r);
    }

    void ShowActivate(Lic.Result r)
    {
        // убираем веб-вью и старый экран, если был
        if (web != null) { Controls.Remove(web); web.Dispose(); web = null; }
        // The old panel is removed but not disposed; the fields are then pointed at the new
        // controls.
        if (activatePanel != null) Controls.Remove(activatePanel);

        var p = new Panel(); p.Dock = DockStyle.Fill; p.BackColor = Col.BG; p.AutoScroll = true;
        var card = new Panel(); card.BackColor = Col.CARD; card.Width = 560; card.Left = 40; card.Top = 40;
        card.Padding = new Padding(28);
        card.Anchor = AnchorStyles.Top | AnchorStyles.Left;

        var title = new Label(); title.Text = "ЛазерРежим Pro"; title.ForeColor = Col.TX;
        title.Font = new Font("Segoe UI", 18f, FontStyle.Bold); title.AutoSize = true; title.Top = 0; title.Left = 0;

        var sub = new Label(); sub.Text = "Вставьте ключ активации, который прислал продавец."; sub.ForeColor = Col.MUT;
        sub.AutoSize = false; sub.Width = 500; sub.Height = 24; sub.Top = 44; sub.Left = 0;


        keyBox = new TextBox(); keyBox.Multiline = true; keyBox.Width = 500; keyBox.Height = 96;
        keyBox.Top = 76; keyBox.Left = 0; keyBox.BackColor = Col.CARD2; keyBox.ForeColor = Col.TX;
        keyBox.BorderStyle = BorderStyle.FixedSingle; keyBox.Font = new Font("Consolas", 10f);
        // Prefills the stored key, so a key that needs confirming can be resubmitted without
        // pasting it again.
        keyBox.Text = Lic.StoredKey();

        actBtn = new Button(); actBtn.Text = "Активировать"; actBtn.Width = 180; actBtn.Height = 42;
        actBtn.Top = 186; actBtn.Left = 0; actBtn.FlatStyle = FlatStyle.Flat;
        actBtn.BackColor = Col.AC; actBtn.ForeColor = Col.BTNTX;
        actBtn.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        actBtn.FlatAppearance.BorderSize = 0;
        actBtn.Click += delegate { DoActivate(); };

        // NOT_ACTIVATED shows no text. NEED_ONLINE shows as a muted prompt, and every other state
        // appears in the error colour.
        status = new Label(); status.Text = (r.State == Lic.NOT_ACTIVATED) ? "" : r.Message;
        status.ForeColor = (r.State == Lic.NEED_ONLINE) ? Col.MUT : Col.ERR;
        status.AutoSize = false; status.Width = 500; status.Height = 60; status.Top = 236; status.Left = 0;

        var info = new Label();
        info.Text = "Для активации нужен интернет. После активации приложение работает и без него.";
        info.ForeColor = Col.MUT; info.AutoSize = false; info.Width = 500; info.Height = 40; info.Top = 300; info.Left = 0;
        info.Font = new Font("Segoe UI", 8.5f);


        card.Controls.Add(title); card.Controls.Add(sub); card.Controls.Add(keyBox);
        card.Controls.Add(actBtn); card.Controls.Add(status); card.Controls.Add(info);
        card.Height = 360;
        p.Controls.Add(card);

        activatePanel = p;
        Controls.Add(p);
    }

    void DoActivate()
    {
        string code = keyBox.Text;
        // Input is read and locked before the network call, so the key cannot change or be
        // submitted twice while the call runs.
        actBtn.Enabled = false; keyBox.Enabled = false;
        status.ForeColor = Col.MUT; status.Text = "Проверяю ключ…";
        // ActivateOnline blocks on network I/O, so it runs on a worker thread. The continuation
        // runs on the UI context captured here, which is required for touching controls.
        System.Threading.Tasks.Task.Run(delegate { return Lic.ActivateOnline(code); })
            .ContinueWith(delegate(System.Threading.Tasks.Task<Lic.Result> t)
        {
            Lic.Result r = t.Result;
            // The server has just confirmed the key, so the application opens without a recheck.
            if (r.State == Lic.ACTIVE) { ShowWeb(false); return; }
            status.ForeColor = Col.ERR; status.Text = r.Message;
            // On failure the input is re-enabled so the user can correct the key and retry.
            actBtn.Enabled = true; keyBox.Enabled = true;
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    async void ShowWeb(bool recheck)
    {
        if (activatePanel != null) { Controls.Remove(activatePanel); activatePanel = null; }

        Label loading = new Label(); loading.Dock = DockStyle.Fill; loading.Text = "Загрузка…"; loading.ForeColor = Col.MUT;
        loading.TextAlign = ContentAlignment.MiddleCenter; loading.BackColor = Col.BG;
        Controls.Add(loading);
        try
        {
            // A decrypt failure, such as a missing resource, replaces the loading text with the
            // error and stops before any web view is created.
            if (html == null) html = Decrypt();
        }
        catch (Exception ex) { loading.Text = "Ошибка загрузки: " + ex.Message; return; }

        web = new WebView2(); web.Dock = DockStyle.Fill;
        Controls.Add(web);

        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LazerRezhim", "PRO", "wv2");
        // Browser profile data goes under the program's local data folder. env is set here before
        // the filter below is registered, so OnResource always finds it.
        env = await CoreWebView2Environment.CreateAsync(null, data, null);
        await web.EnsureCoreWebView2Async(env);
        CoreWebView2 core = web.CoreWebView2;
        CoreWebView2Settings s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;

        // Every request to the app.lazer host is intercepted, so nothing for that host is fetched
        // from the network.
        core.AddWebResourceRequestedFilter("https://app.lazer/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResource;
        core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a)
        {
            // Navigation to any other http or https host is cancelled and opened in the default
            // browser. Other schemes and unparsable URLs pass through.
            try { Uri u = new Uri(a.Uri); if (u.Host != "app.lazer" && (u.Scheme == "http" || u.Scheme == "https")) { a.Cancel = true; System.Diagnostics.Process.Start(a.Uri); } }
            catch { }
        };
        core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a)
        {
            // No window is ever created inside the app; the URL goes to the default browser.
            a.Handled = true;
            try { System.Diagnostics.Process.Start(a.Uri); } catch { }
        };
        // The loading label stays until WebView2 is ready.
        Controls.Remove(loading);
        core.Navigate("https://app.lazer/index.html");

        // The recheck starts after navigation, so the application is usable while the server is
        // contacted.
        if (recheck) System.Threading.Tasks.Task.Run(delegate { return Lic.Recheck(); })
            .ContinueWith(delegate(System.Threading.Tasks.Task<string> t)
            {
                // Non-empty means a fatal refusal whose key is already deleted. The web view is
                // torn down and the activation screen shows the server's text.
                if (!string.IsNullOrEmpty(t.Result))
                {
                    if (web != null) { Controls.Remove(web); web.Dispose(); web = null; }
                    Lic.Result r = new Lic.Result(); r.State = Lic.INVALID; r.Message = t.Result;
                    ShowActivate(r);
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    byte[] Decrypt()
    {
        byte[] enc;
        // Reads the whole resource into memory: the first 16 bytes are the CBC IV and the rest is
        // ciphertext.
        using (Stream irs = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.bin"))
        using (MemoryStream ms = new MemoryStream()) { irs.CopyTo(ms); enc = ms.ToArray(); }
        byte[] key = new byte[Gen.A.Length];
        // Each key byte is A[i] XOR B[(i*7+3) % B.Length]. If B had 16 bytes, i=0 would use B[3],
        // i=1 B[10] and i=2 B[1]. The key is as long as A, which must be a valid AES size.
        for (int i = 0; i < key.Length; i++) key[i] = (byte)(Gen.A[i] ^ Gen.B[(i * 7 + 3) % Gen.B.Length]);
        using (Aes aes = Aes.Create())
        {
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            byte[] iv = new byte[16]; Array.Copy(enc, 0, iv, 0, 16); aes.IV = iv;
            using (ICryptoTransform d = aes.CreateDecryptor())
            {
                // A wrong key or damaged data usually fails the PKCS7 padding check and throws
                // back to ShowWeb. The plaintext is GZip data.
                byte[] comp = d.TransformFinalBlock(enc, 16, enc.Length - 16);
                using (GZipStream gz = new GZipStream(new MemoryStream(comp), CompressionMode.Decompress))
                using (MemoryStream o = new MemoryStream()) { gz.CopyTo(o); return o.ToArray(); }
            }
        }
    }

    void OnResource(object o, CoreWebView2WebResourceRequestedEventArgs e)
    {
        string p = new Uri(e.Request.Uri).AbsolutePath;
        // Only the root and /index.html are served, with caching off; every other path gets an
        // empty 404. Each response wraps html in a fresh stream.
        if (p == "/" || p == "/index.html")
            e.Response = env.CreateWebResourceResponse(new MemoryStream(html), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        else e.Response = env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 404, "Not Found", "");
    }
}
