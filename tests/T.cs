/*
 * Shared test helpers. The static constructor points XDG_DATA_HOME at a temp folder, which makes
 * DIR the licence folder, and sets the server URL to a port that is already closed. Fresh resets
 * DIR, Show opens MainForm and pumps messages until one of its two panels exists, and F and Call
 * reach private members by reflection. Tests run one at a time because they share DIR and
 * process-wide environment variables.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// общее для тестов: папка лицензии во временном каталоге, поддельный ключ, окно
static class T
{
    // ключ верного вида, который продавец не подписывал
    public static readonly string KEY = B64(Encoding.UTF8.GetBytes("T1|4102444800|PRO|WEB")) + "." + B64(new byte[64]);
    public static readonly string DIR;

    static T()
    {
        string home = Path.Combine(Path.GetTempPath(), "lazer-tests");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        DIR = Path.Combine(home, "LazerRezhim", "PRO");
        // по умолчанию сервер лицензий — закрытый порт на этой машине
        using (var s = new LicenseServer()) Environment.SetEnvironmentVariable("LAZER_LICENSE_SERVER", s.Url);
    }

    /// <summary>
    /// Produces base64url without padding. For example, 64 bytes encode to 88 characters ending in
    /// two '=', which are trimmed to 86.
    /// </summary>
    static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    // чистая папка лицензии; lic — содержимое lic.dat или null
    public static void Fresh(string lic)
    {
        if (Directory.Exists(DIR)) Directory.Delete(DIR, true);
        Directory.CreateDirectory(DIR);
        if (lic != null) File.WriteAllText(Path.Combine(DIR, "lic.dat"), lic);
    }

    public static string LicDat() { string f = Path.Combine(DIR, "lic.dat"); return File.Exists(f) ? File.ReadAllText(f) : ""; }

    // окно, как его открывает App
    public static MainForm Show()
    {
        // With the WinForms context, awaits inside the form resume on this thread, where Until's
        // DoEvents loop runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var f = new MainForm(); f.Show();
        Until(delegate { return F(f, "activatePanel") != null || F(f, "web") != null; });
        return f;
    }

    public static void Until(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        // Checks once more after the 30-second deadline, so a timeout fails the test.
        Assert.True(done());
    }

    public static object F(object o, string name)
    {
        // A field that holds null gives null, which the tests read as that panel being absent.
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Call(object o, string name, params object[] args)
    {
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }
}
