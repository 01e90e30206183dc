/*
 * Drives MainForm end to end through T's reflection helpers and reads its private fields to see
 * which panel is showing. The tests cover four cases: startup with no licence, refusal of a
 * well-formed but unsigned key, the app page served through the WebView2 stub, and a refused
 * online recheck that sends the form back to the activation card.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class FormTests
{
    [Fact]
    public void StartWithoutLicenceShowsActivationCard()
    {
        T.Fresh(null);
        using (MainForm f = T.Show())
        {
            Assert.Null(T.F(f, "web"));
            Assert.Equal("Активировать", ((Button)T.F(f, "actBtn")).Text);
            Assert.Equal("", ((Label)T.F(f, "status")).Text);
        }
    }

    [Fact]
    public void UnsignedKeyIsRefused()
    {
        T.Fresh(null);
        using (MainForm f = T.Show())
        {
            var box = (TextBox)T.F(f, "keyBox"); var btn = (Button)T.F(f, "actBtn"); var status = (Label)T.F(f, "status");
            box.Text = T.KEY;
            btn.PerformClick();
            // The click disables the button at once. The check finishes later, so Until pumps
            // messages until the button is enabled again.
            Assert.False(btn.Enabled);
            T.Until(delegate { return btn.Enabled; });
            Assert.True(box.Enabled);
            Assert.Equal(Col.ERR, status.ForeColor);
            Assert.NotEqual("", status.Text); Assert.NotEqual("Проверяю ключ…", status.Text);
            // A refused key must not be written to lic.dat.
            Assert.DoesNotContain("code=", T.LicDat());
        }
    }

    [Fact]
    public void AppPageIsServedBehindLicence()
    {
        T.Fresh(null);
        using (MainForm f = T.Show())
        {
            T.Call(f, "ShowWeb", false);
            var web = (WebView2)T.F(f, "web");
            Assert.Null(T.F(f, "activatePanel"));
            string page = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html"));
            Assert.Contains(page.Replace("\r\n", "\n"), web.Text.Replace("\r\n", "\n"));
            web.CoreWebView2.Navigate("https://app.lazer/other.html");
            Assert.StartsWith("404", web.Text);
            string was = web.Text;
            // With the stub, an unmatched URI that is not cancelled replaces the text with a
            // no-response line. Unchanged text therefore means the form's NavigationStarting
            // handler cancelled this navigation.
            web.CoreWebView2.Navigate("https://example.invalid/");
            Assert.Equal(was, web.Text);
        }
    }

    [Fact]
    public void RefusedRecheckReturnsToActivationCard()
    {
        T.Fresh("code=" + T.KEY + "\n");
        using (var s = new LicenseServer())
        using (MainForm f = T.Show())
        {
            Environment.SetEnvironmentVariable("LAZER_LICENSE_SERVER", s.Url);
            T.Call(f, "ShowWeb", true);
            T.Until(delegate { return T.F(f, "activatePanel") != null; });
            Assert.Null(T.F(f, "web"));
            Assert.Equal(LicenseServer.REFUSAL, ((Label)T.F(f, "status")).Text);
        }
    }
}
